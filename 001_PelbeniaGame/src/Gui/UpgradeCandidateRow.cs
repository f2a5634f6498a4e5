namespace Pelbenia.Game.Gui;

using Pelbenia.Core.World;

/// <summary>
/// One candidate item for an upgrade slot: <see cref="Current"/> marks the
/// installed one, and <see cref="Incompatible"/> one that can't be installed now.
/// </summary>
/// <param name="Item">The candidate item.</param>
/// <param name="Current">Whether this item is the one installed.</param>
/// <param name="Incompatible">Whether the item can't be installed now.</param>
internal readonly record struct UpgradeCandidateRow(ItemObject Item, bool Current, bool Incompatible);
