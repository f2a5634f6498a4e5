using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>
/// The rules behind the Abilities tab: its tutorial rows, the view cycle, the
/// character's power chains and their costs, and its feat chains.
/// </summary>
public static class AbilitiesTabRules
{
    /// <summary>The skill rank caption.</summary>
    public const int SkillRankStrRef = 1579;

    /// <summary>The ability bonus caption beside a skill.</summary>
    public const int BonusStrRef = 32129;

    /// <summary>The total rank caption.</summary>
    public const int TotalRankStrRef = 41904;

    /// <summary>The power's base cost caption.</summary>
    public const int BaseCostStrRef = 37655;

    /// <summary>What every cast pays.</summary>
    public const int CostPerUseStrRef = 41905;

    /// <summary>The light side.</summary>
    public const int LightSideStrRef = 41891;

    /// <summary>The dark side.</summary>
    public const int DarkSideStrRef = 41890;

    /// <summary>The adjustment's caption.</summary>
    public const int AdjustmentStrRef = 47888;

    /// <summary>The tutorial row shown for the view.</summary>
    public static int TutorialRow(AbilitiesView view) =>
        view switch { AbilitiesView.Skills => 36, AbilitiesView.Powers => 38, _ => 37 };

    /// <summary>The view the tab was last on, kept across openings.</summary>
    public static AbilitiesView RememberedView { get; set; }

    /// <summary>
    ///     One press of the view cycle: skills, then powers when they are
    ///     there to show, then feats, and back around to skills.
    /// </summary>
    public static AbilitiesView Cycle(AbilitiesView view, bool powersAvailable) =>
        view switch { AbilitiesView.Skills => powersAvailable ? AbilitiesView.Powers : AbilitiesView.Feats,
                      AbilitiesView.Powers => AbilitiesView.Feats, _ => AbilitiesView.Skills };

    /// <summary>Whether the character's most recent class is a Jedi class.</summary>
    public static bool LastClassIsJedi(GameData data, CreatureObject creature) =>
        creature.Classes.Count > 0 &&
        LevelRules.IsJediClass(data, creature.Classes[^1].Class);

    /// <summary>
    ///     The power chains whose first power the character knows; a later
    ///     power the character can't have is -1.
    /// </summary>
    public static List<PowerChain> KnownPowerChains(GameWorld world, CreatureObject creature)
    {
        // A power the character lacks, or a negative id, becomes -1 so the grid shows an empty
        // cell there.
        int Affordable(int power) =>
            power >= 0 && ForcePowers.HasSpell(world, creature, power) ? power : -1;
        var rows = new List<PowerChain>();
        foreach (PowerChain chain in LevelRules.PowerChains(world.Data))
        {
            // Only the first power decides whether a chain is listed; a known second or third
            // power without the first shows nothing.
            if (Knows(creature, chain.First))
                rows.Add(new PowerChain(chain.First, Affordable(chain.Second), Affordable(chain.Third)));
        }
        return rows;
    }

    /// <summary>
    /// Any class's list counts, so a power known under any class key marks the chain as known.
    /// </summary>
    private static bool Knows(CreatureObject creature, int power) =>
        creature.KnownPowers.Values.Any(list => list.Contains(power));

    /// <summary>The K1 cost of the power for the given alignment.</summary>
    public static PowerCostInfo PowerCost(GameData data, int spell, int goodEvil) =>
        K1PowerCost(data, spell, goodEvil);

    /// <summary>
    ///     What the power costs the character per cast. TSL reads the base
    ///     cost and the character's force cost; K1 steps the cost by alignment,
    ///     then applies the current form and any mod hook on the cost.
    /// </summary>
    public static PowerCostInfo PowerCost(GameWorld world, CreatureObject creature, int spell)
    {
        if (world.IsTsl)
        {
            int baseCost = ForcePowers.BaseForcePoints(world.Data, spell);
            // The adjustment is whatever the character's force cost differs from the base, so
            // CostPerUse always equals that force cost.
            int adjustment = ForcePowers.ForceCost(world, creature, spell, true) - baseCost;
            return new PowerCostInfo(baseCost, adjustment, null, true);
        }

        PowerCostInfo k1 = K1PowerCost(world.Data, spell, creature.GoodEvil);
        // With the TSL force economy on, K1 also takes the character's force cost, and forms and
        // mod hooks are not applied on top.
        if (TslRules.ForceEconomy(world.Data))
            return k1 with { Adjustment = ForcePowers.ForceCost(world, creature, spell, true) - k1.BaseCost };

        // The form works on the alignment-adjusted cost, not the base cost; a base of 10 with +5
        // passes 15 to the form.
        int formed = ForcePowers.FormCost(k1.BaseCost + k1.Adjustment, Forms.Current(world, creature));
        if (formed != k1.BaseCost + k1.Adjustment)
            k1 = k1 with { Adjustment = formed - k1.BaseCost };
        // A hooked mod gets the form's result and replaces the whole adjustment, so the form's
        // change holds only if the hook keeps it.
        return world.RuleHooked("ForceCost") ? k1 with
        {
            Adjustment = ForcePowers.ModForceCost(world, creature, spell, true, formed) - k1.BaseCost,
        } : k1;
    }

    private static PowerCostInfo K1PowerCost(GameData data, int spell, int goodEvil)
    {
        // Alignment outside 0 to 100 is clamped before it picks a cost or a side.
        int alignment = Math.Clamp(goodEvil, 0, 100);
        int baseCost = ForcePowers.BaseForcePoints(data, spell);
        int adjustment = ForcePowers.ForceCost(data, spell, alignment, true) - baseCost;
        // Tens decide the label: 60 to 100 is light side, 0 to 49 dark side, and 50 to 59 gets no
        // side, so the caption has no side name.
        int bucket = alignment / 10;
        return new PowerCostInfo(baseCost, adjustment,
            bucket is >= 6 and <= 10 ? LightSideStrRef : bucket is >= 0 and <= 4 ? DarkSideStrRef : null);
    }

    /// <summary>
    ///     Each tier-0 feat the character owns, with the owned feats that take
    ///     it as their first prerequisite beside it.
    /// </summary>
    public static List<FeatChain> OwnedFeatChains(GameData data, Func<int, bool> has)
    {
        var feats = data.Get2DA("feat");
        var tierSorted = CharacterCreation.TierSortedFeats(data);

        var chains = new List<FeatChain>();
        for (int index = 0; index < tierSorted.Count; index++)
        {
            int feat = tierSorted[index];
            // Only owned tier-0 feats start a chain; the sort puts a feat's children after it, so
            // the inner scan looks only forward.
            if (FeatTier(feats, feat) != 0 || !has(feat))
                continue;

            int childOne = -1, childTwo = -1;
            // The scan stops once both child slots are filled.
            for (int next = index + 1; next < tierSorted.Count && (childOne < 0 || childTwo < 0); next++)
            {
                int candidate = tierSorted[next];
                if (Prereq(feats, candidate, "prereqfeat1") != feat || !has(candidate))
                    continue;
                // A child with no second prerequisite goes in the first slot, one with a second
                // goes in the second slot; a later match of the same kind overwrites an earlier
                // one.
                if (Prereq(feats, candidate, "prereqfeat2") < 0)
                    childOne = candidate;
                else childTwo = candidate;
            }
            chains.Add(new FeatChain(feat, childOne, childTwo));
        }

        // The prebuilt groups' shape, laid out by their own files.
        var groups = FeatGroups.Of(data);
        // Without prebuilt groups the chains stay in tier-sorted order.
        return groups is null ? chains : groups.Arrange(chains, null, true);
    }

    /// <summary>The feat chains of the feats the creature has.</summary>
    public static List<FeatChain> OwnedFeatChains(GameData data, CreatureObject creature) =>
        OwnedFeatChains(data, creature.HasFeat);

    public static string Number(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static int Prereq(TwoDATable feats, int feat, string column)
    {
        return CharacterCreation.Prereq(feats, feat, column);
    }

    private static int FeatTier(TwoDATable feats, int feat)
    {
        return CharacterCreation.FeatTier(feats, feat);
    }
}
