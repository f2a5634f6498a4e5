using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The last four corpses.</summary>
public sealed class CorpseRing
{
    public const int Capacity = 4;

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<CreatureObject> Corpses => _corpses;

    public bool Contains(CreatureObject corpse) => _corpses.Contains(corpse);

    /// <summary>Adds the corpse and returns the one pushed off the end of the line, if any.</summary>
    public CreatureObject? Push(CreatureObject corpse)
    {
        CreatureObject? dropped = null;
        // At four corpses the oldest is dropped before the add, so the count never goes above
        // Capacity.
        if (_corpses.Count == Capacity) { dropped = _corpses[0]; _corpses.RemoveAt(0); }
        _corpses.Add(corpse);
        return dropped;
    }

    private readonly List<CreatureObject> _corpses = new(Capacity);
}

/// <summary>A corpse's pending fade.</summary>
public readonly record struct CorpseFade(CreatureObject Corpse, float Delay, float Duration);

/// <summary>A placeable's pending fade.</summary>
public readonly record struct PlaceableFade(PlaceableObject Placeable, float Delay, float Duration);

/// <summary>A scripted destroy's fade settings.</summary>
public readonly record struct ScriptedDestroy(bool NoFade, float DelayUntilFade);

/// <summary>
/// Removes and reapplies a weapon's attack effects, and its damage effects when asked.
/// </summary>
internal static class SimulatedItemEffects
{
    public static void TakeOff(CreatureObject creature, bool damage, ItemObject? first, ItemObject? second = null) =>
        creature.Effects.RemoveAll(e =>
            (e.Type is EffectTypes.AttackIncrease or EffectTypes.AttackDecrease
                || (damage && e.Type is EffectTypes.DamageIncrease or EffectTypes.DamageDecrease))
            && ((first != null && e.Creator == first.Id) || (second != null && e.Creator == second.Id)));

    public static void PutOn(GameWorld world, CreatureObject creature, ItemObject weapon,
        int slot, bool damage, bool sorted)
    {
        var effects = creature.Effects;
        foreach (var property in weapon.Properties)
            foreach (var effect in world.ItemPropertyEffects(weapon, property, slot))
            {
                // Effects that would not apply to this creature are skipped, the same as any other
                // type.
                if (!(effect.Type is EffectTypes.AttackIncrease or EffectTypes.AttackDecrease
                        || damage && effect.Type is EffectTypes.DamageIncrease or EffectTypes.DamageDecrease)
                    || !effect.WouldApply(world, creature))
                    continue;
                // Sorted insertion goes after the last effect of the same or lower type, keeping
                // the list in type order and equal types in arrival order. For example, with types
                // [1,3,3,5] a type 3 goes in at index 3.
                if (sorted)
                    effects.Insert(effects.FindLastIndex(x => x.Type <= effect.Type) + 1, effect);
                else
                    effects.Add(effect);
            }
    }
}
