/*
 * Runs the local-path file store through AddLocalPathFiles against fresh temporary folders. One
 * folder is the root and a separate one is mounted into it as "shared". Every provider built is
 * recorded and disposed before the folders are deleted. Files are planted straight under the root
 * with Write, and results are checked both through the store's interfaces and on disk. The root
 * comes either from the fixed MountedRoot or from a SettableFileRootLocation that tests change
 * while the store is running, which shows that the store reads the location live.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.FilesContext.DataAccess.LocalPath;
using TELTATRO.FilesContext.DataAccess.Registration;

namespace TELTATRO.FilesContext.DataAccess.Tests;

/// <summary>Every job of the local store, reached through AddLocalPathFiles as a caller reaches it.</summary>
public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder for each test instance.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("store").FullName;
    private readonly string _shared = Directory.CreateTempSubdirectory("shared").FullName;
    /// <summary>
    /// Holds every provider Provider builds, so that Dispose can release them all.
    /// </summary>
    private readonly List<ServiceProvider> _providers = [];

    public void Dispose()
    {
        // Providers are disposed first, so no store service is still using the folders when they
        // are deleted.
        _providers.ForEach(provider => provider.Dispose());
        Directory.Delete(_root, true);
        Directory.Delete(_shared, true);
    }

    /// <summary>The caller's root location that also carries mounts, as the operator's chooser would.</summary>
    private sealed class MountedRoot(string? root, params FileMount[] mounts) : IFileRootLocation, IFileMountLocations
    {
        /// <summary>
        /// The root and mounts are fixed for this type's lifetime. The events below therefore have
        /// empty accessors, and subscribers are silently dropped.
        /// </summary>
        public string? Root => root;
        public IReadOnlyList<FileMount> Mounts => mounts;
        public event Action<string?>? Changed { add { } remove { } }
        public event Action? MountsChanged { add { } remove { } }
    }

    private sealed class UrlResolver : IFileURLResolver
    {
        /// <summary>
        /// A fixed base makes the expected URLFor result easy to spell out.
        /// </summary>
        public string? ToURL(string relativePath) => "https://files.example/" + relativePath;
    }

    /// <summary>
    /// The default location is the test root with the "shared" mount. Each provider is recorded so
    /// that Dispose can release it.
    /// </summary>
    private ServiceProvider Provider(IFileRootLocation? location = null)
    {
        var services = new ServiceCollection()
            .AddSingleton<IErrorLogger, TestLogger>()
            .AddSingleton<IFileURLResolver, UrlResolver>()
            .AddLocalPathFiles(location ?? new MountedRoot(_root, new FileMount("shared", _shared)), TestPolicies.ByOwnerKind);
        _providers.Add(services.BuildServiceProvider());
        return _providers[^1];
    }

    /// <summary>
    /// Each read builds a fresh provider, so tests keep one instance in a local variable when they
    /// make several calls.
    /// </summary>
    private IFileQueries Queries => Provider().GetRequiredService<IFileQueries>();

    private IFileCommands Commands(IFileRootLocation? location = null) => Provider(location).GetRequiredService<IFileCommands>();

    /// <summary>
    /// Creates any missing parent folders, then returns the file's full path for direct checks on
    /// disk.
    /// </summary>
    private string Write(string relativePath, string text = "hello")
    {
        string path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task List_shows_folders_and_files_sorted_without_hidden_entries_or_links()
    {
        Write("b.txt");
        Write("A.pdf");
        Write("Docs/x.txt");
        // A dot file and a temporary upload name, both of which must stay hidden.
        Write(".secret");
        Write(".upload-0123.tmp");
        // A file link and a folder link, neither of which may appear in the listing.
        File.CreateSymbolicLink(Path.Combine(_root, "link.txt"), Path.Combine(_root, "b.txt"));
        Directory.CreateSymbolicLink(Path.Combine(_root, "linked"), Path.Combine(_root, "Docs"));

        var listing = await Queries.List("");

        // "shared" is listed even though it is not on disk under the root: it comes from the
        // mount.
        Assert.Equal(["Docs", "shared"], listing.SubFolders);
        Assert.Equal(["A.pdf", "b.txt"], listing.Files.Select(file => file.Name));
        // A climbing path is refused with ArgumentException rather than listed.
        await Assert.ThrowsAsync<ArgumentException>(() => Queries.List("../x"));
    }

    [Fact]
    public async Task List_recursive_gives_each_file_once_with_a_mount_under_its_bin_folder()
    {
        Write("a/b/c.txt");
        // The root also has a real "shared" folder. The expected result keeps only the mount's
        // file, so the mount takes the name and the file under it is not listed.
        Write("shared/under-the-mount.txt");
        File.WriteAllText(Path.Combine(_shared, "m.txt"), "m");

        var files = await Queries.ListRecursive("");

        Assert.Equal(["a/b/c.txt", "shared/m.txt"], files.Select(file => file.RelativePath));
    }

    [Fact]
    public async Task Find_gives_the_entry_and_null_for_a_folder_a_hidden_or_a_missing_file()
    {
        // Five ASCII characters make the expected size of 5 bytes. The ".pdf" extension gives
        // FileKind.Pdf.
        Write("a/report.pdf", "12345");
        Write("a/.hidden");
        var queries = Queries;

        var entry = await queries.Find("a/report.pdf");

        Assert.Equal(("a/report.pdf", "report.pdf", FileKind.Pdf, 5L), (entry!.RelativePath, entry.Name, entry.Kind, entry.SizeBytes));
        // A folder is not a file, so Find gives null.
        Assert.Null(await queries.Find("a"));
        Assert.Null(await queries.Find("a/.hidden"));
        Assert.Null(await queries.Find("a/missing.pdf"));
    }

    [Fact]
    public async Task Read_gives_the_bytes_written_and_a_missing_file_throws()
    {
        // The file lives only in the mounted folder, so the "shared/" path must be resolved
        // through the mount.
        File.WriteAllText(Path.Combine(_shared, "m.txt"), "mounted");
        var queries = Queries;

        await using (var stream = await queries.OpenRead("shared/m.txt"))
        {
            Assert.Equal("mounted", await new StreamReader(stream).ReadToEndAsync());
        }
        Assert.Equal("mounted"u8.ToArray(), await queries.ReadBytes("shared/m.txt"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => queries.ReadBytes("missing.txt"));
    }

    [Fact]
    public void URLFor_asks_the_callers_resolver_and_gives_null_for_a_hidden_path()
    {
        // The backslash is normalised to a slash before the resolver builds the address.
        Assert.Equal("https://files.example/a/b.txt", Queries.URLFor("a\\b.txt"));
        Assert.Null(Queries.URLFor("a/.b.txt"));
    }

    [Fact]
    public async Task Upload_keeps_both_or_replaces_by_policy_and_refuses_what_the_policy_refuses()
    {
        var commands = Commands();
        var progress = new Recorder<FileTransferProgress>();

        await commands.Upload(new FileUpload("letters", "a.txt", new MemoryStream("one"u8.ToArray())));
        // A full Windows path sent as the name is stored under its last segment, "a.txt". It is
        // then numbered because "letters/a.txt" already exists.
        var second = await commands.Upload(new FileUpload("letters", "C:\\x\\a.txt", new MemoryStream("two!"u8.ToArray())), progress);
        await commands.Upload(new FileUpload("replace", "a.txt", new MemoryStream("one"u8.ToArray())));
        await commands.Upload(new FileUpload("replace", "a.txt", new MemoryStream("two"u8.ToArray())));

        Assert.Equal("letters/a (2).txt", second.RelativePath);
        Assert.Equal(4, progress.Items[^1].BytesTransferred);
        Assert.Equal("two", File.ReadAllText(Path.Combine(_root, "replace", "a.txt")));
        // After the replace, only one file remains, with no temporary or backup copy beside it.
        Assert.Single(Directory.GetFiles(Path.Combine(_root, "replace")));
        await Assert.ThrowsAsync<FileRefusedException>(() => commands.Upload(new FileUpload("small", "a.exe", new MemoryStream([1]))));
        await Assert.ThrowsAsync<FileRefusedException>(() => commands.Upload(new FileUpload("small", "a.txt", new MemoryStream([1]), 101)));
        // Passes if "small" was never created or is empty.
        Assert.False(Directory.Exists(Path.Combine(_root, "small")) && Directory.EnumerateFileSystemEntries(Path.Combine(_root, "small")).Any());
    }

    [Fact]
    public async Task Upload_of_a_stream_past_the_limit_is_refused_while_streaming_and_leaves_no_temp_file()
    {
        var commands = Commands();

        // 200,000 bytes with no declared size, so the limit can only be hit while streaming.
        var refusal = await Assert.ThrowsAsync<FileRefusedException>(
            () => commands.Upload(new FileUpload("small", "big.txt", new OneWayStream(new byte[200_000]))));

        Assert.Contains("big.txt", refusal.Message);
        // GetFiles throws on a missing folder, so this also expects "small" to exist, with no file
        // left in it, not even a temporary one.
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "small")));
    }

    [Fact]
    public async Task CopyInto_takes_a_free_name_and_refuses_the_same_folder_and_a_missing_source()
    {
        Write("in/a.txt", "source");
        Write("out/a.txt", "already");
        var commands = Commands();

        // "out/a.txt" already exists, so the copy is named "a (2).txt".
        var copy = await commands.CopyInto("in/a.txt", "out");

        Assert.Equal("out/a (2).txt", copy.RelativePath);
        Assert.Equal("source", File.ReadAllText(Path.Combine(_root, "out", "a (2).txt")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.CopyInto("in/a.txt", "in"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => commands.CopyInto("in/gone.txt", "out"));
    }

    [Fact]
    public async Task Delete_removes_a_file_and_refuses_a_folder_the_root_and_a_mount()
    {
        string file = Write("a/b.txt");
        var commands = Commands();

        await commands.Delete("a/b.txt");
        // Deleting a file that is already gone completes without throwing.
        await commands.Delete("a/b.txt");

        Assert.False(File.Exists(file));
        // A folder, the root (empty path) and a mount point are each refused, so Delete removes
        // single files only.
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.Delete("a"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.Delete(""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.Delete("shared"));
    }

    [Fact]
    public async Task EnsureFolder_makes_the_folder()
    {
        await Commands().EnsureFolder("a/b");

        Assert.True(Directory.Exists(Path.Combine(_root, "a", "b")));
    }

    [Fact]
    public async Task WriteZip_holds_each_file_under_its_entry_name()
    {
        Write("x/a.txt", "first");
        Write("y/a.txt", "second");
        using var zip = new MemoryStream();

        await Queries.WriteZip(["x/a.txt", "y/a.txt"], zip);

        using var archive = new ZipArchive(new MemoryStream(zip.ToArray()));
        Assert.Equal(["a.txt", "a (2).txt"], archive.Entries.Select(entry => entry.Name));
        Assert.Equal("second", new StreamReader(archive.Entries[1].Open()).ReadToEnd());
    }

    [Fact]
    public void TryFullPath_gives_the_files_path_but_not_a_hidden_or_climbing_one()
    {
        // Maps a relative path to its full path on disk, going through mounts.
        var paths = Provider().GetRequiredService<IFileLocalPaths>();

        // The file need not exist: the path maps into the mounted folder all the same.
        Assert.True(paths.TryFullPath("shared/m.txt", out var full));
        Assert.Equal(Path.Combine(_shared, "m.txt"), full);
        // A hidden segment is refused, as is a path that climbs above the root.
        Assert.False(paths.TryFullPath("a/.git/config", out _));
        Assert.False(paths.TryFullPath("a/../../etc", out _));
    }

    [Fact]
    public void State_follows_the_root_location_without_a_restart()
    {
        // Starts with no root, so the store reports Unconfigured.
        var location = new SettableFileRootLocation();
        var queries = Provider(location).GetRequiredService<IFileQueries>();

        Assert.Equal(FileStoreState.Unconfigured, queries.State);
        location.Set(Path.Combine(_root, "not-there"));
        // A root that does not exist gives Unavailable, and an existing one gives Available. The
        // same instance follows each Set without a new provider.
        Assert.Equal(FileStoreState.Unavailable, queries.State);
        location.Set(_root);
        Assert.Equal(FileStoreState.Available, queries.State);
    }

    [Fact]
    public async Task The_watcher_reports_changed_folders_once_and_follows_a_new_root()
    {
        // "other" lies inside the test root but outside the first watched root, "a".
        string other = Path.Combine(_root, "other");
        Directory.CreateDirectory(Path.Combine(_root, "a", "b"));
        Directory.CreateDirectory(other);
        var location = new SettableFileRootLocation(Path.Combine(_root, "a"));
        var provider = Provider(location);
        var source = provider.GetRequiredService<IFileChangeSource>();
        var reports = new ConcurrentQueue<string>();
        // Reports are folder paths relative to the watched root, such as "b" and "new".
        source.Changed += reports.Enqueue;

        Assert.Equal(FileWatchState.Watching, source.State);
        // Two writes to the same file in "b" must give a single "b" report.
        File.WriteAllText(Path.Combine(_root, "a", "b", "x.txt"), "x");
        File.AppendAllText(Path.Combine(_root, "a", "b", "x.txt"), "y");
        Directory.CreateDirectory(Path.Combine(_root, "a", "new"));
        await Until(() => reports.Contains("b") && reports.Contains("new"));
        // The extra second gives a late duplicate report time to arrive before Single checks for
        // it.
        await Task.Delay(1000);
        Assert.Single(reports, "b");

        // After the root moves, changes under the old root must not be reported.
        location.Set(other);
        reports.Clear();
        File.WriteAllText(Path.Combine(_root, "a", "b", "old.txt"), "x");
        // "c" is reported relative to the new root.
        Directory.CreateDirectory(Path.Combine(other, "c"));
        File.WriteAllText(Path.Combine(other, "c", "new.txt"), "x");
        await Until(() => reports.Contains("c"));
        await Task.Delay(500);
        Assert.DoesNotContain("b", reports);

        // Disposing the provider stops the watcher, so State reads Off.
        provider.Dispose();
        Assert.Equal(FileWatchState.Off, source.State);
    }

    /// <summary>Waits out the quiet period, however slow the machine, for at most ten seconds.</summary>
    private static async Task Until(Func<bool> condition)
    {
        // Polls every 100 ms for up to 10 s. A condition that never holds then fails the test at
        // the assert instead of hanging it.
        for (int waited = 0; !condition() && waited < 10_000; waited += 100) await Task.Delay(100);
        Assert.True(condition());
    }
}
