namespace Pelbenia.Core.World;

/// <summary>
/// What a dialogue shot's line of sight met: the kind of hit and how far along the line it was,
/// 0 at the start and 1 at the end.
/// </summary>
public readonly record struct ShotCastResult(ShotHit Hit, float Fraction)
{
    /// <summary>Nothing in the way.</summary>
    public static readonly ShotCastResult Clear = new(ShotHit.None, 1f);
}
