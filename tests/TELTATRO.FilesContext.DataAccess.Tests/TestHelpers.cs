using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Policies;

namespace TELTATRO.FilesContext.DataAccess.Tests;

/// <summary>The policies both stores' tests upload under: "replace" writes over, "small" takes up to 100 bytes of .txt.</summary>
internal static class TestPolicies
{
    public static readonly IFilePolicySource ByOwnerKind = new FilePolicyByOwnerKind(new Dictionary<string, FilePolicy>
    {
        ["replace"] = new() { SameName = SameNameRule.Replace },
        ["small"] = new() { MaxBytes = 100, AllowedExtensions = [".txt"] },
    });
}

/// <summary>The caller's logger; the tests judge the stores by what they do, not by what they log.</summary>
internal sealed class TestLogger : IErrorLogger
{
    public void AddWarningToErrorLog(string message, LogMetaData? metaData = null)
    {
    }

    public void AddToErrorLog(Exception exception, string message)
    {
    }
}

/// <summary>Keeps every report at once, where Progress&lt;T&gt; would post them later.</summary>
internal sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = [];

    public void Report(T value)
    {
        lock (Items) Items.Add(value);
    }
}

/// <summary>An upload of unknown length, as a request body is.</summary>
internal sealed class OneWayStream(byte[] content) : MemoryStream(content)
{
    public override bool CanSeek => false;
}
