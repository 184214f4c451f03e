/*
 * Runs the Azure blob file store end to end against the storage emulator or a real account. Each
 * test instance gets a new, uniquely named container, which InitializeAsync creates and
 * DisposeAsync deletes. Each test then builds a service provider through AddAzureBlobFiles,
 * pointed at that container with the key prefix "files". Blobs are planted directly with the raw
 * container client, so their names carry the "files/" prefix, while the store is addressed through
 * IFileQueries and IFileCommands with paths that leave the prefix out. Results are checked through
 * those interfaces or by downloading the blobs raw.
 */
using System.IO.Compression;
using Azure.Storage.Blobs;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.FilesContext.DataAccess.AzureBlob;
using TELTATRO.FilesContext.DataAccess.Registration;

namespace TELTATRO.FilesContext.DataAccess.Tests;

/// <summary>
///     Every job of the Azure blob store, reached through AddAzureBlobFiles, on the Azurite emulator that
///     test.sh starts. Each test has a container of its own, made here as the host's part.
/// </summary>
public sealed class AzureStoreTests : IAsyncLifetime
{
    /// <summary>
    /// The environment variable lets the same tests run against another account. Without it, the
    /// development-storage shortcut targets the local emulator.
    /// </summary>
    private static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? "UseDevelopmentStorage=true";

    /// <summary>
    /// The GUID in "N" form is 32 hex digits with no dashes. This keeps the name unique per test
    /// instance and within the lowercase letters, digits and hyphens that container names allow.
    /// </summary>
    private readonly BlobContainerClient _container = new(ConnectionString, "files-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit calls this before each test, so the container exists before any Put or store call.
    /// </summary>
    public Task InitializeAsync() => _container.CreateAsync();

    /// <summary>
    /// Deleting the container also removes every blob the test wrote.
    /// </summary>
    public Task DisposeAsync() => _container.DeleteIfExistsAsync();

    /// <summary>
    /// Every call builds a new provider. containerName lets a test aim the store at a container
    /// that does not exist yet, and isPublic makes URLFor give the blob's plain address.
    /// </summary>
    private ServiceProvider Provider(string? containerName = null, bool isPublic = false) =>
        new ServiceCollection()
            .AddSingleton<IErrorLogger, TestLogger>()
            .AddAzureBlobFiles(new AzureBlobFileStoreOptions
            {
                ConnectionString = ConnectionString,
                ContainerName = containerName ?? _container.Name,
                KeyPrefix = "files",
                IsPublicContainer = isPublic,
            }, TestPolicies.ByOwnerKind)
            .BuildServiceProvider();

    /// <summary>
    /// Each read of this property builds a fresh provider, so tests that make several calls keep
    /// one instance in a local variable.
    /// </summary>
    private IFileQueries Queries => Provider().GetRequiredService<IFileQueries>();

    private IFileCommands Commands => Provider().GetRequiredService<IFileCommands>();

    /// <summary>
    /// Each blob holds "content of " plus its full name. Reads can then tell which blob they
    /// reached, and sizes can be computed from the text.
    /// </summary>
    private async Task Put(params string[] blobNames)
    {
        foreach (string name in blobNames)
        {
            await _container.UploadBlobAsync(name, BinaryData.FromString("content of " + name));
        }
    }

    /// <summary>
    /// Downloads a blob directly, bypassing the store, to see what an upload or copy really wrote.
    /// </summary>
    private async Task<string> Text(string blobName) =>
        (await _container.GetBlobClient(blobName).DownloadContentAsync()).Value.Content.ToString();

    [Fact]
    public async Task List_shows_subfolders_and_direct_files_sorted_without_hidden_or_outside_blobs()
    {
        // The planted blobs are two direct files, a subfolder, a dot file, a dot folder, and one
        // blob beside the "files" prefix that must never appear.
        await Put("files/docs/b.txt", "files/docs/A.txt", "files/docs/sub/c.txt", "files/docs/.hidden", "files/docs/.git/x", "other/docs/z.txt");

        var listing = await Queries.List("docs");

        // Only "sub" is listed: ".git" is hidden and "other/docs" lies outside the prefix.
        Assert.Equal(["sub"], listing.SubFolders);
        Assert.Equal(["A.txt", "b.txt"], listing.Files.Select(file => file.Name));
        // At the root the only folder is "docs", because "other/" sits beside the prefix rather
        // than under it.
        Assert.Equal(["docs"], (await Queries.List("")).SubFolders);
    }

    [Fact]
    public async Task List_recursive_gives_every_file_below_the_folder()
    {
        // "docs2" starts with the same letters as "docs" but is a different folder, so
        // ListRecursive must match by segment and leave it out.
        await Put("files/docs/a.txt", "files/docs/sub/deeper/c.txt", "files/docs2/x.txt");

        var files = await Queries.ListRecursive("docs");

        Assert.Equal(["docs/a.txt", "docs/sub/deeper/c.txt"], files.Select(file => file.RelativePath));
    }

    [Fact]
    public async Task Find_matches_the_exact_name_and_gives_null_for_a_hidden_or_missing_file()
    {
        await Put("files/b.txt.bak", "files/.b.txt");
        var queries = Queries;

        // No blob is named exactly "b.txt", and "b.txt.bak" only starts with it, so Find must not
        // match by prefix.
        Assert.Null(await queries.Find("b.txt"));
        Assert.Null(await queries.Find(".b.txt"));
        var entry = await queries.Find("b.txt.bak");
        // The expected size is the planted text's length: 11 characters of "content of " plus 15
        // of "files/b.txt.bak" gives 26 bytes of ASCII.
        Assert.Equal(("b.txt.bak", "content of files/b.txt.bak".Length), (entry!.RelativePath, (int)entry.SizeBytes));
    }

    [Fact]
    public async Task Read_gives_the_blobs_bytes_and_a_missing_blob_throws()
    {
        await Put("files/a.txt");
        var queries = Queries;

        // The stream is disposed before ReadBytes runs, so the two reads are checked one after the
        // other.
        await using (var stream = await queries.OpenRead("a.txt"))
        {
            Assert.Equal("content of files/a.txt", await new StreamReader(stream).ReadToEndAsync());
        }
        Assert.Equal("content of files/a.txt"u8.ToArray(), await queries.ReadBytes("a.txt"));
        // A missing blob surfaces as FileNotFoundException, the same type the local store tests
        // expect.
        await Assert.ThrowsAsync<FileNotFoundException>(() => queries.ReadBytes("missing.txt"));
    }

    [Fact]
    public async Task URLFor_signs_a_read_address_that_opens_and_gives_null_for_a_hidden_file()
    {
        // The space in the name checks that the returned address is escaped so that an HTTP client
        // can fetch it.
        await Put("files/a b.txt");
        using var http = new HttpClient();

        // The container is private here, so the address must carry its own signature for the plain
        // HttpClient below to read it.
        string url = Queries.URLFor("a b.txt")!;

        Assert.Equal("content of files/a b.txt", await http.GetStringAsync(url));
        // For a public container the expected result is exactly the blob's own URI, with nothing
        // appended.
        Assert.Equal(_container.GetBlobClient("files/a b.txt").Uri.AbsoluteUri,
            Provider(isPublic: true).GetRequiredService<IFileQueries>().URLFor("a b.txt"));
        // A hidden segment gives null before any blob is looked up; no such blob exists.
        Assert.Null(Queries.URLFor("docs/.a.txt"));
    }

    [Fact]
    public async Task Upload_keeps_both_or_replaces_by_policy_and_refuses_what_the_policy_refuses()
    {
        var commands = Commands;
        var progress = new Recorder<FileTransferProgress>();

        // Under the "letters" policy a second upload of the same name is kept beside the first.
        await commands.Upload(new FileUpload("letters", "a.txt", new MemoryStream("one"u8.ToArray())));
        // The second upload is stored as "a (2).txt". The last progress report should show all 4
        // bytes of "two!".
        var second = await commands.Upload(new FileUpload("letters", "a.txt", new OneWayStream("two!"u8.ToArray())), progress);
        // Under the "replace" policy the second upload overwrites the first, which leaves "two".
        await commands.Upload(new FileUpload("replace", "a.txt", new MemoryStream("one"u8.ToArray())));
        await commands.Upload(new FileUpload("replace", "a.txt", new MemoryStream("two"u8.ToArray())));

        Assert.Equal(("letters/a (2).txt", 4L), (second.RelativePath, second.SizeBytes));
        Assert.Equal("two!", await Text("files/letters/a (2).txt"));
        Assert.Equal(4, progress.Items[^1].BytesTransferred);
        Assert.Equal("two", await Text("files/replace/a.txt"));
        // Refused for its extension.
        await Assert.ThrowsAsync<FileRefusedException>(() => commands.Upload(new FileUpload("small", "a.exe", new MemoryStream([1]))));
        // The stream holds 1 byte, but the declared size of 101 is refused, so this refusal rests
        // on the declared length.
        await Assert.ThrowsAsync<FileRefusedException>(() => commands.Upload(new FileUpload("small", "a.txt", new MemoryStream([1]), 101)));
        // 200,000 bytes with no declared size can only be refused while they are being read, and
        // the message must name the file.
        var refusal = await Assert.ThrowsAsync<FileRefusedException>(
            () => commands.Upload(new FileUpload("small", "big.txt", new OneWayStream(new byte[200_000]))));
        Assert.Contains("big.txt", refusal.Message);
        // None of the three refused uploads may leave a blob under "small".
        Assert.Empty(await Queries.ListRecursive("small"));
    }

    [Fact]
    public async Task CopyInto_copies_on_the_server_under_a_free_name_and_refuses_the_same_folder()
    {
        await Put("files/in/a.txt", "files/out/a.txt");
        var commands = Commands;

        // "out/a.txt" already exists, so the copy takes the next free name.
        var copy = await commands.CopyInto("in/a.txt", "out");

        Assert.Equal("out/a (2).txt", copy.RelativePath);
        Assert.Equal("content of files/in/a.txt", await Text("files/out/a (2).txt"));
        // Copying into the source's own folder is refused rather than numbered.
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.CopyInto("in/a.txt", "in"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => commands.CopyInto("in/gone.txt", "out"));
    }

    [Fact]
    public async Task Delete_removes_the_blob_refuses_a_folder_and_ignores_a_missing_name()
    {
        await Put("files/a.txt", "files/docs/b.txt");
        var commands = Commands;

        // The second delete of the same name must complete without throwing.
        await commands.Delete("a.txt");
        await commands.Delete("a.txt");

        Assert.False((await _container.GetBlobClient("files/a.txt").ExistsAsync()).Value);
        // "docs" exists only as the prefix of "docs/b.txt", yet it is still treated as a folder
        // and refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => commands.Delete("docs"));
    }

    [Fact]
    public async Task EnsureFolder_accepts_a_good_folder_and_refuses_a_hidden_or_malformed_one()
    {
        // Only the absence of an exception is checked for the good folder.
        await Commands.EnsureFolder("a/b");
        await Assert.ThrowsAsync<ArgumentException>(() => Commands.EnsureFolder("a/.b"));
        await Assert.ThrowsAsync<ArgumentException>(() => Commands.EnsureFolder("a/../b"));
    }

    [Fact]
    public async Task WriteZip_holds_each_blob_under_its_entry_name()
    {
        await Put("files/x/a.txt", "files/y/a.txt");
        using var zip = new MemoryStream();

        // Both files are named "a.txt", so the second entry in input order gets the free name "a
        // (2).txt".
        await Queries.WriteZip(["x/a.txt", "y/a.txt"], zip);

        using var archive = new ZipArchive(new MemoryStream(zip.ToArray()));
        Assert.Equal(["a.txt", "a (2).txt"], archive.Entries.Select(entry => entry.Name));
        Assert.Equal("content of files/y/a.txt", new StreamReader(archive.Entries[1].Open()).ReadToEnd());
    }

    [Fact]
    public async Task State_is_unavailable_after_a_failed_read_and_available_after_a_clean_one()
    {
        // This client names a container that is not created until after the first List.
        var missing = new BlobContainerClient(ConnectionString, "missing-" + Guid.NewGuid().ToString("N"));
        var queries = Provider(missing.Name).GetRequiredService<IFileQueries>();

        // Listing a missing container gives an empty result instead of throwing, and it flips
        // State to Unavailable.
        Assert.Empty((await queries.List("")).Files);
        Assert.Equal(FileStoreState.Unavailable, queries.State);
        await missing.CreateAsync();
        // A later successful read sets State back to Available on the same instance.
        await queries.List("");
        Assert.Equal(FileStoreState.Available, queries.State);
        // This container is deleted here because DisposeAsync removes only the test's own
        // container.
        await missing.DeleteAsync();
    }
}
