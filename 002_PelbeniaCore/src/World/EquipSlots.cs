namespace Pelbenia.Core.World;

/// <summary>One equipment slot: its number, tag, icon suffix and the
/// string references of its name for characters and droids.</summary>
public sealed record EquipSlot(
    int Slot, string Tag, string IconSuffix, int NameStrRef, int DroidNameStrRef);

/// <summary>One line of the inventory screen: an item and its state.</summary>
public sealed record EquipRow(ItemObject Item, EquipRowState State)
{
    /// <summary>
    /// Only Ready and Equips rows can be equipped. Every other state lists the item without
    /// allowing it.
    /// </summary>
    public bool CanEquip => State is EquipRowState.Ready or EquipRowState.Equips;
}

/// <summary>One stat line: its text and an optional raised/lowered mark.</summary>
public readonly record struct EquipStatText(string Text, bool? Raised);
