namespace Pelbenia.Game.Rendering;

/// <summary>A shadow-caster classification: sun-only, the levels it casts under, and whether it is a held item.</summary>
public readonly record struct ShadowCaster(bool SunOnly, ShadowCasterLevels Levels, bool HeldItem)
{
	/// <summary>
	/// Levels is a flag set. For example, High alone gives CastsUnder(true) true and
	/// CastsUnder(false) false.
	/// </summary>
	public bool CastsUnder(bool high) => (Levels & (high ? ShadowCasterLevels.High : ShadowCasterLevels.Low)) != 0;
}
