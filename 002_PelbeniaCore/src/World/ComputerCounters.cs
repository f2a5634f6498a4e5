using System;
using System.Collections.Generic;

namespace Pelbenia.Core.World;

/// <summary>
/// The counters a computer console reads: the leader's Computer Use and
/// Repair ranks and the carried stacks of computer spikes (tag
/// k_computer_spike) and repair parts (tag k_repair_part).
/// </summary>
public readonly record struct ComputerCounters(int ComputerSkill, int Spikes, int RepairSkill, int Parts)
{
    public const string SpikeTag = "k_computer_spike";
    public const string PartTag = "k_repair_part";

    /// <summary>
    /// The counters of the leader: its skill ranks and the stacks in its
    /// repository; all zero without a leader.
    /// </summary>
    public static ComputerCounters For(GameWorld world, CreatureObject? leader)
    {
        if (leader is null)
        {
            // All four counters are zero when there is no leader.
            return default;
        }

        var stacks = InventoryRules.RepositoryItems(world, leader);
        return new ComputerCounters(
            CharacterRules.SkillRank(world, leader, Skill.ComputerUse),
            CountTag(stacks, SpikeTag),
            CharacterRules.SkillRank(world, leader, Skill.Repair),
            CountTag(stacks, PartTag));
    }

    /// <summary>
    /// The carried count of one tag: the sum of its live stacks' sizes (tags
    /// compare case-insensitively).
    /// </summary>
    public static int CountTag(IEnumerable<ItemObject> items, string tag)
    {
        int count = 0;
        foreach (var item in items)
        {
            if (!item.Destroyed && item.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                // Counts stack sizes, not items, so one stack of 5 spikes counts as 5.
                count += item.StackSize;
            }
        }

        return count;
    }
}
