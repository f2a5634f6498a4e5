namespace Pelbenia.Core.Mods;

/// <summary>selects the weapon types a <c>NWNX_TARGET</c> feat applies to (ModActions.ts
/// <c>TARGET_WEAPON_TYPES</c>, built in <c>genManifest.js</c>).</summary>
public enum ModTargetWeapons
{
    /// <summary>
    /// declared first, so it is value 0 and the default for an unset field: a feat with no explicit
    /// choice fires for every weapon type.
    /// </summary>
    Both,
    /// <summary>
    /// only ranged weapon types.
    /// </summary>
    Ranged,
    /// <summary>
    /// every weapon type that is not ranged.
    /// </summary>
    NonRanged,
}

/// <summary>a <c>NWNX_TARGET</c> feat — fixes which weapon types its creature-actions hook
/// fires for (ModActions.ts <c>TargetFeat</c>).</summary>
public sealed record ModTargetFeat(IReadOnlyList<int> Feats, ModTargetWeapons Weapons);

/// <summary>a <c>NWNX_FEAT</c> group — a section of the Feats &amp; Powers tab (ModActions.ts
/// <c>FeatGroup</c>).</summary>
public sealed record ModFeatGroup(
    string Id, uint? CaptionStrRef, string? CaptionText, int Order, int? Picks, bool Exclusive);

/// <summary>a generic <c>NWNX_FEAT</c> command — display-only, or with a feat-use script
/// (ModActions.ts <c>FeatUse</c>).</summary>
public sealed record ModFeatUse(int Feat, string? Script);
