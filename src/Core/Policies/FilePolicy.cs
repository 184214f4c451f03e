using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.Core.Policies;

/// <summary>What an upload does when the folder already holds a file of its name.</summary>
public enum SameNameRule
{
    /// <summary>The upload is stored under the first free name, "a (2).txt".</summary>
    KeepBoth,

    /// <summary>The upload writes over the file of that name.</summary>
    Replace,
}

/// <summary>The rules a folder sets for what is stored in it.</summary>
public sealed record FilePolicy
{
    /// <summary>The largest file the folder takes; null sets no limit.</summary>
    public long? MaxBytes { get; init; }

    public SameNameRule SameName { get; init; } = SameNameRule.KeepBoth;

    /// <summary>The extensions the folder takes, with their dot (".pdf"), ignoring case; null takes any name.</summary>
    public IReadOnlyCollection<string>? AllowedExtensions { get; init; }
}

/// <summary>A policy's answer for one file; a refusal always says why, naming the file.</summary>
public sealed record FilePolicyVerdict(bool IsAllowed, string? Reason);

public static class FilePolicyCheck
{
    /// <summary>
    ///     Judges a file by its name and, where it is known, its size. An unknown size passes the size
    ///     rule here; the stores hold the stream to the limit while it arrives.
    /// </summary>
    public static FilePolicyVerdict Check(FilePolicy policy, string fileName, long? sizeBytes)
    {
        string extension = Path.GetExtension(fileName);
        if (policy.AllowedExtensions is { } allowed && !allowed.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            return new FilePolicyVerdict(false, $"{fileName} is not a type of file this folder takes.");
        }
        if (policy.MaxBytes is { } maxBytes && sizeBytes > maxBytes)
        {
            return new FilePolicyVerdict(false, $"{fileName} is larger than the {maxBytes} bytes this folder takes.");
        }
        return new FilePolicyVerdict(true, null);
    }
}

/// <summary>Where a store learns the policy of the folder a file goes into.</summary>
public interface IFilePolicySource
{
    FilePolicy For(string folder);
}

/// <summary>
///     A folder's policy by its owner kind, the folder's first segment ("customers/42/letters" belongs to
///     "customers"), matched ignoring case. Any other folder gets the default policy.
/// </summary>
public sealed class FilePolicyByOwnerKind : IFilePolicySource
{
    private static readonly FilePolicy Default = new();

    private readonly Dictionary<string, FilePolicy> _byOwnerKind;

    public FilePolicyByOwnerKind(IReadOnlyDictionary<string, FilePolicy>? byOwnerKind = null) =>
        _byOwnerKind = new Dictionary<string, FilePolicy>(
            byOwnerKind ?? new Dictionary<string, FilePolicy>(), StringComparer.OrdinalIgnoreCase);

    public FilePolicy For(string folder) =>
        _byOwnerKind.GetValueOrDefault(RelativePath.Segments(folder).FirstOrDefault() ?? "", Default);
}

/// <summary>A file the folder's policy, or the store's own naming rules, will not take.</summary>
public sealed class FileRefusedException(string message) : Exception(message);
