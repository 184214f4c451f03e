using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.FilesContext.DataAccess.Archives;
using System.IO.Compression;

namespace TELTATRO.FilesContext.DataAccess.LocalPath;

/// <summary>
/// A folder of plain files on the local drive or a shared drive. It needs no database: the folder is the
/// source of truth, so a file dropped in, renamed, or deleted outside the store is the state of the store
/// from the next List on. Reads go to the drive; nothing is cached. Paths are the identity of a file.
/// Mounted folders are walked as part of the tree, while links found on disk are never followed, so a link
/// that points back into the tree cannot make listing recurse forever. Reads are read-shared and allow
/// deletes, so an open handle never blocks the store.
/// </summary>
public sealed class LocalPathFileStore : IFileQueries, IFileCommands, IFileLocalPaths
{
    /// <summary>
    /// The unit a read from the source stream fills and a write to the disk takes.
    /// </summary>
    private const int CopyBufferBytes = 80 * 1024;

    /// <summary>
    /// A zip entry stores its time in the DOS date format, which can only hold years 1980 through
    /// 2107.
    /// </summary>
    private const int ZipDateMinimumYear  = 1980;
    private const int ZipDateMaximumYear  = 2107;

    /// <summary>
    /// Used by WritePathOf whenever a path cannot be confined to its root.
    /// </summary>
    private const string HiddenAliasRefusal = "That name points to a hidden item and can't be used here.";

    private readonly LocalFolderResolver _paths;
    private readonly IFilePolicySource   _policySource;
    private readonly IErrorLogger        _logger;
    private readonly IFileURLResolver?   _urlResolver;

    public LocalPathFileStore(IFileRootLocation rootLocation, IFilePolicySource policySource, IErrorLogger logger, IFileURLResolver? urlResolver = null)
    {
        _paths        = new LocalFolderResolver(rootLocation);
        _policySource = policySource;
        _logger = logger;
        _urlResolver  = urlResolver;
    }

    public FileStoreState State
    {
        get
        {
            var root   = _paths.Root;
            var mounts = _paths.Mounts;
            // Unconfigured only when there is neither a root nor any mount.
            if (root is null && mounts.Count == 0)                                  return FileStoreState.Unconfigured;
            // One reachable mount is enough for Available, even when the root folder is missing.
            if ((root is null || !Directory.Exists(root)) && !mounts.Any(mount => Directory.Exists(mount.FullPath))) return FileStoreState.Unavailable;
            return FileStoreState.Available;
        }
    }

    /// <summary>Pure computation: no drive access, so it is synchronous and leaves the request context alone.</summary>
    public bool TryFullPath(string relativePath, out string fullPath)
    {
        // Assigned before the try, so the out value is set on every return, including the false
        // from the catch.
        fullPath = "";
        try
        {
            var key    = FileKeys.RequirePlainRelativePath(relativePath);
            var target = _paths.Resolve(key);
            if (target.BaseFolder is null || HiddenFileRule.IsAnySegmentHidden(key) || !LocalRootPaths.TryFullPathOf(target.BaseFolder, target.RemainingPath, out var resolvedPath)) return false;
            fullPath = resolvedPath;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public Task<FileListing> List(string relativeFolder, CancellationToken token = default)
    {
        // The path is checked before Task.Run, so an invalid path throws from the call itself
        // rather than faulting the task.
        var folder = FileKeys.RequirePlainRelativePath(relativeFolder);
        return Task.Run(() =>
        {
            // The mount list is read once and shared by Resolve and MountedChildNames, so both see
            // the same mounts.
            var mounts        = _paths.Mounts;
            var resolved      = _paths.Resolve(folder, mounts);
            var mountChildren = LocalFolderResolver.MountedChildNames(folder, mounts);
            // When mounts supply children, the folder is not really empty, so a missing base
            // folder is not logged.
            var directory     = ListableDirectoryOf(folder, resolved, quiet: mountChildren.Count > 0);
            if (directory is null && mountChildren.Count == 0) return FileListing.Empty(folder);

            var subFolders = new List<string>();
            var files      = new List<FileEntry>();
            if (directory is not null)
                foreach (var entry in Entries(directory))
                {
                    if (HiddenFileRule.IsHidden(entry.Name) || LocalRootPaths.IsLink(entry)) continue;
                    if (entry is DirectoryInfo) { subFolders.Add(entry.Name); continue; }
                    if (entry is FileInfo file) files.Add(ToEntry(folder, file));
                }
            // A mount whose name matches a disk folder, ignoring case, appears only once.
            subFolders.AddRange(mountChildren.Where(name => !subFolders.Contains(name, StringComparer.OrdinalIgnoreCase)));
            return new FileListing(
                folder,
                subFolders.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList(),
                files.OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase).ToList());
        }, token);
    }

    public Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default)
    {
        var folder = FileKeys.RequirePlainRelativePath(relativeFolder);
        return Task.Run<IReadOnlyList<FileEntry>>(() =>
        {
            var mounts    = _paths.Mounts;
            var resolved  = _paths.Resolve(folder, mounts);
            var below     = LocalFolderResolver.MountsBelow(folder, mounts);
            var directory = ListableDirectoryOf(folder, resolved, quiet: below.Count > 0);
            var files     = new List<FileEntry>();
            // The folder's own mount is passed so that folders belonging to other mounts are left
            // to their own walks below.
            if (directory is not null) Collect(directory, folder, mounts, resolved.Mount, files, token);
            foreach (var mount in below)
            {
                var child = new DirectoryInfo(mount.FullPath);
                // A mount inside a hidden folder is skipped, as the hidden folder itself would be.
                if (child.Exists && !HiddenFileRule.IsAnySegmentHidden(mount.BinFolder)) Collect(child, RelativePath.Normalize(mount.BinFolder), mounts, mount, files, token);
            }
            // The combined result is sorted by relative path, ignoring case, so the walk order of
            // disk and mounts does not show.
            return files.OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
        }, token);
    }

    public Task<FileEntry?> Find(string relativePath, CancellationToken token = default)
    {
        var key    = FileKeys.RequirePlainRelativePath(relativePath);
        var target = _paths.Resolve(key);
        // The root key, a hidden path, a key naming a mount itself, and a missing base folder all
        // give null rather than an exception.
        if (key.Length == 0 || HiddenFileRule.IsAnySegmentHidden(key) || target.RemainingPath.Length == 0 || target.BaseFolder is null || !Directory.Exists(target.BaseFolder)) return Task.FromResult<FileEntry?>(null);
        var file = new FileInfo(LocalRootPaths.FullPathOf(target.BaseFolder, target.RemainingPath));
        // FileInfo.Exists is false for a folder, so a key naming a folder also gives null.
        return Task.FromResult<FileEntry?>(file.Exists ? ToEntry(RelativePath.Parent(key), file) : null);
    }

    public Task<Stream> OpenRead(string relativePath, CancellationToken token = default)
    {
        var path = ExistingFilePath(relativePath);
        // The caller owns the returned stream and must dispose it.
        return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, CopyBufferBytes, useAsync: true));
    }

    /// <summary>
    /// ExistingFilePath runs before the read starts, so a bad or missing file throws from the call
    /// itself.
    /// </summary>
    public Task<byte[]> ReadBytes(string relativePath, CancellationToken token = default) =>
        File.ReadAllBytesAsync(ExistingFilePath(relativePath), token);

    public string? URLFor(string relativePath)
    {
        var key = FileKeys.RequirePlainRelativePath(relativePath);
        // Null for the root key, for a hidden path, or when no URL resolver was given.
        return key.Length != 0 && !HiddenFileRule.IsAnySegmentHidden(key) ? _urlResolver?.ToURL(key) : null;
    }

    public async Task<FileEntry> Upload(FileUpload upload, IProgress<FileTransferProgress>? progress = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(upload);

        var folder   = RequireVisibleFolder(upload.Folder, nameof(upload));
        // The hidden check runs on the cleaned name, so a name that becomes hidden after cleaning
        // is caught too.
        var fileName = SafeName.ForFile(upload.FileName);
        if (HiddenFileRule.IsHidden(fileName))
            throw new FileRefusedException(fileName + " is a name this store keeps hidden, so it cannot be uploaded.");

        var policy = _policySource.For(folder);
        // A declared size is preferred to the stream's remaining length, and either may be null.
        // The size is checked again as bytes arrive, so a declared size smaller than the content
        // is still caught.
        var size   = upload.SizeBytes ?? RemainingLengthOf(upload.Content);
        RefuseUnlessAllowed(policy, fileName, size);

        var target       = _paths.Resolve(folder);
        // Availability is checked before CreateDirectory, because CreateDirectory would otherwise
        // recreate a root or mount folder that has gone away.
        var folderFull   = RequireAvailableFolder(target);
        // The temp file is written in the destination folder itself, so the final move stays on one disk.
        var folderDisk   = Directory.CreateDirectory(WritePathOf(folderFull, target.RemainingPath)).FullName;
        // The GUID makes each upload's temp name distinct, so concurrent uploads into one folder
        // never share a temp file.
        var tempPath     = Path.Combine(folderDisk, $".upload-{Guid.NewGuid():N}.tmp");
        try
        {
            await WriteWithProgress(upload.Content, tempPath, fileName, size, policy, progress, token);
            var finalPath = policy.SameName == SameNameRule.Replace
                ? Replace(tempPath, WritePathOf(folderFull, RelativePath.Join(target.RemainingPath, fileName)))
                : MoveUnderFreeName(tempPath, folderFull, target.RemainingPath, fileName);
            return ToEntry(folder, new FileInfo(finalPath));
        }
        finally
        {
            DeleteQuietly(tempPath);
        }
    }

    public async Task<FileEntry> CopyInto(string sourceRelativePath, string destinationFolder, CancellationToken token = default)
    {
        var source = FileKeys.RequirePlainRelativePath(sourceRelativePath);
        if (source.Length == 0) throw new ArgumentException("Name the file to copy.", nameof(sourceRelativePath));
        // A hidden source, or one in a hidden folder, is refused, as Delete refuses it.
        // A source that is simply absent is reported as a FileNotFoundException.
        if (HiddenFileRule.IsAnySegmentHidden(source))
            throw new ArgumentException($"{source} is hidden, or sits in a hidden folder, and cannot be copied.", nameof(sourceRelativePath));
        var destination = RequireVisibleFolder(destinationFolder, nameof(destinationFolder));

        var mounts     = _paths.Mounts;
        var resolved   = _paths.Resolve(source, mounts);
        var sourceFull = LocalRootPaths.FullPathOf(RequireAvailableFolder(resolved), resolved.RemainingPath);
        if (!File.Exists(sourceFull)) throw new FileNotFoundException("The file to copy no longer exists.", source);

        // Copying a file into the folder it is already in would only produce a duplicate in place,
        // so it is refused.
        if (RelativePath.Parent(source).Equals(destination, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("That file is already in this folder.");

        var fileName = RelativePath.Name(source);
        RefuseUnlessAllowed(
            _policySource.For(destination),
            fileName,
            new FileInfo(sourceFull).Length);

        var destinationTarget = _paths.Resolve(destination, mounts);
        var destinationFull   = RequireAvailableFolder(destinationTarget);
        // Like Upload, the destination folder is created only after its root is confirmed
        // available. A copy always goes to a free name and never replaces a file, whatever the
        // folder's SameName rule. The token given to Task.Run can only stop the copy from
        // starting, not one already running.
        Directory.CreateDirectory(WritePathOf(destinationFull, destinationTarget.RemainingPath));

        // File.Copy is synchronous, so it runs off the request thread. No temp file is needed: the
        // source's size was already checked above.
        var copiedPath = await Task.Run(() => CopyUnderFreeName(sourceFull, destinationFull, destinationTarget.RemainingPath, fileName), token);
        return ToEntry(destination, new FileInfo(copiedPath));
    }

    public Task Delete(string relativePath, CancellationToken token = default)
    {
        var key = FileKeys.RequirePlainRelativePath(relativePath);
        if (key.Length == 0) throw new InvalidOperationException("The store's root folder is never deleted.");
        // A hidden entry, or anything inside a hidden folder, is never listed, so it is not deletable here either.
        if (HiddenFileRule.IsAnySegmentHidden(key)) throw new ArgumentException($"{key} is hidden, or sits in a hidden folder, and is not managed by this store.", nameof(relativePath));

        var resolved = _paths.Resolve(key);
        // The key naming a mount's own folder is refused. Files inside the mount can still be
        // deleted.
        if (resolved.Mount is not null && resolved.RemainingPath.Length == 0) throw new InvalidOperationException("A mounted folder is never deleted.");
        var fullPath = LocalRootPaths.FullPathOf(RequireAvailableFolder(resolved), resolved.RemainingPath);

        // A folder is refused, but an absent file is not an error: the delete simply does nothing.
        if (Directory.Exists(fullPath)) throw new InvalidOperationException($"{key} is a folder; only files are deleted.");
        if (File.Exists(fullPath)) File.Delete(fullPath);
        return Task.CompletedTask;
    }

    public Task EnsureFolder(string relativeFolder, CancellationToken token = default)
    {
        var folder   = RequireVisibleFolder(relativeFolder, nameof(relativeFolder));
        var resolved = _paths.Resolve(folder);
        Directory.CreateDirectory(WritePathOf(RequireAvailableFolder(resolved), resolved.RemainingPath));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every file is checked before the archive is started, so a file that no longer exists is reported as a
    /// <see cref="FileNotFoundException"/> before anything is written.
    /// </summary>
    public async Task WriteZip(IReadOnlyList<string> relativePaths, Stream destination, IProgress<FileTransferProgress>? progress = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(relativePaths);
        ArgumentNullException.ThrowIfNull(destination);

        var files = relativePaths
            .Select(path => RequireVisibleFile(path, nameof(relativePaths)))
            .ToList();
        var mounts = _paths.Mounts;
        var zipFiles = ZipEntryNames.For(files)
            .Select(entry => (entryName: entry.entryName, key: entry.key, file: new FileInfo(FullPathOfKey(entry.key, mounts))))
            .ToList();

        // For a list of tuples, FirstOrDefault returns a tuple whose file is null when no match
        // exists, so a null file here means every file was found.
        var missing = zipFiles.FirstOrDefault(file => !file.file.Exists);
        if (missing.file is not null) throw new FileNotFoundException("A file to zip no longer exists.", missing.key);

        // The total is summed once from the lengths read before writing. A file that grows while
        // being zipped makes the reported transferred count pass this total.
        var totalBytes  = zipFiles.Sum(file => file.file.Length);
        var transferred = 0L;
        // One buffer is reused for every entry, so memory stays at one chunk however many files
        // are zipped.
        var buffer      = new byte[CopyBufferBytes];

        // leaveOpen keeps the caller's stream usable after the archive is disposed and its central
        // directory is written. The caller still owns that stream.
        await using var archive = await ZipArchive.CreateAsync(destination, ZipArchiveMode.Create, leaveOpen: true, entryNameEncoding: null, token);
        foreach (var (entryName, _, info) in zipFiles)
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
            // Setting LastWriteTime to a year outside the DOS range throws, so such a file keeps
            // the entry's default time instead of failing the whole archive.
            if (info.LastWriteTime.Year is >= ZipDateMinimumYear and <= ZipDateMaximumYear)
                entry.LastWriteTime = info.LastWriteTime;

            // Like OpenRead, this handle shares Read and Delete, so zipping never blocks the store.
            await using var input  = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, CopyBufferBytes, useAsync: true);
            // An archive in Create mode allows one open entry stream at a time. Both streams are
            // disposed at the end of each pass, before the next entry is created.
            await using var output = await entry.OpenAsync(token);
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                transferred += read;
                // Progress is cumulative over all files but carries the current entry's name, so
                // the last report reads totalBytes of totalBytes.
                progress?.Report(new FileTransferProgress(entryName, transferred, totalBytes));
            }
        }
    }

    /// <summary>
    /// Writes the content to a new temp file, refusing it as soon as it grows past the policy's size limit.
    /// </summary>
    private static async Task WriteWithProgress(Stream content, string tempPath, string fileName, long? totalBytes, FilePolicy policy, IProgress<FileTransferProgress>? progress, CancellationToken token)
    {
        // CreateNew fails rather than overwrite if the temp name already exists.
        await using var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferBytes, useAsync: true);
        var buffer      = new byte[CopyBufferBytes];
        var transferred = 0L;
        int read;

        // Reported before the first read, so a caller sees the transfer announced as soon as it starts.
        progress?.Report(new FileTransferProgress(fileName, 0, totalBytes));

        while ((read = await content.ReadAsync(buffer, token)) > 0)
        {
            transferred += read;
            // The count is checked before the chunk is written, so the chunk that crosses the
            // limit never reaches the disk. With a 100,000 byte limit and a full 81,920 byte
            // buffer, the second read brings the count to 163,840 and is refused. Only 81,920
            // bytes were written to the temp file, which Upload's finally removes.
            if (policy.MaxBytes is { } max && transferred > max) throw new FileRefusedException(FilePolicyCheck.Check(policy, fileName, transferred).Reason!);

            await output.WriteAsync(buffer.AsMemory(0, read), token);
            progress?.Report(new FileTransferProgress(fileName, transferred, totalBytes));
        }

        // When the size was unknown up front, a final report gives the byte count as the total, so
        // a caller can show the transfer as complete.
        if (totalBytes is null) progress?.Report(new FileTransferProgress(fileName, transferred, transferred));
    }

    /// <summary>
    /// Moves the finished temp file onto the target, replacing any file of that name.
    /// </summary>
    private static string Replace(string tempPath, string targetPath)
    {
        // The temp file sits in the target folder, so this move is a rename on the same disk, and
        // overwrite replaces any existing file of that name.
        File.Move(tempPath, targetPath, overwrite: true);
        return targetPath;
    }

    /// <summary>The full path of a relative path under root, refused when it cannot be confined to root.</summary>
    private static string WritePathOf(string root, string relativePath)
    {
        if (!LocalRootPaths.TryFullPathOf(root, relativePath, out var fullPath)) throw new FileRefusedException(HiddenAliasRefusal);
        return fullPath;
    }

    /// <summary>Whether a folder-relative candidate name's full path stays inside its root, so a name computed from the name the caller supplied can never reach past the folder it was found in.</summary>
    private static bool TryCandidatePath(string root, string folder, string candidate, out string candidatePath) =>
        LocalRootPaths.TryFullPathOf(root, RelativePath.Join(folder, candidate), out candidatePath);

    /// <summary>Every candidate's full path is confined to its root; the existence test and the move follow the same candidate, so the two can never disagree about which name was taken.</summary>
    private static string MoveUnderFreeName(string tempPath, string root, string folder, string fileName)
    {
        foreach (var candidate in FreeNameCandidates.For(fileName))
        {
            // A candidate is skipped when it cannot be confined to the root, or when a file or a
            // folder already holds that name.
            if (!TryCandidatePath(root, folder, candidate, out var candidatePath) || File.Exists(candidatePath) || Directory.Exists(candidatePath)) continue;

            try
            {
                // With overwrite false, a file that appeared after the probe raises IOException
                // instead of being replaced. The catch below handles only the case where the name
                // is now taken. Any other IOException propagates.
                File.Move(tempPath, candidatePath, overwrite: false);
                return candidatePath;
            }
            catch (IOException) when (File.Exists(candidatePath) || Directory.Exists(candidatePath))
            {
                // Another upload won this name between the probe and the move; the next candidate is free to take.
            }
        }

        // Reached only when every candidate is taken or refused. The temp file is then removed by
        // Upload's finally.
        throw new IOException($"No free name for {fileName} in {folder} after {FreeNameCandidates.Attempts} attempts.");
    }

    private static string CopyUnderFreeName(string sourcePath, string root, string folder, string fileName)
    {
        foreach (var candidate in FreeNameCandidates.For(fileName))
        {
            if (!TryCandidatePath(root, folder, candidate, out var candidatePath) || File.Exists(candidatePath) || Directory.Exists(candidatePath)) continue;

            try
            {
                File.Copy(sourcePath, candidatePath, overwrite: false);
                return candidatePath;
            }
            catch (IOException) when (File.Exists(candidatePath) || Directory.Exists(candidatePath))
            {
                // Another copy, or an upload, won this name between the probe and the write: the next
                // candidate is free to take, exactly as for an upload.
            }
        }

        throw new IOException($"No free name for {fileName} in {folder} after {FreeNameCandidates.Attempts} attempts.");
    }

    /// <summary>
    /// Walks every subfolder below the folder, skipping hidden entries and links, and leaves a subfolder held
    /// by another mount to that mount's own walk.
    /// </summary>
    /// <param name="own">The mount the folder is listed as being in, or null at the store's root folder; an entry physically below another mounted folder is already claimed by that mount's own listing, so it is skipped here rather than returned twice.</param>
    private void Collect(DirectoryInfo directory, string relativeFolder, IReadOnlyList<FileMount> mounts, FileMount? own, List<FileEntry> files, CancellationToken token)
    {
        // Cancellation is checked once per folder, not per file.
        token.ThrowIfCancellationRequested();

        foreach (var entry in Entries(directory))
        {
            // A link is skipped outright, whether it points to a file or a folder, so nothing
            // outside the folder is reached through it.
            if (HiddenFileRule.IsHidden(entry.Name) || LocalRootPaths.IsLink(entry)) continue;
            if (entry is DirectoryInfo subfolder)
            {
                var child = RelativePath.Join(relativeFolder, subfolder.Name);
                // A subfolder held by another mount is skipped with its whole subtree, because
                // that mount's own walk returns it.
                if (LocalFolderResolver.IsHeldByAnother(child, mounts, own)) continue;
                // The owning mount passes down unchanged, since everything below this folder is
                // reached through the same mount.
                Collect(subfolder, child, mounts, own, files, token);
            }
            else if (entry is FileInfo file)
            {
                files.Add(ToEntry(relativeFolder, file));
            }
        }
    }

    private static FileEntry ToEntry(string relativeFolder, FileInfo file) => new(
        RelativePath.Join(relativeFolder, file.Name),
        file.Name,
        FileKindByExtension.Of(file.Name),
        file.Length,
        new DateTimeOffset(file.LastWriteTime));

    /// <summary>
    /// A folder that cannot be read lists as empty rather than failing the listing, and the reason is logged.
    /// The listing is taken whole rather than as a lazy enumeration.
    /// </summary>
    private IEnumerable<FileSystemInfo> Entries(DirectoryInfo directory)
    {
        try
        {
            // ToList forces the whole enumeration inside the try. A lazy sequence would throw its
            // IOException later, in the caller's loop, outside this catch.
            return directory.EnumerateFileSystemInfos().ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.AddWarningToErrorLog("The folder '" + directory.FullName + "' could not be read and lists as empty: " + ex.Message, LogMetaData.None);
            return [];
        }
    }

    /// <summary>
    /// Null when the folder has nothing that the listing could return: the store, or the mount a folder
    /// inside it comes off, has no chosen folder, the chosen folder is not there now, the folder is hidden,
    /// or it does not exist. A missing root or mount folder is logged unless <paramref name="quiet"/> is set.
    /// </summary>
    private DirectoryInfo? ListableDirectoryOf(string folder, LocalFolderTarget target, bool quiet)
    {
        if (target.BaseFolder is null)
        {
            if (!quiet) _logger.AddWarningToErrorLog("The folder '" + folder + "' lists as empty because no root folder is chosen for the file store.", LogMetaData.None);
            return null;
        }
        if (!Directory.Exists(target.BaseFolder))
        {
            if (!quiet) _logger.AddWarningToErrorLog(target.Mount is null
                ? $"The folder '{folder}' lists as empty because the root folder '{target.BaseFolder}' is not available."
                : $"The folder '{folder}' lists as empty because its folder '{target.BaseFolder}' is not available.", LogMetaData.None);
            return null;
        }
        // The root and mount checks come first, so a missing root is logged even when the folder
        // asked for is hidden.
        if (HiddenFileRule.IsAnySegmentHidden(folder)) return null;

        var directory = new DirectoryInfo(LocalRootPaths.FullPathOf(target.BaseFolder, target.RemainingPath));
        // A folder that does not exist is null without a log entry.
        return directory.Exists ? directory : null;
    }

    private string ExistingFilePath(string relativePath)
    {
        var key      = RequireVisibleFile(relativePath, nameof(relativePath));
        var fullPath = FullPathOfKey(key, _paths.Mounts);
        // File.Exists is false for a folder, so naming a folder reports FileNotFoundException.
        if (!File.Exists(fullPath)) throw new FileNotFoundException("The file does not exist.", key);
        return fullPath;
    }

    /// <summary>
    /// The absolute path a file key points at on disk, under the folder the key is reached through, which
    /// must be available. Used by ExistingFilePath and WriteZip.
    /// </summary>
    private string FullPathOfKey(string key, IReadOnlyList<FileMount> mounts)
    {
        var target = _paths.Resolve(key, mounts);
        return LocalRootPaths.FullPathOf(RequireAvailableFolder(target), target.RemainingPath);
    }

    /// <summary>
    /// The folder the resolved target lives on: the store's own root, or a mount's folder, and either one's
    /// own availability is what every operation reports against.
    /// </summary>
    private static string RequireAvailableFolder(LocalFolderTarget target)
    {
        var folder = target.BaseFolder ?? throw new InvalidOperationException("No root folder is chosen for the file store.");
        if (!Directory.Exists(folder)) throw new InvalidOperationException(target.Mount is null
            ? $"The file store's root folder '{folder}' is not available."
            : $"The folder '{folder}' for '{target.Mount.BinFolder}' is not available.");
        return folder;
    }

    /// <summary>
    /// A hidden folder is never created or uploaded to, since it is never listed. The folder may be hidden
    /// itself or sit inside a hidden folder.
    /// </summary>
    private static string RequireVisibleFolder(string relativeFolder, string parameterName)
    {
        // The root key passes, so EnsureFolder on the root only confirms the root exists.
        var key = FileKeys.RequirePlainRelativePath(relativeFolder, parameterName);
        if (HiddenFileRule.IsAnySegmentHidden(key)) throw new ArgumentException($"{key} is a hidden folder and is not managed by this store.", parameterName);
        return key;
    }

    /// <summary>
    /// Every path input that names a single file (read it, zip it) funnels through this, so
    /// no file-shaped input silently accepts the store's root folder key.
    /// </summary>
    private static string RequireVisibleFile(string relativePath, string parameterName)
    {
        var key = FileKeys.RequirePlainRelativePath(relativePath, parameterName);
        if (key.Length == 0) throw new ArgumentException("Name a file, not the store's root folder.", parameterName);
        if (HiddenFileRule.IsAnySegmentHidden(key)) throw new ArgumentException($"{key} is hidden, or sits in a hidden folder, and is not managed by this store.", parameterName);
        return key;
    }

    /// <summary>Checked from the name and size known before a byte is read, so a refused upload is refused before it costs a temp file.</summary>
    private static void RefuseUnlessAllowed(FilePolicy policy, string fileName, long? sizeBytes)
    {
        var verdict = FilePolicyCheck.Check(policy, fileName, sizeBytes);
        // If the verdict gives no reason, a generic one is used.
        if (!verdict.IsAllowed) throw new FileRefusedException(verdict.Reason ?? fileName + " is not allowed here.");
    }

    /// <summary>A remaining length is known only from a seekable stream; where it is not, the result is null rather than a guess. CanSeek is checked first because a stream that cannot seek reports Position and Length as unsupported.</summary>
    private static long? RemainingLengthOf(Stream content)
    {
        try
        {
            // For a 10,000 byte stream at position 4,000, the remaining length is 6,000. A stream
            // that says it can seek but still throws NotSupportedException gives null.
            return content.CanSeek ? content.Length - content.Position : null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A failed cleanup must not mask the outcome of the transfer: the worst case is a stray temp file,
    /// which is logged.
    /// </summary>
    private void DeleteQuietly(string path)
    {
        try
        {
            // After a successful move the temp file is already gone, so this is a no-op on the
            // success path.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.AddWarningToErrorLog("The upload's temporary file '" + path + "' could not be removed: " + ex.Message, LogMetaData.None);
        }
    }
}
