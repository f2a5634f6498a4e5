/*
 * Turns a creature's autobalance.2da row (its multiplier set) and the level it spawned at into
 * scaling terms for attack, armour, saves, damage, hit points, level and challenge rating. Every
 * term goes through Multiplier and Truncate, and a creature that Applies rejects gets the neutral
 * value. When the data is not TSL, scaling is limited to lifted creatures, those whose scaled
 * level exceeds their own total level. For them MatchLevel finds the spawn level that their own
 * level already covers, and only the excess over that level is applied.
 */
using System.Globalization;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Scales a creature with a multiplier set against the level it was spawned at, under autobalance.2da. Party members are never scaled.</summary>
public static class Autobalance
{
    public const string VpMult = "vpmult";
    public const string ToHitMult = "tohitmult";
    public const string ArmorMult = "armormult";
    public const string DamageMult = "damagemult";
    public const string SaveMult = "savemult";
    public const string LevelMult = "levelmult";
    private const int MaxSpawnLevel = 255;

    /// <summary>
    /// A creature with no world counts as not in the party, so it can still be scaled.
    /// </summary>
    public static bool Applies(GameData data, CreatureObject creature) =>
        creature.MultiplierSet != 0 && TslRules.LevelCap(data) && creature.World?.IsPartyMember(creature) != true;

    public static int PcLevel(GameWorld world)
    {
        // The TSL global is read as a signed byte, so stored values above 127 come back negative.
        // Otherwise the live player gives the level, then the saved campaign player, and 0 when
        // neither exists.
        if (world.IsTsl)
            return (sbyte)world.Globals.GetNumber("G_PC_LEVEL");
        var player = world.Player;
        if (player != null)
            return LevelRules.PotentialLevel(world.Data, player);
        var state = world.Campaign.Player;
        if (state == null)
            return 0;
        return LevelRules.PotentialLevel(world.Data, state.Classes.Sum(c => c.Item2), state.Experience);
    }

    /// <summary>
    /// A creature spawned with no recorded PC level scales as level 1.
    /// </summary>
    public static int SpawnLevel(CreatureObject creature) => creature.PCLevelAtSpawn == 0 ? 1 : creature.PCLevelAtSpawn;

    /// <summary>
    /// Falls back to the table's default value and then to 0, so a missing table or an unparsable
    /// default yields a multiplier of 0.
    /// </summary>
    public static float Multiplier(GameData data, int row, string column)
    {
        var table = data.TryGet2DA("autobalance");
        if (table == null)
            return 0;
        if (table.GetFloat(row, column) is { } value)
            return value;
        return float.TryParse(table.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float fallback) ? fallback : 0;
    }

    /// <summary>
    /// Multiplies in double and truncates toward zero: 7 × 0.5 = 3.5 gives 3.
    /// </summary>
    public static int Truncate(int n, float m) => (int)((double)n * m);

    public static int Term(GameData data, CreatureObject creature, string column, int n) =>
        Truncate(n, Multiplier(data, creature.MultiplierSet, column));

    /// <summary>
    /// Spawn levels 1 and 2 both give factor 1. With p = 5 and vpmult 0.5 the factor is 1 +
    /// Truncate(3, 0.5) = 2.
    /// </summary>
    public static int HitPointFactor(GameData data, int multiplierSet, int p) =>
        1 + Truncate(Math.Max(p - 1, 1) - 1, Multiplier(data, multiplierSet, VpMult));

    public static int AttackTerm(GameData data, CreatureObject creature) => AdditiveTerm(data, creature, ToHitMult);
    public static int ArmorTerm(GameData data, CreatureObject creature) => AdditiveTerm(data, creature, ArmorMult);
    public static int SaveTerm(GameData data, CreatureObject creature) => AdditiveTerm(data, creature, SaveMult);

    private static int AdditiveTerm(GameData data, CreatureObject creature, string column)
    {
        if (!Applies(data, creature))
            return 0;
        // K1 adds only the excess over the matched level, while TSL adds the whole scaled term.
        return IsK1Variant(data) ? K1Term(data, creature, column) : Term(data, creature, column, SpawnLevel(creature));
    }

    public static int DamageFactor(GameData data, CreatureObject creature) =>
        Applies(data, creature) ? DamageFactorAt(data, creature.MultiplierSet, SpawnLevel(creature)) : 1;

    private static int DamageFactorAt(GameData data, int set, int p) =>
        1 + Truncate(p - 1, Multiplier(data, set, DamageMult));

    public static (int, int) DamageScale(GameData data, CreatureObject creature)
    {
        if (!Applies(data, creature))
            return (1, 1);
        if (!IsK1Variant(data))
            return (DamageFactor(data, creature), 1);
        // K1 scales damage only for a lifted creature whose level has a match; all other cases
        // keep the neutral ratio.
        if (!Lifted(data, creature) || MatchLevel(data, creature.MultiplierSet, LevelRules.TotalLevel(creature)) is not { } match)
            return (1, 1);
        // The second factor is clamped to at least 1 so the pair never holds a zero divisor.
        return (DamageFactorAt(data, creature.MultiplierSet, SpawnLevel(creature)), Math.Max(1, DamageFactorAt(data, creature.MultiplierSet, match)));
    }

    public static bool IsK1Variant(GameData data) => !data.IsTsl;

    public static int ScaledLevel(GameData data, CreatureObject creature) => Term(data, creature, LevelMult, SpawnLevel(creature));

    public static bool Lifted(GameData data, CreatureObject creature) =>
        Applies(data, creature) && IsK1Variant(data) && ScaledLevel(data, creature) > LevelRules.TotalLevel(creature);

    /// <summary>The lowest spawn level whose scaled level reaches the creature's own level, or null when none up to the cap does.</summary>
    public static int? MatchLevel(GameData data, int multiplierSet, int ownLevel)
    {
        // A creature with no level is already matched by spawn level 1.
        if (ownLevel <= 0)
            return 1;
        float m = Multiplier(data, multiplierSet, LevelMult);
        // Written as !(m > 0) so that a NaN multiplier is rejected too.
        if (!(m > 0))
            return null;
        // The guess is clamped to 1..256 so that a guess past the cap fails the final check, and
        // the two loops correct float rounding. For own 7 and m 0.5 the guess is 14: Truncate(13,
        // 0.5) = 6 stops the descent and Truncate(14, 0.5) = 7 stops the ascent, giving 14.
        int level = (int)Math.Min(256d, Math.Max(1d, Math.Ceiling((double)ownLevel / m)));
        while (level > 1 && Truncate(level - 1, m) >= ownLevel)
            level--;
        while (level <= MaxSpawnLevel && Truncate(level, m) < ownLevel)
            level++;
        return level > MaxSpawnLevel ? null : level;
    }

    public static int K1Term(GameData data, CreatureObject creature, string column)
    {
        if (!Lifted(data, creature) || MatchLevel(data, creature.MultiplierSet, LevelRules.TotalLevel(creature)) is not { } match)
            return 0;
        // With tohitmult 0.5, spawn level 20 and match 14, this gives 10 − 7 = 3.
        return Term(data, creature, column, SpawnLevel(creature)) - Term(data, creature, column, match);
    }

    public static int K1Level(GameData data, CreatureObject creature) =>
        Math.Max(LevelRules.TotalLevel(creature), ScaledLevel(data, creature));

    public static (int, int) HitPointScale(GameData data, CreatureObject creature, int p)
    {
        int set = creature.MultiplierSet;
        if (!IsK1Variant(data))
            return (HitPointFactor(data, set, p), 1);
        int own = LevelRules.TotalLevel(creature);
        // The level test uses p, not the spawn level. If p's scaled level does not exceed the
        // creature's own level, hit points stay unscaled.
        if (Truncate(Math.Max(p, 1), Multiplier(data, set, LevelMult)) <= own || MatchLevel(data, set, own) is not { } match)
            return (1, 1);
        return (HitPointFactor(data, set, p), Math.Max(1, HitPointFactor(data, set, match)));
    }

    public static int ChallengeRating(GameData data, CreatureObject creature)
    {
        int mod = CrMod(data, creature.MultiplierSet);
        // Floored at 0 so that a negative crmod cannot give a negative rating.
        int scaled = Math.Max(0, SpawnLevel(creature) + mod);
        if (!IsK1Variant(data))
            return scaled;
        int own = (int)creature.ChallengeRating;
        if (!Applies(data, creature))
            return own;
        // Lifted creatures rate at least their scaled spawn level. Others use the matched level
        // plus crmod, and neither path falls below the creature's own rating.
        if (Lifted(data, creature))
            return Math.Max(own, scaled);
        if (MatchLevel(data, creature.MultiplierSet, LevelRules.TotalLevel(creature)) is not { } match)
            return own;
        return Math.Max(own, Math.Max(0, match + mod));
    }

    /// <summary>
    /// A missing table or an empty crmod cell counts as 0.
    /// </summary>
    public static int CrMod(GameData data, int row) => data.TryGet2DA("autobalance")?.GetInt(row, "crmod") ?? 0;
}
