/*
 * Queued creature actions that equip (action 8) and unequip (action 11) an item. Each hands its
 * whole job to the world in a single Update and returns true, so it finishes on its first run.
 * Each also writes itself into a saved action node, whose layout differs between the two actions
 * and, for unequip, between games.
 */
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Action 8: equip an inventory item into a slot. Consecutive equip actions
/// can merge into one.
/// </summary>
public sealed class EquipItemAction : CreatureAction
{
    public EquipItemAction(ItemObject item, int slot, bool instant = false,
                           bool noCombatEntry = false)
    {
        Item = item; Slot = slot; Instant = instant;
        NoCombatEntry = noCombatEntry;
    }

    internal override int ActionId => 8;
    public ItemObject Item { get; private set; }
    public int Slot { get; private set; }
    public bool Instant { get; private set; }
    public bool NoCombatEntry { get; private set; }

    /// <summary>
    /// Merge overwrites every field with the newer request, so after merging only the last item,
    /// slot and flags are equipped.
    /// </summary>
    internal void Merge(ItemObject item, int slot, bool instant, bool noCombatEntry)
    {
        Item = item; Slot = slot; Instant = instant;
        NoCombatEntry = noCombatEntry;
    }

    /// <summary>[object][(int)slot mask][(int)instant].</summary>
    internal override SavedAction Save(GameWorld world) => Node(8,
        ActionParameter.Object(Item.Id),
        ActionParameter.Int(1 << Slot),
        ActionParameter.Int(Instant ? 1 : 0));

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        world.RunEquip(creature, Item, Slot, Instant, NoCombatEntry);
        return true;
    }
}

/// <summary>
/// Action 11: unequip an item.
/// Params: [object item][object dest][(int)instant]; TSL appends
/// [(int)destinationType][(int)merge].
/// </summary>
public sealed class UnequipItemAction : CreatureAction
{
    /// <summary>
    /// Written as the destination object when no saved data supplies one.
    /// </summary>
    private const uint InvalidObjectId = 0x7F000000u;

    public UnequipItemAction(ItemObject item, bool instant = false,
                             bool merge = true)
    { Item = item; Merge = merge; Instant = instant; }

    public ItemObject Item { get; }
    public bool Instant { get; internal set; }
    public bool Merge { get; }
    internal override int ActionId => 11;

    internal override SavedAction Save(GameWorld world)
    {
        var item = ActionParameter.Object(Item.Id);
        // When Saved is set, the destination is taken from its parameter 1, so a loaded action
        // keeps its destination when saved again; otherwise the invalid id is written.
        var destination = ActionParameter.Object(
            Saved?.Object(1, InvalidObjectId) ?? InvalidObjectId);
        var instant = ActionParameter.Int(Instant ? 1 : 0);
        if (!world.IsTsl)
            return Node(11, item, destination, instant);
        // TSL appends the destination type from Saved's parameter 3 (0 without it) and the merge
        // flag as 1 or 0.
        return Node(11, item, destination, instant,
            ActionParameter.Int(Saved?.Int(3, 0) ?? 0),
            ActionParameter.Int(Merge ? 1 : 0));
    }

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        world.RunUnequip(creature, Item, Merge, Instant);
        return true;
    }
}
