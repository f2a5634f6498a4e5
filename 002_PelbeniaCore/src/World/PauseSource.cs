namespace Pelbenia.Core.World;

/// <summary>
/// The bitmask SetPauseState / SetPauseStateClientOnly / ClearAllPauseStates track: which side asked for the time
/// stop, what is holding on top of that, and the raw bit a script passed through on its own.
/// </summary>
[Flags]
public enum PauseSource
{
    /// <summary>
    /// Each source is its own bit, so several holds stack and clearing one leaves the rest in
    /// place; None means nothing pauses.
    /// </summary>
    None = 0,
    Player = 1 << 0,
    Script = 1 << 1,

    /// <summary>Escape menu / in-game dialog: a client-local hold that never crosses the wire.</summary>
    Menu = 1 << 2,
    /// <summary>
    /// Bits 3 to 8 are client-side holds set alongside Player and Script; their positions are part
    /// of the stored mask.
    /// </summary>
    AutoPause = 1 << 3,
    Tutorial = 1 << 4,
    Movie = 1 << 5,
    Container = 1 << 6,
    StatusSummary = 1 << 7,
    Store = 1 << 8,

    /// <summary>Any script bit Pelbenia never evaluates: kept in the mask.</summary>
    Raw = 1 << 9,

    /// <summary>TSL-only item upgrade window hold.</summary>
    Upgrade = 1 << 10,
    /// <summary>
    /// Bits 11 to 16 continue past Upgrade, so a new source takes bit 17 or higher.
    /// </summary>
    GalaxyMap = 1 << 11,
    Console = 1 << 12,
    Datapad = 1 << 13,

    /// <summary>TSL-only tutorial hold.</summary>
    TutorialHold = 1 << 14,
    Report = 1 << 15,
    MessageBox = 1 << 16,

    /// <summary>Companion archetype window hold.</summary>
    Archetype = 1 << 17,
}
