namespace Pelbenia.Game.Rendering;

/// <summary>One depth-only mesh the sun's dynamic cascade draws.</summary>
public readonly record struct ShadowCaster(
    bool SunOnly,
    ShadowCasterLevels Levels,
    bool HeldItem)
{
    /// <summary>
    /// The level flags are tested as a bit mask, and any overlap with the requested level counts.
    /// The high and low levels are checked independently.
    /// </summary>
    public bool CastsUnder(bool high)
        => (Levels & (high ? ShadowCasterLevels.High : ShadowCasterLevels.Low)) != 0;
}
