// STAND-IN: this file replaces the maker's shared logging library (TELTATRO.Common.Logging), which no
// package registry serves. It holds only what the file stores call; the real logger is the caller's,
// registered as IErrorLogger in its service collection.

namespace TELTATRO.Common.Logging;

/// <summary>Where the stores report what they work around: unreadable folders, stray temp files, lost watch events.</summary>
public interface IErrorLogger
{
    void AddWarningToErrorLog(string message, LogMetaData? metaData = null);

    void AddToErrorLog(Exception exception, string message);
}

/// <summary>Extra context a log entry may carry; the stores never attach any.</summary>
public sealed class LogMetaData
{
    public static LogMetaData None { get; } = new();
}
