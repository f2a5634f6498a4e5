namespace Pelbenia.Core.World;

/// <summary>
/// nwsavegameinfo.cpp's SAVEGAMEINFO_* bits: the first four ride the streamed NWSync header word, the user
/// settable flags share the scan's high byte, and Modded is client-only (no vtable entry adds it).
/// </summary>
[Flags]
public enum SaveRowFlags
{
    /// <summary>
    /// Bit 2 and bit 6 are skipped; a new flag must not take them without matching the saved
    /// header.
    /// </summary>
    None = 0,
    Existing = 1 << 0,
    Corrupt = 1 << 1,
    RebootAutosave = 1 << 3,
    PcAutosave = 1 << 4,

    /// <summary>Module.ifo names a module no install has (a mod was removed, DetermineIfModExists).</summary>
    MissingLiveContent = 1 << 5,

    /// <summary>
    /// gvar_save.cpp's WriteCheatUsedGVar; on TSL a judgment-dialog vote (nwgalaxy_*) reads it too.
    /// </summary>
    CheatUsed = 1 << 7,
    /// <summary>
    /// Modded sits at bit 8, above the high byte the scan shares with the user flags.
    /// </summary>
    Modded = 1 << 8,
}
