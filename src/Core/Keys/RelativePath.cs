namespace TELTATRO.FilesContext.Core.Keys;

/// <summary>
///     Store keys are relative paths written with '/', with no leading or trailing '/'; "" is the
///     store's root. Every store and the watcher build and take apart keys only here, so a key means
///     the same thing on every drive and in every container.
/// </summary>
public static class RelativePath
{
    private static readonly char[] Separators = ['/', '\\'];

    /// <summary>The key's segments; either separator splits, since mount bin folders come as the caller wrote them.</summary>
    public static string[] Segments(string path) =>
        path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The key in its one written form: '/' only, no empty segments.</summary>
    public static string Normalize(string path) => string.Join('/', Segments(path));

    /// <summary>A name placed in a folder; the root folder "" adds nothing in front.</summary>
    public static string Join(string folder, string name) =>
        string.Join('/', Segments(folder).Concat(Segments(name)));

    /// <summary>The folder that holds the key: "a/b/c.txt" gives "a/b", "a" gives the root "".</summary>
    public static string Parent(string path)
    {
        string[] segments = Segments(path);
        return string.Join('/', segments.Take(segments.Length - 1));
    }

    /// <summary>The key's last segment, "" for the root.</summary>
    public static string Name(string path) => Segments(path).LastOrDefault() ?? "";

    /// <summary>
    ///     Whether the key is the folder itself or lies below it, segment by segment and ignoring case,
    ///     so "ab" is not under "a". Everything is under the root "".
    /// </summary>
    public static bool IsUnder(string path, string folder)
    {
        string[] pathSegments = Segments(path);
        string[] folderSegments = Segments(folder);
        return pathSegments.Length >= folderSegments.Length
            && folderSegments.Zip(pathSegments).All(pair => string.Equals(pair.First, pair.Second, StringComparison.OrdinalIgnoreCase));
    }
}
