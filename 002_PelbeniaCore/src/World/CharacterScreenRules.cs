using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>
/// Colour of a stat value.
/// </summary>
public enum StatColor { Blue, Green, Red }

/// <summary>
/// A character-sheet display string with its colour.
/// </summary>
public readonly record struct StatText(string Text, StatColor Color);

/// <summary>
/// Read-only character-sheet rules.
/// </summary>
public static class CharacterScreenRules
{
    /// <summary>
    /// Value colours: positive green, negative red, zero blue.
    /// </summary>
    public static StatColor Sign(int value) => value > 0 ? StatColor.Green : value < 0 ? StatColor.Red : StatColor.Blue;

    /// <summary>
    /// Adjustment text: a leading <c>+</c> for positive values, and an optional text for zero.
    /// </summary>
    public static string Signed(int value, IFormatProvider? culture = null, string? zero = null) =>
        value > 0 ? "+" + value : value == 0 && zero is not null ? zero : value.ToString(culture ?? CultureInfo.InvariantCulture);

    /// <summary>
    /// An ability row: the effective score, coloured by its adjustment, and its signed modifier.
    /// </summary>
    public static (StatText Score, StatText Modifier) Ability(GameWorld world, CreatureObject creature,
        Ability ability)
    {
        int score = creature.EffectiveAbility(ability);
        // The adjustment is the effective score minus the base score. For example, base 14 and
        // effective 16 gives +2, shown green.
        int adjustment = score - creature.Abilities[(int)ability];
        StatColor scoreColor = Sign(adjustment);
        int modifier;
        StatColor modifierColor = scoreColor;
        if (ability == Pelbenia.Core.World.Ability.Dexterity)
        {
            modifier = CharacterRules.DexterityModifier(world, creature, true);
            // For an unadjusted dexterity score, the modifier takes its colour from the gap
            // between the two DexterityModifier results instead of from the score.
            if (adjustment == 0)
            {
                modifierColor = Sign(modifier - CharacterRules.DexterityModifier(world, creature, false));
            }
        }
        else
        {
            // The modifier comes from the effective score, so it already includes the adjustment.
            modifier = CharacterRules.Modifier(score);
        }
        return (new StatText(score.ToString(CultureInfo.InvariantCulture), scoreColor),
            new StatText(Signed(modifier), modifierColor));
    }

    /// <summary>
    /// Defense: the sheet value, coloured by the armour-class effects (48 adds, 49 removes).
    /// </summary>
    public static StatText Defense(GameWorld world, CreatureObject creature)
    {
        // Only the colour comes from the effects, as the net of type 48 minus type 49 using
        // Ints[1]. For example, +2 and -3 gives -1, shown red. The number itself is SheetDefense.
        int modified = 0;
        foreach (Effect effect in creature.Effects)
        {
            if (effect.Type == 48)
            {
                modified += effect.Ints[1];
            }
            else if (effect.Type == 49)
            {
                modified -= effect.Ints[1];
            }
        }
        return new StatText(CharacterRules.SheetDefense(world, creature)
            .ToString(CultureInfo.InvariantCulture), Sign(modified));
    }

    /// <summary>
    /// A saving-throw row: the throw with its effect bonus and mod terms, coloured by the effect bonus.
    /// </summary>
    public static StatText Save(GameWorld world, CreatureObject creature, CharacterRules.Save save)
    {
        int kind = SaveKind(save);
        // The effect bonus is added before the mod terms run, so they see a total that already
        // includes it.
        int effect = SavingThrows.EffectBonus(world, creature, kind, 0);
        int total = CharacterRules.SavingThrow(world, creature, save) + effect;
        total += ModRuleTerms.Save(world, creature, kind, total, true, 0, 0, null, -1,
            ModRuleTerms.SaveSource.Sheet);
        // The colour follows the effect bonus alone. Mod terms change the number but not the
        // colour.
        return new StatText(total.ToString(CultureInfo.InvariantCulture), Sign(effect));
    }

    /// <summary>
    /// A base save: the ability modifier plus every class's save, with the sheet's mod terms.
    /// </summary>
    public static int BaseSave(GameWorld world, CreatureObject creature, CharacterRules.Save save)
    {
        // Unlike Save, this has no effect bonus, only the ability modifier, the class saves and
        // the mod terms.
        int total = CharacterRules.Modifier(creature, CharacterRules.SaveAbility(save));
        foreach ((int classId, int level) in creature.Classes)
        {
            // Every class contributes at its own level.
            total += CharacterRules.ClassSave(world.Data, classId, level, save);
        }
        return total + ModRuleTerms.Save(world, creature, SaveKind(save), total, true, 0, 0, null, -1,
            ModRuleTerms.SaveSource.Sheet);
    }

    /// <summary>The Save mod kind of a save — matches the effect bonuses.</summary>
    public static int SaveKind(CharacterRules.Save save) => save switch
    {
        CharacterRules.Save.Fortitude => 1,
        CharacterRules.Save.Reflex => 2,
        _ => 3,
    };

    /// <summary>
    /// Hitpoints: current over maximum, green while temporary ones are up.
    /// </summary>
    public static StatText Vitality(CreatureObject creature) =>
        new($"{creature.HitPointsWithTemporary}/{creature.MaxHitPoints}",
            creature.TemporaryHitPoints > 0 ? StatColor.Green : StatColor.Blue);

    /// <summary>
    /// The HUD bar form of the hitpoints: <c>current/ maximum</c>.
    /// </summary>
    public static string VitalityWrapped(CreatureObject creature) =>
        $"{creature.HitPointsWithTemporary}/ {creature.MaxHitPoints}";

    /// <summary>
    /// Force points — shown for Jedi members only, <c>current/maximum</c>, coloured by the temporary
    /// boost.
    /// </summary>
    public static StatText? ForcePoints(GameWorld world, CreatureObject creature)
    {
        // A creature with no classes gets no force points shown. Only the last class decides
        // whether they appear.
        if (creature.Classes.Count == 0
            || !LevelRules.IsJediClass(world.Data, creature.Classes[^1].ClassId))
        {
            return null;
        }
        int temporary = creature.TemporaryForcePoints;
        // Temporary points count twice in the current value. For example, current 10, temporary 3
        // and maximum 20 shows "16/20" in green.
        return new StatText(
            $"{creature.CurrentForcePoints + 2 * temporary}/{creature.MaxForcePoints}",
            Sign(temporary));
    }

    /// <summary>
    /// A skill row: ranks, the signed modifier, and the total.
    /// </summary>
    public static (StatText Ranks, StatText Modifier, StatText Total) Skill(GameWorld world,
        CreatureObject creature, Skill skill)
    {
        int ranks = creature.Skills[(int)skill];
        int total = CharacterRules.SkillRank(world, creature, skill);
        // The modifier is whatever the skill rank adds over the ranks. For example, 4 ranks and a
        // total of 6 gives "+2", shown green.
        int modifier = total - ranks;
        CultureInfo invariant = CultureInfo.InvariantCulture;
        return (new StatText(ranks.ToString(invariant), StatColor.Blue),
            new StatText(Signed(modifier), Sign(modifier)),
            new StatText(total.ToString(invariant), StatColor.Blue));
    }

    /// <summary>
    /// Who the shown tab of the main menu acts on.
    /// </summary>
    public static CreatureObject? Shown(GameWorld world, InGameMenuState state) =>
        MenuPartyControls.Shown(world, state.CharacterHub);

    /// <summary>
    /// Whether the level-up/down buttons show at all.
    /// </summary>
    public static bool ShowsLevelUpButtons(GameWorld world, InGameMenuState state,
        CreatureObject? shown)
    {
        return LevelRules.CanLevelUp(world, shown);
    }

    /// <summary>
    /// Who the level changes would act on: the shown member, or null while it cannot use the
    /// level-up buttons.
    /// </summary>
    public static CreatureObject? LevelUpTarget(GameWorld world, InGameMenuState state)
    {
        CreatureObject? shown = Shown(world, state);
        // Null both when nobody is shown and when the shown member cannot use the buttons.
        return shown != null && world.CanUseLevelUpButtons(shown) ? shown : null;
    }

    /// <summary>
    /// Changes who the sheet, the ring and the action bar items act on.
    /// </summary>
    public static bool ChangeCharacter(GameWorld world, InGameMenuState state, int member,
        bool picked = false) =>
        MenuPartyControls.Change(world, state.CharacterHub, member, picked);

    /// <summary>
    /// Share of the experience bar: progress from the previous threshold to this level's, 1.0 (a full
    /// bar) at the last level.
    /// </summary>
    public static float ExperienceBarFill(GameWorld world, CreatureObject creature) =>
        ExperienceBarFill(LevelRules.ExperienceTable(world.Data), creature.HitDice,
            creature.Experience);

    /// <summary>The same, over an explicit table.</summary>
    public static float ExperienceBarFill(IReadOnlyList<uint> table, int level, long experience)
    {
        // A level outside the table, or a threshold of uint.MaxValue, counts as the last level and
        // gives a full bar.
        uint next = level >= 0 && level < table.Count ? table[level] : uint.MaxValue;
        if (next == uint.MaxValue)
        {
            return 1f;
        }
        // The highest reached threshold below this level
        long low = 0;
        // The lower bound is the highest threshold below this level that is not uint.MaxValue and
        // does not exceed the experience. It is 0 when there is none.
        for (int i = 0; i < level; i++)
        {
            uint below = table[i];
            if (below != uint.MaxValue && below <= experience && below > low)
            {
                low = below;
            }
        }
        // The guard avoids dividing by zero or a negative span. For example, low 1000, next 3000
        // and experience 2000 gives 0.5. Experience past next is clamped to 1.
        return next <= low ? 1f : Math.Clamp((float)(experience - low) / (next - low), 0f, 1f);
    }
}
