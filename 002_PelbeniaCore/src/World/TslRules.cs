using System;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Where K1 and TSL's rule books part ways, one place for every
/// caller. TSL always follows its own rules; K1 follows them where the
/// profile's features turn them on.</summary>
public static class TslRules
{
    /// <summary>
    /// Each rule below is on for TSL always, and for K1 only when the matching profile feature is
    /// set.
    /// </summary>
    public static bool Powers(GameData data) => data.IsTsl || data.Features.TslPowerRules;

    public static bool AbilityLimits(GameData data) => data.IsTsl || data.Features.TslAbilityLimits;

    public static bool ForceEconomy(GameData data) => data.IsTsl || data.Features.TslForceEconomy;
    public static bool HealthRegen(GameData data) => data.IsTsl || data.Features.TslHealthRegen;
    public static bool Feats(GameData data) => data.IsTsl || data.Features.TslFeatRules;
    public static bool LevelCap(GameData data) => data.IsTsl || data.Features.TslLevelCap;
    public static bool Classes(GameData data) => data.IsTsl || data.Features.TslClasses;
    public static bool PrestigeClasses(GameData data) => data.IsTsl || data.Features.TslPrestigeClasses;
    public static bool AiBehaviours(GameData data) => data.IsTsl || data.Features.TslAiBehaviours;
    public static bool AlignmentFeedback(GameData data) => data.IsTsl || data.Features.TslAlignmentFeedback;

    /// <summary>How many of a creature's class slots are read: all of them
    /// with TSL's prestige classes, otherwise at most two.</summary>
    public static int ClassSlotsRead(GameData data, CreatureObject creature) =>
        PrestigeClasses(data) ? creature.Classes.Count : Math.Min(2, creature.Classes.Count);

    /// <summary>Class ids 11 through 16 are the prestige classes.</summary>
    public static bool IsPrestigeClass(int classId) => classId >= 11 && classId <= 16;
}
