using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.Core.Files;

/// <summary>The name an upload is stored under, whatever the client sent as its file name.</summary>
public static class SafeName
{
    /// <summary>
    ///     Only the last segment counts, since some browsers send the client's full path
    ///     ("C:\Users\x\a.txt" gives "a.txt"); characters a file name cannot hold become '_', and
    ///     surrounding white space and trailing dots go, as Windows would drop them.
    /// </summary>
    public static string ForFile(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        string name = new string(RelativePath.Name(fileName)
                .Select(character => FileKeys.IsInvalidNameChar(character) ? '_' : character)
                .ToArray())
            .Trim()
            .TrimEnd('.')
            .TrimEnd();
        return name.Length > 0
            ? name
            : throw new ArgumentException($"'{fileName}' leaves no usable file name.", nameof(fileName));
    }
}
