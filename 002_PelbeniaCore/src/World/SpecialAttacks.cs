using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Pelbenia.Core.World;

/// <summary>
/// Feat tier tables and bonus arithmetic for forced and special attacks.
/// </summary>
public static class SpecialAttacks
{
    // ---- Tier tables. Order: strongest first. -----------------
    public static readonly ImmutableArray<int> CriticalStrike = [81, 19, 8];
    /// <summary>
    /// Tables share a tier index, so a ranged table maps to its melee table by position. RapidShot
    /// tier 1 maps to Flurry tier 1.
    /// </summary>
    public static readonly ImmutableArray<int> Flurry = [53, 91, 11];
    public static readonly ImmutableArray<int> PowerAttack = [83, 17, 28];
    public static readonly ImmutableArray<int> PowerBlast = [82, 18, 29];
    public static readonly ImmutableArray<int> RapidShot = [26, 92, 30];
    public static readonly ImmutableArray<int> SniperShot = [77, 20, 31];
    /// <summary>
    /// One entry only, so Tier skips it instead of reporting it as the top tier.
    /// </summary>
    public static readonly ImmutableArray<int> ShieldBreaker = [220];
    public static readonly ImmutableArray<int> ForceJump = [103, 102, 101];

    /// <summary>
    /// Best walks one group at a time, so each group must stay strongest first.
    /// </summary>
    public static readonly ImmutableArray<ImmutableArray<int>> Melee = [CriticalStrike, Flurry, PowerAttack, ShieldBreaker];
    public static readonly ImmutableArray<ImmutableArray<int>> Ranged = [PowerBlast, RapidShot, SniperShot];

    /// <summary>Extra long jumps granted by an owned Force Jump variant.</summary>
    public static int ForceJumpBonus(int feat) => feat switch
    {
        102 => 2,
        103 => 4,
        _ => 0,
    };

    /// <summary>
    /// The strongest variant of an attack owned by the actor, if any.
    /// </summary>
    public static int? Best(CreatureObject creature, ImmutableArray<int> group)
        => group.Cast<int?>().FirstOrDefault(f => creature.HasFeat(f!.Value));

    /// <summary>
    /// Maps a ranged attack feat to the melee feat of the same tier whose
    /// attack clip it uses. Feats without a melee counterpart pass through.
    /// </summary>
    public static int MeleeClipEquivalent(int feat)
    {
        // Ranged and melee tables must stay the same length, or indexing the melee table here
        // throws.
        var tier = RapidShot.IndexOf(feat);
        if (tier >= 0) return Flurry[tier];
        tier = SniperShot.IndexOf(feat);
        if (tier >= 0) return CriticalStrike[tier];
        tier = PowerBlast.IndexOf(feat);
        if (tier >= 0) return PowerAttack[tier];
        // Melee feats, ShieldBreaker and unknown ids come back unchanged.
        return feat;
    }

    /// <summary>
    /// Two minus the feat's position in its tier table; -1 if unrelated.
    /// </summary>
    public static int Tier(int feat)
    {
        foreach (var group in Melee.Concat(Ranged))
        {
            // Reference comparison of the underlying arrays, which works because ShieldBreaker is
            // the same array placed in Melee.
            if (group == ShieldBreaker)
                continue;
            var tier = group.IndexOf(feat);
            // Index 0 is the strongest, so CriticalStrike's 81 gives 2 and its 8 gives 0.
            if (tier >= 0) return 2 - tier;
        }

        // ForceJump ids are in neither list and also give -1.
        return -1;
    }
}
