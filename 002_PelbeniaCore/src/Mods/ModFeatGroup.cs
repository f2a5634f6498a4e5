namespace Pelbenia.Core.Mods;

/// <summary>a <c>NWNX_FEAT</c> group — a section of the Feats &amp; Powers tab (ModActions.ts
/// <c>FeatGroup</c>).</summary>
public sealed record ModFeatGroup(
    string Id, uint? CaptionStrRef, string? CaptionText, int Order, int? Picks, bool Exclusive);
