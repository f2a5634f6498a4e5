using System.Text.Json;
using System.Text.Json.Serialization;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>The character sheet's display rules - signs, colours, bar fills and party cycling.</summary>
public static class CharacterScreenRules
{
    /// <summary>Green above zero, red below, blue at zero.</summary>
    public static StatColor Sign(int value) => value > 0 ? StatColor.Green : value < 0 ? StatColor.Red : StatColor.Blue;

    /// <summary>A modifier's text with its sign folded in - a zero reads as <paramref name="zero"/> when one is given.</summary>
    public static string Signed(int value, IFormatProvider? culture = null, string? zero = null) =>
        value > 0 ? "+" + value : value == 0 && zero != null ? zero : value.ToString(culture ?? System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One ability's two columns: the score, coloured by its change, and the modifier.</summary>
    public static (StatText Score, StatText Modifier) Ability(GameWorld world, CreatureObject creature, Ability ability)
    {
        var score = creature.EffectiveAbility(ability);
        var change = score - creature.Abilities[(int)ability];
        var color = Sign(change);
        var modifierColor = color;
        int modifier;
        if (ability == Pelbenia.Core.World.Ability.Dexterity)
        {
            modifier = CharacterRules.DexterityModifier(world, creature, true);
            // An unchanged Dexterity score can still move the modifier, for example through
            // armour, so the modifier's colour then follows the gap between the two modifier
            // reads.
            if (change == 0) modifierColor = Sign(modifier - CharacterRules.DexterityModifier(world, creature, false));
        }
        else
            modifier = CharacterRules.Modifier(score);

        return (new StatText(score.ToString(System.Globalization.CultureInfo.InvariantCulture), color), new StatText(Signed(modifier), modifierColor));
    }

    /// <summary>The defence total, coloured by its armour-class effects.</summary>
    public static StatText Defense(GameWorld world, CreatureObject creature)
    {
        // Effect type 48 raises the armour class and 49 lowers it.
        var bonus = 0;
        foreach (var effect in creature.Effects)
            if (effect.Type == EffectTypes.ACIncrease) bonus += effect.Ints[1];
            else if (effect.Type == EffectTypes.ACDecrease) bonus -= effect.Ints[1];

        return new StatText(CharacterRules.SheetDefense(world, creature).ToString(System.Globalization.CultureInfo.InvariantCulture), Sign(bonus));
    }

    /// <summary>One saving throw's total, coloured by its effect bonus.</summary>
    public static StatText Save(GameWorld world, CreatureObject creature, CharacterRules.Save save)
    {
        var kind = SaveKind(save);
        // Only the effect bonus colours the row, so mod terms that move the total leave it blue.
        var badge = SavingThrows.EffectBonus(world, creature, kind, 0, null);
        var total = CharacterRules.SavingThrow(world, creature, save) + badge;
        // The mod terms see the total with the effect bonus already added, and BaseSave calls them
        // with the raw value alone, so the two calls can return different terms.
        total += ModRuleTerms.Save(world, creature, kind, total, true, 0, 0, null, -1, ModRuleTerms.SaveSource.Sheet);
        return new StatText(total.ToString(System.Globalization.CultureInfo.InvariantCulture), Sign(badge));
    }

    /// <summary>A save's raw value with the mod terms for the sheet folded in.</summary>
    public static int BaseSave(GameWorld world, CreatureObject creature, CharacterRules.Save save)
    {
        var raw = CharacterRules.SavingThrow(world, creature, save);
        return raw + ModRuleTerms.Save(world, creature, SaveKind(save), raw, true, 0, 0, null, -1, ModRuleTerms.SaveSource.Sheet);
    }

    /// <summary>A save's kind: 1 for Fortitude, 2 for Reflex, 3 for Will.</summary>
    public static int SaveKind(CharacterRules.Save save) => save switch
    {
        CharacterRules.Save.Fortitude => 1,
        CharacterRules.Save.Reflex => 2,
        _ => 3,
    };

    /// <summary>The vitality columns: hit points with the temporary ones blended in, green while there are temporary ones.</summary>
    public static StatText Vitality(CreatureObject creature)
        => new($"{creature.HitPointsWithTemporary}/{creature.MaxHitPoints}", creature.TemporaryHitPoints > 0 ? StatColor.Green : StatColor.Blue);

    /// <summary>The vitality row's wrapped text - a space after the slash lets it break on the narrow sheet.</summary>
    public static string VitalityWrapped(CreatureObject creature)
        => $"{creature.HitPointsWithTemporary}/ {creature.MaxHitPoints}";

    /// <summary>The Force row, for a Jedi only: the current points plus twice the temporary ones over the maximum, coloured by the temporary points.</summary>
    public static StatText? ForcePoints(GameWorld world, CreatureObject creature)
    {
        // A creature with no classes gets no Force row; otherwise only the last class decides
        // whether it counts as a Jedi.
        if (creature.Classes.Count == 0 || !LevelRules.IsJediClass(world.Data, creature.Classes[^1].Class)) return null;
        var temporary = creature.TemporaryForcePoints;
        // Temporary points count double: 10 current, 3 temporary and a maximum of 20 read "16/20".
        return new StatText($"{creature.CurrentForcePoints + 2 * temporary}/{creature.MaxForcePoints}",
            Sign(temporary));
    }

    /// <summary>
    /// One skill's three columns: the rank and the total in blue, and the difference between
    /// them coloured by its sign.
    /// </summary>
    public static (StatText Invested, StatText Modifier, StatText Total) Skill(GameWorld world, CreatureObject creature, Skill skill)
    {
        var rank = creature.Skills[(int)skill];
        var total = CharacterRules.SkillRank(world, creature, skill, null);
        var change = total - rank;
        var invariant = System.Globalization.CultureInfo.InvariantCulture;

        return (new StatText(rank.ToString(invariant), StatColor.Blue),
            new StatText(Signed(change), Sign(change)),
            new StatText(total.ToString(invariant), StatColor.Blue));
    }

    /// <summary>The character the sheet shows.</summary>
    public static CreatureObject? Shown(GameWorld world, InGameMenuState state) => MenuPartyControls.Shown(world, state.CharacterHub);

    /// <summary>Whether the level-up buttons show for the inspected character.</summary>
    public static bool ShowsLevelUpButtons(GameWorld world, InGameMenuState state, CreatureObject? shown)
        => LevelRules.CanLevelUp(world, shown);

    /// <summary>The character a level-up click applies to, or null when the buttons can't be used.</summary>
    public static CreatureObject? LevelUpTarget(GameWorld world, InGameMenuState state) =>
        Shown(world, state) is { } shown && world.CanUseLevelUpButtons(shown) ? shown : null;

    /// <summary>
    /// Moves the character hub onto another party member; <paramref name="picked"/> is set
    /// when the player clicked the member.
    /// </summary>
    public static bool ChangeCharacter(GameWorld world, InGameMenuState state, int member, bool picked = false)
        => MenuPartyControls.Change(world, state.CharacterHub, member, picked);

    /// <summary>
    /// The experience bar's fill: from the start of the character's own level's experience
    /// band to the start of the next one, read off his HitDice; a max-level character is full.
    /// </summary>
    public static float ExperienceBarFill(GameWorld world, CreatureObject creature) =>
        ExperienceBarFill(LevelRules.ExperienceTable(world.Data), creature.HitDice, creature.Experience);

    /// <summary>The band math behind <see cref="ExperienceBarFill(GameWorld,CreatureObject)"/>, over the table and the two numbers it reads.</summary>
    public static float ExperienceBarFill(IReadOnlyList<uint> table, int level, long experience)
    {
        // A level outside the table, or a table cell holding uint.MaxValue, counts as max level
        // and the bar reads full.
        var cap = level >= 0 && level < table.Count ? table[level] : uint.MaxValue;
        if (cap == uint.MaxValue) return 1;

        long start = 0;
        for (var index = 0; index < level; index++)
        {
            var value = table[index];
            // The band starts at the highest earlier threshold the experience has already reached;
            // uint.MaxValue cells are skipped, so a jumbled table still yields a start no higher
            // than the experience.
            if (value != uint.MaxValue && value <= experience && value > start) start = value;
        }

        // With start 1000, cap 3000 and 2000 experience, the fill is 0.5; a cap at or below the
        // start reads full instead of dividing by zero or less.
        return cap <= start ? 1 : Math.Clamp((float)(experience - start) / (cap - start), 0, 1);
    }
}

/// <summary>One labelled row's text and colour.</summary>
public readonly record struct StatText(string Text, StatColor Color);
