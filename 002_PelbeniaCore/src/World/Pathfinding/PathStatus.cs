namespace Pelbenia.Core.World.Pathfinding;

/// <summary>Fighter::GetPathStatus's three codes, keyed by the token the opener handed back.</summary>
public enum PathStatus
{
    /// <summary>
    /// The values start at 1, so default(PathStatus) is 0, which matches no member.
    /// </summary>
    InProgress = 1,
    Ready = 2,
    Failed = 3,
}
