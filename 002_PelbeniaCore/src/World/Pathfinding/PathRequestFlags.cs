namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// The path request's flag bits.
/// </summary>
[Flags]
public enum PathRequestFlags
{
    /// <summary>
    /// Bits combine; None asks for a plain request.
    /// </summary>
    None = 0,

    /// <summary>bit0: CreatureMoveToObject's secondary sets it so a failed run petitions nothing.</summary>
    NoFallback = 1 << 0,

    /// <summary>CreatureMoveToDirection's secondary: the run ends at the far edge; bit1 keeps the destination.</summary>
    KeepDestination = 1 << 1,

    /// <summary>bit2: building routines.nss's WalkAsFarAsPossible waypoints and walking what does reach.</summary>
    WalkAsFarAsPossible = 1 << 2,

    /// <summary>bit3: skipping the straight-line opener.</summary>
    ForceGrid = 1 << 3,

    /// <summary>
    /// bit4: CExoAppInternal::CreatureMoveAwayFromObject, which exists because the A* heuristic ignores the
    /// destination and the game's cure is to search away from it instead.
    /// </summary>
    Reverse = 1 << 4,

    /// <summary>bit5: the approach of a cast (MoveAction's CastApproach); it plans as a plain request.</summary>
    CastApproach = 1 << 5,
}
