using System.Runtime.CompilerServices;

namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>
///     The screening every key passes before it reaches a drive or a container, so a caller's path
///     can never name something outside the store.
/// </summary>
public static class FileKeys
{
    /// <summary>
    ///     The key in normal form. A rooted path, a "." or ".." segment, or a character Windows does not
    ///     allow in a file name is refused, since the store may sit on a Windows share. "" is the root.
    /// </summary>
    public static string RequirePlainRelativePath(string path, [CallerArgumentExpression(nameof(path))] string parameterName = "")
    {
        ArgumentNullException.ThrowIfNull(path, parameterName);
        if (!IsPlainRelativePath(path))
        {
            throw new ArgumentException(
                $"'{path}' must be a path relative to the store, without '.' or '..' segments or characters a file name cannot hold.",
                parameterName);
        }
        return RelativePath.Normalize(path);
    }

    /// <summary>The test of <see cref="RequirePlainRelativePath"/>, without throwing. Plain is not normal: "a\b" and "a//b" pass.</summary>
    public static bool IsPlainRelativePath(string path) =>
        path is not null
        && !path.StartsWith('/') && !path.StartsWith('\\')
        && !path.Any(IsInvalidNameChar)
        && !RelativePath.Segments(path).Any(segment => segment is "." or "..");

    /// <summary>Whether a character cannot stand in a file name on Windows, whatever the machine the store runs on.</summary>
    internal static bool IsInvalidNameChar(char character) =>
        char.IsControl(character) || character is '<' or '>' or ':' or '"' or '|' or '?' or '*';

    /// <summary>
    ///     Whether the full path is the root or lies below it. Compared with a trailing separator, so
    ///     "/store2" is not under "/store", and ignoring case, as a Windows share does.
    /// </summary>
    public static bool IsFullPathUnder(string fullPath, string root) =>
        WithTrailingSeparator(Path.GetFullPath(fullPath))
            .StartsWith(WithTrailingSeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase);

    public static string WithTrailingSeparator(string path) =>
        Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;

    /// <summary>Whether a blob name is plain and is the prefix or below it; ordinal, since blob names are case-sensitive.</summary>
    public static bool IsPlainPathUnder(string prefix, string path)
    {
        if (!IsPlainRelativePath(path))
        {
            return false;
        }
        string[] prefixSegments = RelativePath.Segments(prefix);
        string[] pathSegments = RelativePath.Segments(path);
        return pathSegments.Length >= prefixSegments.Length
            && prefixSegments.SequenceEqual(pathSegments.Take(prefixSegments.Length), StringComparer.Ordinal);
    }

    /// <summary>
    ///     Whether the address a blob client built names this container, then the prefix, then at least
    ///     one more segment. The account may be in the host name ("/container/...") or, as the storage
    ///     emulator builds it, first in the path ("/account/container/...").
    /// </summary>
    public static bool IsBuiltAddressUnder(Uri address, string containerName, string prefix)
    {
        string[] segments = Uri.UnescapeDataString(address.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        string[] expected = [containerName, .. RelativePath.Segments(prefix)];
        return new[] { 0, 1 }.Any(start =>
            segments.Length > start + expected.Length
            && expected.SequenceEqual(segments.Skip(start).Take(expected.Length), StringComparer.Ordinal));
    }
}
