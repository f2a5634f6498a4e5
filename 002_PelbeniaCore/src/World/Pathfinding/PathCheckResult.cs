namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// The straight-line check's answer as the walkmesh's line tests give it; a clear line is 1.
/// </summary>
public enum PathCheckResult
{
    CheckSuccess = 1,
}
