namespace Pelbenia.Core.World;

/// <summary>
/// A pause-menu row, described by what pressing USE does to it.
/// </summary>
public sealed record InventoryRow(ItemObject Item, bool Equipped, InventoryUseRule Use, int Message = 0)
{
    /// <summary>
    /// Only rows whose USE rule is Use count as usable; every other rule does not.
    /// </summary>
    public bool Usable => Use == InventoryUseRule.Use;
}
