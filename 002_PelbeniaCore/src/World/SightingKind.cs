namespace Pelbenia.Core.World;

/// <summary>What kind of object a sighting reports.</summary>
public enum SightingKind : byte
{
    /// <summary>
    /// Stored in a byte; None is zero for an empty sighting.
    /// </summary>
    None,
    Creature,
    Mine,
}
