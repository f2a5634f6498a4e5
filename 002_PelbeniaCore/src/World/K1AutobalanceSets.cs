using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// K1 autobalance sets. k1autobalance.2da (optional, K1 only) names the set for a template, tag,
/// or area (first matching row wins); a row labelled "default" applies when no row matches.
/// </summary>
public static class K1AutobalanceSets
{
    public const string Table = "k1autobalance";
    public const string DefaultLabel = "default";

    /// <summary>Set number applied to the creature spawning here; 0 = none.</summary>
    public static int SetFor(GameWorld world, CreatureObject creature)
    {
        var game = world.Data;
        // Only K1 games at the level cap take a set, and only for creatures that are not the PC,
        // not party members and not already carrying a multiplier set.
        if (game.IsTsl || !TslRules.LevelCap(game) || creature.IsPC || creature.MultiplierSet != 0
            || world.IsPartyMember(creature))
            return 0;
        // A missing table is allowed; such games apply no set.
        if (game.TryGet2DA(Table) is not { } table) return 0;
        // A null module name becomes an empty string, so only rows with no module cell or an empty
        // one can match it.
        return TableSet(table, creature.TemplateResRef, creature.Tag,
            game.Resources.CurrentModule ?? "", creature.Plot);
    }

    /// <summary>
    /// Pure: the set of the first keyed row whose cells match (empty/absent cells wildcard), else the
    /// first default row's set; plot creatures never take the default. Negative sets count as 0.
    /// </summary>
    public static int TableSet(TwoDATable table, string? template, string? tag, string module, bool plot)
    {
        // Only the first default row counts; later default rows are ignored through the
        // null-coalescing assignment.
        int? defaultSet = null;
        for (int i = 0; i < table.RowCount; i++)
        {
            // Default rows are never tested as keyed rows, even if they fill template, tag or
            // module cells.
            if (string.Equals(table.RowLabels[i], DefaultLabel, StringComparison.OrdinalIgnoreCase))
            { defaultSet ??= table.GetInt(i, "set") ?? 0; continue; }
            // A row whose three key cells are all absent would match every creature, so HasKey
            // keeps it out; such a row can only act through the default label.
            if (Matches(table, i, "template", template) && Matches(table, i, "tag", tag)
                && Matches(table, i, "module", module) && HasKey(table, i))
                return Math.Max(0, table.GetInt(i, "set") ?? 0);
        }
        // A plot creature that matches no keyed row gets 0, even when a default row exists. A
        // keyed row still applies to plot creatures.
        return plot ? 0 : Math.Max(0, defaultSet ?? 0);
    }

    private static bool Matches(TwoDATable table, int row, string column, string? value)
    {
        string? rowValue = table.GetString(row, column);
        // An absent cell matches anything, including a null template or tag; a present cell needs
        // a case-insensitive equal value, so it never matches null.
        return rowValue == null || string.Equals(rowValue, value, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasKey(TwoDATable table, int row) =>
        table.GetString(row, "template") != null || table.GetString(row, "tag") != null
        || table.GetString(row, "module") != null;
}

/// <summary>
/// The terms of a mod's rule scripts: AttackBonus, AttackUsesDexterity, DamageBonus, Defense,
/// SavingThrow and SkillBonus. Each gives the vanilla answer when no script is hooked.
/// </summary>
public static class ModRuleTerms
{
    /// <summary>The term a Defense script adds to a creature's defense total.</summary>
    public static int Defense(GameWorld world, CreatureObject creature, int total,
        CreatureObject? attacker = null)
    {
        // With no Defense hook the term is 0, which leaves the vanilla total unchanged.
        if (!world.RuleHooked("Defense")) return 0;
        var inputs = new RuleInputs()
            .Object("creature", creature.Id)
            .Int("total", total)
            .Object("attacker", attacker?.Id ?? GameWorld.Invalid)
            .Int("round", GameWorld.RoundNumber(attacker));
        return world.RunRuleHook("Defense", inputs, 0);
    }

    /// <summary>The term a SkillBonus script adds to a skill total.</summary>
    public static int Skill(GameWorld world, CreatureObject creature, Skill skill,
        CreatureObject? versus, int total)
    {
        if (!world.RuleHooked("SkillBonus")) return 0;
        var inputs = new RuleInputs()
            .Object("creature", creature.Id)
            .Int("skill", (int)skill)
            .Object("versus", versus?.Id ?? GameWorld.Invalid)
            .Int("total", total);
        return world.RunRuleHook("SkillBonus", inputs, 0);
    }

    /// <summary>One attack stat's term.</summary>
    public static int Attack(GameWorld world, CreatureObject attacker, GameObject? target,
        ItemObject? weapon, bool offHand, bool ranged, bool sheet, int total, int feat = -1)
    {
        if (!world.RuleHooked("AttackBonus")) return 0;
        var inputs = Inputs(attacker, target, weapon, offHand, ranged, sheet, feat).Int("total", total);
        return world.RunRuleHook("AttackBonus", inputs, 0);
    }

    /// <summary>Whether DEX is an attack's ability: the script's answer when hooked, else finesse.</summary>
    public static bool UsesDexterity(GameWorld world, CreatureObject attacker, GameObject? target,
        ItemObject? weapon, bool offHand, bool sheet, int dexterity, int strength, bool finesse, int feat = -1)
    {
        // The default passed to the hook is the finesse answer, so a script that returns it
        // unchanged keeps vanilla behaviour; any nonzero result means DEX.
        if (!world.RuleHooked("AttackUsesDexterity")) return finesse;
        // Ranged is always sent as false here, because this choice is asked without a ranged flag.
        var inputs = Inputs(attacker, target, weapon, offHand, false, sheet, feat)
            .Int("dexterity", dexterity).Int("strength", strength);
        return world.RunRuleHook("AttackUsesDexterity", inputs, finesse ? 1 : 0) != 0;
    }

    /// <summary>
    /// The term a DamageBonus script adds to an attack's damage; 0 when unhooked.
    /// </summary>
    public static int Damage(GameWorld world, CreatureObject attacker, GameObject? target, ItemObject? weapon,
        bool offHand, bool ranged, bool sheet, int feat = -1)
    {
        if (!world.RuleHooked("DamageBonus")) return 0;
        return world.RunRuleHook("DamageBonus",
            Inputs(attacker, target, weapon, offHand, ranged, sheet, feat), 0);
    }

    /// <summary>The term a SavingThrow script adds to a save or its DC.</summary>
    public static int Save(GameWorld world, CreatureObject creature, int kind, int total, bool sheet,
        int dc = 0, int saveType = 0, CreatureObject? versus = null, int spell = -1, SaveSource source = SaveSource.Sheet)
    {
        if (!world.RuleHooked("SavingThrow")) return 0;
        var inputs = new RuleInputs()
            .Object("creature", creature.Id)
            .Object("versus", versus?.Id ?? GameWorld.Invalid)
            .Int("kind", kind).Int("dc", dc).Int("saveType", saveType)
            .Int("spell", spell).Int("spellSide", ForcePowers.SpellSide(world.Data, spell))
            .Int("source", (int)source)
            .Int("sheet", sheet ? 1 : 0).Int("total", total);
        return world.RunRuleHook("SavingThrow", inputs, 0);
    }

    private static RuleInputs Inputs(CreatureObject attacker, GameObject? target, ItemObject? weapon,
        bool offHand, bool ranged, bool sheet, int feat)
    {
        return new RuleInputs().Object("attacker", attacker.Id)
            .Object("target", target?.Id ?? GameWorld.Invalid)
            .Object("weapon", weapon?.Id ?? GameWorld.Invalid)
            .Int("offHand", offHand ? 1 : 0).Int("ranged", ranged ? 1 : 0).Int("sheet", sheet ? 1 : 0)
            .Int("feat", feat > 0 ? feat : -1)
            .Int("round", sheet ? 0 : GameWorld.RoundNumber(attacker));
    }

    /// <summary>The mods' part of a breakdown line.</summary>
    public static string BreakdownTerm(int value) =>
        " + mods " + value.ToString(CultureInfo.InvariantCulture);

    public static readonly HookEnum SaveSources = HookEnum.Of<SaveSource>("save-sources", "Save sources", true);

    /// <summary>SavingThrow's source, as the scripts see it.</summary>
    public enum SaveSource
    {
        /// <summary>
        /// Sheet is -1 so that the real sources keep 0 upward; the values are what scripts receive.
        /// </summary>
        [HookLabel("screen")] Sheet = -1,
        [HookLabel("script")] Script = 0,
        [HookLabel("on-hit property")] OnHit = 1,
        [HookLabel("attack")] Attack = 2,
        [HookLabel("poison")] Poison = 3
    }
}
