using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.DataAccess.LocalPath;

/// <summary>
///     The pure folder mapping the whole local branch is built on, free of any handle, lock
///     or watcher: given the current root and the current mounts (both opinions of a
///     location the operator may move), which directory does a key live in.
///     Every <see cref="Resolve(string)" /> call re-reads both through this resolver, so a
///     move is reached on the very next call with no restart.
/// </summary>
internal sealed class LocalFolderResolver
{
    private readonly IFileRootLocation _rootLocation;

    public LocalFolderResolver(IFileRootLocation rootLocation)
    {
        // Keeps the location rather than its Root, so each read sees a moved root.
        _rootLocation = rootLocation;
    }

    public string Root => _rootLocation.Root;

    /// <summary>
    ///     The mounts the location currently carries, deepest first, so a key always lands
    ///     in the nearest span when spans nest. Empty when the location offers none.
    /// </summary>
    public IReadOnlyList<FileMount> Mounts =>
        _rootLocation is IFileMountLocations mountLocations
            ? mountLocations.Mounts
                .Where(mount => !string.IsNullOrWhiteSpace(mount.FullPath)
                    && RelativePath.Segments(mount.BinFolder).Length > 0)
                .OrderByDescending(mount => RelativePath.Segments(mount.BinFolder).Length)
                .ToList()
            : Array.Empty<FileMount>();

    /// <summary>
    ///     Where a key lives, given an explicit mount set: the nearest span, or the
    ///     root when no span reaches it.
    /// </summary>
    public LocalFolderTarget Resolve(string key, IReadOnlyList<FileMount> mounts)
    {
        // Takes the first match, so mounts must be ordered deepest first, as Mounts gives them.
        // With mounts "a" and "a/b", key "a/b/c" goes to "a/b".
        FileMount? mount = mounts.FirstOrDefault(
            candidate => RelativePath.IsUnder(key, candidate.BinFolder));

        // Drops the bin's segments from the key: bin "a" and key "a/b/c.txt" give "b/c.txt". Root
        // keys stay whole.
        return mount is null
            ? new LocalFolderTarget(Root, key, null)
            : new LocalFolderTarget(
                mount.FullPath,
                string.Join('/', RelativePath.Segments(key)[RelativePath.Segments(mount.BinFolder).Length..]),
                mount);
    }

    /// <summary>Where a key lives right now.</summary>
    public LocalFolderTarget Resolve(string key) => Resolve(key, Mounts);

    /// <summary>
    ///     The next-seam child names of a folder, derived from the mounts below it.
    /// </summary>
    public static IReadOnlyList<string> MountedChildNames(
        string folder, IReadOnlyList<FileMount> mounts)
    {
        // IsProperPrefix ensures each bin is deeper than folder, so indexing at depth stays in
        // range: folder "a" and bin "a/b/c" give "b".
        int depth = RelativePath.Segments(folder).Length;

        // Several mounts under one child, or names differing only in case, yield one name.
        return mounts
            .Where(mount => IsProperPrefix(folder, mount.BinFolder))
            .Select(mount => RelativePath.Segments(mount.BinFolder)[depth])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    ///     The mounts sitting strictly inside a folder.
    /// </summary>
    public static IReadOnlyList<FileMount> MountsBelow(
        string folder, IReadOnlyList<FileMount> mounts) =>
        mounts.Where(mount => IsProperPrefix(folder, mount.BinFolder)).ToList();

    /// <summary>
    /// Strictly deeper only, so a mount at the folder itself does not count as below it.
    /// </summary>
    public static bool IsProperPrefix(string folder, string bin) =>
        RelativePath.Segments(bin).Length > RelativePath.Segments(folder).Length
        && RelativePath.IsUnder(bin, folder);

    /// <summary>True when some other mount holds this key.</summary>
    public static bool IsHeldByAnother(string key, IReadOnlyList<FileMount> mounts, FileMount own) =>
        mounts.Any(mount => !mount.Equals(own) && RelativePath.IsUnder(key, mount.BinFolder));
}

/// <summary>
///     Where a key (or a folder) lives on disk: the innermost configured mount's directory
///     plus the key's remaining children, or the plain fallback tree when no mount reaches.
/// </summary>
internal readonly record struct LocalFolderTarget(
    string BaseFolder, string RemainingPath, FileMount? Mount);
