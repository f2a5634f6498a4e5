using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Haste/slow effect lifecycle: the haste/slow balance and the internal sub-effects carrying the speed
/// percentages and the defense change.
/// </summary>
public sealed class HasteSlowEffect
{
    private readonly GameWorld world;

    /// <summary>
    /// Public haste and slow types are counted toward the balance; the internal types carry the
    /// actual changes.
    /// </summary>
    private const int EffectHaste = 1;
    private const int EffectSlow = 3;
    private const int EffectHasteInternal = 41;
    private const int EffectSlowInternal = 42;

    public const int SlowSpeedPercent = 50;
    public const int HasteSpeedPercent = 150;
    /// <summary>The defense sub-effects' magnitudes.</summary>
    public const int SlowPenalty = 2;
    public const int HasteArmorClass = 4;
    /// <summary>
    /// Written into the fifth int of both armour-class sub-effects.
    /// </summary>
    public const int ArmorClassInt5 = 16391;

    public HasteSlowEffect(GameWorld world)
    {
        this.world = world;
    }

    /// <summary>
    /// A haste/slow effect arriving: refused when the target is immune to slow, otherwise the balance
    /// is updated.
    /// </summary>
    internal bool OnApply(GameObject target, Effect effect)
    {
        // Non-creatures accept the effect without any balance change.
        if (target is not CreatureObject creature)
        {
            return true;
        }
        // Only slow is checked for immunity; haste is never refused here.
        var going = effect.Type == EffectSlow;
        if (going && world.IsImmune(creature, ImmunityTypes.Slow, effect.Creator))
        {
            world.ImmunityFeedback(ImmunityTypes.Feedback(ImmunityTypes.Slow), creature, effect.Creator);
            return false;
        }
        var before = Count(creature);
        // The balance counts the new effect before it is listed. Example: one haste and no slow
        // gives 1, so an arriving slow moves it from 1 to 0.
        Balance(creature, before, going ? before - 1 : before + 1, effect.SpellId,
            world.IsRestoring(effect));
        return true;
    }

    /// <summary>
    /// A haste/slow effect going: the balance before the removal against the balance now.
    /// </summary>
    internal void OnRemove(CreatureObject creature, Effect effect)
    {
        var before = Count(creature);
        // The removed effect has already left the list, so its contribution is put back to rebuild
        // the earlier balance. Example: removing the only haste from 1 gives now 0 and before 1.
        var after = effect.Type == EffectSlow ? before - 1 : before + 1;
        Balance(creature, after, before, effect.SpellId, restoring: false);
    }

    /// <summary>
    /// The balance changed sides: leaving a side removes its internal effect; arriving at a side from
    /// zero applies that side's internal effect as innate, unless restoring and one is already listed.
    /// </summary>
    private void Balance(CreatureObject creature, int n, int next, int spell, bool restoring)
    {
        // Staying on the same side, for example 2 to 1, changes nothing, so stacking never adds a
        // second internal effect.
        if (Math.Sign(n) == Math.Sign(next))
        {
            return;
        }
        // Leaving a side only removes that side's internal effect; a jump straight from 1 to -1
        // does not apply slow's internal effect.
        if (n != 0)
        {
            var opposite = Listed(creature, n > 0 ? EffectHasteInternal : EffectSlowInternal);
            if (opposite is not null)
            {
                Trace(creature, $"balance {n} → {next}: internal {opposite.Type} #{opposite.Id} goes");
                world.RemoveEffect(creature, opposite.Id);
            }
            return;
        }
        var type = next >= 1 ? EffectHasteInternal : EffectSlowInternal;
        // While restoring, the saved internal effect returns by itself, so applying another would
        // duplicate it.
        if (restoring && Listed(creature, type) is not null)
        {
            return;
        }
        Trace(creature, $"balance 0 → {next}: internal {type}");
        var extra = new Effect(type) { SpellId = spell, Subtype = Effect.SubtypeMagical };
        // Innate with zero duration, so the internal effect lasts until the balance removes it.
        world.ApplyEffect(creature, extra, EffectDuration.Innate, 0f, false);
    }

    /// <summary>
    /// An internal haste/slow sub-effect arriving: a restored one is dropped when another of its type
    /// is already listed; otherwise its speed and defense parts are applied.
    /// </summary>
    internal bool OnApplyInternal(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature)
        {
            return true;
        }
        // Compares ids so the effect being applied does not count as a duplicate of itself.
        if (world.IsRestoring(effect) && creature.Effects.Exists(e =>
                e.Type == effect.Type && e.Id != effect.Id))
        {
            Trace(creature, $"restored internal {effect.Type} #{effect.Id}: one is already listed, dropped");
            return false;
        }
        // The race count goes into the sub-effects' race slots, so every race is affected.
        var races = world.NumRaces;
        if (effect.Type == EffectSlowInternal)
        {
            // Slow pairs a movement speed of 50% with the defense penalty, attack, saving throw and
            // stealth parts; haste gets only speed and armour class.
            Part(creature, effect, EffectTypes.MovementSpeedDecrease, SlowSpeedPercent);
            var penalty = Part(effect, EffectTypes.ACDecrease, 0, SlowPenalty);
            penalty.Ints[2] = races;
            penalty.Ints[5] = ArmorClassInt5;
            world.ApplyCore(creature, penalty);
            var attack = Part(effect, EffectTypes.AttackDecrease, 2, 0);
            attack.Ints[2] = races;
            world.ApplyCore(creature, attack);
            var save = Part(effect, EffectTypes.SavingThrowDecrease, 2, 2);
            save.Ints[3] = races;
            world.ApplyCore(creature, save);
            Part(creature, effect, EffectTypes.Stealth, 0);
        }
        else
        {
            Part(creature, effect, EffectTypes.MovementSpeedIncrease, HasteSpeedPercent);
            var bonus = Part(effect, EffectTypes.ACIncrease, 0, HasteArmorClass);
            bonus.Ints[2] = races;
            bonus.Ints[5] = ArmorClassInt5;
            world.ApplyCore(creature, bonus);
        }
        Trace(creature, $"internal {effect.Type} #{effect.Id} on");
        return true;
    }

    /// <summary>
    /// Whether the effect is the slow's stealth part with its first int 0.
    /// </summary>
    public static bool IsSlowStealth(Effect effect)
    {
        // Type 59 with first int 0 is the stealth part that slow's internal effect applies.
        return effect.Type == EffectTypes.Stealth && effect.Ints[0] == 0;
    }

    /// <summary>
    /// Haste adds one and slow subtracts one. Example: two hastes and one slow give 1.
    /// </summary>
    private static int Count(CreatureObject creature)
    {
        var n = 0;
        foreach (var existing in creature.Effects)
        {
            if (existing.Type == EffectHaste)
            {
                n++;
            }
            else if (existing.Type == EffectSlow)
            {
                n--;
            }
        }
        return n;
    }

    private static Effect? Listed(CreatureObject creature, int type)
    {
        return creature.Effects.Find(effect => effect.Type == type);
    }

    private static Effect Part(Effect source, int type, int int0 = 0, int int1 = 0)
    {
        return GameWorld.DerivedEffect(source, type, int0, int1);
    }

    /// <summary>
    /// A derived part of the given type applied to the creature.
    /// </summary>
    private void Part(CreatureObject creature, Effect source, int type, int int0)
    {
        world.ApplyCore(creature, Part(source, type, int0));
    }

    private void Trace(CreatureObject creature, string what)
    {
        if (world.Trace)
        {
            world.Log($"[trace] {world.Time:0.000}s {creature}: haste/slow: {what}");
        }
    }
}
