using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The hand items a creature keeps showing while they are out of its equipment and an
/// equip into a hand is still on its way.
/// </summary>
public static class KeptHands
{
    /// <summary>
    /// Whether the kept hand items are shown: at least one is kept and still held, the
    /// creature is alive, and an equip into a hand is pending.
    /// </summary>
    public static bool Active(CreatureObject creature)
        => (creature.KeptRight != null || creature.KeptLeft != null)
           && !creature.IsDead && !creature.DeathApplied && EquipOnItsWay(creature)
           && (Held(creature, creature.KeptRight) || Held(creature, creature.KeptLeft));

    /// <summary>
    /// The item a creature shows in a slot: the equipment's own, or — while the kept hands
    /// are active — the kept item of that hand, if the creature still holds it.
    /// </summary>
    public static ItemObject Shown(CreatureObject creature, int slot)
    {
        // Equipment always wins; kept items only fill an empty slot.
        if (creature.Equipment.TryGetValue(slot, out ItemObject equipped))
        {
            return equipped;
        }

        if (!Active(creature))
        {
            return null;
        }

        // Slot 4 is the right hand and 5 the left; any other slot has no kept item.
        ItemObject kept = slot switch
        {
            InventorySlots.RightWeapon => creature.KeptRight,
            InventorySlots.LeftWeapon => creature.KeptLeft,
            _ => null
        };
        return Held(creature, kept) ? kept : null;
    }

    /// <summary>
    /// An item counts as held only while undestroyed and still in the creature's repository; a
    /// creature with no world holds nothing.
    /// </summary>
    private static bool Held(CreatureObject creature, ItemObject item)
        => item is { Destroyed: false } && creature.World?.RepositoryOf(creature).Contains(item) == true;

    /// <summary>
    /// Whether an equip into a hand is still on its way: scheduled with an attack, or
    /// queued as an action — at the head of the queue, or anywhere in it while in combat.
    /// </summary>
    private static bool EquipOnItsWay(CreatureObject creature)
    {
        foreach (ScheduledAttack pending in creature.ScheduledAttacks)
        {
            if (pending.Equip is { Unequip: false, Item: { Destroyed: false }, Slot: InventorySlots.RightWeapon or InventorySlots.LeftWeapon })
            {
                return true;
            }
        }

        // Outside combat only the first queued action counts; play turns false after the first
        // action of any kind.
        bool play = true;
        foreach (ObjectAction action in creature.Actions)
        {
            if (action is EquipItemAction { Item: { Destroyed: false }, Slot: InventorySlots.RightWeapon or InventorySlots.LeftWeapon })
            {
                // In combat an equip anywhere in the queue still counts as pending.
                if (play || creature.InCombat)
                {
                    return true;
                }
            }
            play = false;
        }
        return false;
    }
}
