using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.World;

/// <summary>
/// The consequences of taking one character level, computed without performing them.
/// </summary>
public sealed record LevelUpPlan(
    int ClassId,
    int NewClassLevel,
    int NewTotalLevel,
    int AbilityPoints,
    int SkillPoints,
    int FeatSlots,
    int BonusFeatSlots,
    int PowerGain,
    IReadOnlyList<int> GrantedFeats)
{
    public int Slot { get; init; }

    // General feat slots split by feat group. Picks-per-group, not positional; empty by default.
    public IReadOnlyList<(FeatGroup Group, int Picks)> GroupPicks { get; init; } = [];

    /// <summary>Picks for <paramref name="group"/>, zero when this plan has none in it.</summary>
    public int GroupPicksOf(FeatGroup group)
    {
        // Groups match by reference, so an equal but distinct FeatGroup instance counts as absent
        // and yields zero.
        foreach (var (g, picks) in GroupPicks)
            if (ReferenceEquals(g, group)) return picks;
        return 0;
    }

    /// <summary>The stages that actually have something to choose.</summary>
    public IReadOnlyList<LevelUpStep> Steps
    {
        get
        {
            var steps = new List<LevelUpStep>();
            // Steps are added in fixed order; only stages with a positive count appear, so zero or
            // negative counts skip them.
            if (AbilityPoints > 0)
                steps.Add(LevelUpStep.Attributes);
            if (SkillPoints > 0)
                steps.Add(LevelUpStep.Skills);
            // Feats is shown when any general, bonus or grouped pick remains, even if both slot
            // counts are zero.
            if (FeatSlots + BonusFeatSlots > 0 || GroupPicks.Any(g => g.Picks > 0))
                steps.Add(LevelUpStep.Feats);
            if (PowerGain > 0)
                steps.Add(LevelUpStep.Powers);
            // Accept is always last and always present, so a plan with nothing to choose still has
            // one step.
            steps.Add(LevelUpStep.Accept);
            return steps;
        }
    }
}
