/*
 * Parses the command line into a local-folder or blob-container store, registers it with a console
 * logger, then works only through the resolved IFileCommands and IFileQueries. Each named file is
 * uploaded into "uploads", that folder's listing is printed, and the keys the uploads returned are
 * zipped into uploads.zip. A usage error returns 2, success 0.
 */
using Azure.Storage.Blobs;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.FilesContext.DataAccess.AzureBlob;
using TELTATRO.FilesContext.DataAccess.LocalPath;
using TELTATRO.FilesContext.DataAccess.Registration;

// The caller's part: register a store and a logger, upload the files into "uploads", list that
// folder and zip what was uploaded into ./uploads.zip.
var services = new ServiceCollection().AddSingleton<IErrorLogger, ConsoleErrorLogger>();
string[] files;
switch (args)
{
    // The list pattern needs a root and at least one file; "local ROOT" alone falls through to the
    // usage message.
    case ["local", var root, .. var rest] when rest.Length > 0:
        services.AddLocalPathFiles(new FixedFileRootLocation(root));
        files = rest;
        break;
    case ["azure", var connectionString, var containerName, .. var rest] when rest.Length > 0:
        // The store never creates its container; that is the host's part.
        await new BlobContainerClient(connectionString, containerName).CreateIfNotExistsAsync();
        services.AddAzureBlobFiles(new AzureBlobFileStoreOptions { ConnectionString = connectionString, ContainerName = containerName });
        files = rest;
        break;
    default:
        Console.Error.WriteLine("usage: local ROOT FILE... | azure CONNECTION CONTAINER FILE...");
        return 2;
}

using var provider = services.BuildServiceProvider();
var commands = provider.GetRequiredService<IFileCommands>();
var queries = provider.GetRequiredService<IFileQueries>();

var uploaded = new List<string>();
foreach (string file in files)
{
    await using var content = File.OpenRead(file);
    // The length is declared so a size policy can refuse before any byte is sent; the returned key
    // is kept because the stored name may differ from the file's own.
    uploaded.Add((await commands.Upload(new FileUpload("uploads", Path.GetFileName(file), content, content.Length))).RelativePath);
}

foreach (var entry in (await queries.List("uploads")).Files)
{
    Console.WriteLine($"{entry.Name,-40} {entry.SizeBytes,12:N0} bytes  {entry.Kind}");
}

// The block disposes the zip stream before the summary line is printed.
await using (var zip = File.Create("uploads.zip"))
{
    await queries.WriteZip(uploaded, zip);
}
Console.WriteLine($"Wrote the {uploaded.Count} uploaded files to uploads.zip.");
return 0;

/// <summary>The caller's logger: the stores' warnings go to the console.</summary>
sealed class ConsoleErrorLogger : IErrorLogger
{
    public void AddWarningToErrorLog(string message, LogMetaData? metaData = null) => Console.Error.WriteLine("warning: " + message);

    public void AddToErrorLog(Exception exception, string message) => Console.Error.WriteLine($"error: {message} {exception.Message}");
}
