using System.Diagnostics.CodeAnalysis;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Keys;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.DataAccess.LocalPath;

/// <summary>Watches a local file store and reports every change, with paths in the store's location-free form (see <see cref="RelativePath"/>).</summary>
/// <remarks>
/// The root folder and every distinct mount folder are watched recursively. A change is
/// reported as the store-relative folder that holds the changed entry, once no further
/// change to that folder has arrived for <see cref="DebounceMilliseconds"/>. A folder that
/// appears is reported itself as well and, where <see cref="WalkNewFolders"/> is on, the
/// folders beneath it are walked and reported too.
///
/// The folder above each watched folder is watched non-recursively, so the slot is opened
/// again when its folder is removed or renamed away. A folder that is missing is looked for
/// again after <see cref="RetryMilliseconds"/>.
/// </remarks>
public sealed class LocalPathChangeWatcher : IFileChangeSource, IDisposable
{
    /// <summary>
    /// A larger buffer makes the lost-events Error, which OnError handles by reopening the slot,
    /// less frequent.
    /// </summary>
    private const int InternalBufferBytes = 65536;

    private const int MaxWalkDepth = 8;

    private const int MaxWalkFolders = 500;

    // One level at a time, skipping folders that cannot be read.
    private static readonly EnumerationOptions SubfolderListing = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false
    };

    private sealed class WatchSlot(string binPrefix, string folder, bool isRoot)
    {
        public string BinPrefix { get; } = binPrefix;

        public string Folder { get; } = folder;

        /// <summary>The stored root itself; every other slot watches a mount folder.</summary>
        public bool IsRoot { get; } = isRoot;

        public string Label => IsRoot ? "root folder" : "folder for '" + BinPrefix + "'";

        public FileSystemWatcher? Watcher { get; set; }

        /// <remarks>The folder above <see cref="Folder"/>, watched so a deleted folder is noticed; null when the folder has no parent folder or it could not be watched.</remarks>
        public FileSystemWatcher? ParentWatcher { get; set; }

        public bool IsMissing { get; set; }

        public bool IsFaulted { get; set; }
    }

    /// <summary>Waits this long after a change before reporting it, then restarts the wait for any further change to the same folder.</summary>
    public int DebounceMilliseconds { get; init; } = 500;

    /// <summary>How long to wait before looking again for a folder that was missing.</summary>
    public int RetryMilliseconds { get; init; } = 10_000;

    /// <remarks>
    /// Walking a newly appeared folder for a write that raced it. .NET's Windows watcher
    /// reports every folder under the root already, so the walk repeats what it delivers and
    /// is on by default only where it does not.
    /// </remarks>
    internal bool WalkNewFolders { get; init; } = !OperatingSystem.IsWindows();

    /// <remarks>A seam for tests; production reads one level of the folder tree.</remarks>
    internal Func<string, IEnumerable<string>> ListSubfolders { get; init; } = folderPath =>
        Directory.EnumerateDirectories(folderPath, "*", SubfolderListing);

    private readonly IFileRootLocation _location;

    private readonly IFileMountLocations? _mountLocations;

    private readonly LocalFolderResolver _paths;

    private readonly IErrorLogger _logger;

    private readonly TimeProvider _time;

    private readonly object _gate = new();

    /// <summary>
    /// Keys are compared ignoring case, so two events that differ only in case share one quiet
    /// period.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _pendingByFolder =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _walkedFolders = new(StringComparer.OrdinalIgnoreCase);

    // Not readonly: a root change re-opens the full set from the current location.
    private IReadOnlyList<WatchSlot> _slots = Array.Empty<WatchSlot>();

    private IReadOnlyList<string> _mountBins = Array.Empty<string>();

    private ITimer? _retryTimer;

    private object? _retryToken;

    private bool _started;

    private bool _disposed;

    private int _rootGeneration;

    /// <summary>
    /// Volatile, so State can be read without taking _gate.
    /// </summary>
    private volatile FileWatchState _state;

    /// <remarks>Faulted if any slot could not be watched, Watching if any slot is open, otherwise Off.</remarks>
    public FileWatchState State => _state;

    /// <summary>Raised, after a quiet period, with the store-relative folder whose contents changed; a newly appeared folder is also reported itself.</summary>
    public event Action<string>? Changed;

    /// <summary>The watcher for a mount's folder, or null when none is open; a seam for events the test host cannot deliver.</summary>
    internal FileSystemWatcher? WatcherFor(string binFolder)
    {
        // _slots is replaced under _gate, so it is read under the same lock.
        lock (_gate)
        {
            return SlotFor(binFolder)?.Watcher;
        }
    }

    /// <summary>The watcher for the folder above a mount's folder, or null when none is open; a seam for events the test host cannot deliver.</summary>
    internal FileSystemWatcher? ParentWatcherFor(string binFolder)
    {
        lock (_gate)
        {
            return SlotFor(binFolder)?.ParentWatcher;
        }
    }

    public LocalPathChangeWatcher(
        IFileRootLocation location,
        IErrorLogger logger,
        TimeProvider? timeProvider = null)
    {
        _location = location;
        // Mounts are optional; without IFileMountLocations only the root slot is opened.
        _mountLocations = location as IFileMountLocations;
        _paths = new LocalFolderResolver(location);
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    public void Start()
    {
        lock (_gate)
        {
            // Start takes effect once; after Dispose it does nothing.
            if (_disposed || _started)
            {
                return;
            }

            _started = true;
            _location.Changed += OnRootChanged;

            if (_mountLocations is not null)
            {
                _mountLocations.MountsChanged += OnMountsChanged;
            }

            OpenAll();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _location.Changed -= OnRootChanged;

            if (_mountLocations is not null)
            {
                _mountLocations.MountsChanged -= OnMountsChanged;
            }

            // Everything is torn down under the lock, so no event handler or timer callback runs
            // against a half-disposed watcher.
            DetachAll();
            CancelRetry();
            CancelAllPending();
            _state = FileWatchState.Off;
        }
    }

    private void OnRootChanged(string root) => ReopenEverything();

    private void OnMountsChanged() => ReopenEverything();

    /// <summary>Re-opens the root slot and every mount slot from the current location, cancelling pending walks that belong to the replaced state.</summary>
    private void ReopenEverything()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Every event, walk and schedule carries the generation it started in. Bumping it here
            // makes any of them still in flight from the old slots drop their reports.
            _rootGeneration++;
            // Pending notifications belong to the replaced slots, so they are cancelled before the
            // new ones open and never fire.
            CancelAllPending();
            OpenAll();
        }
    }

    private WatchSlot? SlotFor(string binFolder)
    {
        string target = RelativePath.Normalize(binFolder);
        return _slots.FirstOrDefault(slot =>
            slot.BinPrefix.Equals(target, StringComparison.OrdinalIgnoreCase));
    }

    /// <remarks>The root slot is added only when the root resolves to a folder; mount slots follow, one per distinct bin folder.</remarks>
    private void OpenAll()
    {
        // The old slots' watchers are detached before _slots is replaced, so none of them is left
        // running unreferenced.
        DetachAll();

        List<WatchSlot> slots = new();

        string? rootFolder = _paths.Root;
        if (rootFolder is not null)
        {
            // The root's BinPrefix is empty, so its keys are the plain paths relative to the root.
            slots.Add(new WatchSlot(string.Empty, rootFolder, isRoot: true));
        }

        // Bin folders are compared after normalising and ignoring case. When two mounts share one,
        // only the first is watched.
        slots.AddRange(_paths.Mounts
            .DistinctBy(mount => RelativePath.Normalize(mount.BinFolder), StringComparer.OrdinalIgnoreCase)
            .Select(mount => new WatchSlot(
                RelativePath.Normalize(mount.BinFolder),
                mount.FullPath,
                isRoot: false)));

        _slots = slots;
        // Kept so VisibleKey can drop root events that fall inside a mounted folder.
        _mountBins = slots.Where(slot => !slot.IsRoot).Select(slot => slot.BinPrefix).ToList();

        foreach (WatchSlot slot in slots)
        {
            OpenSlot(slot);
        }

        Settle();
    }

    /// <remarks>
    /// Detaches any watchers the slot holds first, so a slot can be opened again after its
    /// events were lost. A folder that does not exist is marked missing for the retry.
    /// </remarks>
    private void OpenSlot(WatchSlot slot)
    {
        DetachSlot(slot);
        slot.IsMissing = false;
        slot.IsFaulted = false;

        // A missing folder gets no watchers; Settle arms the retry for it.
        if (!Directory.Exists(slot.Folder))
        {
            slot.IsMissing = true;
            return;
        }

        try
        {
            var watcher = new FileSystemWatcher(slot.Folder)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = InternalBufferBytes,
                // Size and LastWrite are what a write into an existing file reports.
                NotifyFilter = NotifyFilters.FileName
                    | NotifyFilters.DirectoryName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite
            };

            watcher.Created += OnFileEvent;
            watcher.Changed += OnFileEvent;
            watcher.Deleted += OnFileEvent;
            watcher.Renamed += OnRenamed;
            watcher.Error += OnError;
            // Held by the slot before it is enabled, so DetachSlot releases it even when enabling throws.
            slot.Watcher = watcher;
            watcher.EnableRaisingEvents = true;

            WatchParentForRemoval(slot);
        }
        catch (Exception exception)
        {
            // The retry timer looks only for missing slots, so a faulted slot stays faulted until
            // OnRootChanged, OnMountsChanged or a watcher error opens it again.
            slot.IsFaulted = true;
            _logger.AddToErrorLog(exception,
                "The file store's " + slot.Label + " could not be watched; changes will not appear until the folder is chosen again.");
        }
    }

    /// <summary>
    /// Ends in Faulted over Watching over Off, so one such slot never hides behind another,
    /// schedules a retry while any slot is missing, and cancels it otherwise.
    /// </summary>
    private void Settle()
    {
        _state = _slots.Any(slot => slot.IsFaulted)
            ? FileWatchState.Faulted
            : _slots.Any(slot => slot.Watcher is not null)
                ? FileWatchState.Watching
                : FileWatchState.Off;

        // Cancelled first, so there is never more than one retry timer; a new one is armed only
        // while a folder is still missing.
        CancelRetry();

        if (_slots.Any(slot => slot.IsMissing))
        {
            ScheduleRetry();
        }
    }

    /// <summary>
    /// Watches the folder above a slot's folder, non-recursively, so the slot is opened again
    /// when its folder is removed or renamed away.
    /// </summary>
    private void WatchParentForRemoval(WatchSlot slot)
    {
        // Trimming first makes a folder given with a trailing separator yield its real parent:
        // "/data/store/" trimmed is "/data/store", whose parent is "/data". For a drive or
        // file-system root the parent is null or empty, and no parent watcher is opened.
        string? parentFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(slot.Folder));

        if (string.IsNullOrEmpty(parentFolder))
        {
            return;
        }

        try
        {
            var parent = new FileSystemWatcher(parentFolder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.DirectoryName
            };

            parent.Deleted += OnParentEntryGone;
            parent.Renamed += OnParentEntryRenamed;
            parent.Error += OnParentError;
            // Held by the slot before it is enabled, so DetachSlot releases it even when enabling throws.
            slot.ParentWatcher = parent;
            parent.EnableRaisingEvents = true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            _logger.AddWarningToErrorLog(
                "The folder above the file store's " + slot.Label + " could not be watched, so a deleted folder may go unnoticed on this platform: " + exception.Message);
        }
    }

    private void OnParentEntryGone(object sender, FileSystemEventArgs e) =>
        ReopenWhenEntryIsTheFolder(sender, e.Name);

    /// <remarks>The folder's own removal shows up as its old name leaving the directory.</remarks>
    private void OnParentEntryRenamed(object sender, RenamedEventArgs e) =>
        ReopenWhenEntryIsTheFolder(sender, e.OldName);

    private void OnParentError(object sender, ErrorEventArgs e)
    {
        lock (_gate)
        {
            if (_disposed || _slots.FirstOrDefault(slot => ReferenceEquals(slot.ParentWatcher, sender)) is not WatchSlot slot)
            {
                return;
            }

            _logger.AddToErrorLog(e.GetException(),
                "The watcher on the folder above the file store's " + slot.Label + " lost events and was started again.");
            OpenSlot(slot);
            Settle();
        }
    }

    /// <summary>Case-insensitive on the platforms whose file names are, sensitive elsewhere.</summary>
    private static StringComparison FolderNameComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <remarks>Only an entry with the watched folder's own name opens the slot again; a sibling's removal has no bearing on it.</remarks>
    private void ReopenWhenEntryIsTheFolder(object sender, string entryName)
    {
        lock (_gate)
        {
            if (_disposed
                || _slots.FirstOrDefault(slot => ReferenceEquals(slot.ParentWatcher, sender)) is not WatchSlot slot)
            {
                return;
            }

            string folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(slot.Folder));

            // The parent watcher is not recursive, so an entry name is always a direct child of
            // the parent folder.
            if (!string.Equals(entryName, folderName, FolderNameComparison))
            {
                return;
            }

            // The folder is usually gone by now, so OpenSlot marks it missing and Settle arms the
            // retry that picks it up when it reappears.
            OpenSlot(slot);
            Settle();
        }
    }

    /// <summary>
    /// Arms a single look for missing folders; <see cref="Settle"/> arms it again while any
    /// folder is still missing.
    /// </summary>
    private void ScheduleRetry()
    {
        // A fresh token per timer lets OnRetryDue tell a cancelled or replaced timer from the
        // current one.
        var token = new object();
        _retryToken = token;
        _retryTimer = _time.CreateTimer(
            OnRetryDue,
            token,
            TimeSpan.FromMilliseconds(RetryMilliseconds),
            Timeout.InfiniteTimeSpan);
    }

    private void OnRetryDue(object? token)
    {
        lock (_gate)
        {
            // A timer that fired after it was cancelled or replaced no longer holds the current token.
            if (_disposed || !ReferenceEquals(token, _retryToken))
            {
                return;
            }

            foreach (WatchSlot slot in _slots.Where(slot => slot.IsMissing).ToList())
            {
                OpenSlot(slot);
            }

            Settle();
        }
    }

    private void CancelRetry()
    {
        _retryTimer?.Dispose();
        _retryTimer = null;
        _retryToken = null;
    }

    /// <remarks>Idempotent, so neither a rebuild nor dispose double-detaches a watcher OpenSlot already handled.</remarks>
    private void DetachAll()
    {
        foreach (WatchSlot slot in _slots)
        {
            DetachSlot(slot);
        }
    }

    private void DetachSlot(WatchSlot slot)
    {
        FileSystemWatcher? parent = slot.ParentWatcher;

        if (parent is not null)
        {
            parent.EnableRaisingEvents = false;
            parent.Deleted -= OnParentEntryGone;
            parent.Renamed -= OnParentEntryRenamed;
            parent.Error -= OnParentError;
            parent.Dispose();
            slot.ParentWatcher = null;
        }

        FileSystemWatcher? watcher = slot.Watcher;

        if (watcher is null)
        {
            return;
        }

        watcher.EnableRaisingEvents = false;
        watcher.Created -= OnFileEvent;
        watcher.Changed -= OnFileEvent;
        watcher.Deleted -= OnFileEvent;
        watcher.Renamed -= OnRenamed;
        watcher.Error -= OnError;
        watcher.Dispose();
        slot.Watcher = null;
    }

    /// <remarks>
    /// Reports the folder that holds the changed entry; a folder that was created is also
    /// reported itself and walked.
    /// </remarks>
    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        // The generation is read under the lock together with the slot. A rebuild between this
        // check and Schedule makes Schedule drop the report.
        if (!IsCurrent(sender, out WatchSlot? slot, out int generation))
        {
            return;
        }

        // A change to a folder's own attributes says nothing about the files in it.
        if (e.ChangeType == WatcherChangeTypes.Changed && Directory.Exists(e.FullPath))
        {
            return;
        }

        Note(slot, e.FullPath, generation);

        // A folder already gone again by now is reported as a change but neither reported itself
        // nor walked.
        if (e.ChangeType == WatcherChangeTypes.Created && Directory.Exists(e.FullPath))
        {
            NoteNewFolder(slot, e.FullPath, generation);
        }
    }

    /// <remarks>Both the old and the new path are reported.</remarks>
    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        if (!IsCurrent(sender, out WatchSlot? slot, out int generation))
        {
            return;
        }

        Note(slot, e.OldFullPath, generation);
        Note(slot, e.FullPath, generation);
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        lock (_gate)
        {
            if (_disposed || _slots.FirstOrDefault(slot => ReferenceEquals(slot.Watcher, sender)) is not WatchSlot slot)
            {
                return;
            }

            _logger.AddToErrorLog(e.GetException(),
                "The file store's " + slot.Label + " watcher lost events and was started again.");
            // Events lost before the error are not replayed. Reopening only resumes watching from
            // now on.
            OpenSlot(slot);
            Settle();
        }
    }

    /// <remarks>
    /// Checked under the same lock a rebuild also takes, so an event either finishes
    /// before the rebuild detaches the watcher or arrives after and is ignored. The
    /// generation is read in the same critical section so a scheduled walk can be checked
    /// for staleness without taking the lock again.
    /// </remarks>
    private bool IsCurrent(object sender, [NotNullWhen(true)] out WatchSlot? slot, out int generation)
    {
        lock (_gate)
        {
            generation = _rootGeneration;

            // Matched by reference, so an event from a watcher that has already been detached
            // finds no slot.
            slot = _slots.FirstOrDefault(candidate => ReferenceEquals(candidate.Watcher, sender));

            return !_disposed && slot is not null;
        }
    }

    private void Note(WatchSlot slot, string fullPath, int generation)
    {
        if (VisibleKey(slot, fullPath) is not string key)
        {
            return;
        }

        // The reported key is the folder that holds the entry, not the entry itself.
        Schedule(RelativePath.Parent(key), generation);
    }

    /// <remarks>
    /// Reports the folder itself and, where <see cref="WalkNewFolders"/> is on, walks the
    /// folders beneath it unless it was already walked within the current quiet period.
    /// </remarks>
    private void NoteNewFolder(WatchSlot slot, string folderPath, int generation)
    {
        // A folder that fails the visibility rule is neither reported nor walked: its contents are hidden too.
        if (NoteFolder(slot, folderPath, generation) is not string key)
        {
            return;
        }

        if (WalkNewFolders && !WasWalkedThisWindow(key))
        {
            WalkNewFolder(slot, folderPath, key, generation);
        }
    }

    /// <remarks>
    /// Iterative and bounded in folders and depth; past the bound the deeper folders go
    /// unwalked and a warning is logged once.
    /// </remarks>
    private void WalkNewFolder(WatchSlot slot, string newFolderPath, string newKey, int generation)
    {
        // Starts at 1 because the new folder was already reported by NoteFolder before the walk
        // began.
        int walked = 1; // the folder itself
        bool bounded = false;
        var pending = new Stack<(string FullPath, string Key, int Depth)>();
        pending.Push((newFolderPath, newKey, 0));

        // A rebuild or dispose during the walk stops it before the next folder is read. Schedule
        // would drop its reports anyway, but this avoids the reads.
        while (pending.Count > 0 && IsCurrentGeneration(generation))
        {
            (string folderPath, string folderKey, int depth) = pending.Pop();

            List<string> children;

            try
            {
                // Takes one child more than the room left, so an overflow shows up as a child that
                // hits the bound. For example, with walked at 1 there is room for 499 more; 500
                // are taken, and the last one reaches the bound and logs the warning.
                children = ListSubfolders(folderPath)
                    .Where(child => !HiddenFileRule.IsHidden(Path.GetFileName(child)))
                    .Take(MaxWalkFolders - walked + 1)
                    .ToList();
            }
            catch (DirectoryNotFoundException)
            {
                continue; // removed again already; its Deleted event names it
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.AddWarningToErrorLog(
                    "The new folder '" + folderPath + "' could not be read in full, so a file written into it a moment after it was created may go unnoticed: " +
                    exception.Message);
                continue;
            }

            // Marked only once the listing has succeeded. A folder that could not be read stays
            // unmarked, so a later Created event can walk it again.
            MarkWalked(folderKey, generation);

            foreach (string childPath in children)
            {
                // The depth bound applies to the children of a folder at MaxWalkDepth; the folder
                // bound counts every folder noted so far, including the new folder itself.
                if (depth >= MaxWalkDepth || walked >= MaxWalkFolders)
                {
                    // Logged at most once per walk, however many children hit the bound.
                    if (!bounded)
                    {
                        _logger.AddWarningToErrorLog(
                            $"The new folder '{newFolderPath}' holds more than {MaxWalkFolders} folders or goes deeper than {MaxWalkDepth} levels, so a file written into the deeper ones a moment after they were created may go unnoticed.");
                    }

                    bounded = true;

                    // Only the depth bound was hit, so the rest of this folder's children are
                    // skipped but other pending folders are still popped.
                    if (walked < MaxWalkFolders)
                    {
                        break; // shallower folders still get walked within the bound
                    }

                    // The folder bound is spent, so no further folder can be noted and the walk
                    // ends.
                    return;
                }

                if (NoteFolder(slot, childPath, generation) is string childKey)
                {
                    walked++;
                    pending.Push((childPath, childKey, depth + 1));
                }
            }
        }
    }

    /// <summary>Reports a folder's store key and schedules its notification; null when the folder fails the visibility rule and is ignored entirely.</summary>
    private string? NoteFolder(WatchSlot slot, string folderPath, int generation)
    {
        if (VisibleKey(slot, folderPath) is not string key)
        {
            return null;
        }

        Schedule(key, generation);
        return key;
    }

    private bool IsCurrentGeneration(int generation)
    {
        lock (_gate)
        {
            return !_disposed && generation == _rootGeneration;
        }
    }

    private bool WasWalkedThisWindow(string key)
    {
        lock (_gate)
        {
            return _walkedFolders.Contains(key);
        }
    }

    private void MarkWalked(string key, int generation)
    {
        lock (_gate)
        {
            // Marks only while a notification for the folder is pending in this generation. That
            // pending entry is what clears the mark when it is raised; a mark made without one
            // would never be cleared and would block later walks.
            if (!_disposed && generation == _rootGeneration && _pendingByFolder.ContainsKey(key))
            {
                _walkedFolders.Add(key);
            }
        }
    }

    /// <remarks>Null for the root itself, a path that cannot be read under the slot's folder, a hidden path, or a root path that a mount covers.</remarks>
    private string? VisibleKey(WatchSlot slot, string fullPath)
    {
        string relativePath;

        try
        {
            relativePath = LocalRootPaths.RelativeTo(slot.Folder, fullPath);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            _logger.AddWarningToErrorLog(
                $"A change to '{fullPath}' was ignored because the path could not be read as a path under the {slot.Label}: {exception.Message}");
            return null;
        }

        // A hidden segment makes the whole path not a store file, whichever watcher reports it.
        if (string.IsNullOrEmpty(relativePath) || HiddenFileRule.IsAnySegmentHidden(relativePath))
        {
            return null;
        }

        string key = RelativePath.Join(slot.BinPrefix, relativePath);

        // A mounted folder's bin path belongs to the mount, not to the root underneath it.
        if (slot.IsRoot && _mountBins.Any(bin => RelativePath.IsUnder(key, bin)))
        {
            return null;
        }

        return key;
    }

    /// <remarks>
    /// Replaces any pending token for the folder, so the wait for a quiet period
    /// restarts from the latest change rather than running down from the first one.
    /// </remarks>
    private void Schedule(string relativeFolder, int generation)
    {
        CancellationTokenSource source;
        CancellationToken token;

        lock (_gate)
        {
            if (_disposed || generation != _rootGeneration)
            {
                return;
            }

            // Cancelling the previous source ends its delay with OperationCanceledException, and
            // that task returns without raising.
            if (_pendingByFolder.Remove(relativeFolder, out CancellationTokenSource? previous))
            {
                Discard(previous);
            }

            source = new CancellationTokenSource();
            _pendingByFolder[relativeFolder] = source;
            token = source.Token;
        }

        // Not awaited. RaiseAfterQuietPeriod handles cancellation and handler failures itself.
        _ = RaiseAfterQuietPeriod(relativeFolder, source, token);
    }

    private async Task RaiseAfterQuietPeriod(
        string relativeFolder, CancellationTokenSource source, CancellationToken token)
    {
        try
        {
            // Delays through the TimeProvider, so a test's clock decides when the quiet period
            // ends.
            await Task.Delay(TimeSpan.FromMilliseconds(DebounceMilliseconds), _time, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_gate)
        {
            // The source may have been replaced after its delay finished but before this lock was
            // taken. Only the current source may raise, so a newer change restarts the quiet
            // period instead of being reported twice.
            if (_disposed || !_pendingByFolder.TryGetValue(relativeFolder, out CancellationTokenSource? current)
                || !ReferenceEquals(current, source))
            {
                return;
            }

            _pendingByFolder.Remove(relativeFolder);

            // A folder can be deleted and recreated before the next change is reported, so a later event must be able to walk it again.
            _walkedFolders.Remove(relativeFolder);
        }

        // Disposed outside the lock. It is already out of the dictionary, so neither Schedule nor
        // CancelAllPending can reach it again.
        source.Dispose();

        try
        {
            // Raised outside _gate, so a handler runs without holding the lock. A handler's
            // exception is logged here because nothing awaits this task.
            Changed?.Invoke(relativeFolder);
        }
        catch (Exception exception)
        {
            _logger.AddToErrorLog(exception,
                "A file change handler failed for " + relativeFolder + ".");
        }
    }

    private void CancelAllPending()
    {
        foreach (CancellationTokenSource source in _pendingByFolder.Values)
        {
            Discard(source);
        }

        _pendingByFolder.Clear();
        _walkedFolders.Clear();
    }

    private static void Discard(CancellationTokenSource source)
    {
        source.Cancel();
        source.Dispose();
    }
}
