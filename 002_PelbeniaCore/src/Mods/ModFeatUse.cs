namespace Pelbenia.Core.Mods;

/// <summary>a generic <c>NWNX_FEAT</c> command — display-only, or with a feat-use script
/// (ModActions.ts <c>FeatUse</c>).</summary>
public sealed record ModFeatUse(int Feat, string? Script);
