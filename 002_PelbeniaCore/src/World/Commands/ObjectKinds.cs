namespace Pelbenia.Core.World.Commands;

/// <summary>
/// The per-object visibility bits the active level's store keeps (AreaStore::ExecuteBroadcastMessage1's iVar5: bit 1
/// creature, bit 2 door, bit 4 placed effect, bit 8 trigger, bit 0x10 item, bit 0x20 store, bit 0x40 sound, bit
/// 0x80 waypoint, bit 0x100 encounter).  Area and Module are not store-backed.
/// </summary>
[Flags]
public enum ObjectKinds
{
    /// <summary>
    /// Area and Module take bits 9 and 10 above the store bits, so they never match a store object.
    /// </summary>
    None      = 0,
    Creature  = 1 << 0,
    Door      = 1 << 1,
    Placeable = 1 << 2,
    Trigger   = 1 << 3,
    Item      = 1 << 4,
    Store     = 1 << 5,
    Sound     = 1 << 6,
    Waypoint  = 1 << 7,
    Encounter = 1 << 8,
    Area      = 1 << 9,
    Module    = 1 << 10,
    /// <summary>
    /// The combined masks build on one another, so changing Situated also changes TrapHolder and
    /// Placed.
    /// </summary>
    Situated  = Door | Placeable,
    TrapHolder= Situated | Trigger,
    Placed    = Creature | Situated | Trigger | Item | Store | Sound | Waypoint | Encounter,
    /// <summary>
    /// Sound, Waypoint and Encounter are already in Placed; ORing them again changes nothing.
    /// </summary>
    Any       = Placed | Sound | Waypoint | Encounter | Area | Module,
}
