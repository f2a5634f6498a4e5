using System.Globalization;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// The talk table word for a state an attack landed (<see cref="LandState"/>), in the installed
    /// game; null where the game has none. No state's word is known from the tables this build
    /// reads, so the attack line names none.
    /// </summary>
    private static uint? StateWord(GameKind game, int state) => null;

    /// <summary>A breakdown term naming a spell (a form is one) and its bonus.</summary>
    private string SpellTerm(int spell, int bonus)
    {
        TlkFile tlk = Data.Tlk;
        string name = Data.Get2DA("spells").GetInt(spell, "name") is int strref && strref >= 0
            ? tlk.GetString((uint)strref) : "";
        return tlk.GetString(42318).Replace("<CUSTOM0>", name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", bonus.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// The combat log's breakdown of one attack: the roll against the defense, then, for a hit that
    /// dealt damage, the damage's terms with the critical multiplier where one was looked up.
    /// </summary>
    private static IReadOnlyList<string> AttackBreakdowns(CombatRules.AttackRoll roll, bool offHand, int damage,
        int[]? damageList, int criticalMultiplier, DamageBonusParts? parts)
    {
        var inv = CultureInfo.InvariantCulture;
        var lines = new List<string>
        {
            string.Create(inv, $"{(offHand ? "Off hand attack" : "Attack")}: {roll.Roll} + {roll.Modifier} = {roll.Roll + roll.Modifier} vs. defense {roll.Defense}")
        };
        if (damage > 0 && damageList is not null && parts is not null)
        {
            // A critical the target is immune to still shows the multiplier it was spared.
            string critical = criticalMultiplier <= 0 ? ""
                : roll.CriticalImmune ? string.Create(inv, $" (critical x{criticalMultiplier}: immune)")
                : string.Create(inv, $" x{criticalMultiplier} (critical)");
            lines.Add(string.Create(inv, $"Damage: {DamageBreakdownTerms(damageList, parts)}{critical} = {damage}"));
        }
        return lines;
    }

    /// <summary>The terms a hit's damage adds up from: the weapon's roll and each bonus part that
    /// is not zero.</summary>
    private static string DamageBreakdownTerms(int[] damageList, DamageBonusParts parts)
    {
        var inv = CultureInfo.InvariantCulture;
        var terms = new List<string> { string.Create(inv, $"{parts.Roll} (roll)") };
        void Term(int value, string name)
        {
            if (value != 0) terms.Add(string.Create(inv, $"{value} ({name})"));
        }
        Term(parts.Strength, "strength");
        Term(parts.Bonus, "bonus");
        Term(parts.Specialization, "specialization");
        Term(parts.SneakAttack, "sneak attack");
        Term(parts.Toughness, "toughness");
        Term(parts.WookieeToughness, "wookiee toughness");
        Term(parts.MiscEffect, "effects");
        return string.Join(" + ", terms);
    }

    /// <summary>
    /// The breakdown line of a special attack's effect on the target: whether it took hold or was
    /// saved against, with the damage terms of the hit that carried it; null when no effect was
    /// sent.
    /// </summary>
    private string? EffectApplicationBreakdown(GameObject target, SpecialAttackApplication application, string? damageTerms)
    {
        if (!application.Sent) return null;
        var inv = CultureInfo.InvariantCulture;
        // A save result of -1 means no save was made; any other nonzero result resisted the effect.
        string outcome = application.SaveResult switch
        {
            -1 => application.State != 0 ? "affected" : "unaffected",
            0 => "affected, save failed",
            _ => "resisted, save made",
        };
        return string.Create(inv, $"{target.Name}: special attack {outcome}{(damageTerms is { Length: > 0 } ? $" (damage {damageTerms})" : "")}");
    }
}
