/*
 * Maps companion tags to slot indexes and derives a leader's prestige multiplier from feats,
 * alignment and class level. It then combines influence, charisma bonus, that multiplier and the
 * player's alignment into a companion alignment clamped to 0..100.
 */
namespace Pelbenia.Core.World;

public static class InfluenceRules
{
    /// <summary>
    /// A slot index is a position in this array, so reordering the array changes every slot number.
    /// </summary>
    public static readonly string[] SlotTags =
    {
        "atton", "baodur", "mand", "g0t0", "handmaiden", "hk47",
        "kreia", "mira", "t3m4", "visasmarr", "hanharr", "disciple",
    };

    public const string PcAlignGlobal = "G_PC_Align_Val";

    public const string Table = "influence";

    public const string TagColumn = "Tag";

    public const string BaseInfluenceColumn = "BaseInfluence";

    public const int ModifyStart = 50;

    public const int DarkSideCorruptionFeat = 149;

    public const int LightSideEnlightenmentFeat = 167;

    public const int SithLordClass = 15;

    public const int JediMasterClass = 12;

    public const string KreiaTag = "kreia";

    /// <summary>
    /// Case-insensitive linear search that returns null when the tag is not listed.
    /// </summary>
    public static int? SlotByTag(string tag)
    {
        for (int slot = 0; slot < SlotTags.Length; slot++)
        {
            if (SlotTags[slot].Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                return slot;
            }
        }

        return null;
    }

    public static int PrestigeTier(int level)
    {
        return level switch
        {
            <= 0 => 0,
            <= 6 => 1,
            <= 10 => 2,
            <= 14 => 3,
            <= 18 => 4,
            _ => 5,
        };
    }

    /// <summary>
    /// With the first feat the leader needs GoodEvil of 40 or less, and class 15 is sought. With
    /// the second feat GoodEvil must be above 59, and class 12 is sought. Only the first two class
    /// slots are checked, and the low byte of the level picks the tier: level 12 gives tier 3 and a
    /// multiplier of 1.6.
    /// </summary>
    public static float PrestigeMultiplier(CreatureObject leader)
    {
        int sought;
        if (leader.HasFeat(DarkSideCorruptionFeat))
        {
            if (leader.GoodEvil >= 41)
            {
                return 1.0f;
            }

            sought = SithLordClass;
        }
        else if (leader.HasFeat(LightSideEnlightenmentFeat) && leader.GoodEvil > 59)
        {
            sought = JediMasterClass;
        }
        else
        {
            return 1.0f;
        }

        for (int slot = 0; slot < Math.Min(2, leader.Classes.Count); slot++)
        {
            if (leader.Classes[slot].Class == sought)
            {
                return 1.0f + (0.2f * PrestigeTier(leader.Classes[slot].Level & 0xFF));
            }
        }

        return 1.0f;
    }

    /// <summary>
    /// Influence plus bonus is clamped to 0..100 and centred on 50. With base 50, influence 80,
    /// bonus 0, multiplier 1 and pc 100, modify is 0.6, rate is 0.6, and the result is 50 + 50×0.6
    /// = 80. The same inputs with pc 0 give a rate of -0.6 and a result of 0.4×50 = 20.
    /// </summary>
    public static int CompanionAlignment(int baseAlignment, int influence, int chaBonus, float multiplier, int pcAlignment)
    {
        float modify = (float)((double)(Math.Clamp(influence + chaBonus, 0, 100) - ModifyStart) * multiplier / 50d);
        float rate = (float)((pcAlignment - ModifyStart) / 50d) * modify;
        // A positive rate moves the base towards 100; a zero or negative rate scales it towards 0.
        float computed = (float)(rate > 0f
            ? ((100 - baseAlignment) * (double)rate) + baseAlignment
            : (rate + 1d) * baseAlignment);
        if (computed > 100f)
        {
            return 100;
        }

        if (computed < 0f)
        {
            return 0;
        }

        return (int)computed;
    }
}
