using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Saving throws: a d20 plus the saver's base save and effect bonus against the DC. A failed
/// save against a type the saver is immune to reports immunity instead. The result is traced
/// and, when the party leader is involved, written to the combat feedback.
/// </summary>
public static class SavingThrows
{
    /// <summary>A roll under the DC fails.</summary>
    public const int Fail = 0;
    /// <summary>A roll lands.</summary>
    public const int Success = 1;
    /// <summary>A failed roll against which the saver is immune.</summary>
    public const int Immune = 2;

    /// <summary>The feat that grants the low-health save bonus (<see cref="SurvivalBand"/>).</summary>
    public const int FeatSurvival = 199;

    /// <summary>The cap on the effect bonus in TSL.</summary>
    public const int EffectCapTsl = 60;

    /// <summary>The save kinds.</summary>
    public const int Fortitude = 1;
    public const int Reflex = 2;
    public const int Will = 3;

    /// <summary>The poison save type.</summary>
    public const int PoisonType = 12;

    /// <summary>The cap on the effect bonus.</summary>
    public const int EffectCap = 20;

    /// <summary>The effect types that raise and lower saves.</summary>
    public const int IncreaseEffect = 26;
    public const int DecreaseEffect = 27;

    /// <summary>Rolls a save of <paramref name="kind"/> against <paramref name="dc"/>.</summary>
    /// <returns><see cref="Fail"/>, <see cref="Success"/>, or <see cref="Immune"/>.</returns>
    public static int Roll(GameWorld world, CreatureObject saver, int kind, int dc, int saveType,
        CreatureObject? versus, int spell = -1, ModRuleTerms.SaveSource source = ModRuleTerms.SaveSource.Script)
    {
        // A d20: Next(20) gives 0..19, so the roll is 1..20.
        int roll = world.Random.Next(20) + 1;
        int @base = kind switch
        {
            Fortitude => CharacterRules.SavingThrow(world, saver, CharacterRules.Save.Fortitude),
            Reflex => CharacterRules.SavingThrow(world, saver, CharacterRules.Save.Reflex),
            Will => CharacterRules.SavingThrow(world, saver, CharacterRules.Save.Will),
            _ => 0,
        };
        int bonus = EffectBonus(world, saver, kind, saveType, versus);
        if (world.IsTsl)
            bonus = TslRollBonus(world, saver, bonus);
        // The mod term sees the base plus bonus so far, and what it returns is added into the
        // bonus.
        bonus += ModRuleTerms.Save(world, saver, kind, @base + bonus, false, dc, saveType, versus, spell, source);
        int total = roll + @base + bonus;
        // The DC is compared as an unsigned 16-bit value.
        int result = total >= (ushort)dc ? Success : Fail;
        // Immunity only matters when the roll fails.
        if (result == Fail && ImmunityFor(world, saver, saveType) is { } subtype
            && world.IsImmune(saver, subtype, versus))
            result = Immune;
        if (world.Trace)
            world.Log($"[trace] save: {saver} kind {kind} type {saveType} vs DC {dc}: roll {roll} + base {@base} + bonus {bonus} = {total} → {result}");
        // Feedback only when the leader saves or is the opponent.
        if (ReferenceEquals(saver, world.Leader) || versus != null && ReferenceEquals(versus, world.Leader))
            world.CombatFeedback(Line(world, saver, kind, roll, @base, bonus, dc));
        return result;
    }

    /// <summary>The TSL additions to the effect bonus: the room's force rating, added for a
    /// good saver and taken away for an evil one, and the survival band, capped at
    /// <see cref="EffectCapTsl"/>.</summary>
    public static int TslRollBonus(GameWorld world, CreatureObject saver, int effectBonus)
    {
        int bonus = effectBonus;
        int forceRating = world.RoomForceRating(saver.Position);
        // Neutral savers, GoodEvil 41..59, get no force-rating term.
        if (saver.GoodEvil >= 60)
            bonus += forceRating;
        else if (saver.GoodEvil <= 40)
            bonus -= forceRating;
        bonus += SurvivalBand(world, saver);
        return Math.Min(bonus, EffectCapTsl);
    }

    /// <summary>The TSL survival feat's save bonus, by the share of hit points left: 1 at
    /// 40–50 %, 2 at 30–40 %, 3 at 20–30 %, 4 at 10–20 %, 5 below; none above half or without
    /// the feat.</summary>
    public static int SurvivalBand(GameWorld world, CreatureObject creature)
    {
        if (!world.IsTsl || !creature.HasFeat(FeatSurvival))
            return 0;
        // A zero maximum makes the share NaN, or infinite when hit points are left; NaN falls to
        // band 1 and infinity to 0.
        float percent = (float)creature.HitPointsWithTemporary / creature.MaxHitPoints * 100f;
        if (float.IsNaN(percent) || percent >= 40f && percent < 50f)
            return 1;
        // 40% and up with 50% excluded was handled above, so here 40% and up yields 0 while 30..40
        // yields 2.
        if (percent >= 30f)
            return percent < 40f ? 2 : 0;
        if (percent >= 20f)
            return 3;
        if (percent >= 10f)
            return 4;
        // Negative shares give no bonus.
        if (percent >= 0f)
            return 5;
        return 0;
    }

    /// <summary>The immunity subtype a failed save of <paramref name="saveType"/> is checked
    /// against, if any.</summary>
    private static int? ImmunityFor(GameWorld world, CreatureObject saver, int saveType) => saveType switch
    {
        10 => ImmunityTypes.MindSpells,
        12 => ImmunityTypes.Poison,
        5 => ImmunityTypes.Disease,
        8 => ImmunityTypes.Fear,
        14 => ImmunityTypes.Trap,
        4 => saver.Spell is { } spell && world.Data.Get2DA("spells").GetInt(spell.Spell, "usertype")
            is 1 or 2 ? ImmunityTypes.Death : null,
        _ => null,
    };

    /// <summary>The net effect term added to a save: the saver's increase effects less its
    /// decrease effects that apply to this save and opponent. Effects from one item or spell
    /// don't stack — the largest counts — while different sources add.</summary>
    public static int EffectBonus(GameWorld world, CreatureObject saver, int kind, int saveType, CreatureObject? versus)
    {
        int increase = Side(IncreaseEffect);
        int decrease = Side(DecreaseEffect);
        if (world.IsTsl)
            return Math.Min(EffectCapTsl, increase) - Math.Min(EffectCapTsl, decrease);
        // Each side is capped at 20 and so is the net, so a net from -20 to 20.
        return Math.Min(EffectCap, Math.Min(EffectCap, increase) - Math.Min(EffectCap, decrease));

        int Side(int type)
        {
            int total = 0;
            var bySource = new Dictionary<(bool Item, long Id), int>();
            foreach (Effect effect in saver.Effects)
            {
                if (effect.Type != type || !Applies(effect))
                    continue;
                int amount = effect.Ints[0];
                bool fromItem = world.Get(effect.Creator) is ItemObject;
                // Effects with no item creator and no spell id all add; item effects group by
                // creator and spell effects by spell id, keeping each group's largest.
                if (!fromItem && effect.SpellId == -1)
                {
                    total += amount;
                }
                else
                {
                    (bool, long) key = fromItem ? (true, effect.Creator) : (false, effect.SpellId);
                    bySource[key] = Math.Max(bySource.GetValueOrDefault(key, int.MinValue), amount);
                }
            }
            foreach (int amount in bySource.Values)
                total += amount;
            return total;
        }

        bool Applies(Effect effect)
        {
            // A zero in the save kind or save type slot means the effect applies to every kind or
            // type.
            if (effect.Ints[1] != 0 && effect.Ints[1] != kind)
                return false;
            if (effect.Ints[2] != 0 && effect.Ints[2] != saveType)
                return false;
            bool anyRace = effect.Ints[3] == world.NumRaces;
            bool anyAlignment = effect.Ints[5] == 0;
            // With no opponent, only effects against any race and any alignment apply.
            if (versus == null)
                return anyRace && anyAlignment;
            return (anyRace || effect.Ints[3] == versus.Race)
                && (anyAlignment || effect.Ints[5] == AlignmentRules.AlignmentGroup(versus));
        }
    }

    /// <summary>The feedback line for a save: who saved, the save's name, success or failure,
    /// the total, the die, the base and bonus terms when not zero, and the DC.</summary>
    public static string Line(GameWorld world, CreatureObject saver, int kind, int roll, int @base, int bonus, int dc)
    {
        TlkFile tlk = world.Data.Tlk;
        int total = roll + @base + bonus;
        string modifiers =
            (@base != 0 ? tlk.GetString(42387).Replace("<CUSTOM0>", @base.ToString(), StringComparison.Ordinal) : "")
            + (bonus != 0 ? tlk.GetString(42388).Replace("<CUSTOM0>", bonus.ToString(), StringComparison.Ordinal) : "");
        uint saveName = kind switch
        {
            Fortitude => 1375u,
            Reflex => 1374u,
            _ => 1376u,
        };
        return tlk.GetString(1406)
            .Replace("<CUSTOM0>", saver.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", tlk.GetString(saveName), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", tlk.GetString(total < (ushort)dc ? 1393u : 1392u), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", total.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM4>", (roll & 31).ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM5>", modifiers, StringComparison.Ordinal)
            .Replace("<CUSTOM6>", (dc & 127).ToString(), StringComparison.Ordinal);
    }
}
