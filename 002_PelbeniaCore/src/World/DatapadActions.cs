using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// Equips an item into a slot. Saved with the item, the slot as a bit mask and the
/// instant flag.
/// </summary>
public sealed class EquipItemAction : CreatureAction
{
    public EquipItemAction(ItemObject item, int slot, bool instant = false, bool noCombatEntry = false)
    {
        Item = item;
        Slot = slot;
        Instant = instant;
        NoCombatEntry = noCombatEntry;
    }

    /// <summary>
    /// Matches the node id written by Save.
    /// </summary>
    internal override int ActionId => 8;

    public ItemObject Item { get; private set; }
    public int Slot { get; private set; }
    public bool Instant { get; private set; }
    public bool NoCombatEntry { get; private set; }

    /// <summary>
    /// Replaces every parameter of a queued equip with the newer request in place.
    /// </summary>
    internal void Merge(ItemObject item, int slot, bool instant, bool noCombatEntry)
    {
        Item = item;
        Slot = slot;
        Instant = instant;
        NoCombatEntry = noCombatEntry;
    }

    /// <summary>
    /// The slot is written as a single bit: slot 3 becomes 8. NoCombatEntry is not saved, so a
    /// reload restores it as false.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(8,
        ActionParameter.Object(Item.Id),
        ActionParameter.Int(1 << Slot),
        ActionParameter.Int(Instant ? 1 : 0));

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Returning true ends the action after one update; the equip is applied in a single step.
        world.RunEquip(creature, Item, Slot, Instant, NoCombatEntry);
        return true;
    }
}

/// <summary>
/// Unequips an item. K1 saves the item, the mask and the instant flag; TSL adds two
/// further operands, the last of them the merge flag.
/// </summary>
public sealed class UnequipItemAction : CreatureAction
{
    public UnequipItemAction(ItemObject item, bool instant = false, bool merge = true)
    {
        Item = item;
        Merge = merge;
        Instant = instant;
    }

    public ItemObject Item { get; }
    public bool Instant { get; internal set; }
    public bool Merge { get; }

    internal override int ActionId => 11;

    internal override SavedAction Save(GameWorld world)
    {
        var target = ActionParameter.Object(Item.Id);
        // The mask read with the action, or 0x7F000000 when none was read.
        var mask = ActionParameter.Object(Saved?.Object(1, GameWorld.Invalid) ?? GameWorld.Invalid);
        var instant = ActionParameter.Int(Instant ? 1 : 0);
        // K1 writes three operands; TSL needs five, so this order must match the reader for each
        // game.
        if (!world.IsTsl)
        {
            return Node(11, target, mask, instant);
        }
        // Operand 3 from the loaded action is carried through as is, or 0 when the action was not
        // loaded.
        return Node(11, target, mask, instant,
            ActionParameter.Int(Saved?.Int(3) ?? 0),
            ActionParameter.Int(Merge ? 1 : 0));
    }

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Like equipping, this completes on its first update.
        world.RunUnequip(creature, Item, Merge, Instant);
        return true;
    }
}

/// <summary>
/// A body slot: its number, tag, icon suffix and the name string references for
/// creatures and droids.
/// </summary>
public sealed record EquipSlot(
    int Slot,
    string Tag,
    string IconSuffix,
    int NameStrRef,
    int DroidNameStrRef);

/// <summary>One backpack row the equip screen renders, already classified.</summary>
public sealed record EquipRow(ItemObject Item, EquipRowState State)
{
    /// <summary>Whether the row's item can be equipped.</summary>
    public bool CanEquip => State is EquipRowState.Usable or EquipRowState.Equipped;
}

/// <summary>
/// A comparison line's text and its colour: green when true, red when false, none
/// when null.
/// </summary>
public readonly record struct EquipStatText(string Text, bool? Green);
