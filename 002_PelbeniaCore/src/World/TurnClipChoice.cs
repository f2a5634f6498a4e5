namespace Pelbenia.Core.World;

/// <summary>
/// The client's cheap two-clip turn pick: a creature is either running or standing around, and no pathfinder has
/// yet told Pelbenia it is turning to walk.
/// </summary>
public enum TurnClipChoice
{
    /// <summary>Already facing the heading close enough: nothing to play this dt.</summary>
    None,
    /// <summary>
    /// None is zero, the dt where nothing turns.
    /// </summary>
    StopHeadTurn,
    TurnLeft,
    TurnRight,
}
