namespace Pelbenia.Core.World;

/// <summary>
/// The per-dt outcome of streaming a path into an avatar's MoveTo cursor, matching CAI_ACTION_MOVE_TO's three
/// branches: the step the creature was blocked for reindex's hostile counter, line 322 writes the pc flag, and
/// line 333 returns the failure plus, for a summon, the destination the script then hands to a second pathfind.
/// Sharing the step step for step keeps the walkmesh sweep and the reindex byte order aligned instead of
/// reimplementing the stream split the pc branch needs; Arrived ends the action on the dt its cursor spends the
/// last segment, the AIACTION_COMPLETE the block would otherwise report one dt late.
/// </summary>
public enum PathStepStatus
{
    /// <summary>Position advanced along the reply; dt remains.</summary>
    Moving,

    /// <summary>Cursor spent behind the avatar and the path is the walkmesh's, so the const flag sets.</summary>
    Arrived,

    /// <summary>The walkmesh sweep refused a step because another creature reserves the cell; the PC raises the
    /// flag too, a summon hands its destination to pathfinding again under the reindex rule.</summary>
    WalkmeshBlocked,

    /// <summary>Behind the avatar and the path the router returned, so the reindex ticker counts a miss unless
    /// the destination belongs to another creature.</summary>
    DestinationOccupied,

    /// <summary>The avatar left the groundface and never came back.</summary>
    Aborted,
}
