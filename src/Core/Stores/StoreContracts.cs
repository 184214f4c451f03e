using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.Core.Stores;

/// <summary>Whether a store can be used now: chosen at all, and reachable.</summary>
public enum FileStoreState
{
    Unconfigured,
    Unavailable,
    Available,
}

public enum FileWatchState
{
    Off,
    Watching,
    Faulted,
}

/// <summary>A folder on disk (FullPath) that appears in the store's tree at the key BinFolder.</summary>
public sealed record FileMount(string BinFolder, string FullPath);

/// <summary>The folder a local store lives in; the operator may move it, so it is read afresh on every use.</summary>
public interface IFileRootLocation
{
    string? Root { get; }

    event Action<string?>? Changed;
}

/// <summary>A root location that also carries mounted folders; the caller's, as the operator's chooser would be.</summary>
public interface IFileMountLocations
{
    IReadOnlyList<FileMount> Mounts { get; }

    event Action? MountsChanged;
}

/// <summary>The reads every store offers.</summary>
public interface IFileQueries
{
    FileStoreState State { get; }

    Task<FileListing> List(string relativeFolder, CancellationToken token = default);

    Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default);

    Task<FileEntry?> Find(string relativePath, CancellationToken token = default);

    Task<Stream> OpenRead(string relativePath, CancellationToken token = default);

    Task<byte[]> ReadBytes(string relativePath, CancellationToken token = default);

    string? URLFor(string relativePath);

    Task WriteZip(IReadOnlyList<string> relativePaths, Stream destination, IProgress<FileTransferProgress>? progress = null, CancellationToken token = default);
}

/// <summary>The writes every store offers.</summary>
public interface IFileCommands
{
    Task<FileEntry> Upload(FileUpload upload, IProgress<FileTransferProgress>? progress = null, CancellationToken token = default);

    Task<FileEntry> CopyInto(string sourceRelativePath, string destinationFolder, CancellationToken token = default);

    Task Delete(string relativePath, CancellationToken token = default);

    Task EnsureFolder(string relativeFolder, CancellationToken token = default);
}

/// <summary>For a store whose files lie on a drive, where a caller may hand a file's path to another program.</summary>
public interface IFileLocalPaths
{
    bool TryFullPath(string relativePath, out string fullPath);
}

/// <summary>Reports the store-relative folders whose contents changed.</summary>
public interface IFileChangeSource
{
    FileWatchState State { get; }

    event Action<string>? Changed;
}

/// <summary>The caller's way of turning a local file's key into an address a browser can open; optional.</summary>
public interface IFileURLResolver
{
    string? ToURL(string relativePath);
}
