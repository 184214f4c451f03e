using TELTATRO.FilesContext.Core.Files;

namespace TELTATRO.FilesContext.DataAccess.Archives;

/// <summary>Turns the byte counts the blob client reports into the store's own progress, named for the file.</summary>
internal sealed class TransferProgressReporter(string fileName, long? totalBytes, IProgress<FileTransferProgress> progress)
    : IProgress<long>
{
    public void Report(long value) => progress.Report(new FileTransferProgress(fileName, value, totalBytes));
}
