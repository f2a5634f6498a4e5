namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// Every lock one operation is running from, kept until that operation ends.
/// </summary>
/// <remarks>
/// Locks are keyed by the folder's full path, case-insensitively; handing over a new lock for a folder already held
/// releases the one it replaces.
/// </remarks>
public sealed class ModFolderLocks : IDisposable
{
    private readonly Dictionary<string, ModFolderLock> _held = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<string> Folders => _held.Keys;

    /// <summary>
    /// Whether this operation already holds a lock on the folder.
    /// </summary>
    public bool Holds(string modFolder) => _held.ContainsKey(Key(modFolder));

    /// <summary>
    /// Hands <paramref name="held"/> to this set, releasing any lock it replaces.
    /// </summary>
    public void Keep(ModFolderLock held)
    {
        var key = Key(held.Folder);
        // Handing back the lock that is already held does not dispose it; only a different lock
        // for the same folder is released.
        if (_held.TryGetValue(key, out var previous) && !ReferenceEquals(previous, held)) previous.Dispose();
        _held[key] = held;
    }

    /// <summary>
    /// Surrenders the lock on <paramref name="modFolder"/> to the caller, which then releases it itself.
    /// </summary>
    public ModFolderLock? Take(string modFolder) => _held.Remove(Key(modFolder), out var held) ? held : null;

    /// <summary>
    /// Releases the lock on <paramref name="modFolder"/> if this operation still holds one.
    /// </summary>
    public void Release(string modFolder) => Take(modFolder)?.Dispose();

    public void Dispose()
    {
        foreach (var held in _held.Values) held.Dispose();
        _held.Clear();
    }

    /// <summary>
    /// This uses the same normalisation as FileFor, so "X/" and "X" count as one folder.
    /// </summary>
    private static string Key(string modFolder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(modFolder));
}
