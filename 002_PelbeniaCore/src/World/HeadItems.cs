using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Header items worn on a creature's head.</summary>
public static class HeadItems
{
    /// <summary>The hook node a helmet carries.</summary>
    public const string HookName = "GoggleHook";

    /// <summary>The TSL Handmaiden appearance row whose head item is not shown.</summary>
    public const int TslHandmaidenRow = 454;

    /// <summary>The model of the creature's equipped head item, shown for the B-type head <paramref name="appearance"/> names; see its overload for the cases.</summary>
    public static string? ModelName(GameData data, CreatureObject creature, ObjectModel? appearance)
    {
        if (!creature.Equipment.TryGetValue(InventorySlots.Head, out ItemObject? head)) return null;
        // The creature's own tag, appearance type and gender feed the shared rules, so this
        // overload and direct callers agree.
        return ModelName(data, head.BaseItem, head.ModelVariation, creature.Tag, creature.AppearanceType,
            creature.Gender, appearance);
    }

    /// <summary>The model of an equipped head item.</summary>
    /// <param name="appearance">The head the creature's appearance names (ObjectAppearance.ForCreature); without one there is no fitting.</param>
    /// <returns>
    /// null when the appearance names no B-type head, or in TSL for Kreia, Visasmarr and the Handmaiden
    /// at row 454; otherwise the item's client model.
    /// </returns>
    public static string? ModelName(GameData data, int baseItem, int modelVariation, string? tag,
        int appearanceType, int gender, ObjectModel? appearance)
    {
        // Only a B-type appearance with a named head gets a helmet; a negative row or an empty
        // head name means nothing to fit it to.
        if (appearance is not { HeadModel.Length: > 0 } || appearance.AppearanceRow < 0 ||
            !IsBType(data, appearance.AppearanceRow)) return null;
        // The TSL exclusions apply after the B-type check, so an excluded companion in a non-B
        // appearance returns null either way.
        if (data.IsTsl && TslExcludes(tag, appearanceType)) return null;
        // Any gender other than male (0) takes the female model variant.
        return ItemRules.ClientModel(data, baseItem, modelVariation, gender != 0);
    }

    /// <summary>
    /// Tags compare without case; Kreia and Visasmarr are excluded in every appearance, the
    /// Handmaiden only at row 454.
    /// </summary>
    public static bool TslExcludes(string? tag, int appearanceRow) =>
        string.Equals(tag, "kreia", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(tag, "visasmarr", StringComparison.OrdinalIgnoreCase) ||
        (string.Equals(tag, "handmaiden", StringComparison.OrdinalIgnoreCase) && appearanceRow == TslHandmaidenRow);

    /// <summary>The helmet's hook node, null when the head has none.</summary>
    public static MdlNode? HookNode(MdlModel head) => head.FindNode(HookName);

    /// <summary>The head item's model name when it is shown: a model name for the equipment and a cached
    /// head model that carries the hook node.</summary>
    public static string? Hung(GameWorld world, CreatureObject creature)
    {
        ObjectModel? appearance = ObjectAppearance.ForCreature(world.Data, creature);
        string? name = ModelName(world.Data, creature, appearance);
        if (name is null) return null;
        // ModelName returned a name only when appearance had a head model, so the null-forgiving
        // access holds here.
        MdlModel? head = world.CachedModel(appearance!.HeadModel);
        // An uncached head or one without the hook hides the helmet, since there is no node to
        // hang it on.
        return head is not null && HookNode(head) is not null ? name : null;
    }

    /// <summary>
    /// The modeltype column is compared without case, so "b" counts as B-type.
    /// </summary>
    private static bool IsBType(GameData data, int appearanceRow) =>
        string.Equals(data.Get2DA("appearance").GetString(appearanceRow, "modeltype"), "B", StringComparison.OrdinalIgnoreCase);
}
