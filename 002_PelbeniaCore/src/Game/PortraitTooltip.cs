using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>The tip over a party portrait: the name, Vitality, Force when the character has
/// any, then the level and the experience still needed for the next one.</summary>
public static class PortraitTooltip
{
    /// <summary>The talk-table rows of the Force and XP Needed lines.</summary>
    public const uint ForceStrRef = 1060;  // "Force"
    /// <summary>
    /// The Vitality and Level rows use the talk-table rows 1061 and 32154 written inline below.
    /// </summary>
    public const uint XpNeededStrRef = 48459; // "XP Needed"

    /// <summary>The values the tip shows.</summary>
    public readonly record struct Values(string FirstName, string LastName, int Vitality, int MaxVitality,
        int Force, int MaxForce, int Level, int XpNeeded);

    public static Values Of(GameData data, CreatureObject creature)
    {
        var (first, last) = NameOf(creature);
        int level = LevelRules.TotalLevel(creature);
        // The level is masked to its low byte, so it shows 0 to 255.
        return new Values(first, last, creature.HitPointsWithTemporary, creature.MaxHitPoints,
            creature.CurrentForcePoints, creature.MaxForcePoints, level & 0xff,
            XpNeeded(LevelRules.ExperienceNeeded(data, level), creature.Experience));
    }

    /// <summary>The creature's name parts when together they make up its name, else the whole
    /// name first with the last name empty.</summary>
    public static (string First, string Last) NameOf(CreatureObject creature) =>
        creature.NameParts is { } p && $"{p.Item1} {p.Item2}".Trim() == creature.Name
            ? p : (creature.Name, "");

    /// <summary>The points short of the threshold, floored at zero.</summary>
    public static int XpNeeded(uint threshold, int experience) =>
        Math.Max(0, (int)threshold - experience);

    /// <summary>The tip's text, one line per row, newline-separated; the Force row only when the
    /// character has a Force maximum.</summary>
    public static string Text(Values v, Func<uint, string> tlk)
    {
        // Invariant culture keeps the numbers free of locale digit grouping.
        var inv = CultureInfo.InvariantCulture;
        string s = string.Create(inv, $"{v.FirstName} {v.LastName}\n{tlk(CommonStrRefs.Vitality)}: {v.Vitality}/{v.MaxVitality}\n");
        // Checks the maximum, so a character at 0 of 10 Force still shows the row.
        if (v.MaxForce != 0)
            s += string.Create(inv, $"{tlk(ForceStrRef)}: {v.Force}/{v.MaxForce}\n");
        return s + string.Create(inv, $"{tlk(CommonStrRefs.Level)}: {v.Level}\n{tlk(XpNeededStrRef)}: {v.XpNeeded}");
    }
}
