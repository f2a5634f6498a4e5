namespace Pelbenia.Core.World;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

public sealed partial class GameWorld
{
    /// <summary>
    /// Add multiclass experience to the creature, credit its party slot's joining XP, and
    /// auto-level it when allowed.
    /// </summary>
    internal void AddMultiClassExperience(CreatureObject creature, int d)
    {
        using var rule = BeginRuleCalculation();
        // The award is adjusted before use, and the slot's joining XP is credited with that
        // adjusted amount rather than the multiclass share.
        d = CreatureXpAward(creature, d, XpSource.MultiClassCreature);
        SetExperience(creature, creature.Experience + MulticlassExperience(creature, d));
        // Joining XP counts as XP the creature already had, so a later catch-up doesn't grant it
        // again.
        if (SlotTiedTo(creature) is { } slot && Party.Available.TryGetValue(slot, out var join))
        {
            join.JoiningXP += d;
        }

        if (AutoLevelUpNpcs && LevelRules.CanLevelUp(this, creature))
        {
            AutoLevelUp(creature, true);
        }
    }

    /// <summary>
    /// The party slot the creature is tied to: its NPC slot, else the slot whose object it is.
    /// </summary>
    private int? SlotTiedTo(CreatureObject creature)
    {
        if (NpcSlotOf(creature) is { } npc)
        {
            return npc;
        }

        // Only slots 0–31 are searched by object; a creature outside them has no slot.
        for (var slot = 0; slot < 32; slot++)
        {
            if (ReferenceEquals(NpcObject(slot), creature))
            {
                return slot;
            }
        }

        return null;
    }

    private int TemplateLevel(string templateResRef)
    {
        var gff = Data.TryReadGff(templateResRef, ResourceType.Utc);
        // A template that can't be read counts as level 0; otherwise the level is the sum of its
        // class levels.
        return gff == null ? 0 : gff.Root.GetList("ClassList").Sum(c => c.GetInt("ClassLevel"));
    }

    private void CatchUpExperience(int slot, CreatureObject creature)
    {
        // The slot's creature is recorded before any XP is given, so later lookups by slot find
        // it.
        _spawnedNpcs[slot] = creature;
        var joined = Party.EntryOf(slot)?.JoiningXP ?? 0;
        var percent = PercentXP(slot);
        if (percent == 0) percent = 100;
        // The pool is the share of the party XP this slot takes; a percent of 0 counts as 100.
        // Example: pool 10000 at 80% gives 8000.
        var pool = (int)((long)Party.XpPool * percent / 100);
        var earned = creature.Experience - joined;
        // A companion that has earned its share since joining gets nothing; earned XP excludes
        // what it came in with.
        if (earned >= pool) return;
        // Scales the earned XP back up to a full-party figure and awards the rest of the pool.
        // Example: pool 10000, earned 4000 at 80% gives 10000 − 5000 = 5000.
        var remaining = (int)(Party.XpPool - (long)(earned / (double)percent * 100));
        // The amount granted can differ from the amount asked for, so the log shows both.
        var granted = AwardExperience(creature, remaining, XpSource.CatchUp);
        Log($"[party] {creature} catches up {granted} XP (pool {Party.XpPool}, award {remaining})");
        if (AutoLevelUpNpcs && LevelRules.CanLevelUp(this, creature))
        {
            AutoLevelUp(creature, true);
        }
    }

    /// <summary>
    /// Give a companion the forms, class feats, companion feats and powers its total level has
    /// already reached; not in TSL.
    /// </summary>
    internal void CatchUpCompanionFeats(CreatureObject creature)
    {
        // Only companions outside TSL with at least one class get this; the main character uses
        // CatchUpMainCharacterForms.
        if (IsTsl || creature.Classes.Count == 0 || LevelRules.IsMainCharacter(creature))
        {
            return;
        }

        // Forms are granted even when the TSL feat rules are off; the rest needs those rules.
        CatchUpLevelForms(creature);

        if (!Data.Features.TslFeatRules)
        {
            return;
        }

        var level = LevelRules.TotalLevel(creature);
        if (Granted(CharacterCreation.ClassFeatsThrough(Data, creature.Classes), creature) is { } feats)
        {
            // Gaining feat 116 takes 40 from the base force points, and the maximum is recomputed
            // from the new base.
            if (feats.Contains(116))
            {
                creature.BaseForcePoints -= 40;
                creature.MaxForcePoints = LevelRules.MaxForcePoints(Data, creature);
            }
            Log($"[party] {creature} catches up class feats {string.Join(", ", feats)} (level {level})");
        }

        // New companion feats and powers go to the last class in the list.
        var sourceClass = creature.Classes[^1].ClassId;
        if (Granted(CharacterCreation.CompanionFeatsThrough(Data, creature.Tag, sourceClass, level), creature) is { } companion)
        {
            Log($"[party] {creature} catches up companion feats {string.Join(", ", companion)} (level {level})");
        }

        CatchUpCompanionPowers(creature, level);
        ShareBondFeats(creature);
    }

    private void CatchUpCompanionPowers(CreatureObject creature, int level)
    {
        List<int>? earned = null;
        foreach (var power in CompanionGrants.PowersThrough(Data, creature.Tag, level))
        {
            // Powers already known are skipped, so running the catch-up again adds nothing twice.
            if (!CombatRules.KnowsPower(creature, power))
            {
                LevelRules.PowersOf(creature, creature.Classes[^1].ClassId).Add(power);
                (earned ??= []).Add(power);
            }
        }

        if (earned != null)
        {
            Log($"[party] {creature} catches up companion powers {string.Join(", ", earned)} (level {level})");
        }
    }

    /// <summary>
    /// Give the main character the level forms it missed; not in TSL.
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
        var forms = FormLearning.MissedLevelForms(Data, creature);
        if (forms.Count == 0)
        {
            return;
        }

        LevelRules.PowersOf(creature, creature.Classes[^1].ClassId).AddRange(forms);
        Log($"[party] {creature} catches up forms {string.Join(", ", forms)} (Jedi level {FormLearning.JediLevel(Data, creature.Classes)})");
    }

    /// <summary>
    /// The companion and a Jedi main character both get the companion's bond feats.
    /// </summary>
    private void ShareBondFeats(CreatureObject companion)
    {
        var bonds = CompanionGrants.BondFeats(Data, companion.Tag);
        // Bond feats are shared only with a separate main character who has at least one Jedi
        // class.
        if (bonds.Count == 0 || Player is not { } player || ReferenceEquals(player, companion)
            || !LevelRules.IsMainCharacter(player)
            || !player.Classes.Any(c => LevelRules.IsJediClass(Data, c.ClassId)))
        {
            return;
        }

        foreach (var feat in bonds)
        {
            // Each side gets only the feats it lacks; the log line appears only when one of them
            // gained something.
            if (companion.HasFeat(feat) && player.HasFeat(feat))
            {
                continue;
            }

            if (!companion.HasFeat(feat)) companion.Feats.Add(feat);
            if (!player.HasFeat(feat)) player.Feats.Add(feat);
            Log($"[party] {companion} and {player} share feat {feat}");
        }
    }

    public int AutoLevelUp(CreatureObject creature, bool showText)
    {
        var ups = 0;
        // The experience is compared unsigned, so a negative value reads as very large. The loop
        // ends when a level-up fails, so a refused level can't repeat forever.
        while (creature.Classes.Count > 0
            && (uint)creature.Experience >= LevelRules.ExperienceNeeded(Data, LevelRules.TotalLevel(creature)))
        {
            var record = AutoLevelRules.BuildRecord(Data, creature, this);
            if (!LevelRules.LevelUp(this, creature, record))
            {
                break;
            }
            ups++;
        }
        if (ups > 0)
        {
            var level = LevelRules.TotalLevel(creature);
            Log($"[level] {creature} auto-levels to {level}");
            if (showText)
            {
                FloatingText?.Invoke(creature, FloatingTextKind.Level, level);
            }
            // A main character's level feeds companion alignment, so the spawned companions are
            // recomputed.
            if (LevelRules.IsMainCharacter(creature))
            {
                RecomputeSpawnedCompanions();
            }
        }
        return ups;
    }

    public bool CanUseLevelUpButtons(CreatureObject? creature) =>
        creature is not null && !GameOver && LevelRules.CanLevelUp(this, creature);

    /// <summary>Whether the current module is one of the party hubs.</summary>
    public bool IsPartyHubModule =>
        PartyHubModules.Contains(ModuleName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The available party members with a live spawned creature, by slot.
    /// </summary>
    public IReadOnlyList<(int Slot, CreatureObject Creature)> BrowsableNpcs()
    {
        var onScreen = new List<(int, CreatureObject)>();
        foreach (var slot in Party.Available.Keys.Order())
        {
            // A live party creature comes before a live spawned NPC in the same slot; destroyed
            // ones are skipped.
            var creature = _partyCreatures.TryGetValue(slot, out var party) && !party.Destroyed ? party
                : _spawnedNpcs.TryGetValue(slot, out var npc) && !npc.Destroyed ? npc : null;
            if (creature != null)
            {
                onScreen.Add((slot, creature));
            }
        }
        return onScreen;
    }

    public int GetInfluence(int npc) => Party.GetInfluence(npc);

    /// <summary>
    /// Clamped to 0–100; a change is announced.
    /// </summary>
    public void SetInfluence(int npc, int influence)
    {
        var old = Party.GetInfluence(npc);
        // The value is stored even when unchanged, and the notice goes out only on a real change.
        var value = Math.Clamp(influence, 0, 100);
        Party.StoreInfluence(npc, value);
        if (old != value)
        {
            InfluenceChanged(npc, old, value, old < value);
        }
    }

    /// <summary>
    /// An unset influence (−1) starts at 50; the result is clamped to 0–100.
    /// </summary>
    public void ModifyInfluence(int npc, int modifier)
    {
        var old = Party.GetInfluence(npc);
        // An unset influence is stored as 50 first, so the change is measured from 50.
        if (old == -1)
        {
            Party.StoreInfluence(npc, 50);
            old = 50;
        }

        var value = Math.Clamp(old + modifier, 0, 100);
        Party.StoreInfluence(npc, value);
        if (old != value)
        {
            // Whether it counts as a gain comes from the sign of the modifier; a clamped result
            // equal to the old value sends nothing.
            InfluenceChanged(npc, old, value, modifier >= 1);
        }
    }

    private void InfluenceChanged(int npc, int old, int value, bool gained)
    {
        // An empty name also falls back to "NPC".
        var name = SpawnedAvailableNpc(npc)?.Name is { Length: > 0 } n ? n : "NPC";
        Log($"[influence] {name} (slot {npc}) {old} → {value}");
        Notify(gained ? NotificationType.InfluenceGained : NotificationType.InfluenceLost, npc);
        if (SpawnedAvailableNpc(npc) is { } companion)
        {
            RecomputeCompanionAlignment(companion);
        }
    }

    /// <summary>
    /// The available NPC's spawned creature.
    /// </summary>
    private CreatureObject? SpawnedAvailableNpc(int slot) =>
        Party.Available.ContainsKey(slot) ? NpcObject(slot) : null;

    public void RecomputeSpawnedCompanions()
    {
        if (!IsTsl)
        {
            return;
        }

        // Only slots 0–11 carry influence.
        for (var slot = 0; slot < 12; slot++)
        {
            if (SpawnedAvailableNpc(slot) is { } companion)
            {
                RecomputeCompanionAlignment(companion);
            }
        }
    }

    /// <summary>
    /// Recompute alignment of a companion such as Kreia
    /// </summary>
    public void RecomputeCompanionAlignment(CreatureObject creature)
    {
        if (!IsTsl)
        {
            return;
        }
    
        // A negative base alignment means none is set, so the current alignment is used as the
        // base.
        var baseAlignment = creature.BaseAlignment < 0 ? creature.GoodEvil : creature.BaseAlignment;

        // Kreia keeps her base alignment, clamped between 0 and 100.

        if (creature.Tag.Equals("kreia", StringComparison.OrdinalIgnoreCase))
        {
            creature.GoodEvil = Math.Clamp(baseAlignment, 0, 100);
            return;
        }

        var table = Data.TryGet2DA("influence");
        if (table == null)
        {
            return;
        }

        int rowIdx = -1;
        // Tags are matched without case; the first matching row wins, and a companion with no row
        // keeps its alignment.
        for (int i = 0; i < table.RowCount; i++)
        {
            if (string.Equals(table.GetString(i, "Tag"), creature.Tag, StringComparison.OrdinalIgnoreCase))
            {
                rowIdx = i;
                break;
            }
        }

        if (rowIdx < 0)
        {
            return;
        }

        // Only the low byte of the global is used as the player's alignment.
        var pcAlign = Globals.GetNumber("G_PC_Align_Val") & 0xFF;

        // The leader's charisma bonus and prestige multiplier weigh the influence.
        var leader = InfluenceLeader();
        // Each point of the leader's charisma modifier adds 3; with no leader there's no bonus and
        // a multiplier of 1.
        var charisma = leader == null ? 0 : 3 * CharacterRules.Modifier(leader, Ability.Charisma);
        var prestige = leader == null ? 1f : InfluenceRules.PrestigeMultiplier(leader);

        if (InfluenceSlotOf(creature) is not { } slot)
        {
            return;
        }
        var storedInfluence = Party.GetInfluence(slot);
        // An unset influence is filled in from the table's BaseInfluence, or 0, and stored for
        // next time.
        if (storedInfluence == -1)
        {
            storedInfluence = table.GetInt(rowIdx, "BaseInfluence") ?? 0;
            Party.StoreInfluence(slot, storedInfluence);
        }
        var beforeAlignment = creature.GoodEvil;
        // The base is narrowed to a signed byte, so a value above 127 wraps around to a negative
        // one.
        creature.GoodEvil = InfluenceRules.CompanionAlignment((sbyte)baseAlignment, storedInfluence,
            charisma, prestige, pcAlign);
        if (Trace)
        {
            Log($"[trace] {creature}: companion alignment {beforeAlignment} → {creature.GoodEvil} (base {baseAlignment}, influence {storedInfluence}, CHA bonus {charisma}, ×{prestige:0.0}, PC {pcAlign})");
        }
        UpdateAlignmentMastery(creature);
    }

    /// <summary>
    /// The leader the influence bonus counts: the main character when in the party.
    /// </summary>
    private CreatureObject? InfluenceLeader()
    {
        var members = PartyMembers;
        // Only the first three party members are checked for the main character.
        for (var i = 0; i < Math.Min(3, members.Count); i++)
        {
            if (LevelRules.IsMainCharacter(members[i]))
            {
                return members[i];
            }
        }

        return Leader ?? Player;
    }

    /// <summary>
    /// The creature's NPC slot, else the slot its tag names.
    /// </summary>
    private int? InfluenceSlotOf(CreatureObject creature)
    {
        for (var slot = 0; slot < 12; slot++)
        {
            if (ReferenceEquals(NpcObject(slot), creature))
            {
                return slot;
            }
        }

        return InfluenceRules.SlotByTag(creature.Tag);
    }

    public JournalTable JournalTable => Journal.Table;

    /// <summary>
    /// Set a journal entry's state, send the notice, and return the entry's XP.
    /// </summary>
    public int SetJournalEntryState(string tag, int state)
    {
        var entry = Journal.SetEntryState(tag, state, false,
            Journal.StampAt(CampaignTime));
        SendJournalNotice(entry);
        return entry.Xp;
    }

    /// <summary>
    /// Remove a journal entry, with a notice when it was there.
    /// </summary>
    public void RemoveJournalQuestEntry(string tag)
    {
        if (Journal.Remove(tag) is { } entry)
        {
            SendJournalNotice(entry);
        }
    }

    /// <summary>
    /// The feedback line and the journal notifications.
    /// </summary>
    private void SendJournalNotice(JournalEntry entry)
    {
        Feedback($"{Data.Tlk.GetString(32296)} {entry.Name}", false);
        // Any journal change marks the sort to reset before the notices go out.
        Journal.SortResetPending = true;
        NotifyJournal(NotificationType.Journal);
        NotifyJournal(entry.End ? NotificationType.JournalQuestCompleted
            : NotificationType.JournalQuestUpdated);
    }

    internal void ResendJournal() => Journal.FullResend();

    /// <summary>
    /// Add a journal quest entry and award its XP to the party.
    /// </summary>
    public void AddJournalQuestEntry(string tag, int state, bool allowOverrideHigher)
    {
        // The sign of the state is dropped. Unless overriding is allowed, a state at or below the
        // current one does nothing.
        state = Math.Abs(state);
        if (!allowOverrideHigher && Journal.StateOf(tag) >= state)
        {
            return;
        }

        var xp = SetJournalEntryState(tag, state);
        if (xp != 0)
        {
            AddPartyXP(xp, XpSource.Quest, true);
            if (IsTsl)
            {
                // Only TSL shows the plot-XP notice for quest XP.
                NotifyPlotXp(xp, XpSource.Quest);
            }
        }

        JournalModEvent(tag, state, xp, 0);
    }

    /// <summary>
    /// A dialogue node's rewards: quest advance, then plot XP.
    /// </summary>
    internal void ApplyDialogNodeRewards(Formats.Dialog.DialogNode node)
    {
        ApplyNodeQuest(node.Quest, node.QuestEntry);
        AwardNodePlotXP(node.PlotIndex, node.PlotXPPercentage);
    }

    /// <summary>
    /// Advance the quest only to a higher entry.
    /// </summary>
    public void ApplyNodeQuest(string quest, int questEntry)
    {
        // An empty quest, or an entry not above the current state, gives no XP and raises no
        // event.
        if (string.IsNullOrEmpty(quest) || Journal.StateOf(quest) >= questEntry)
        {
            return;
        }

        var xp = SetJournalEntryState(quest, questEntry);
        if (xp != 0)
        {
            AddPartyXP(xp, XpSource.DialogueQuest, true);
            NotifyPlotXp(xp, XpSource.DialogueQuest);
        }

        JournalModEvent(quest, questEntry, xp, 1);
    }

    private void JournalModEvent(string tag, int state, int xp, int source)
    {
        if (EventHooked("JournalUpdated"))
        {
            RaiseModEvent("JournalUpdated", new RuleInputs().String("tag", tag).Int("state", state).Int("xp", xp).Int("source", source));
        }
    }

    /// <summary>
    /// Award a dialogue node's plot XP to the party.
    /// </summary>
    public void AwardNodePlotXP(int plotIndex, float percentage)
    {
        // The negated test also rejects a NaN percentage.
        if (plotIndex == -1 || !(percentage > 0f))
        {
            return;
        }

        var xp = NodePlotXP(Data, plotIndex, percentage);
        if (xp > 0)
        {
            AddPartyXP(xp, XpSource.DialoguePlot, true);
            NotifyPlotXp(xp, XpSource.DialoguePlot);
        }
    }

    public static int NodePlotXP(GameData data, int plotIndex, float percentage)
    {
        var plots = data.Get2DA("plot");
        // An out-of-range index, including a negative one through the unsigned compare, counts as
        // 0 XP.
        var product = (long)((uint)plotIndex < (uint)plots.RowCount
            ? plots.GetInt(plotIndex, "xp") ?? 0 : 0)
            * NodePlotPercent(percentage);
        // The result rounds up. Example: 150 XP at a 0.5 fraction gives percent 50, product 7500,
        // result 75; 151 XP gives 7550, so 76.
        return product <= 0 ? 0 : (int)((product + 99) / 100);
    }

    /// <summary>
    /// Turns a fraction into a whole percent, rounded up; 0.333 gives 34.
    /// </summary>
    public static int NodePlotPercent(float percentage) => (int)Math.Ceiling(percentage * 100d);

    /// <summary>
    /// TSL reads the party bonus from its own row.
    /// </summary>
    public int PartyBonusXpRow => IsTsl ? 14 : OnHitInstantDeath;

    private void AwardKillXP(CreatureObject victim, GameObject killer)
    {
        if (victim.IsPC || IsPartyMember(victim))
        {
            return;
        }

        var faction = Factions.FactionOf(this, victim);
        // The kill earns nothing when faction 0's standing toward the victim's faction is above
        // 10.
        if (FactionMatrix.Get(0, faction) > 10)
        {
            return;
        }

        var award = CalculateKillXP(victim);
        var percent = PercentXP(PartyBonusXpRow);
        if (percent > 0)
        {
            // Each party member adds the bonus percent. Example: 10% with 3 members multiplies by
            // 1.3.
            award *= 1 + percent * 0.01 * Party.Members.Count;
        }

        award = LevelCapExperience.ScaleKill(Data, award, ModuleName);
        var rounded = (int)Math.Ceiling(award);
        var victoryRounded = LevelCapExperience.RoundUp(Data, rounded, XpSource.Kill, ModuleName);
        // When the level-cap rounding changes the value, the combat log reports that value too.
        if (victoryRounded != rounded)
        {
            award = rounded = victoryRounded;
        }

        AddPartyXP((int)rounded, XpSource.Kill, false);
        var killerCreature = killer as CreatureObject ?? Leader;
        var leader = Leader;
        // The kill line is shown only for a faction-0 killer in the leader's area and within
        // combat-log range.
        if (killerCreature != null && leader != null
            && Factions.FactionOf(this, killerCreature) == 0
            && killerCreature.AreaId == leader.AreaId
            && Vector3.DistanceSquared(killerCreature.Position, leader.Position) < CombatLogRangeSquared)
        {
            CombatFeedback(
                Data.Tlk.GetString(1407).Replace("<CUSTOM0>", killerCreature.Name, StringComparison.Ordinal)
                    .Replace("<CUSTOM1>", victim.Name, StringComparison.Ordinal)
                    .Replace("<CUSTOM2>", ((int)award).ToString(), StringComparison.Ordinal),
                false);
        }

        RaiseFloatingText(victim, FloatingTextKind.Experience, rounded);
    }

    /// <summary>
    /// The XP a kill of the victim is worth, before the party bonus.
    /// </summary>
    public double CalculateKillXP(CreatureObject victim)
    {
        if (Player is not { } player)
        {
            return 0;
        }

        // The row is the player's level − 1 and the column the challenge rating + 1; under
        // the level cap both are clamped to the extended table.
        var tsl = TslRules.LevelCap(Data);
        var playerLevel = ExperienceLevel(player.Experience);
        // Under the level cap in TSL, a creature with a multiplier set that isn't in the party
        // uses its autobalanced rating.
        var challenge = tsl && victim.MultiplierSet != 0 && !IsPartyMember(victim)
            ? AutobalanceChallengeRating(victim)
            : (int)victim.ChallengeRating;
        var row = tsl ? Math.Min(playerLevel - 1, TslXpTableMaxRow) : playerLevel - 1;
        var column = tsl ? Math.Min(challenge + 1, 31) : challenge + 1;
        var xptable = KillXpTable();
        // A missing table or a cell out of range gives 0 XP. A negative row is checked only by the
        // table.
        var baseExperience = xptable is not null && column >= 0 && column < xptable.Columns.Count
            && row < xptable.RowCount
            ? xptable.GetInt(row, column) ?? 0
            : 0;

        var percent = PercentXP(GeneralXpRow);
        return baseExperience * (percent * 0.01);
    }

    /// <summary>
    /// The xptable the kill award reads: under the level cap outside TSL, the TSL layer's table
    /// unless the loaded one already has the extended columns; cached per layer.
    /// </summary>
    internal TwoDATable? KillXpTable()
    {
        var found = Data.TryGet2DA("xptable");
        if (IsTsl || !TslRules.LevelCap(Data))
        {
            return found;
        }

        var tslExtra = Data.Resources.TslLayer;
        // The table is read again only when the TSL layer object changes, so the same layer is
        // read once.
        if (!_tslXpTableRead || !ReferenceEquals(tslExtra, _tslXpTableLayer))
        {
            _tslXpTableRead = true;
            _tslXpTableLayer = tslExtra;
            // A loaded table that already has the extended column is used; otherwise the TSL
            // layer's copy, else the loaded one.
            _tslXpTable = found is not null && found.ColumnIndex(TslXpTableShapeColumn) >= 0
                ? found
                : tslExtra?.BaseData.TryRead(new ResourceId("xptable", ResourceType.TwoDA)) is { } extended
                    ? TwoDATable.Read(extended, GameKind.TSL)
                    : found;
        }

        return _tslXpTable;
    }

    public int AutobalanceChallengeRating(CreatureObject victim) =>
        Autobalance.ChallengeRating(Data, victim);

    /// <summary>
    /// The level after the highest one whose experience threshold the experience reaches.
    /// </summary>
    public int ExperienceLevel(int experience)
    {
        // Searches from the top, so the first threshold reached gives the highest level.
        // Experience is compared unsigned.
        for (var level = LevelRules.MaxLevel(Data); level >= 0; level--)
        {
            if (LevelRules.ExperienceNeeded(Data, level) <= (uint)experience)
            {
                return level + 1;
            }
        }

        return 1;
    }

    /// <summary>Raised, deferred, with the creature whose level-up screen to show.</summary>
    public event Action<CreatureObject>? LevelUpGuiRequested;

    public CreatureObject? PendingLevelUpGui { get; private set; }

    /// <summary>
    /// Queue the level-up screen for the leader, once.
    /// </summary>
    public bool ShowLevelUpGui()
    {
        var leader = Leader;
        if (leader is null || !LevelRules.CanLevelUp(this, leader))
        {
            return false;
        }

        // While a request is pending, more calls still return true but queue nothing more, so the
        // screen opens once.
        if (PendingLevelUpGui is null)
        {
            PendingLevelUpGui = leader;
            Defer(() =>
            {
                var creature = PendingLevelUpGui;
                // The pending slot is cleared before the event fires, so a handler can queue
                // again.
                PendingLevelUpGui = null;
                if (creature is not null)
                {
                    LevelUpGuiRequested?.Invoke(creature);
                }
            });
        }
        return true;
    }

    /// <summary>
    /// The hit impact on the struck creature.
    /// </summary>
    public void BoltArrived(BoltFired bolt, Vector3 direction)
    {
        if (!bolt.Hit)
        {
            return;
        }

        var reflected = bolt.Path == BoltPath.DeflectBack;
        // A bolt deflected back hits its attacker; otherwise it hits the homing target.
        if ((reflected ? bolt.Attacker : bolt.Homing) is not CreatureObject struck || struck.Destroyed)
        {
            return;
        }

        PlayHitImpact(struck, 4024, direction, reflected ? "impact" : bolt.Node);
    }

    /// <summary>
    /// A shield-deflected bolt plays its impact where it turns.
    /// </summary>
    public void BoltTurned(BoltFired bolt, Vector3 position)
    {
        if (bolt.Path == BoltPath.Shield)
        {
            PlayPointEffectAt(position, 4011);
        }
    }

    private Effect BoltVisual(int row, GameObject creator) =>
        new(30) { Creator = creator.Id, Ints = { [0] = row } };

    /// <summary>
    /// Schedule the deflector's reaction shortly before the bolt lands, and again before its
    /// second leg when it is deflected away.
    /// </summary>
    private void ScheduleDeflectReaction(CreatureObject deflector, BoltFired bolt)
    {
        // The reaction starts 0.111 s before the landing, but never before now.
        var first = Math.Max(0, bolt.Seconds - 0.111f);
        After(first, () =>
        {
            // The second try happens only when the first one failed and the bolt goes on for a
            // second leg.
            if (TryDeflectReaction(deflector) || bolt.Path != BoltPath.DeflectAway)
            {
                return;
            }

            // Time is counted from the first callback. That point sits 0.111 s before the second
            // leg ends.
            After(bolt.Seconds + Math.Max(0, bolt.Leg2Seconds - 0.111f) - first,
                () => TryDeflectReaction(deflector));
        });
    }

    /// <summary>
    /// Play a deflect reaction unless the deflector is down or busy with a non-looping animation.
    /// </summary>
    internal bool TryDeflectReaction(CreatureObject deflector)
    {
        // A false result lets the deflect-away second leg try again.
        if (deflector.Destroyed || deflector.IsDead || IsDowned(deflector))
        {
            return false;
        }

        // A non-looping animation is not interrupted.
        if (deflector.Animation is not null && !deflector.AnimationLoops)
        {
            return false;
        }

        // Each reaction picks one of two feats at random.
        var feat = (Random.Next() & 1) == 1 ? 10300 : 10301;
        if (CombatRules.Clip(this, deflector, feat) is { } clip)
        {
            deflector.PlayAnimation(clip, subAnimation: false, overlay: false, speed: 1, seconds: null,
                feat: feat, held: true);
            if (Trace)
            {
                Log($"[trace] {Time:0.00}s {deflector} deflect reaction: {clip}");
            }
        }
        return true;
    }


    // *** Combat ***

    public void RequestAttack(CreatureObject attacker, GameObject target,
        ScheduledAttack? attack = null, bool front = false)
    {
        ScheduleAttack(attacker, target, attack, toFront: front, closing: true, walking: true);
    }

    /// <summary>
    /// A player's attack order: refused on a bound Nihilus, joined by the party, and kept
    /// pending while the attacker still targets another object.
    /// </summary>
    public void OrderAttack(CreatureObject attacker, GameObject target,
        ScheduledAttack? attack = null)
    {
        if (NihilusRefusesOrder(target))
        {
            return;
        }

        RequestAttack(attacker, target, attack);
        PartyJoinsAttackOrder(attacker, target);
        // When the attacker is still on another target, the new one is held as its ordered target.
        if (!ReferenceEquals(attacker.AttemptedAttackTarget, target))
        {
            attacker.OrderedAttackTarget = target;
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {attacker}: attack order on {target} pending (still targeting {attacker.AttemptedAttackTarget})");
            }
        }
    }

    /// <summary>
    /// Nihilus refuses the order while his local boolean is set.
    /// </summary>
    private bool NihilusRefusesOrder(GameObject target)
    {
        if (!IsTsl
            || !target.Tag.Equals(NihilusTag, StringComparison.OrdinalIgnoreCase)
            || !ReferenceEquals(FindByTag(NihilusTag, 0), target)
            || !target.LocalBooleans.GetValueOrDefault(NihilusRefusalBoolean))
        {
            return false;
        }

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s attack order on {target} refused: SW local boolean {NihilusRefusalBoolean}");
        }
        return true;
    }

    /// <summary>
    /// Each other party member without a live attack target joins the order's attack; outside
    /// TSL, unless held out.
    /// </summary>
    internal void PartyJoinsAttackOrder(CreatureObject attacker, GameObject target)
    {
        if (target is not CreatureObject { IsDead: false }
            || !IsPartyMember(attacker) || Party.SoloMode)
        {
            return;
        }

        var tsl = IsTsl;
        var members = PartyMembers;
        // Index 0 is taken to be the ordering leader, so the loop starts at 1.
        for (var i = 1; i < members.Count; i++)
        {
            var member = members[i];
            // A member with a live target keeps it; in TSL the held-out checks don't apply.
            if (member.AttemptedAttackTarget is not { Destroyed: false }
                && (tsl || !HeldOutOfJoin(member)))
            {
                DirectAttackOrder(member, (CreatureObject)target);
                if (tsl)
                {
                    // Only TSL also records the joined target as the member's ordered target.
                    member.OrderedAttackTarget = (CreatureObject)target;
                }
            }
        }
    }

    private bool HeldOutOfJoin(CreatureObject member) =>
        member.LocalBooleans.GetValueOrDefault(62)
        || member.LocalBooleans.GetValueOrDefault(61)
        || PlayerRestrictModeFor(member) != 0
        || Party.AiStyle == AiStyle.Defensive
        || member.IsDead || member.CurrentHitPoints < 1;

    /// <summary>
    /// Clear the member's actions and push its attack on the target, unless it is
    /// uncommandable or the target is a friend.
    /// </summary>
    private void DirectAttackOrder(CreatureObject member, CreatureObject target)
    {
        if (!member.Commandable)
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {member} is uncommandable: it doesn't join the attack on {target}");
            }
            return;
        }

        // A friendly target is refused; the member keeps its queue.
        if (Factions.IsFriend(this, target, member))
        {
            RefuseFriendlyAttack(member, target);
            return;
        }

        // The member's queue is cleared before the new attack goes to the front.
        ClearAllActions(member);
        if (PushAttack(member, new(target))
            && !AttackAction.NoApproach(this, member))
        {
            // Remember where and when the member starts its approach.
            member.JoinApproach = new JoinApproach(target, member.Position, Time);
        }

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {member} joins the attack order on {target}");
        }
    }

    /// <summary>
    /// Re-attack the target after an equip, queued at the tail of the attacker's actions.
    /// </summary>
    internal void GuiDirectReattack(CreatureObject attacker, GameObject target)
    {
        if (!attacker.Commandable)
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {attacker} is uncommandable: no re-attack on {target} after the equip");
            }
            return;
        }

        if (target is CreatureObject && Factions.IsFriend(this, target, attacker))
        {
            RefuseFriendlyAttack(attacker, target);
            return;
        }

        PushAttack(attacker, new(target), toFront: false);
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {attacker} re-attacks {target} after the equip (direct, at the tail)");
        }
    }

    /// <summary>
    /// Queue an attack action at the front or the tail; false when the attacker is uncommandable.
    /// </summary>
    internal bool PushAttack(CreatureObject attacker, ScheduledAttack attack, bool toFront = true)
    {
        if (!attacker.Commandable)
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {attacker} is uncommandable: the attack on {attack.Target} isn't pushed");
            }
            return false;
        }

        if (toFront)
        {
            attacker.Actions.AddFirst(new AttackAction(attack));
        }
        else
        {
            attacker.Actions.AddLast(new AttackAction(attack));
        }

        // Only a PC or the leader records who is going to attack it.
        if (attack.Target is CreatureObject target && (target.IsPC || target == Leader))
        {
            target.GoingToBeAttackedBy = attacker;
        }
        SignalCombatToFaction(attacker, attacker);
        BattleCryOnAttackOrder(attacker);

        if (attack.Target is DoorObject { Plot: true } door)
        {
            PostAttackedPlotDoor(door, attacker);
        }
        // An existing attempted target is never replaced here.
        if (attacker.AttemptedAttackTarget is null)
        {
            attacker.AttemptedAttackTarget = attack.Target;
        }
        return true;
    }

    /// <summary>
    /// An attack on a plot door posts its failure to open.
    /// </summary>
    private void PostAttackedPlotDoor(DoorObject door, CreatureObject attacker)
    {
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {attacker} attacks plot {door}: OnFailToOpen");
        }

        PostFailToOpen(door, attacker);
    }
}
