namespace TELTATRO.FilesContext.Core.Files;

/// <summary>A file as a store reports it; the relative path is its identity.</summary>
public sealed record FileEntry(string RelativePath, string Name, FileKind Kind, long SizeBytes, DateTimeOffset DateModified);

/// <summary>One folder's direct contents.</summary>
public sealed record FileListing(string Folder, IReadOnlyList<string> SubFolders, IReadOnlyList<FileEntry> Files)
{
    /// <summary>What a folder that cannot be read, or holds nothing, lists as.</summary>
    public static FileListing Empty(string folder) => new(folder, [], []);
}

/// <summary>A file to store. SizeBytes is the size the caller declares, when it knows it, so a policy can refuse before a byte is sent.</summary>
public sealed record FileUpload(string Folder, string FileName, Stream Content, long? SizeBytes = null);

/// <summary>How far a transfer has come; TotalBytes is null while the size is unknown.</summary>
public sealed record FileTransferProgress(string FileName, long BytesTransferred, long? TotalBytes);
