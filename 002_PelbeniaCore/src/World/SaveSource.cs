namespace Pelbenia.Core.World;

/// <summary>Where one save came from, in the load list's ownership colours.</summary>
public enum SaveSource
{
    /// <summary>
    /// Pelbenia is zero, the default owner colour.
    /// </summary>
    Pelbenia,
    Install,
    Mod,
    /// <summary>A backup copy; listed read-only.</summary>
    Backup,
    /// <summary>A Steam emulator's save folder; listed read-only.</summary>
    Goldberg,
}
