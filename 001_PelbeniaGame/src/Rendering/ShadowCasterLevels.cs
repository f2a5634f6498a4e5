namespace Pelbenia.Game.Rendering;

/// <summary>The shadow levels a caster casts under, as flags (ShadowCaster.CastsUnder).</summary>
[Flags]
public enum ShadowCasterLevels
{
    None = 0,
    Low = 1,
    High = 2,
    All = Low | High,
}
