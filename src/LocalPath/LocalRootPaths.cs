using System;
using System.IO;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.DataAccess.LocalPath;

/// <summary>Resolving and screening paths vs a local store root.</summary>
internal static class LocalRootPaths
{
    /// <summary>
    /// Resolve a store-relative path to an absolute path, or return <see langword="false"/> when the
    /// path names hidden content (the store hides it from every query). Throws on a path that climbs
    /// out of the store or runs through a symbolic link or junction.
    /// </summary>
    public static bool TryFullPathOf(string root, string relativePath, out string fullPath)
    {
        string[] segments = RelativePath.Segments(FileKeys.RequirePlainRelativePath(relativePath, nameof(relativePath)));

        // No segments resolves to the root itself.
        fullPath = segments.Length == 0 ? root : Path.Combine(root, Path.Combine(segments));
        // Containment is checked on the combined path, so segments that resolve above the root are
        // rejected here.
        if (!FileKeys.IsFullPathUnder(fullPath, root)) {
            throw new ArgumentException("The path must be relative to the store root and must not climb out of it.", nameof(relativePath));
        }

        // A hidden path is not an error: the store simply does not manage content it hides. Check first.
        string? relative = RelativeTo(root, fullPath);
        // RelativeTo returns null for a path outside the root, so treat it as climbing out.
        if (relative is null) {
            throw new ArgumentException("The path must be relative to the store root and must not climb out of it.", nameof(relativePath));
        }
        if (HiddenFileRule.IsAnySegmentHidden(relative)) {
            return false;
        }

        // Walk down through the components, rejecting any link, and stop at the first one that is not
        // an existing folder.
        string cursor = root;
        foreach (string segment in segments) {
            cursor = Path.Combine(cursor, segment);
            if (IsLink(new FileInfo(cursor))) {
                throw new ArgumentException("The path passes through a symbolic link or junction, which this store does not follow.", nameof(relativePath));
            }
            // Past the first missing entry or file nothing deeper exists on disk, so no later
            // component can be a link.
            if (!Directory.Exists(cursor)) {
                break;
            }
        }
        return true;
    }

    /// <summary>The absolute path of a store-relative path; throws when the path names hidden content.</summary>
    public static string FullPathOf(string root, string relativePath) => TryFullPathOf(root, relativePath, out string fullPath)
        ? fullPath
        : throw new ArgumentException($"{relativePath} is hidden, or sits in a hidden folder, and is not managed by this store.", nameof(relativePath));

    /// <summary>True when the entry is a symbolic link or junction (which this store follows nowhere).</summary>
    public static bool IsLink(FileSystemInfo entry) => entry.LinkTarget is not null;

    /// <summary>
    /// The store-relative key of <paramref name="fullPath"/> under <paramref name="root"/>, or
    /// <see langword="null"/> when it is not under the store at all.
    /// Preserves case.
    /// </summary>
    public static string? RelativeTo(string root, string fullPath)
    {
        // The trailing separator keeps a sibling such as C:\store2 from matching the prefix
        // C:\store.
        string rootFull = FileKeys.WithTrailingSeparator(Path.GetFullPath(root));
        string fullTrimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
        // Comparing with separators on both sides maps the root, written with or without a
        // trailing slash, to "".
        if (FileKeys.WithTrailingSeparator(fullTrimmed).Equals(rootFull, StringComparison.OrdinalIgnoreCase)) {
            return "";
        }
        // Example: root C:\store and path C:\store\a\b\ give "a/b", with the case kept as in the
        // full path.
        return fullTrimmed.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
            ? fullTrimmed[rootFull.Length..].Replace(Path.DirectorySeparatorChar, '/')
            : null;
    }
}
