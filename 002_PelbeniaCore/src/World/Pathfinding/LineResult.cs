namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// LineFail's negative results, in the order the game's LOS ladder reports them.  tiles/RESULTS are not in the
/// game files; the values and the ladder order come from LineToPoint's code.
/// </summary>
public static class LineResult
{
    /// <summary>A clear line: the value nLineFail derives from routines.nss's Distance when the checks pass.</summary>
    public const int Clear = 1;

    /// <summary>The only thing that stopped the line was the mesh itself (AreaCanvas.LineCast's hit).</summary>
    public const int Walkmesh = 0;

    /// <summary>An off-mesh vertex either end of the line (CNWNavigableTile::IsSphereAALineIntersecting).</summary>
    public const int OffWalkmesh = -1;

    /// <summary>A door or placeable silhouette crosses the line, paired with the object that stopped it.</summary>
    public const int Object = -2;

    /// <summary>A creature silhouette crosses the line, paired with that creature.</summary>
    public const int Creature = -3;

    /// <summary>
    /// Target off the mesh and no reachable face within 3 m (LineToPoint).  Pelbenia names it, where the puppet's
    /// returns stop at routines.nss's Distance constants.
    /// </summary>
    public const int NothingReachable = -4;
}
