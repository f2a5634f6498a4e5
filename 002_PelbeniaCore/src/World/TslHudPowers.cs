using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>
/// TSL's feat- and attack-powers for the Forcepower toolbar: the Wookiee rage onset,
/// the two droid-targeting feats, and the mine-detonation attack.
/// </summary>
public static class TslHudPowers
{
    /// <summary>Wookiee Rage I-III feats.</summary>
    public const int WookieeRageI = 231;
    public const int WookieeRageII = 232;
    public const int WookieeRageIII = 233;

    /// <summary>The Droid Trick feat.</summary>
    public const int DroidTrickFeat = 234;

    /// <summary>The Droid Confusion feat; its spell row is 269.</summary>
    public const int DroidConfusionFeat = 235;

    /// <summary>The Droid Trick spell row.</summary>
    public const int DroidTrickSpell = 201;

    /// <summary>spells.2da rows of the mine attacks.</summary>
    public const int DestroyDroid = 13;
    public const int DisableDroid = 12;
    public const int StunDroid = 47;

    /// <summary>The feat tier ladder's power: the leader's highest held rage feat's row, I-III.</summary>
    public static ForcePowerEntry? FeatTierPower(GameWorld world, CreatureObject leader)
    {
        if (!TslRules.Powers(world.Data))
        {
            return null;
        }

        // Checked from III down, so only the highest held rage feat shows. Its spell row is the
        // feat id plus 40: III (233) uses row 273.
        for (int feat = WookieeRageIII; feat >= WookieeRageI; feat--)
        {
            if (leader.HasFeat(feat))
            {
                return FeatEntry(world, feat, feat + 40);
            }
        }

        return null;
    }

    /// <summary>The Droid Trick/Confusion entry showing the row the global leaves open, or null at neither installed.</summary>
    public static ForcePowerEntry? DroidTargetFeatPower(GameWorld world, CreatureObject leader)
    {
        if (!TslRules.Powers(world.Data))
        {
            return null;
        }

        // Confusion is offered only while its global is zero; otherwise a held Trick feat is
        // offered instead.
        if (leader.HasFeat(DroidConfusionFeat) && world.Globals.GetNumber(DroidConfusionGlobal) == 0)
        {
            return FeatEntry(world, DroidConfusionFeat, GameWorld.DroidConfusionSpell) with { KeepsCombatMode = true };
        }

        if (leader.HasFeat(DroidTrickFeat))
        {
            return FeatEntry(world, DroidTrickFeat, DroidTrickSpell) with { KeepsCombatMode = true };
        }

        return null;
    }

    private static ForcePowerEntry FeatEntry(GameWorld world, int feat, int spell)
    {
        TwoDATable spells = world.Data.Get2DA("spells");
        // A spells.2da name entry that is zero or more gives the spell's own name; otherwise the
        // feat's name is used, falling back to the spell's label.
        string name = spells.GetInt(spell, "name") is >= 0
            ? AbilityText.Text(world.Data, "spells", spell, "name")
            : AbilityText.Text(world.Data, "feat", feat, "name", spells.GetString(spell, "label") ?? "");
        // The feat icon is preferred over the power icon; the result is lower-cased, and empty
        // when neither exists.
        string icon = (AbilityText.FeatIcon(world.Data, feat) ?? AbilityText.PowerIcon(world.Data, spell) ?? "").ToLowerInvariant();
        return new ForcePowerEntry(spell, name, icon, true, 0);
    }

    /// <summary>The mine's tier by trap type, 0 to 4; -1 for a type with no tier.</summary>
    public static int MineTier(int trapType)
        => trapType switch
        {
            0 or 3 or 6 or 9 or 14 => 0,
            1 or 4 or 7 or 10 or 15 => 1,
            17 or 19 or 21 or 23 or 25 => 2,
            2 or 5 or 8 or 11 or 16 => 3,
            18 or 20 or 22 or 24 or 26 => 4,
            _ => -1
        };

    /// <summary>The mine's attack power for the leader, or null with no mine, a tier the leader has no known power for, or no TSL powers.</summary>
    public static ForcePowerEntry? MinePower(GameWorld world, CreatureObject leader, TriggerObject mine)
    {
        if (!TslRules.Powers(world.Data) || !mine.IsTrap || mine.Destroyed)
        {
            return null;
        }

        // Arms are tried in order, so a known Destroy Droid wins for tiers 0-2, Disable Droid
        // covers tiers 0-1 and Stun Droid only tier 0; tiers 3 and 4 yield no power.
        int spell = MineTier(mine.TrapType) switch
        {
            >= 0 and <= 2 when CombatRules.KnowsPower(leader, DestroyDroid) => DestroyDroid,
            >= 0 and <= 1 when CombatRules.KnowsPower(leader, DisableDroid) => DisableDroid,
            0 when CombatRules.KnowsPower(leader, StunDroid) => StunDroid,
            _ => -1
        };
        if (spell < 0)
        {
            return null;
        }

        TwoDATable spells = world.Data.Get2DA("spells");
        string name = AbilityText.Text(world.Data, "spells", spell, "name", spells.GetString(spell, "label") ?? "");
        string icon = (AbilityText.PowerIcon(world.Data, spell) ?? "").ToLowerInvariant();
        // An unaffordable power is still listed, flagged with 1 instead of 0.
        bool affords = ForcePowers.ForceCost(world, leader, spell, partyMember: true) <= ForcePowerLists.Points(leader);
        return new ForcePowerEntry(spell, name, icon, affords, affords ? 0 : 1);
    }

    /// <summary>A hash of the leader's rage and droid feats and the confusion global.</summary>
    public static int Signature(GameWorld world, CreatureObject leader)
    {
        if (!TslRules.Powers(world.Data))
        {
            return 0;
        }

        var hash = new HashCode();
        // Feats 231 to 235 are hashed in order, which includes both droid feats along with the
        // rage feats.
        for (int feat = WookieeRageI; feat <= DroidConfusionFeat; feat++)
        {
            hash.Add(leader.HasFeat(feat));
        }

        hash.Add(world.Globals.GetNumber(DroidConfusionGlobal));
        return hash.ToHashCode();
    }

    /// <summary>The global that hides the Droid Confusion entry while it is non-zero.</summary>
    public static readonly string DroidConfusionGlobal = GameWorld.ConfusionGlobal(GameWorld.DroidConfusionSpell);
}
