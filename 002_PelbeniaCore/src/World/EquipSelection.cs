using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// What the equip dialog stages: which slot, and which item is to take it.
/// </summary>
public sealed class EquipSelection
{
    private readonly GameWorld world;

    /// <summary>The creature being equipped.</summary>
    public CreatureObject Creature { get; }
    /// <summary>The equipment slot picked.</summary>
    public int Slot { get; }
    /// <summary>The currently selected row.</summary>
    public EquipRow? Selected { get; private set; }
    /// <summary>The click refusal for the current selection, if any.</summary>
    public int? Refusal { get; private set; }
    /// <summary>Whether the current selection can be committed.</summary>
    public bool CanCommit => Selected is not null && Refusal is null;

    /// <summary>Starts a selection for a slot.</summary>
    public EquipSelection(GameWorld world, CreatureObject creature, int slot)
    {
        this.world = world;
        Creature = creature;
        Slot = slot;
    }

    /// <summary>Selects the highlighted row.</summary>
    public void Select(EquipRow row)
    {
        Selected = row;
        Refusal = EquipRules.RowRefusal(world, Creature, Slot, row);
    }

    /// <summary>Applies the choice: takes off what's in the slot and equips the row's item.
    /// Choosing the dummy row only takes the item off, and a choice that changed nothing makes
    /// no move at all. Records the choice as the creature's pending equip. Returns whether
    /// anything moved.</summary>
    public bool Commit()
    {
        var row = Selected;
        // The refusal is checked again in case the row was set without going through Select.
        if (row is null || !row.CanEquip || Refusal is not null)
            return false;
        var current = Creature.Equipment.GetValueOrDefault(Slot);
        // Reference equality: choosing the worn item, or the dummy row on an empty slot, makes no
        // move.
        if (ReferenceEquals(row.Item, current))
            return false;
        bool moved = Calls(row, current);
        // Recorded even when nothing moved, so the stat lines stay blanked until the change shows
        // in Equipment.
        Creature.GuiPendingEquip = (Slot, row.Item);
        return moved;
    }

    /// <summary>The moves a choice makes. Emptying a right hand also empties the pair's left
    /// one, and a two-handed weapon for a right hand takes the left hand's item along. Items
    /// leaving the first pair or the other slots are powered off first.</summary>
    private bool Calls(EquipRow row, ItemObject? current)
    {
        int rightSlot = EquipRules.RightOfPair(Slot);
        int leftSlot = EquipRules.LeftOfPair(Slot);
        // Only items leaving the first pair or a non-weapon slot are powered off; the second pair
        // skips it.
        bool powersOff = !InventorySlots.IsSecondSet(Slot);
        if (row.Item is null)
        {
            // Emptying a right hand also takes off the pair's left item; emptying a left hand
            // touches only itself.
            var engagedLeft = Slot == rightSlot ? Creature.Equipment.GetValueOrDefault(leftSlot) : null;
            if (engagedLeft is not null)
            {
                if (powersOff)
                {
                    world.PowerOffForEquipScreen(Creature, engagedLeft);
                    world.PowerOffForEquipScreen(Creature, current);
                }
                // The left item goes first; the result is true if either move happened.
                bool leftMoved = world.UnequipFromGui(Creature, engagedLeft, true);
                return world.UnequipFromGui(Creature, current, false) || leftMoved;
            }
            if (powersOff)
                world.PowerOffForEquipScreen(Creature, current);
            return world.UnequipFromGui(Creature, current, true);
        }
        if (current is not null && powersOff)
            world.PowerOffForEquipScreen(Creature, current);
        ItemObject? extraEquipee = null;
        // A two-handed weapon for a right hand hands the left item to EquipFromGui, which takes it
        // along.
        if (Slot == rightSlot && ItemRules.BaseColumn(world, row.Item, "weaponsize") == 4)
        {
            var offSlot = Creature.Equipment.GetValueOrDefault(leftSlot);
            if (offSlot is not null)
            {
                extraEquipee = offSlot;
                if (powersOff)
                    world.PowerOffForEquipScreen(Creature, offSlot);
            }
        }
        return world.EquipFromGui(Creature, row.Item, Slot, extraEquipee);
    }
}
