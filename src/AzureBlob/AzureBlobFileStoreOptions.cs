namespace TELTATRO.FilesContext.DataAccess.AzureBlob;

/// <summary>Which container, and which part of it, an <see cref="AzureBlobFileStore"/> keeps its files in.</summary>
public sealed class AzureBlobFileStoreOptions
{
    public string ConnectionString { get; init; } = "";

    /// <summary>The container must exist; the store never creates it.</summary>
    public string ContainerName { get; init; } = "";

    /// <summary>The blob folder the store's root lies in; null is the container root.</summary>
    public string? KeyPrefix { get; init; }

    /// <summary>Whether blobs open by their plain address, so URLFor needs no signature.</summary>
    public bool IsPublicContainer { get; init; }

    /// <summary>How long a signed read URL stays open.</summary>
    public TimeSpan ReadURLLifetime { get; init; } = TimeSpan.FromHours(1);
}
