using System.IO.Compression;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.FilesContext.DataAccess.Archives;

namespace TELTATRO.FilesContext.DataAccess.AzureBlob;

// A file store whose files are the blobs in one container. A blob's name is the file's relative path after
// KeyPrefix, no prefix names the container root, no URL is ever built for a hidden file, and a folder that holds
// nothing has no presence of its own. A SAS URL is a ReadURLLifetime away.

public sealed class AzureBlobFileStore : IFileQueries, IFileCommands
{
    public AzureBlobFileStore(
        AzureBlobFileStoreOptions options,
        IFilePolicySource policySource,
        IErrorLogger logger,
        // The clock the SAS expiry is claimed from. TimeProvider.System when null.
        TimeProvider? timeProvider = null
    )
    :
        this(ContainerFrom(options), options, policySource, logger, timeProvider)
    {
    }

    // The seam a composition root can hand an already-built client through.
    public AzureBlobFileStore(
        BlobContainerClient container,
        AzureBlobFileStoreOptions options,
        IFilePolicySource policySource,
        IErrorLogger logger,
        // The clock the SAS expiry is claimed from. TimeProvider.System when null.
        TimeProvider? timeProvider = null
    )
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(options);

        _container = container;
        // A null KeyPrefix means the container root. The prefix is checked once here, and every
        // blob name is built on it.
        _keyPrefix = FileKeys.RequirePlainRelativePath(options.KeyPrefix ?? "", nameof(options.KeyPrefix));
        _isPublicContainer = options.IsPublicContainer;
        _readURLLifetime = options.ReadURLLifetime;
        _policySource = policySource;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    private readonly BlobContainerClient _container;
    private readonly string _keyPrefix;
    private readonly bool _isPublicContainer;
    private readonly TimeSpan _readURLLifetime;
    private readonly IFilePolicySource _policySource;
    private readonly IErrorLogger _logger;
    private readonly TimeProvider _time;

    /// <summary>
    /// Set by whichever read finished last and read by State on any thread; volatile makes that
    /// latest write visible. Only List, ListRecursive and Find set or clear it.
    /// </summary>
    private volatile bool _lastReadFailed;

    private const int CopyBufferBytes = 81920;
    private const string Delimiter = "/";

    // ZIP's date field can hold 1980 to 2107. A file outside that range zips at the zip time.
    private const int ZipDateMinimumYear = 1980;
    private const int ZipDateMaximumYear = 2107;

    private static readonly TimeSpan _copySourceLifetime = TimeSpan.FromHours(1);

    // Available means the container was read cleanly the last time it was asked for. That is all it can say.
    public FileStoreState State =>
        _lastReadFailed ? FileStoreState.Unavailable : FileStoreState.Available;

    public async Task<FileListing> List(string relativeFolder, CancellationToken token = default)
    {
        var folder = FileKeys.RequirePlainRelativePath(relativeFolder, nameof(relativeFolder));

        // A hidden folder is empty, narrowed or not. Checked ahead of the read: the folder is the user's to name.
        if (HiddenFileRule.IsAnySegmentHidden(folder))
        {
            return FileListing.Empty(folder);
        }

        var prefix = FolderPrefixOf(folder);
        var subFolders = new List<string>();
        var files = new List<FileEntry>();

        // Cancellation passes through the catch below. Every other failure lists as empty.
        try
        {
            await foreach (var item in _container.GetBlobsByHierarchyAsync(prefix: prefix, delimiter: Delimiter, cancellationToken: token))
            {
                if (item.IsPrefix)
                {
                    // The prefix comes back with its trailing delimiter. Under prefix files/docs/,
                    // the item files/docs/a/ yields a.
                    var childPath = item.Prefix[prefix.Length..].TrimEnd('/');

                    // A nested path still carries the delimiter after the trim and never becomes a child.
                    if (childPath.Length > 0
                        && !childPath.Contains('/')
                        && !HiddenFileRule.IsHidden(childPath))
                    {
                        subFolders.Add(childPath);
                    }
                }
                else if (item.IsBlob && ToEntry(item.Blob) is { } file)
                {
                    // Belt and braces: only files that sit directly in the folder.
                    if (RelativePath.Parent(file.RelativePath).Equals(folder, StringComparison.Ordinal))
                    {
                        files.Add(file);
                    }
                }
            }

            // A clean read clears an earlier failure, so State recovers without a restart.
            _lastReadFailed = false;
        }
        catch(Exception exception) when (exception is not OperationCanceledException)
        {
            // An unreadable container is logged, so it does not pass for an empty folder.
            NoteReadFailure(exception, $"The folder '{folder}' lists as empty because the blob container could not be read");

            return FileListing.Empty(folder);
        }

        return new FileListing(
            folder,
            subFolders
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            files
                .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
        );
    }

    public async Task<IReadOnlyList<FileEntry>> ListRecursive(string relativeFolder, CancellationToken token = default)
    {
        var folder = FileKeys.RequirePlainRelativePath(relativeFolder, nameof(relativeFolder));

        if (HiddenFileRule.IsAnySegmentHidden(folder))
        {
            return Array.Empty<FileEntry>();
        }

        var files = new List<FileEntry>();

        try
        {
            await foreach (var item in _container.GetBlobsAsync(prefix: FolderPrefixOf(folder), cancellationToken: token))
            {
                if (ToEntry(item) is { } file)
                {
                    files.Add(file);
                }
            }

            _lastReadFailed = false;
        }
        catch(Exception exception) when (exception is not OperationCanceledException)
        {
            NoteReadFailure(exception, $"The folder '{folder}' lists as empty because the blob container could not be read");

            return Array.Empty<FileEntry>();
        }

        return files
            .OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<FileEntry?> Find(string relativePath, CancellationToken token = default)
    {
        var path = FileKeys.RequirePlainRelativePath(relativePath, nameof(relativePath));

        // An empty path is the root, which is a folder and never a file.
        if (path.Length == 0 || HiddenFileRule.IsAnySegmentHidden(path))
        {
            return null;
        }

        // ArgumentException stays out of the catch, so a path that BlobFor refuses reaches the
        // caller and does not mark the store unavailable. Cancellation also passes through.
        try
        {
            var entry = await FindEntry(path, token);

            _lastReadFailed = false;

            return entry;
        }
        catch(Exception exception) when (exception is not OperationCanceledException
            && exception is not ArgumentException)
        {
            NoteReadFailure(exception, $"The file '{path}' was not found because the blob container could not be read");

            return null;
        }
    }

    public async Task<Stream> OpenRead(string relativePath, CancellationToken token = default)
    {
        var path = RequireVisibleFile(relativePath, nameof(relativePath));

        try
        {
            // With allowModifications false, the stream is tied to the blob as it was when opened.
            // A change while reading fails the read rather than mixing two versions.
            return await BlobFor(path).OpenReadAsync(new BlobOpenReadOptions(false), token);
        }
        catch (RequestFailedException exception) when (exception.Status == 404)
        {
            throw new FileNotFoundException("The file does not exist.", path, exception);
        }
    }

    public async Task<byte[]> ReadBytes(string relativePath, CancellationToken token = default)
    {
        using var content = await OpenRead(relativePath, token);
        using var buffer = new MemoryStream();

        await content.CopyToAsync(buffer, CopyBufferBytes, token);

        return buffer.ToArray();
    }

    public string? URLFor(string relativePath)
    {
        // An address never travels where the file hides: no URL rather than a link that does not open.
        var path = FileKeys.RequirePlainRelativePath(relativePath, nameof(relativePath));

        if (path.Length == 0 || HiddenFileRule.IsAnySegmentHidden(path))
        {
            return null;
        }

        var blob = BlobFor(path);

        // A public container's plain blob URI opens without signing and has no expiry.
        if (_isPublicContainer)
        {
            return blob.Uri.AbsoluteUri;
        }

        // Only a client built with the account key can sign a SAS, and an unsigned URI to a
        // private container would not open.
        if (!blob.CanGenerateSasUri)
        {
            return null;
        }

        return blob
            .GenerateSasUri(BlobSasPermissions.Read, _time.GetUtcNow().Add(_readURLLifetime))
            .AbsoluteUri;
    }

    public async Task<FileEntry> Upload(FileUpload upload, IProgress<FileTransferProgress>? progress = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(upload);

        var folder = RequireVisibleFolder(upload.Folder, nameof(upload));
        var fileName = SafeName.ForFile(upload.FileName);

        // The check runs on the name SafeName produced, which is the name the blob gets.
        if (HiddenFileRule.IsHidden(fileName))
        {
            throw new FileRefusedException($"{fileName} is a name this store keeps hidden, so it cannot be uploaded.");
        }

        var policy = _policySource.For(folder);
        // Null when the upload names no size and the stream cannot seek. The policy check then
        // runs without a size.
        var totalBytes = upload.SizeBytes ?? RemainingLengthOf(upload.Content);

        RefuseUnlessAllowed(policy, fileName, totalBytes);

        // Replace writes over the blob of that name in place.
        if (policy.SameName == SameNameRule.Replace)
        {
            return await UploadTo(
                RelativePath.Join(folder, fileName),
                upload.Content,
                totalBytes,
                policy,
                overwrite: true,
                progress,
                token
            );
        }

        // A seekable upload can be rewound for the next name after a lost race.
        var startPosition = upload.Content.CanSeek ? upload.Content.Position : (long?)null;

        foreach (var candidate in FreeNameCandidates.For(fileName))
        {
            var path = RelativePath.Join(folder, candidate);

            if ((await BlobFor(path).ExistsAsync(token)).Value)
            {
                continue;
            }

            try
            {
                return await UploadTo(path, upload.Content, totalBytes, policy, overwrite: false, progress, token);
            }
            catch (RequestFailedException exception) when (IsAlreadyThere(exception))
            {
                // Another file took the name between the check and the create. The next name is the retry.
                if (startPosition is null)
                {
                    // An unseekable stream was partly consumed by the lost attempt and cannot be
                    // sent again.
                    throw new IOException(
                        $"Another file named {candidate} arrived in {folder} at the same moment; upload it again.",
                        exception
                    );
                }

                upload.Content.Position = startPosition.Value;
            }
        }

        throw new IOException($"No free name for {fileName} in {folder} after {FreeNameCandidates.Attempts} attempts.");
    }

    public async Task<FileEntry> CopyInto(
        string sourceRelativePath,
        string destinationFolder,
        CancellationToken token = default)
    {
        var source = FileKeys.RequirePlainRelativePath(sourceRelativePath, nameof(sourceRelativePath));

        if (source.Length == 0)
        {
            throw new ArgumentException("Name the file to copy.", nameof(sourceRelativePath));
        }

        if (HiddenFileRule.IsAnySegmentHidden(source))
        {
            throw new ArgumentException($"{source} is hidden, or sits in a hidden folder, and cannot be copied.", nameof(sourceRelativePath));
        }

        var destination = RequireVisibleFolder(destinationFolder, nameof(destinationFolder));
        var sourceEntry = await FindEntry(source, token)
            ?? throw new FileNotFoundException("The file to copy no longer exists.", source);

        if (RelativePath.Parent(source).Equals(destination, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("That file is already in this folder.");
        }

        // The destination folder's rules judge the copy, using the source's name and recorded
        // size.
        RefuseUnlessAllowed(_policySource.For(destination), sourceEntry.Name, sourceEntry.SizeBytes);

        var sourceBlob = BlobFor(source);

        // The server fetches the source itself, so it is handed a short-lived read SAS where one can be signed.
        var sourceURI = sourceBlob.CanGenerateSasUri
            ? sourceBlob.GenerateSasUri(BlobSasPermissions.Read, _time.GetUtcNow().Add(_copySourceLifetime))
            : sourceBlob.Uri;

        foreach (var candidate in FreeNameCandidates.For(sourceEntry.Name))
        {
            var path = RelativePath.Join(destination, candidate);
            var blob = BlobFor(path);

            if ((await blob.ExistsAsync(token)).Value)
            {
                continue;
            }

            try
            {
                // IfNoneMatch * on the destination makes the copy fail with 409 or 412 when a blob
                // took the name after the ExistsAsync check.
                await (
                    await blob.StartCopyFromUriAsync(
                        sourceURI,
                        new BlobCopyFromUriOptions
                        {
                            DestinationConditions = new BlobRequestConditions { IfNoneMatch = ETag.All },
                        },
                        token
                    )
                ).WaitForCompletionAsync(token);

                // The server copies the source's type; the extension decides what a browser does with this one.
                var destinationHeaders = await blob.SetHttpHeadersAsync(
                    new BlobHttpHeaders { ContentType = FileContentType.Of(candidate) },
                    cancellationToken: token
                );

                // The size comes from the source entry. The time is the destination's, taken from
                // the header update that finishes the copy.
                return NewEntry(
                    path,
                    sourceEntry.SizeBytes,
                    destinationHeaders.Value.LastModified
                );
            }
            catch (RequestFailedException exception) when (IsAlreadyThere(exception))
            {
                // Another file took the name between the look-up and the copy; the next candidate is the retry.
            }
        }

        throw new IOException(
            $"No free name for {sourceEntry.Name} in {destination} after {FreeNameCandidates.Attempts} attempts."
        );
    }

    public async Task Delete(string relativePath, CancellationToken token = default)
    {
        var path = FileKeys.RequirePlainRelativePath(relativePath, nameof(relativePath));

        if (path.Length == 0)
        {
            throw new InvalidOperationException("The store's root folder is never deleted.");
        }

        if (HiddenFileRule.IsAnySegmentHidden(path))
        {
            throw new ArgumentException($"{path} is hidden, or sits in a hidden folder, and is not managed by this store.", nameof(relativePath));
        }

        // The blob goes with its snapshots; a name that holds no blob may still be a folder.
        if ((await BlobFor(path).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: token)).Value)
        {
            return;
        }

        // Reached only when no blob had that exact name. Any blob under path/ makes it a folder
        // and throws on the first item. When there is none, deleting a missing name is a silent
        // no-op.
        await foreach (var item in _container.GetBlobsAsync(prefix: FolderPrefixOf(path), cancellationToken: token))
        {
            _ = item;
            throw new InvalidOperationException($"{path} is a folder; only files are deleted.");
        }
    }

    // Nothing to create: a folder that holds a file is present through it, and an empty one has no presence to make.
    public Task EnsureFolder(string relativeFolder, CancellationToken token = default)
    {
        // Validation only: a hidden or malformed folder still throws.
        RequireVisibleFolder(relativeFolder, nameof(relativeFolder));

        return Task.CompletedTask;
    }

    public async Task WriteZip(
        IReadOnlyList<string> relativePaths,
        Stream destination,
        IProgress<FileTransferProgress>? progress = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(relativePaths);
        ArgumentNullException.ThrowIfNull(destination);

        // Every path is checked before any lookup or write, so a bad path fails before a byte
        // reaches destination.
        var paths = relativePaths.Select(path => RequireVisibleFile(path, nameof(relativePaths))).ToList();
        var files = new List<(string EntryName, FileEntry File)>();

        foreach (var (relativePath, entryName) in ZipEntryNames.For(paths))
        {
            var file = await FindEntry(relativePath, token)
                ?? throw new FileNotFoundException("A file to zip no longer exists.", relativePath);

            files.Add((entryName, file));
        }

        // Progress counts bytes across all entries against this sum of recorded sizes.
        var totalBytes = files.Sum(file => file.File.SizeBytes);
        var transferred = 0L;
        var buffer = new byte[CopyBufferBytes];

        // leaveOpen keeps the caller's stream open. Disposing the archive when the method ends
        // writes the central directory, so the zip is incomplete until this method returns.
        await using var archive = await ZipArchive.CreateAsync(destination, ZipArchiveMode.Create, leaveOpen: true, entryNameEncoding: null, cancellationToken: token);

        foreach (var (entryName, file) in files)
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);

            if (file.DateModified.Year is >= ZipDateMinimumYear and <= ZipDateMaximumYear)
            {
                entry.LastWriteTime = file.DateModified;
            }

            await using var input = await BlobFor(file.RelativePath).OpenReadAsync(new BlobOpenReadOptions(false), token);
            // Both streams are disposed at the end of each pass, before the next CreateEntry. In
            // Create mode a ZipArchive allows only one open entry at a time.
            await using var output = await entry.OpenAsync(token);

            int read;

            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), token);

                transferred += read;

                progress?.Report(new FileTransferProgress(entryName, transferred, totalBytes));
            }
        }
    }

    private async Task<FileEntry> UploadTo(
        string path,
        Stream content,
        long? totalBytes,
        FilePolicy policy,
        bool overwrite,
        IProgress<FileTransferProgress>? progress,
        CancellationToken token)
    {
        var blob = BlobFor(path);
        var fileName = RelativePath.Name(path);
        // MaxBytes is enforced while streaming. This also covers an upload whose size could not be
        // checked in advance.
        var limited = new LimitedReadStream(content, policy.MaxBytes);

        var report = progress is null
            ? null
            : new TransferProgressReporter(fileName, totalBytes, progress);

        var options = new BlobUploadOptions
        {
            // IfNoneMatch * commits only when the name is free: the existence check above was a fast path.
            Conditions = overwrite ? null : new BlobRequestConditions { IfNoneMatch = ETag.All },
            HttpHeaders = new BlobHttpHeaders { ContentType = FileContentType.Of(fileName) },
            ProgressHandler = report,
        };

        progress?.Report(new FileTransferProgress(fileName, 0, totalBytes));

        Response<BlobContentInfo> uploaded;

        // Only a failure that comes with the size limit tripped becomes a refusal, using the
        // policy's reason for the bytes actually read. Any other failure propagates unchanged.
        try
        {
            uploaded = await blob.UploadAsync(limited, options, token);
        }
        catch (Exception exception) when (limited.LimitExceeded)
        {
            throw new FileRefusedException(
                FilePolicyCheck.Check(policy, fileName, limited.BytesRead).Reason
                    ?? exception.Message
            );
        }

        // Without a known total, the reports so far had no denominator. This final report gives
        // the bytes read as the total, so a listener sees completion.
        if (totalBytes is null)
        {
            progress?.Report(new FileTransferProgress(fileName, limited.BytesRead, limited.BytesRead));
        }

        return NewEntry(
            path,
            limited.BytesRead,
            uploaded.Value.LastModified
        );
    }

    private async Task<FileEntry?> FindEntry(string path, CancellationToken token)
    {
        var blobName = BlobFor(path).Name;

        // A listing matches by prefix, so b.txt would find b.txt.bak too; the look-up matches the name exactly.
        await foreach (var item in _container.GetBlobsByHierarchyAsync(prefix: blobName, delimiter: Delimiter, cancellationToken: token))
        {
            if (item.IsBlob && item.Blob.Name.Equals(blobName, StringComparison.Ordinal))
            {
                return ToEntry(item.Blob);
            }
        }

        return null;
    }

    // The one place a path becomes a blob client; both checks keep it under the store prefix.
    private BlobClient BlobFor(string path)
    {
        var blobName = BlobNameOf(path);

        if (!FileKeys.IsPlainPathUnder(_keyPrefix, blobName))
        {
            throw new ArgumentException("The path must be relative to the store root and must not climb out of it.", nameof(path));
        }

        var blob = _container.GetBlobClient(blobName);

        // A second check on the address the client built: if it is not under this container and this prefix,
        // no client is returned.
        if (!FileKeys.IsBuiltAddressUnder(blob.Uri, _container.Name, _keyPrefix))
        {
            throw new ArgumentException("The path must be relative to the store root and must not climb out of it.", nameof(path));
        }

        return blob;
    }

    // The blob that names a relative path: the path joined after the store's prefix.
    private string BlobNameOf(string path)
    {
        if (_keyPrefix.Length == 0)
        {
            return path;
        }

        // With prefix files, docs/a.txt becomes files/docs/a.txt, and the root becomes files
        // itself.
        return path.Length == 0 ? _keyPrefix : _keyPrefix + '/' + path;
    }

    // A listing folder's blob folder: no prefix for the store root, the prefix's own blob folder for one inside it.
    private string FolderPrefixOf(string folder)
    {
        var blobName = BlobNameOf(folder);

        // files/docs becomes files/docs/, so a sibling such as files/docs2 is not matched. With no
        // prefix, the root is the empty prefix, which is the whole container.
        return blobName.Length == 0 ? "" : blobName + Delimiter;
    }

    // The file a blob names: the store prefix comes off the name, then the tests.
    private FileEntry? ToEntry(BlobItem blob)
    {
        // Including the delimiter in the test keeps a blob such as filesX/a out of a store whose
        // prefix is files.
        if (_keyPrefix.Length > 0 && !blob.Name.StartsWith(_keyPrefix + Delimiter, StringComparison.Ordinal))
        {
            return null;
        }

        var path = _keyPrefix.Length == 0
            ? blob.Name
            : blob.Name[(_keyPrefix.Length + 1)..];

        // A name that is empty, not plain, or not already in normal form is skipped. Every listed
        // path therefore maps back through BlobFor to this same blob.
        if (path.Length == 0
            || !FileKeys.IsPlainRelativePath(path)
            || RelativePath.Normalize(path) != path
            || HiddenFileRule.IsAnySegmentHidden(path))
        {
            return null;
        }

        // A missing length reads as 0. A missing time reads as MinValue, whose year falls outside
        // the zip range, so such a file zips at the zip time.
        return NewEntry(path, blob.Properties.ContentLength ?? 0, blob.Properties.LastModified ?? DateTimeOffset.MinValue);
    }

    private static FileEntry NewEntry(string path, long sizeBytes, DateTimeOffset dateModified)
    {
        var name = RelativePath.Name(path);

        return new FileEntry(
            path,
            name,
            FileKindByExtension.Of(name),
            sizeBytes,
            dateModified
        );
    }

    private void NoteReadFailure(Exception exception, string what)
    {
        _lastReadFailed = true;

        _logger.AddWarningToErrorLog($"{what} ({_container.Name}): {exception.Message}", LogMetaData.None);
    }

    // The optimistic commit's "a blob with that name won now" shows as 409 and its race path as 412.
    private static bool IsAlreadyThere(RequestFailedException exception) =>
        exception.Status is 409 or 412;

    private static BlobContainerClient ContainerFrom(AzureBlobFileStoreOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // ContainerFrom runs in the chained constructor call, before any constructor body, so
        // options is checked here as well.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ConnectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ContainerName);

        return new BlobContainerClient(options.ConnectionString, options.ContainerName);
    }

    private static string RequireVisibleFolder(string? relativeFolder, string parameterName)
    {
        var folder = FileKeys.RequirePlainRelativePath(relativeFolder, parameterName);

        if (HiddenFileRule.IsAnySegmentHidden(folder))
        {
            throw new ArgumentException($"{folder} is a hidden folder and is not managed by this store.", parameterName);
        }

        return folder;
    }

    private static string RequireVisibleFile(string? relativePath, string parameterName)
    {
        var path = FileKeys.RequirePlainRelativePath(relativePath, parameterName);

        if (path.Length == 0)
        {
            throw new ArgumentException("Name a file, not the store's root folder.", parameterName);
        }

        if (HiddenFileRule.IsAnySegmentHidden(path))
        {
            throw new ArgumentException($"{path} is hidden, or sits in a hidden folder, and is not managed by this store.", parameterName);
        }

        return path;
    }

    private static void RefuseUnlessAllowed(FilePolicy policy, string fileName, long? sizeBytes)
    {
        var verdict = FilePolicyCheck.Check(policy, fileName, sizeBytes);

        if (!verdict.IsAllowed)
        {
            throw new FileRefusedException(verdict.Reason ?? $"{fileName} is not allowed here.");
        }
    }

    private static long? RemainingLengthOf(Stream content)
    {
        try
        {
            // Length or Position can still throw NotSupportedException; that also reads as size
            // unknown.
            return content.CanSeek ? content.Length - content.Position : null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}
