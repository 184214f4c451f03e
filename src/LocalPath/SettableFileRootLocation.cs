using System;
using TELTATRO.FilesContext.Core.Stores;

namespace TELTATRO.FilesContext.DataAccess.LocalPath;

/// <summary>
/// A mutable <see cref="IFileRootLocation"/> for the local file roots: the configured path, which can
/// be set or cleared later.
/// </summary>
/// <remarks>
/// Thread-safe.
/// </remarks>
public sealed class SettableFileRootLocation : IFileRootLocation
{
    private readonly object _gate = new();
    private string? _root;

    public SettableFileRootLocation(string? root = null) => _root = string.IsNullOrWhiteSpace(root) ? null : root;

    /// <inheritdoc/>
    public string? Root {
        get { lock (_gate) { return _root; } }
    }

    /// <inheritdoc/>
    public event Action<string?>? Changed;

    /// <summary>Set the root, or clear it, and notify the listeners if it actually changed.</summary>
    public void Set(string? root)
    {
        string? normalised = string.IsNullOrWhiteSpace(root) ? null : root;
        lock (_gate) {
            // Ordinal, so a change only in letter case still counts and notifies.
            if (string.Equals(_root, normalised, StringComparison.Ordinal)) {
                return;
            }
            _root = normalised;
        }
        // Raised outside the lock so a handler can read Root or call Set without deadlock;
        // concurrent Sets may notify out of order.
        Changed?.Invoke(normalised);
    }
}
