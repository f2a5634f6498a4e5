using System.Linq;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using static Pelbenia.Core.World.CharacterCreation;

namespace Pelbenia.Core.World;

/// <summary>End-of-combat auto level-ups, deterministically, the reference's choices
/// (ground/party-xp-progression.md:151–160).</summary>
public static class AutoLevelRules
{
    /// <summary>The record the reference would write for one level-up — its own class's
    /// next level, choosing that row as the reference does.</summary>
    public static LevelRecord BuildRecord(GameData data, CreatureObject creature, GameWorld? world = null)
    {
        int slot = LevelRules.RaisedSlot(world, creature);
        var (classId, current) = creature.Classes[slot];
        // The raised class's new level; for example, a class at level 3 levels up to 4.
        int c = current + 1;
        // The total level after this level-up, counted across all classes.
        int total = LevelRules.TotalLevel(creature) + 1;
        var record = LevelRecord.ForClass(data, classId);
        // Under the TSL class rules, caps and minimum levels are counted against the total level
        // rather than the class level.
        int counted = TslRules.Classes(data) ? total : c;
        int intelligence = TslRules.Classes(data) ? creature.Abilities[3] : creature.EffectiveAbility(Ability.Intelligence);
        LevelPointsFor? hook = world is null ? null : new LevelPointsFor(world, creature, total, LevelPointPath.Auto);
        int points(LevelPointKind kind) => LevelRules.LevelPoints(data, classId, c, counted, kind, intelligence, hook);

        // A level-up that grants a characteristic raises the class's primary ability.
        if (points(LevelPointKind.Ability) > 0) record.IncreasedAbility = LevelRules.PrimaryAbility(data, classId);

        // Skills, spent at the highest recommendation rank in use first, each rank where
        // it is granted and affordable — the level-up rules of LevelUpSkills, not the
        // screen's (no softkeys, no commit to repair).
        var skills = data.Get2DA("skills");
        string stem = Table(data, classId, "skillstable");
        int pool = creature.SkillPoints + points(LevelPointKind.Skill);
        bool mainCharacter = LevelRules.IsMainCharacter(creature);
        bool droid = creature.Race == Race.Droid;
        // Recommendation ranks are walked in order from 1 to 8; each rank names the first of skill
        // rows 0 to 7 that carries it.
        for (int rank = 1; rank <= 8 && pool > 0; rank++)
        {
            int skill = -1;
            for (int i = 0; i < 8; i++)
                if (skills.GetInt(i, stem + "_reco") == rank) { skill = i; break; }
            if (skill < 0) continue;
            bool classSkill = skills.GetInt(skill, stem + "_class") == 1 || HasClassSkillFeat(data, (Skill)skill, creature.HasFeat);
            if (!classSkill && skills.GetInt(skill, "allclassescanuse") != 1) continue;
            // Only the main character skips the NPC rules, and a droid must also pass the droid
            // check.
            if (!mainCharacter && (skills.GetInt(skill, "npccanuse") != 1 || droid && skills.GetInt(skill, "droidcanuse") != 1)) continue;
            int room = SkillCap(counted, classSkill) - creature.Skills[skill];
            if (room <= 0) continue;
            // A cross-class rank costs double, so only half the pool can be spent on it; for
            // example, a pool of 5 buys 2 ranks.
            int ranks = classSkill ? Math.Min(room, pool) : Math.Min(room, pool / 2);
            record.SkillRanks[skill] += ranks;
            pool -= ranks * SkillCost(classSkill);
        }
        // Points that were not spent carry over into the record.
        record.SkillPoints = pool;

        // The class's own feat table at this level, granted where the creature asks.
        foreach (int feat in LevelRules.GrantedFeatsAt(data, creature, classId, c, total, slot))
            creature.Feats.Add(feat);

        var classes = creature.Classes.ToList();
        classes[slot] = (classId, c);
        // The eligibility checks below see the class levels as they will be after this level-up,
        // not as they are now.
        var raised = LevelRules.RaisedLast(classes, slot);
        int featCount = points(LevelPointKind.Feat), bonusCount = points(LevelPointKind.BonusFeat);
        var abilities = creature.Abilities.ToList();
        // Skill prerequisites are checked against the ranks this record has just added.
        var ranks2 = creature.Skills.Select((r, i) => r + record.SkillRanks[i]).ToList();
        if (featCount + bonusCount > 0)
        {
            var feats = data.Get2DA("feat");
            string recom = Table(data, classId, "featstable") + "_recom";
            // The recommendation rows the class's own list offers, in recommendation order.
            var byRank = new Dictionary<int, int>();
            for (int row = 0; row < feats.RowCount; row++)
                if (FeatList(data, classId, row) is not null && feats.GetInt(row, recom) is { } n && n > 0) byRank.TryAdd(n, row);
            for (int rank = 1; rank <= feats.RowCount && record.Feats.Count < featCount + bonusCount; rank++)
                if (byRank.TryGetValue(rank, out int row) && (feats.GetInt(row, "mincharlevel") ?? 0) <= counted)
                {
                    // The eligibility LevelUpFeats.cs:160 applies — raised features, bonus
                    // pool included — so a recommended feat is never committed out of range.
                    if (CanSelectFeat(data, row, raised, abilities, ranks2, creature.Feats, record.Feats, featCount, bonusCount, creature.Tag))
                        record.Feats.Add(row);
                }
        }
        // The groups with picks — each group's feats in its own order, as many as the
        // group's picks allow.
        var kits = FeatGroups.Of(data);
        if (kits is not null)
        {
            foreach (var key in kits.WithPicks)
            {
                int picks = LevelRules.GroupPicks(key, classId, c, counted, intelligence, hook);
                foreach (int feat in kits.FeatsOf(key))
                {
                    if (picks <= 0) break;
                    if ((data.Get2DA("feat").GetInt(feat, "mincharlevel") ?? 0) > counted) continue;
                    // The count passed in is always more than the picks left, so the slot cap
                    // never turns the group's own feat away.
                    var next = record.Feats.Count + picks + 1;
                    if (!CanSelectFeat(data, feat, raised, abilities, ranks2, creature.Feats, record.Feats, next, next, creature.Tag, key)) continue;
                    record.Feats.Add(feat);
                    picks--;
                }
            }
        }
        // Powers only for a class classes.2da marks as a spellcaster.
        var known = creature.KnownPowers.Values.SelectMany(p => p).ToHashSet();
        bool capable = data.Get2DA("classes").GetInt(classId, "spellcaster") == 1;
        // A class that is not a spellcaster gets no granted powers, and so gets none recommended
        // either.
        var granted = capable ? LevelRules.GrantedPowersAt(data, creature.Tag, raised, known) : [];
        record.Powers.AddRange(granted);
        int powers = points(LevelPointKind.Power);
        if (powers > 0)
        {
            // Granted powers count as known, so the recommendation does not offer them a second
            // time.
            known.UnionWith(granted);
            record.Powers.AddRange(LevelRules.RecommendedPowers(data, raised, creature.GoodEvil, known, powers));
        }
        return record;
    }
}
