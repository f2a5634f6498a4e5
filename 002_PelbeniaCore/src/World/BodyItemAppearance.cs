using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The appearance switch a body item causes. TSL only: equipping first
/// consults the outfit rows, whose step may change the appearance and may
/// stop there; otherwise appearance.2da's equip switch for the item's body
/// variation applies. Unequipping uses appearance.2da's unequip switch.
/// </summary>
internal static class BodyItemAppearance
{
    public static void Equipped(GameWorld world, CreatureObject creature,
                                ItemObject item, bool loading)
    {
        // Only TSL switches appearance for body items. In other games both methods do nothing.
        if (!world.IsTsl) return;
        int variation = ObjectAppearance.ItemBodyVariation(
            world.Data.Get2DA("baseitems"), item.BaseItem);
        OutfitStep? outfitStep = OutfitRows.Step(
            OutfitRows.For(world.Data), creature.Tag, true, variation,
            creature.GoodEvil, creature.AppearanceType);
        if (outfitStep is { } step)
        {
            if (step.Row is { } row)
                Change(world, creature, row, loading, "outfit");
            // When the step says stop, appearance.2da's equip switch is never consulted, even if
            // the step gave no row.
            if (step.Stop) return;
        }
        int? appearanceRow = ObjectAppearance.BodyEquipSwitch(
            world.Data.Get2DA("appearance"), creature.AppearanceType, variation);
        // Reached when there is no outfit step or its step does not stop.
        if (appearanceRow is { } row2)
            Change(world, creature, row2, loading, "equip &N");
    }

    public static void Unequipped(GameWorld world, CreatureObject creature)
    {
        if (!world.IsTsl) return;
        if (ObjectAppearance.BodyUnequipSwitch(
                world.Data.Get2DA("appearance"), creature.AppearanceType) is { } row)
            Change(world, creature, row, false, "unequip &N");
    }

    private static void Change(GameWorld world, CreatureObject creature,
                               int row, bool loading, string why)
    {
        if (world.Trace)
            world.Log($"[trace] {creature}: body item ({why}) → appearance {row}"
                      + (loading ? " (load)" : ""));
        // While loading, the change goes through the load path. Otherwise it is permanent. The why
        // text appears only in the trace line.
        if (loading) world.ChangeAppearanceAtLoad(creature, row);
        else world.ChangeAppearancePermanently(creature, row);
    }
}
