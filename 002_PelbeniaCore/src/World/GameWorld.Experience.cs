using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// The mutable world state one module run carries. This part covers party experience and
/// levelling, companions joining the party, companion influence and alignment, and the
/// quest journal with its rewards.
/// </summary>
public sealed partial class GameWorld
{
	/// <summary>Party slot of <paramref name="creature"/> among the party creatures and spawned NPCs, or null.</summary>
	public int? NpcSlotOf(CreatureObject creature)
	{
		// Party creatures win over spawned NPCs, and only reference identity matches.
		foreach (var (slot, candidate) in _partyCreatures)
		{
			if (ReferenceEquals(candidate, creature))
			{
				return slot;
			}
		}

		foreach (var (slot, candidate) in _spawnedNpcs)
		{
			if (ReferenceEquals(candidate, creature))
			{
				return slot;
			}
		}

		return null;
	}
	public int PercentXP(int row)
	{
		try
		{
			// A missing npc table or an empty cell counts as a full 100% share.
			return Data.Get2DA("npc").GetInt(row, "percentxp") ?? 100;
		}
		catch (FileNotFoundException)
		{
			return 100;
		}
	}
	/// <summary>Whether the current module is one of the game's party hubs.</summary>
	public bool IsPartyHubModule => PartyHubModulesOf(Data.Install.Game).Contains(ModuleName, StringComparer.OrdinalIgnoreCase);
	public static IReadOnlyList<string> PartyHubModulesOf(Pelbenia.Core.Game.GameKind game)
		=> game == Pelbenia.Core.Game.GameKind.TSL ? TslPartyHubModules : PartyHubModules;

	/// <summary>Available roster entries that have a live creature: the party creature in the
	/// slot, else the spawned story NPC, else the NPC object (never the player).</summary>
	public IReadOnlyList<(int Slot, CreatureObject Creature)> BrowsableNpcs()
	{
		var result = new List<(int, CreatureObject)>();
		foreach (int slot in Party.Available.Keys.OrderBy(slot => slot))
		{
			// Priority runs party creature, then spawned NPC, then NPC object; destroyed creatures
			// are skipped at each step.
			CreatureObject? creature = _partyCreatures.TryGetValue(slot, out var inSlot) && !inSlot.Destroyed ? inSlot
				: _spawnedNpcs.TryGetValue(slot, out var spawned) && !spawned.Destroyed ? spawned
				: _npcObjects.TryGetValue(slot, out var instance) && !instance.Destroyed && !ReferenceEquals(instance, Player) ? instance
				: null;
			if (creature is not null)
			{
				result.Add((slot, creature));
			}
		}
		return result;
	}
	public void AddPartyXP(int amount, XpSource source, bool feedback = true)
	{
		if (amount <= 0)
		{
			return;
		}
		// Scaling can drop an award to zero, and it then returns before any rule calculation
		// starts.
		amount = LevelCapExperience.ScaleAward(Data, amount, source, ModuleName);
		if (amount <= 0)
		{
			return;
		}
		using var _ = BeginRuleCalculation();
		if (RuleHooked("XpAward"))
		{
			// The hook sees the scaled amount. It gets a fixed subject id when there is no player,
			// and its result replaces the award.
			amount = RunRuleHook("XpAward", new RuleInputs().Int("amount", amount)
				.Object("subject", Player?.Id ?? Invalid).Int("source", (int)source), amount);
			if (amount <= 0)
			{
				return;
			}
		}
		Party.XpPool += amount;   // the pool is the raw award: the mentor bonus is per-creature, never pooled
		if (IsTsl)
		{
			// The bonus is added after the pool was credited, so every creature shares from the
			// raw amount plus the bonus. Example: 100 XP with a level 8 mentor pools 100 and
			// shares 105.
			amount += MentorBonus(amount);
		}
		Log($"[xp] party XP {amount} ({source}{(feedback ? "" : ", no feedback")}), pool {Party.XpPool}");
		// Party NPCs are awarded and auto-levelled before the player.
		foreach (CreatureObject npc in ActivePartyNpcs())
		{
			AwardExperience(npc, amount, source);
			if (AutoLevelUpNpcs && LevelRules.CanLevelUp(this, npc))
			{
				AutoLevelUp(npc, true);
			}
		}
		if (Player is { } player)
		{
			AwardExperience(player, amount, source);
			if (feedback)
			{
				// The feedback shows the award with the mentor bonus, not the player's share after
				// percentxp and the multiclass penalty.
				SendFeedback(player, Data.Tlk.GetString(XpReceivedStrRef).Replace("<CUSTOM0>", amount.ToString(), StringComparison.Ordinal), false);
			}
		}
	}

	/// <summary>Plot XP notification, scaled the same way as the award it reports.</summary>
	public void NotifyPlotXp(int amount, XpSource source)
	{
		// Callers pass the raw amount here and to AddPartyXP, since both scale it themselves.
		Notify(NotificationType.PlotXp, LevelCapExperience.ScaleAward(Data, amount, source, ModuleName));
	}

	/// <summary>
	/// What one creature really gains from a share: its party-NPC <c>percentxp</c> row scaled
	/// by the general row, applied to the award and rounded up. TSL skips the no-share tags,
	/// applies the multiclass penalty and updates G_PC_LEVEL for the player-created character.
	/// </summary>
	/// <returns><paramref name="creature"/>'s share of the award</returns>
	public int AwardExperience(CreatureObject creature, int amount, XpSource source)
	{
		if (!IsTsl)
		{
			double scale = 1.0;
			// A creature with no party or spawned slot is scaled by the general row alone.
			if (NpcSlotOf(creature) is int id)
			{
				scale = PercentXP(id) / 100.0;
			}
			scale *= PercentXP(GeneralXpRow) / 100.0;
			// Example: 25 XP at npc row 50 and general row 100 gives 12.5, which rounds up to 13.
			int share = (int)Math.Ceiling(amount * scale);
			// Without this feature K1 applies no multiclass penalty.
			if (Data.Features.TslPrestigeClasses)
			{
				share = K1MulticlassExperience(creature, share);
			}
			SetExperience(creature, creature.Experience + share);
			return share;
		}

		// A no-share tag gets nothing and skips SetExperience, so it gets no level-up notice
		// either.
		foreach (string noShareTag in NoShareXpTags)
		{
			if (creature.Tag.Equals(noShareTag, StringComparison.OrdinalIgnoreCase))
			{
				return 0;
			}
		}

		float factor = 1f;
		if (NpcSlotOf(creature) is int npcSlot)
		{
			factor = PercentXP(npcSlot) / 100f;
		}
		factor *= PercentXP(GeneralXpRow) / 100f;

		float exactShare = amount * factor;
		int shared = MulticlassExperience(creature, (int)MathF.Ceiling(exactShare));   // never a bare (int) cast: 0.999 → 0 and the share silently drops

		SetExperience(creature, creature.Experience + shared);
		if (LevelRules.IsPlayerCreated(creature))
		{
			Globals.SetNumber("G_PC_LEVEL", LevelRules.PotentialLevel(Data, creature));
		}
		return shared;
	}

	/// <summary>
	/// The mentor bonus: the first active party NPC with the mentor feat adds 3% of the award,
	/// 5% from level 7 and 7% from level 13, rounded up.
	/// </summary>
	/// <returns>Bonus experience; <c>0</c> with no mentor in the party</returns>
	public int MentorBonus(int amount)
	{
		foreach (var npc in ActivePartyNpcs())
		{
			if (npc.Feats.Contains(MentorFeat))
			{
				int level = LevelRules.TotalLevel(npc);
				float fraction = level >= 13 ? 0.07f : level >= 7 ? 0.05f : 0.03f;
				return (int)MathF.Ceiling(fraction * amount);
			}
		}
		return 0;
	}

	/// <summary>
	/// K1 multiclass penalty over the non-prestige classes. The favoured class (racialtypes
	/// <c>favored</c>, else the highest-level class) takes no penalty; every other class at least
	/// two levels behind the highest non-favoured class costs 20% of the award.
	/// </summary>
	/// <returns><paramref name="amount"/> less the penalty; unchanged with fewer than two such classes</returns>
	public int K1MulticlassExperience(CreatureObject creature, int amount)
	{
		var classes = creature.Classes.Where(c => !TslRules.IsPrestigeClass(c.Class)).ToList();
		// With fewer than two non-prestige classes there is no penalty.
		if (classes.Count < 2)
		{
			return amount;
		}
		int favoured = -1;
		try
		{
			// A missing table or empty cell leaves -1, which selects the fallback below.
			favoured = Data.Get2DA("racialtypes").GetInt(creature.Race, "favored") ?? -1;
		}
		catch (FileNotFoundException)
		{
		}
		if (favoured < 0)
		{
			int highest = -1;
			foreach (var (classId, level) in classes)
			{
				// The strict comparison keeps the earlier class on equal levels.
				if (level > highest)
				{
					highest = level;
					favoured = classId;
				}
			}
		}
		// DefaultIfEmpty covers a creature whose only non-prestige classes are all the favoured
		// one. Example: favoured 5, scout 4, scoundrel 2 gives top 4 and one trailing class, so 99
		// XP becomes 79 after truncation.
		int topLevel = classes.Where(c => c.Class != favoured).Select(c => c.Level).DefaultIfEmpty(0).Max();
		int trailing = classes.Count(c => c.Class != favoured && c.Level <= topLevel - 2);
		return trailing == 0 ? amount : (int)(amount * (1.0 - 0.2 * trailing));
	}

	/// <summary>
	/// Multiclass penalty: the creature's favoured class (racialtypes <c>favored</c>, else the
	/// highest-level of its first three classes) takes no penalty; every other class more than
	/// one level behind the deepest non-favoured class costs 20% of the award, rounded and
	/// never below zero.
	/// </summary>
	public int MulticlassExperience(CreatureObject creature, int amount)
	{
		var classes = creature.Classes;
		if (classes.Count < 2)
		{
			return amount;
		}
		int favoured = -1;
		try
		{
			favoured = Data.Get2DA("racialtypes").GetInt(creature.Race, "favored") ?? -1;
		}
		catch (FileNotFoundException)
		{
		}
		if (favoured < 0)
		{
			int best = -1;
			// Only the first three classes can become the fallback favoured class; on a tie the
			// earlier class wins.
			for (int i = 0; i < Math.Min(3, classes.Count); i++)
			{
				if (classes[i].Level > best)
				{
					best = classes[i].Level;
					favoured = classes[i].Class;
				}
			}
		}
		int deepest = 0;
		foreach (var (classId, level) in classes)
		{
			if (classId != favoured)
			{
				deepest = Math.Max(deepest, level);
			}
		}
		int penalised = 0;
		foreach (var (classId, level) in classes)
		{
			// "Less than deepest - 1" means at least two levels behind. Example: deepest 5 and a
			// class at 3 counts as one penalty, so 47 XP becomes 37.6 and rounds to 38. Math.Round
			// sends halves to even, and the Max catches five or more penalties.
			if (classId != favoured && level < deepest - 1)
			{
				penalised++;
			}
		}
		return penalised == 0 ? amount
			: Math.Max(0, (int)Math.Round((1.0 - 0.2 * penalised) * amount));
	}

	/// <summary>
	/// Raises a creature's experience (never lowers it); a party member that can now level up
	/// gets the level-up notice and, in TSL, the level-up conversation.
	/// </summary>
	public void SetExperience(CreatureObject creature, int experience)
	{
		if (experience < creature.Experience)
		{
			Log($"Tried to reduce XP of creature '{creature.Tag}' to '{experience}'. Cannot reduce XP.");
			return;
		}
		int old = creature.Experience;
		creature.Experience = experience;
		// Equal experience also stops here; only party members that can level up go on.
		if (experience <= old || !IsPartyMember(creature) || !LevelRules.CanLevelUp(this, creature))
		{
			return;
		}
		// The notice fires only when this award crossed the threshold for the current total level,
		// so later awards above it stay silent.
		if ((uint)old < LevelRules.ExperienceNeeded(Data, LevelRules.TotalLevel(creature)))
		{
			SendLevelUpNotice(creature);
		}
		// The dialog check runs whether or not the notice fired, and never during a conversation.
		if (IsTsl && LevelRules.IsPlayerCreated(creature) && !DialogState)
			FireLevelDialog("experience");
	}

	/// <summary>Fires the level-up conversation for a TSL player-created character that can level up.</summary>
	public void CheckLevelUpDialog()
	{
		if (IsTsl && Player is { } player && LevelRules.IsPlayerCreated(player)
			&& LevelRules.CanLevelUp(this, player))
			FireLevelDialog("notification");
	}

	/// <summary>Runs the level-up conversation script once, guarded by the fired flag.</summary>
	private void FireLevelDialog(string site)
	{
		// only the low byte counts as the fired flag
		if ((Globals.GetNumber(LevelDialogFiredGlobal) & 0xFF) != 0)
			return;
		// The flag is set before the script runs, so a re-entrant call returns early.
		Globals.SetNumber(LevelDialogFiredGlobal, 1);
		Log("[level] level-up conversation hook (" + site + "): k_level_dlg");
		RunScript(LevelDialogScript, Module.Id, null);
	}

	/// <summary>Shows the level-up notice for <paramref name="creature"/>.</summary>
	public void SendLevelUpNotice(CreatureObject creature)
	{
		SendFeedback(creature, Data.Tlk.GetString(1438u), false);
	}

	/// <summary>
	/// K1 join award for a party NPC: the experience needed for the level below its total
	/// level, less the NPC's percentxp share of the party's pool; never negative.
	/// </summary>
	public int JoiningXP(int slot, int totalLevel)
	{
		// ExperienceNeeded is unsigned, so it is capped at int.MaxValue before the cast. A level
		// below 1 uses 0.
		int threshold = totalLevel < 1 ? 0 : (int)Math.Min(LevelRules.ExperienceNeeded(Data, totalLevel - 1), int.MaxValue);
		// The long multiply keeps a large pool times the row from overflowing. Example: pool 10000
		// at row 80 gives 8000, and a 6000 threshold returns 0.
		int award = (int)((long)Party.XpPool * PercentXP(slot) / 100L);
		return Math.Max(0, threshold - award);
	}

	/// <summary>
	/// TSL join award: the NPC's percentxp share of the party's pool, or, when that share is
	/// below the experience its level needs, the shortfall.
	/// </summary>
	public int TslJoiningAward(int slot, int totalLevel)
	{
		int row = PercentXP(slot);
		// A percentxp of 0 counts as 100%.
		float percentage = row != 0 ? (float)(row / 100.0) : 1f;
		int award = (int)((double)Party.XpPool * percentage);
		// This is the cumulative threshold 1000·L·(L-1)/2; level 4 needs 6000. When the share
		// falls short, only the shortfall is returned, not the share. Example: pool 5000 at row
		// 100 returns 1000.
		long threshold = totalLevel <= 1 ? 0L : 1000L * totalLevel * (totalLevel - 1) / 2L;
		if (threshold <= award)
		{
			return award;
		}
		long shortfall = threshold - award;
		return (int)Math.Min(shortfall, 2147483647L);
	}

	/// <summary>
	/// Makes a party member available by slot: records the roster entry, absorbs the
	/// creature's inventory and stores its state.
	/// </summary>
	public bool MakeNpcAvailable(int slot, string templateResRef, CreatureObject? creature = null)
		=> MakeNpcAvailable(slot, templateResRef, creature, absorbTemplateInventory: true);

	/// <summary>
	/// <paramref name="absorbTemplateInventory"/>: whether a join without a creature absorbs the
	/// inventory of the creature spawned from the template.
	/// </summary>
	internal bool MakeNpcAvailable(int slot, string templateResRef, CreatureObject? creature,
		bool absorbTemplateInventory)
	{
		// Only slots 0..31 are accepted; a slot already available is refused, so a companion never
		// joins twice.
		if (slot is < 0 or >= 32 || Party.Available.ContainsKey(slot))
		{
			return false;
		}
		Party.ClearedMembers.Remove(slot);
		// The stored entry is read before the creatureless branch removes it from Campaign.Npcs,
		// so the archetype step still sees the state from before the join.
		var stored = Campaign.Npcs.GetValueOrDefault(slot);
		string? tag = creature?.Tag;
		if (creature is not null)
		{
			int level = LevelRules.TotalLevel(creature);
			Party.Available[slot] = new PartyNpc(slot, templateResRef) { JoiningXP = IsTsl ? 0 : JoiningXP(slot, level), ItemsAbsorbed = true };
			AbsorbCreatureInventory(creature);
			// TSL grants its join XP at once; K1 instead records JoiningXP in the roster entry
			// above.
			if (IsTsl) AwardJoiningXp(slot, creature, level);
			JoinPlayerFactionAtRateZero(creature);
			RecomputeCompanionAlignment(creature);
			CatchUpCompanionFeats(creature);
			SaveNpcState(slot, creature);
		}
		else
		{
			Campaign.Npcs.Remove(slot);
			int? gainedXp = null;
			int? storedGoodEvil = null;
			int level = TemplateLevel(templateResRef);   // fallback when the template won't spawn
			// a temporary creature from the template: only its derived state (gained xp, alignment) is kept
			var spawned = AreaPopulator.TemporaryCreature(this, templateResRef);
			if (spawned is not null)
			{
				tag = spawned.Tag;
				level = LevelRules.TotalLevel(spawned);
				if (absorbTemplateInventory) AbsorbCreatureInventory(spawned);
				if (IsTsl) // K1 touches neither xp nor alignment on a spawned join
				{
					AwardJoiningXp(slot, spawned, level);
					gainedXp = spawned.Experience;
					RecomputeCompanionAlignment(spawned);
					storedGoodEvil = spawned.GoodEvil;
				}
				// The temporary creature is destroyed only after its experience and alignment have
				// been read.
				AreaPopulator.DestroyTemporary(this, spawned);
			}
			// Faction and movement rate 0 are stored so ApplyJoinedState stamps them later. In K1,
			// Experience and GoodEvil stay null and are left untouched then.
			Party.Available[slot] = new PartyNpc(slot, templateResRef) { JoiningXP = IsTsl ? 0 : JoiningXP(slot, level), ItemsAbsorbed = true, Experience = gainedXp, GoodEvil = storedGoodEvil, MovementRate = 0, Faction = 0 };
		}
		if (Data.Features.CompanionArchetypes)
		{
			// A given creature's own template wins over the template reference passed in.
			Archetypes.OnMadeAvailable(slot, tag, creature?.TemplateResRef ?? templateResRef,
				CompanionArchetypes.StoredFor(stored, tag), creature);
		}
		return true;
	}

	/// <summary>Puts a joining creature in the player's faction (0) at movement rate 0.</summary>
	private void JoinPlayerFactionAtRateZero(CreatureObject creature)
	{
		creature.Faction = 0;
		SetMovementRate(creature, 0);
	}

	/// <summary>
	/// Stamps a stored roster entry's faction, movement rate and alignment onto a joining
	/// creature, each only when the entry holds one.
	/// </summary>
	internal void ApplyJoinedState(PartyNpc npc, CreatureObject creature)
	{
		if (npc.Faction is { } faction)
		{
			creature.Faction = faction;
		}
		if (npc.MovementRate is { } rate)
		{
			SetMovementRate(creature, rate);
		}
		if (npc.GoodEvil is { } alignment)
		{
			creature.GoodEvil = alignment;
		}
	}

	/// <summary>Sets a creature's movement rate row and the walk/run rates and immobility it implies.</summary>
	internal void SetMovementRate(CreatureObject creature, int rate)
	{
		var movement = ObjectAppearance.Movement(Data, creature.AppearanceType, rate);
		creature.MovementRate = ObjectAppearance.MovementRow(Data, creature.AppearanceType, rate);
		creature.WalkRate = movement.WalkRate;
		creature.RunRate = movement.RunRate;
		creature.Immobile = movement.Immobile;
	}

	/// <summary>Awards a TSL joiner its <see cref="TslJoiningAward"/>, after the per-creature rule hook.</summary>
	private void AwardJoiningXp(int slot, CreatureObject creature, int level)
	{
		using var _ = BeginRuleCalculation();
		// TslJoiningAward comes first, then the per-creature hook, then AwardExperience applies
		// the percentxp rows again to the result.
		int award = CreatureXpAward(creature, TslJoiningAward(slot, level), XpSource.Joining);
		int gained = AwardExperience(creature, award, XpSource.Joining);
		Log($"[party] {creature} joins slot {slot} with {gained} XP (pool {Party.XpPool}, level {level}, award {award})");
	}

	/// <summary>
	/// The award a creature is handed before it shares, through the <c>XpAwardCreature</c>
	/// rule hook when one is declared.
	/// </summary>
	private int CreatureXpAward(CreatureObject creature, int amount, XpSource source)
	{
		if (!RuleHooked("XpAwardCreature"))
		{
			return amount;
		}
		return RunRuleHook("XpAwardCreature", new RuleInputs().Int("amount", amount)
			.Object("creature", creature.Id).Int("source", (int)source), amount);
	}

	/// <summary>
	/// Multiclass experience for one creature: the hooked award less the multiclass penalty,
	/// added to the roster entry's joining XP, then an automatic level-up when allowed.
	/// </summary>
	internal void AddMultiClassExperience(CreatureObject creature, int d)
	{
		using var _ = BeginRuleCalculation();
		// The roster's JoiningXP grows by the hooked award, before the multiclass penalty is taken
		// off the creature's own gain.
		d = CreatureXpAward(creature, d, XpSource.MultiClassCreature);
		SetExperience(creature, creature.Experience + MulticlassExperience(creature, d));
		if (SlotTiedTo(creature) is int masterSlot
			&& Party.Available.TryGetValue(masterSlot, out var roster))
		{
			roster.JoiningXP += d;
		}
		if (AutoLevelUpNpcs && LevelRules.CanLevelUp(this, creature))
		{
			AutoLevelUp(creature, true);
		}
	}

	/// <summary>Roster slot tied to <paramref name="creature"/>: its party slot, else the slot whose NPC object it is</summary>
	private int? SlotTiedTo(CreatureObject creature)
	{
		if (NpcSlotOf(creature) is int spawnedSlot)
		{
			return spawnedSlot;
		}
		for (int slot = 0; slot < 32; slot++)
		{
			if (ReferenceEquals(NpcObject(slot), creature))
			{
				return slot;
			}
		}
		return null;
	}

	/// <summary>Total class levels baked into a creature blueprint</summary>
	private int TemplateLevel(string templateResRef)
	{
		var utc = Data.TryReadGff(templateResRef, ResourceType.Utc);
		if (utc is null)
		{
			return 0;
		}
		// A missing blueprint, or a class without ClassLevel, adds 0.
		return utc.Root.GetList("ClassList").Sum(c => c.GetInt("ClassLevel", 0));
	}

	/// <summary>
	/// Raises a party NPC's XP up to its percentxp share of the party's pool, keeping any lead
	/// the NPC already carries.
	/// </summary>
	private void CatchUpExperience(int slot, CreatureObject creature)
	{
		// The creature is registered as spawned before the award so NpcSlotOf finds its slot and
		// AwardExperience applies its own percentxp row.
		_spawnedNpcs[slot] = creature;
		// the creature's own xp since joining
		int joining = Party.EntryOf(slot)?.JoiningXP ?? 0;
		int rowE = PercentXP(slot);
		// A row of 0 counts as 100%, as in TslJoiningAward.
		if (rowE == 0) rowE = 100;
		int share = (int)((long)Party.XpPool * rowE / 100);
		int bonus = creature.Experience - joining;
		if (bonus >= share)
		{
			return;
		}
		// This is the pool minus the creature's lead, converted back to pool units, because
		// AwardExperience applies the percentxp rows again. Example: pool 10000 and row 50 give a
		// share of 5000. With experience 3000 and joining XP 1000, the lead is 2000, so the award
		// is 10000 - 4000 = 6000. At a general row of 100 that yields 3000, which lifts the lead
		// to exactly 5000.
		int amount = (int)(Party.XpPool - (long)(bonus / (double)rowE * 100));
		int gained = AwardExperience(creature, amount, XpSource.CatchUp);
		Log($"[party] {creature} catches up {gained} XP (pool {Party.XpPool}, award {amount})");
		if (AutoLevelUpNpcs && LevelRules.CanLevelUp(this, creature))
		{
			AutoLevelUp(creature, true);
		}
	}

	/// <summary>
	/// Grants a joining K1 companion the level forms, class feats, companion feats, companion
	/// powers and bond feats it has missed up to its current level.
	/// </summary>
	internal void CatchUpCompanionFeats(CreatureObject creature)
	{
		if (IsTsl || creature.Classes.Count == 0 || LevelRules.IsMainCharacter(creature))
		{
			return;
		}
		CatchUpLevelForms(creature);

		// Level forms are caught up even without TslFeatRules; class, companion and bond feats
		// need it.
		if (!Data.Features.TslFeatRules)
		{
			return;
		}
		int level = LevelRules.TotalLevel(creature);
		var missed = AddMissingFeats(CharacterCreation.ClassFeatsThrough(Data, creature.Classes));
		if (missed is not null)
		{
			// feat 116 costs 40 base force points
			if (missed.Contains(116))
			{
				// The cost is charged only when feat 116 was added by this catch-up, never for a
				// feat already held. The maximum is then recomputed from the new base.
				creature.BaseForcePoints -= 40;
				creature.MaxForcePoints = LevelRules.MaxForcePoints(Data, creature);
			}
			Log($"[party] {creature} catches up class feats {string.Join(", ", missed)} (level {level})");
		}

		var companionFeats = AddMissingFeats(CharacterCreation.CompanionFeatsThrough(Data, creature.Tag,
			creature.Classes[^1].Class, level));
		if (companionFeats is not null)
		{
			Log($"[party] {creature} catches up companion feats {string.Join(", ", companionFeats)} (level {level})");
		}
		CatchUpCompanionPowers(creature, level);
		ShareBondFeats(creature);

		List<int>? AddMissingFeats(IEnumerable<int> feats)
		{
			// This returns null when nothing is lacking, so the caller writes no log line.
			var lacking = feats.Where(f => !creature.HasFeat(f)).ToList();
			if (lacking.Count == 0)
			{
				return null;
			}
			creature.Feats.UnionWith(lacking);
			return lacking;
		}
	}

	/// <summary>
	/// Companion force powers granted up to <paramref name="level"/> that the creature doesn't
	/// know yet, added to its last class's powers.
	/// </summary>
	private void CatchUpCompanionPowers(CreatureObject creature, int level)
	{
		List<int>? gained = null;
		foreach (int power in CompanionGrants.PowersThrough(Data, creature.Tag, level))
		{
			if (!CombatRules.KnowsPower(creature, power))
			{
				// Caught-up powers go to the creature's last class.
				LevelRules.PowersOf(creature, creature.Classes[^1].Class).Add(power);
				(gained ??= new List<int>()).Add(power);
			}
		}
		if (gained is not null)
		{
			Log($"[party] {creature} catches up companion powers {string.Join(", ", gained)} (level {level})");
		}
	}

	/// <summary>
	/// Catches up the level forms the main character has missed (K1 only).
	/// </summary>
	internal void CatchUpMainCharacterForms(CreatureObject player)
	{
		if (IsTsl || player.Classes.Count == 0 || !LevelRules.IsMainCharacter(player))
		{
			return;
		}
		CatchUpLevelForms(player);
	}

	private void CatchUpLevelForms(CreatureObject creature)
	{
		var missed = FormLearning.MissedLevelForms(Data, creature);
		if (missed.Count == 0)
		{
			return;
		}
		LevelRules.PowersOf(creature, creature.Classes[^1].Class).AddRange(missed);
		Log($"[party] {creature} catches up forms {string.Join(", ", missed)} " +
			$"(Jedi level {FormLearning.JediLevel(Data, creature.Classes)})");
	}

	/// <summary>
	/// A companion's bond feats go both ways with the player when the player is the main
	/// character and has a Jedi class.
	/// </summary>
	private void ShareBondFeats(CreatureObject companion)
	{
		var bondFeats = CompanionGrants.BondFeats(Data, companion.Tag);
		// Sharing needs bond feats, a player other than the companion who is the main character,
		// and a Jedi class.
		if (bondFeats.Count == 0
			|| Player is not { } player || ReferenceEquals(player, companion)
			|| !LevelRules.IsMainCharacter(player)
			|| !player.Classes.Any(c => LevelRules.IsJediClass(Data, c.Class)))
		{
			return;
		}
		foreach (int feat in bondFeats)
		{
			if (companion.HasFeat(feat) && player.HasFeat(feat))
			{
				continue;
			}
			if (!companion.HasFeat(feat))
			{
				companion.Feats.Add(feat);
			}
			if (!player.HasFeat(feat))
			{
				player.Feats.Add(feat);
			}
			Log($"[party] {companion} and {player} share feat {feat}");
		}
	}

	/// <summary>
	/// Runs a creature's level-ups while its experience meets the next level's threshold,
	/// unless its archetype holds its levels.
	/// </summary>
	/// <returns>Levels gained (0 when the threshold wasn't met)</returns>
	public int AutoLevelUp(CreatureObject creature, bool showText)
	{
		int gained = 0;
		if (Archetypes.HoldsLevels(creature))   // XP accrues, no levels
		{
			return 0;
		}
		// A failed LevelUp ends the loop, since the threshold would otherwise stay met forever. A
		// creature with no classes never levels.
		while (creature.Classes.Count > 0 && (uint)creature.Experience >= LevelRules.ExperienceNeeded(Data, LevelRules.TotalLevel(creature)))
		{
			var record = AutoLevelRules.BuildRecord(Data, creature, this);
			if (!LevelRules.LevelUp(this, creature, record))
			{
				break;
			}
			gained++;
		}
		if (gained > 0)
		{
			int total = LevelRules.TotalLevel(creature);
			Log($"[level] {creature} auto-levels to {total}");
			if (showText)
			{
				FloatingText?.Invoke(creature, FloatingTextKind.Level, total);
			}
			if (LevelRules.IsMainCharacter(creature))
			{
				RecomputeSpawnedCompanions();   // companion alignment depends on the main character
			}
		}
		return gained;
	}

	/// <summary>The level-up buttons work for a creature that can level up while the game isn't over.</summary>
	public bool CanUseLevelUpButtons(CreatureObject? creature)
	{
		return creature is not null && !GameOver && LevelRules.CanLevelUp(this, creature);
	}

	public int GetInfluence(int npc)
	{
		return Party.GetInfluence(npc);
	}

	/// <summary>Sets a companion's influence, clamped to 0..100.</summary>
	public void SetInfluence(int npc, int influence)
	{
		// Unset influence reads -1, so setting any value from unset counts as a gain.
		int old = Party.GetInfluence(npc);
		int value = Math.Clamp(influence, 0, 100);
		Party.StoreInfluence(npc, value);
		if (old != value)
		{
			InfluenceChanged(npc, old, value, old < value);
		}
	}

	/// <summary>Shifts a companion's influence (starting from 50 when unset), clamped to 0..100.</summary>
	public void ModifyInfluence(int npc, int modifier)
	{
		int old = Party.GetInfluence(npc);
		// An unset value is stored as 50 even when the modifier leaves it unchanged and nothing is
		// notified.
		if (old == -1)
		{
			Party.StoreInfluence(npc, 50);
			old = 50;
		}
		int value = Math.Clamp(old + modifier, 0, 100);
		Party.StoreInfluence(npc, value);
		if (old != value)
		{
			// The direction comes from the modifier's sign; a clamped no-op such as +5 at 100
			// notifies nothing.
			InfluenceChanged(npc, old, value, modifier >= 1);
		}
	}

	private void InfluenceChanged(int npc, int old, int value, bool gained)
	{
		string? name = SpawnedAvailableNpc(npc)?.Name;
		string label = !string.IsNullOrEmpty(name) ? name : "NPC";
		Log($"[influence] {label} (slot {npc}) {old} → {value}");
		Notify(gained ? NotificationType.InfluenceGained : NotificationType.InfluenceLost, npc);
		if (SpawnedAvailableNpc(npc) is { } creature)
		{
			RecomputeCompanionAlignment(creature);
		}
	}

	private CreatureObject? SpawnedAvailableNpc(int slot)
	{
		if (!Party.Available.ContainsKey(slot))
		{
			return null;
		}
		return NpcObject(slot);
	}

	/// <summary>Recomputes the alignment of every available companion that has an NPC object (TSL only).</summary>
	public void RecomputeSpawnedCompanions()
	{
		if (!IsTsl)
		{
			return;
		}
		// Only slots 0..11 carry influence-driven alignment.
		for (int slot = 0; slot < 12; slot++)
		{
			if (SpawnedAvailableNpc(slot) is { } creature)
			{
				RecomputeCompanionAlignment(creature);
			}
		}
	}

	/// <summary>
	/// TSL companion alignment from its base alignment, its influence, the influence leader's
	/// charisma and prestige, and the player's alignment value. Kreia keeps her base alignment.
	/// </summary>
	public void RecomputeCompanionAlignment(CreatureObject creature)
	{
		if (!IsTsl)
		{
			return;
		}
		// A negative BaseAlignment counts as unset, and the current GoodEvil serves as base.
		int baseAlignment = creature.BaseAlignment < 0 ? creature.GoodEvil : creature.BaseAlignment;
		if (creature.Tag.Equals("kreia", StringComparison.OrdinalIgnoreCase))
		{
			creature.GoodEvil = Math.Clamp(baseAlignment, 0, 100);
			return;
		}
		// With no influence table, or no row for the tag, the alignment stays unchanged.
		var table = Data.TryGet2DA("influence");
		if (table is null)
		{
			return;
		}
		int row = -1;
		for (int i = 0; i < table.RowCount; i++)
		{
			if (string.Equals(table.GetString(i, "Tag"), creature.Tag, StringComparison.OrdinalIgnoreCase))
			{
				row = i;
				break;
			}
		}
		if (row < 0)
		{
			return;
		}
		// Only the low byte of the global counts, as with the level-dialog flag.
		int pcAlignment = Globals.GetNumber("G_PC_Align_Val") & 0xFF;
		var leader = InfluenceLeader();
		int charismaBonus = leader is null ? 0 : 3 * CharacterRules.Modifier(leader, Ability.Charisma);
		float prestige = leader is null ? 1f : InfluenceRules.PrestigeMultiplier(leader);
		// A creature with neither an NPC object slot nor a slot for its tag keeps its alignment.
		if (InfluenceSlotOf(creature) is not int slot)
		{
			return;
		}
		int influence = Party.GetInfluence(slot);
		// An unset influence is seeded from BaseInfluence and stored, so a recompute can write
		// influence as well as alignment.
		if (influence == -1)
		{
			influence = table.GetInt(row, "BaseInfluence") ?? 0;
			Party.StoreInfluence(slot, influence);
		}
		int old = creature.GoodEvil;
		creature.GoodEvil = InfluenceRules.CompanionAlignment((sbyte)baseAlignment, influence, charismaBonus, prestige, pcAlignment);
		if (Trace)
		{
			Log($"[trace] {creature}: companion alignment {old} → {creature.GoodEvil} (base {baseAlignment}, influence {influence}, CHA bonus {charismaBonus}, ×{prestige:0.0}, PC {pcAlignment})");
		}
		UpdateAlignmentMastery(creature);
	}

	/// <summary>The first player-created creature among the first three party members, else the leader or the player.</summary>
	private CreatureObject? InfluenceLeader()
	{
		var members = PartyMembers;
		for (int i = 0; i < Math.Min(3, members.Count); i++)
		{
			if (LevelRules.IsPlayerCreated(members[i]))
			{
				return members[i];
			}
		}
		return Leader ?? Player;
	}

	private int? InfluenceSlotOf(CreatureObject creature)
	{
		for (int slot = 0; slot < 12; slot++)
		{
			if (ReferenceEquals(NpcObject(slot), creature))
			{
				return slot;
			}
		}
		return InfluenceRules.SlotByTag(creature.Tag);
	}

	/// <summary>The journal's quest tables.</summary>
	public JournalTable JournalTable => Journal.Table;

	/// <summary>Script action: set a quest's state, stamped with the campaign time; returns the entry's XP.</summary>
	public int SetJournalEntryState(string tag, int state)
	{
		var entry = Journal.SetEntryState(tag, state, false, Journal.StampAt(CampaignTime));
		SendJournalNotice(entry);
		return entry.Xp;
	}

	/// <summary>Script action: remove a quest from the journal, with the journal notice.</summary>
	public void RemoveJournalQuestEntry(string tag)
	{
		var entry = Journal.Remove(tag);
		if (entry is not null)
		{
			SendJournalNotice(entry);
		}
	}

	/// <summary>"Journal Updated: [name]" feedback plus the journal notifications.</summary>
	private void SendJournalNotice(JournalEntry entry)
	{
		Feedback(Data.Tlk.GetString(JournalUpdatedStrRef)
			+ " " + entry.Name, false);
		Journal.SortResetPending = true;   // the journal re-sorts on its next open
		NotifyJournal(NotificationType.Journal);
		NotifyJournal(entry.End ? NotificationType.QuestCompleteSound : NotificationType.QuestSound);
	}

	/// <summary>Resends the whole journal.</summary>
	internal void ResendJournal()
	{
		Journal.FullResend();
	}

	/// <summary>Sets a quest's state and awards its XP to the party (and, in TSL, the plot XP notification).</summary>
	/// <param name="allowOverrideHigher">false: the update only advances past the current state</param>
	public void AddJournalQuestEntry(string tag, int state, bool allowOverrideHigher)
	{
		// A negative state is read as its absolute value.
		state = Math.Abs(state);
		// An update that doesn't advance the state does nothing, not even the mod event.
		if (!allowOverrideHigher && Journal.StateOf(tag) >= state)
		{
			return;
		}
		int xp = SetJournalEntryState(tag, state);
		if (xp != 0)
		{
			AddPartyXP(xp, XpSource.Quest);
			if (IsTsl)
			{
				NotifyPlotXp(xp, XpSource.Quest);
			}
		}
		// The event fires even for zero XP; source 0 marks scripts and 1 marks dialog nodes.
		JournalModEvent(tag, state, xp, 0);
	}

	/// <summary>A conversation node's rewards: its quest entry, then its plot XP.</summary>
	internal void ApplyDialogNodeRewards(DialogNode node)
	{
		// The quest entry is applied before the plot XP.
		ApplyNodeQuest(node.Quest, node.QuestEntry);
		AwardNodePlotXP(node.PlotIndex, node.PlotXPPercentage);
	}

	/// <summary>A node's quest entry: applied only past the current state, with the entry's XP as party XP.</summary>
	public void ApplyNodeQuest(string? quest, int questEntry)
	{
		// Unlike AddJournalQuestEntry, a node always notifies plot XP, in both games.
		if (string.IsNullOrEmpty(quest) || Journal.StateOf(quest) >= questEntry)
		{
			return;
		}
		int xp = SetJournalEntryState(quest, questEntry);
		if (xp != 0)
		{
			AddPartyXP(xp, XpSource.DialogueQuest);
			NotifyPlotXp(xp, XpSource.DialogueQuest);
		}
		JournalModEvent(quest, questEntry, xp, 1);
	}

	private void JournalModEvent(string tag, int state, int xp, int source)
	{
		if (EventHooked("JournalUpdated"))
		{
			RaiseModEvent("JournalUpdated", new RuleInputs().String("tag", tag)
				.Int("state", state).Int("xp", xp).Int("source", source));
		}
	}

	/// <summary>A node's plot XP: the plot row's XP at the node's percentage, awarded to the party.</summary>
	public void AwardNodePlotXP(int plotIndex, float percentage)
	{
		// The negated comparison also rejects a NaN percentage.
		if (plotIndex == -1 || !(percentage > 0f))
		{
			return;
		}
		int xp = NodePlotXP(Data, plotIndex, percentage);
		if (xp <= 0)
		{
			return;
		}
		AddPartyXP(xp, XpSource.DialoguePlot);
		NotifyPlotXp(xp, XpSource.DialoguePlot);
	}
}
