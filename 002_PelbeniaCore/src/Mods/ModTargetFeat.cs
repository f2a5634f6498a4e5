namespace Pelbenia.Core.Mods;

/// <summary>a <c>NWNX_TARGET</c> feat — fixes which weapon types its creature-actions hook
/// fires for (ModActions.ts <c>TargetFeat</c>).</summary>
public sealed record ModTargetFeat(IReadOnlyList<int> Feats, ModTargetWeapons Weapons);
