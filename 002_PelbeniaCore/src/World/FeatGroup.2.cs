namespace Pelbenia.Core.World;

/// <summary>A group of feats — its caption, its place in the order, how many picks it
/// allows and whether its feats exclude each other.</summary>
public sealed record FeatGroup(string Id, string Caption, int Order, int? Picks, bool Exclusive);
