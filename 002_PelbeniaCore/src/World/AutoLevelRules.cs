using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;

namespace Pelbenia.Core.World;

/// <summary>
/// Builds the recommended choices for one level of a creature's class into a
/// <see cref="LevelRecord"/>: ability increase, skill ranks, feats and powers.
/// </summary>
public static class AutoLevelRules
{
	/// <summary>One level's recommended choices.</summary>
	public static LevelRecord BuildRecord(GameData data, CreatureObject creature, GameWorld? world = null)
	{
		int slot = LevelRules.RaisedSlot(world, creature);
		(int classId, int level) = creature.Classes[slot];
		// The class level being taken in the raised slot, one past that slot's current level.
		int c = level + 1;

		// The level being taken: one past the creature's current total.
		int totalLevel = LevelRules.TotalLevel(creature) + 1;
		var record = LevelRecord.ForClass(data, classId);
		// Under TslRules.Classes the progression is read at the total level, so a second class at
		// its first level reads row 5 when the creature already has four levels.
		int counted = CountedLevel(data, c, totalLevel);

		// The level-point hook, where a world is given.
		var hook = world != null
			? new LevelPointsFor(world, creature, totalLevel, LevelPointPath.Auto)
			: (LevelPointsFor?)null;
		int intelligence = SkillIntelligence(data, creature);

		int Points(LevelPointKind kind) => LevelRules.LevelPoints(data, classId, c, counted, kind, intelligence, hook);

		if (Points(LevelPointKind.Ability) > 0)
		{
			record.IncreasedAbility = ArchetypeOrders.PrimaryAbility(data, creature, classId);
		}

		// Skills first, so the feat checks below see the ranks this level buys.
		string skillsTable = CharacterCreation.Table(data, classId, "skillstable");
		var skillOrder = ArchetypeOrders.Skills(data, creature, classId)
			.Then(ClassSkillOrder(data, skillsTable));
		// Banked points from earlier levels are spent together with this level's. Whatever is left
		// over is stored on the record.
		record.SkillPoints = SpendSkills(
			data, creature, skillsTable, skillOrder,
			creature.SkillPoints + Points(LevelPointKind.Skill), counted, record.SkillRanks);

		// Feats the class grants at this level, then selectable ones up to the level's normal
		// and bonus feat points.
		IReadOnlyList<int> granted = LevelRules.GrantedFeatsAt(data, creature, classId, c, totalLevel, slot);
		// Granted feats go onto the creature itself, so the selection checks below treat them as
		// already owned.
		foreach (int feat in granted) creature.Feats.Add(feat);
		var levels = creature.Classes.ToList();
		// A copy, so the creature's own class list keeps its old level while the checks see the
		// raised one.
		levels[slot] = (classId, c);
		IReadOnlyList<(int, int)> classes = LevelRules.RaisedLast(levels, slot);

		int normal = Points(LevelPointKind.Feat);
		int bonus = Points(LevelPointKind.BonusFeat);
		var abilities = creature.Abilities.ToList();
		// Ranks bought above are added in, so feat prerequisites on skills can be met this level.
		var ranks = creature.Skills.Select((r, i) => r + record.SkillRanks[i]).ToList();
		TwoDATable feats;
		IReadOnlyList<int>? withheld;
		if (normal + bonus > 0)
		{
			feats = data.Get2DA("feat");
			const string ClassColumn = "featstable";
			string recommendedColumn = CharacterCreation.Table(data, classId, ClassColumn) + "_recom";

			// The class's recommended column: rank -> the feat row it recommends, for feats on
			// the class's list.
			var raised = new Dictionary<int, int>();
			for (int row = 0; row < feats.RowCount; row++)
			{
				if (CharacterCreation.FeatList(data, classId, row) != null
					&& feats.GetInt(row, recommendedColumn) is { } recommended && recommended > 0)
				{
					// TryAdd keeps the first row naming a rank, so later rows with the same rank
					// are ignored.
					raised.TryAdd(recommended, row);
				}
			}

			withheld = ArchetypeOrders.Withheld(data, creature, classId);
			var ownOrder = ArchetypeOrders.Feats(data, creature, classId);
			if (ownOrder != null)
			{
				foreach (int feat in ownOrder)
				{
					if (record.Feats.Count >= normal + bonus) break;
					if (CharacterCreation.FeatList(data, classId, feat) != null)
					{
						AddRecommended(feat);
					}
				}
			}

			// The class's recommended feats by rank, those of the archetype's own order excepted.
			for (int feat = 1; feat <= feats.RowCount && record.Feats.Count < normal + bonus; feat++)
			{
				// Feats from the archetype's own order are skipped because they were already
				// tried.
				if (raised.TryGetValue(feat, out int meta)
					&& (ownOrder == null || !ownOrder.Contains(meta))) AddRecommended(meta);
			}
		}

		// The mod's feat groups that grant picks at this level.
		var groups = FeatGroups.Of(data);
		if (groups != null)
		{
			foreach (FeatGroup group in groups.WithPicks)
			{
				int picks = LevelRules.GroupPicks(group, classId, c, counted, intelligence, hook);
				foreach (int feat in groups.FeatsOf(group))
				{
					if (picks <= 0) break;

					// A feat that needs a higher level than the counted one is skipped.
					if (data.Get2DA("feat").GetInt(feat, "mincharlevel") is { } minimum && minimum > counted) continue;
					// With two feats recorded and one pick left this is 4. It drops by one with
					// each accepted pick only because picks shrinks.
					int characterLevel = record.Feats.Count + picks + 1;
					if (CharacterCreation.CanSelectFeat(
						data, feat, classes, abilities, ranks, creature.Feats, record.Feats,
						characterLevel, characterLevel, creature.Tag, group))
					{
						record.Feats.Add(feat);
						picks--;
					}
				}
			}
		}

		// This is called only inside the block that assigns feats and withheld, which the compiler
		// requires at each call.
		void AddRecommended(int feat)
		{
			if (feats.GetInt(feat, "mincharlevel") is { } minimum && minimum > counted) return;
			// A withheld feat is never added, even when the class ranks it.
			if (withheld != null && withheld.Contains(feat)) return;
			if (CharacterCreation.CanSelectFeat(
				data, feat, classes, abilities, ranks, creature.Feats, record.Feats, normal, bonus,
				creature.Tag))
			{
				record.Feats.Add(feat);
			}
		}

		// Powers the class grants at this level, then recommended ones for any spare power points.
		var knownPowers = creature.KnownPowers.Values.SelectMany(p => p).ToHashSet();
		// Granted powers are read only for classes whose spellcaster column is 1.
		var powers = data.Get2DA("classes").GetInt(classId, "spellcaster") == 1
			? LevelRules.GrantedPowersAt(data, creature.Tag, classes, knownPowers) : [];
		record.Powers.AddRange(powers);
		int spare = Points(LevelPointKind.Power);
		if (spare > 0)
		{
			// Granted powers count as known, so the recommendations do not repeat them.
			knownPowers.UnionWith(powers);
			record.Powers.AddRange(LevelRules.RecommendedPowers(
				data, classes, creature.GoodEvil, knownPowers, spare, ArchetypeOrders.Powers(data, creature, classId)));
		}
		return record;
	}

	/// <summary>
	/// The level a class's progression is read at: the total level where
	/// <see cref="TslRules.Classes"/> holds, else the class level.
	/// </summary>
	public static int CountedLevel(GameData data, int classLevel, int totalLevel) =>
		TslRules.Classes(data) ? totalLevel : classLevel;

	/// <summary>
	/// The intelligence skill points are read at: the base score where
	/// <see cref="TslRules.Classes"/> holds, else the effective one.
	/// </summary>
	public static int SkillIntelligence(GameData data, CreatureObject creature) =>
		TslRules.Classes(data)
			? creature.Abilities[(int)Ability.Intelligence]
			: creature.EffectiveAbility(Ability.Intelligence);

	/// <summary>
	/// A class's skills in its recommended order: for each rank from 1 to 8, the first of the
	/// eight skill rows whose <c>_reco</c> column for the table names that rank.
	/// </summary>
	public static List<int> ClassSkillOrder(GameData data, string table)
	{
		// Only the first eight skill rows are read. A rank no row names is skipped, so the list
		// can hold fewer than eight.
		var skills = data.Get2DA("skills");
		var order = new List<int>(8);
		for (int rank = 1; rank <= 8; rank++)
		{
			for (int i = 0; i < 8; i++)
			{
				if (skills.GetInt(i, table + "_reco") == rank)
				{
					order.Add(i);
					break;
				}
			}
		}
		return order;
	}

	/// <summary>
	/// Buys ranks in the skills of <paramref name="order"/>, each up to its cap
	/// (<see cref="CharacterCreation.SkillCap"/>), while points remain: class skills at one point
	/// a rank, others at two, and only skills the creature may use. Returns the points left over.
	/// </summary>
	public static int SpendSkills(
		GameData data, CreatureObject creature, string table, IEnumerable<int> order,
		int points, int counted, int[] bought)
	{
		var skills = data.Get2DA("skills");
		bool isMain = LevelRules.IsMainCharacter(creature);
		bool droid = creature.Race == 5;
		foreach (int skill in order)
		{
			if (points <= 0) break;
			bool classSkill = skills.GetInt(skill, table + "_class") == 1
				|| CharacterCreation.HasClassSkillFeat(data, (Skill)skill, creature.HasFeat);
			// A skill outside the class list is bought only where allclassescanuse is 1.
			if (!classSkill && skills.GetInt(skill, "allclassescanuse") != 1) continue;
			// A creature other than the main character needs npccanuse, and a creature of race 5
			// also needs droidcanuse.
			if (!isMain && (skills.GetInt(skill, "npccanuse") != 1 || droid && skills.GetInt(skill, "droidcanuse") != 1))
				continue;

			int skillCap = CharacterCreation.SkillCap(counted, classSkill);
			// The cap counts both existing ranks and ranks already bought this level.
			int max = skillCap - creature.Skills[skill] - bought[skill];
			if (max <= 0) continue;

			int cost = CharacterCreation.SkillCost(classSkill);
			// Cross-class ranks take half the points, rounded down. With 5 points and room for 4
			// ranks, that is 2 ranks and 1 point left.
			int ranks = classSkill ? Math.Min(max, points) : Math.Min(max, points / 2);
			bought[skill] += ranks;
			points -= ranks * cost;
		}
		return points;
	}
}
