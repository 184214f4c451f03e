using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.Core.Files;

/// <summary>
///     A name starting with '.' is hidden: dot files, and the stores' own ".upload-&lt;guid&gt;.tmp" temp
///     files, which a listing must never show while an upload is under way.
/// </summary>
public static class HiddenFileRule
{
    public static bool IsHidden(string name) => name.StartsWith('.');

    /// <summary>Whether the path is hidden or sits in a hidden folder; the root "" is not.</summary>
    public static bool IsAnySegmentHidden(string path) => RelativePath.Segments(path).Any(IsHidden);
}
