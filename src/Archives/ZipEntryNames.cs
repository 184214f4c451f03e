using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;

namespace TELTATRO.FilesContext.DataAccess.Archives;

/// <summary>The entry each file gets in a zip of several files.</summary>
internal static class ZipEntryNames
{
    /// <summary>
    ///     The file's own name, made unique within the archive ignoring case, as an unpacking Windows
    ///     folder would need: two "a.txt" from different folders become "a.txt" and "a (2).txt".
    ///     In the keys' order.
    /// </summary>
    public static IReadOnlyList<(string key, string entryName)> For(IReadOnlyList<string> keys)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return keys
            .Select(key => (key, FreeNameCandidates.For(RelativePath.Name(key)).First(taken.Add)))
            .ToList();
    }
}
