using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.DataAccess.LocalPath;

/// <summary>
///     A root that never moves, for the cases with no operator chooser in front of it:
///     tests and rigs that point the store at a directory they constructed.
/// </summary>
public sealed class FixedFileRootLocation : IFileRootLocation
{
    public FixedFileRootLocation(string root)
    {
        // Null, empty or whitespace-only roots throw here, so Root is never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
    }

    public string Root { get; }

    // the root never moves, so nothing ever raises this
    public event Action<string> Changed { add { } remove { } }
}
