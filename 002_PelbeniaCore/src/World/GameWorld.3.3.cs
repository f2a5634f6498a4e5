/*
 * Applies game rules for mines, alignment, base stats and party experience. Mine triggers are
 * built as square GFF geometry dropped onto the walkmesh and registered through Add with a
 * caller's initializer, and MineFeedback formats the leader's roll-versus-DC line. Alignment
 * changes run AdjustAlignment → AdjustAlignmentCore → AdjustGoodEvilCore; under IsTsl, non-main
 * party members shift a base alignment instead, and the main character's values are mirrored into
 * globals. Experience runs AddPartyXP → AwardExperience (percentxp scaling, then a multiclass
 * penalty) → SetExperience, which never lowers XP and raises level-up notices. MakeNpcAvailable
 * gives joining NPCs XP derived from the party pool.
 */
using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>The demolitions rank of whoever set the trap on a door, placeable or mine trigger; 0 otherwise.</summary>
    public static int OwnerDemolitionsSkill(GameObject obj) => obj switch
    {
        DoorObject door => door.TrapSetterRank,
        PlaceableObject placeable => placeable.TrapSetterRank,
        TriggerObject trigger => trigger.OwnerDemolitions,
        _ => 0,
    };

    /// <summary>
    /// Derives the faction from the setter and uses the trap type both as the trigger's TrapType
    /// and as the traps table row for its name.
    /// </summary>
    private TriggerObject MineTrigger(CreatureObject setter, int trapType, Vector3 at, float halfSize, Action<TriggerObject> init) =>
        MineTrigger(Factions.FactionOf(this, setter), setter.Id, setter.AreaId, trapType, at, halfSize, init, trapType);

    /// <summary>Creates a square mine trigger around <paramref name="at"/>, its corners dropped onto the walkmesh floor.</summary>
    private TriggerObject MineTrigger(int faction, uint creatorId, uint areaId, int trapType, Vector3 at, float halfSize,
        Action<TriggerObject> init, int row)
    {
        // The traps table is read only for the trapname column of the given row.
        TwoDATable traps = Data.Get2DA("traps");
        var source = new GffStruct(0);
        var geometry = new GffList();
        // Each MineCorners entry is a unit offset; scaling it by halfSize gives the square's
        // corner, e.g. corner (1,-1) with halfSize 2 gives offset (2,-2).
        foreach (Vector2 corner in MineCorners)
        {
            Vector2 offset = corner * halfSize;
            float z = at.Z;
            // Without a walkmesh, or when no floor is found near the corner, the corner keeps the
            // centre's height.
            if (Walkmesh is { } walkmesh && walkmesh.TryFindFloor(new Vector2(at.X, at.Y) + offset, z, out float floor))
                z = floor;
            var point = new GffStruct(3);
            point.Set("PointX", GffFieldType.Float, offset.X);
            point.Set("PointY", GffFieldType.Float, offset.Y);
            // Points are stored relative to the centre, so a corner whose floor is at 10.5 under a
            // centre at height 10 gets PointZ 0.5.
            point.Set("PointZ", GffFieldType.Float, z - at.Z);
            geometry.Add(point);
        }
        source.Set("Geometry", GffFieldType.List, geometry);
        // A missing trapname falls back to -1, which the uint cast turns into the largest string
        // reference.
        var name = new LocString { StringRef = (uint)(traps.GetInt(row, "trapname") ?? -1) };
        source.Set("LocalizedName", GffFieldType.LocString, name);
        // The GitObject wraps the same source struct so TriggerArea can read the geometry built
        // above.
        var instance = new GitObject(GitObjectKind.Trigger, "", "", at, 0f, source);
        // Add supplies the new object id to the factory; the trigger is fully populated before
        // being returned to it.
        return Add<TriggerObject>(id =>
        {
            var trigger = new TriggerObject(id, "")
            {
                Type = 2,
                Area = new TriggerArea(instance),
                AreaId = areaId,
                Position = at,
                Source = source,
                Name = name.Resolve(Data.Tlk, 0, false),
                TrapType = trapType,
                CreatorId = creatorId,
                Faction = faction,
            };
            // The caller's initializer runs after the standard fields are set, so it can override
            // any of them.
            init(trigger);
            return trigger;
        });
    }

    /// <summary>The leader's feedback line for a mine action (roll + rank vs DC), and the floating result name
    /// over a door, placeable or mine it concerns.</summary>
    private void MineFeedback(CreatureObject user, GameObject target, uint action, int roll, int rank, int dc, int result)
    {
        // Only the current leader's actions produce feedback or floating names.
        if (!ReferenceEquals(user, Leader)) return;
        string actionName = Data.Tlk.GetString(action);
        // Results 1 and 4 count as success and select string 1392; every other result uses
        // FailureStrRef.
        bool success = result == 1 || result == 4;
        string outcome = Data.Tlk.GetString((uint)(success ? 1392 : FailureStrRef));
        // Array position i fills the <CUSTOMi> placeholder in string 1408; the sign and magnitude
        // of the rank are split so a rank of -3 prints as "-" and "3".
        string[] values =
        {
            user.Name,
            outcome,
            actionName,
            (roll + rank).ToString(),
            roll.ToString(),
            rank < 0 ? "-" : "+",
            Data.Tlk.GetString(324),
            Math.Abs(rank).ToString(),
            dc.ToString(),
        };
        string line = Data.Tlk.GetString(1408);
        for (int i = 0; i < values.Length; i++)
            line = line.Replace($"<CUSTOM{i}>", values[i], StringComparison.Ordinal);
        Feedback(line, false);
        if (target == null) return;

        // For disable and recover actions the name appears on results 0, 1 or 3; for setting a
        // mine only on doors and placeables with results 0 or 3; any other action never shows it.
        bool showName = action == DisableMineStrRef || action == RecoverMineStrRef
            ? result is 0 or 1 or 3
            : action == SetMineStrRef && (target is DoorObject || target is PlaceableObject) && (result == 0 || result == 3);
        if (!showName) return;
        // Result 3 shows string 1519 between asterisks; other results combine the action and
        // outcome names.
        target.TemporaryName = result == 3 ? "*" + Data.Tlk.GetString(1519) + "*" : SecurityResultName(actionName, outcome);
        // The temporary name expires five units of game time later.
        target.TemporaryNameUntil = Time + 5d;
    }

    /// <summary>
    /// Applies an alignment shift toward a target alignment, updating totals, the creature,
    /// feedback and notifications in that order.
    /// </summary>
    public void AdjustAlignment(CreatureObject creature, int alignment, int shift, bool dontModifyNpcs = false)
    {
        int before = creature.GoodEvil;
        // The delta is computed from the value before any change, so the feedback below also
        // describes the shift from that starting point.
        short delta = (short)AlignmentRules.Delta(before, alignment, shift);
        bool tsl = IsTsl;
        bool main = LevelRules.IsMainCharacter(creature);
        // Under IsTsl the main character's light and dark amounts are accumulated into globals,
        // unless dontModifyNpcs is set.
        if (tsl && !dontModifyNpcs && main)
        {
            var (light, dark) = AlignmentRules.TotalAmounts(alignment, shift, delta);
            if (light != 0)
                Globals.SetNumber("G_PC_Light_Total", AlignmentRules.AddToTotal(Globals.GetNumber("G_PC_Light_Total"), light));
            if (dark != 0)
                Globals.SetNumber("G_PC_Dark_Total", AlignmentRules.AddToTotal(Globals.GetNumber("G_PC_Dark_Total"), dark));
        }
        AdjustAlignmentCore(creature, delta, dontModifyNpcs);
        if (Trace)
            Log($"[trace] {creature}: alignment {before} → {creature.GoodEvil} (AdjustAlignment {alignment}, {shift}{(dontModifyNpcs ? ", don't modify NPCs" : "")})");
        // Under IsTsl, dontModifyNpcs also suppresses the leader feedback and the party
        // notification.
        if (tsl && dontModifyNpcs) return;
        if (ReferenceEquals(creature, Leader))
        {
            var (kind, amount) = AlignmentRules.Feedback(before, alignment, shift);
            Feedback(AlignmentRules.FeedbackLine(Data.Tlk, kind, amount), false);
        }
        // A zero delta (for example an alignment already at its clamp limit) sends no
        // notification.
        if (delta != 0 && IsPartyMember(creature))
            Notify(NotificationType.Alignment, delta);
    }

    /// <summary>
    /// Applies a raw delta; under IsTsl a non-main party member changes its base alignment instead
    /// of GoodEvil directly.
    /// </summary>
    public void AdjustAlignmentCore(CreatureObject creature, int delta, bool dontModifyNpcs = false)
    {
        short change = (short)delta;
        bool tsl = IsTsl;
        bool main = LevelRules.IsMainCharacter(creature);
        if (tsl && !main && creature.PartyMemberFlag)
        {
            // A negative BaseAlignment means none has been recorded yet, so the current GoodEvil
            // seeds it; e.g. GoodEvil 60 with delta -5 gives base 55.
            int baseAlignment = creature.BaseAlignment < 0 ? creature.GoodEvil : creature.BaseAlignment;
            creature.BaseAlignment = Math.Clamp(baseAlignment + change, 0, 100);
            // The companion's GoodEvil is then derived from the new base rather than set directly.
            RecomputeCompanionAlignment(creature);
            UpdateAlignmentMastery(creature);
            return;
        }
        // Global mirroring is enabled only for the main character under IsTsl when NPCs may be
        // modified.
        AdjustGoodEvilCore(creature, change, tsl && main && !dontModifyNpcs);
    }

    private void AdjustGoodEvilCore(CreatureObject creature, short delta, bool pcTotals = false)
    {
        // GoodEvil stays within 0..100: 95 plus a delta of 10 stores 100.
        creature.GoodEvil = Math.Clamp(creature.GoodEvil + delta, 0, 100);
        if (pcTotals)
        {
            Globals.SetNumber("G_PC_Align_Val", creature.GoodEvil);
            // After the main character's value changes, spawned companions are recomputed so they
            // reflect the new global.
            RecomputeSpawnedCompanions();
        }
        UpdateAlignmentMastery(creature);
    }

    /// <summary>
    /// Sets an absolute alignment; under IsTsl it writes GoodEvil directly, skipping mastery and
    /// global updates, while otherwise it goes through AdjustGoodEvilCore as a delta.
    /// </summary>
    public void SetGoodEvilValue(CreatureObject creature, int value)
    {
        int before = creature.GoodEvil;
        // The value is first truncated to 16 bits and then clamped, so 150 stores 100.
        if (IsTsl)
            creature.GoodEvil = Math.Clamp((int)(short)value, 0, 100);
        else
            AdjustGoodEvilCore(creature, (short)((short)value - before));
        if (Trace)
            Log($"[trace] {creature}: alignment {before} → {creature.GoodEvil} (SetGoodEvilValue {value})");
    }

    public void PlayAlignmentShiftVisual(int row)
    {
        // Row 0 means no visual; the effect is applied only when the leader is the main character.
        if (row == 0 || Leader is not { } leader || !LevelRules.IsMainCharacter(leader)) return;
        var effect = new Effect(30) { Creator = leader.Id };
        // The row is carried in the effect's first integer slot and applied instantly by the
        // leader.
        effect.Ints[0] = row;
        if (Trace)
            Log($"[trace] {Time:0.00}s alignment shift visual {row} on {leader}");
        ApplyEffect(leader, effect, EffectDuration.Instant, 0f, false);
    }

    public void RunAlignMovieScript()
    {
        // The script runs only under IsTsl, with the module as its owner.
        if (IsTsl)
            RunScript("k_align_movie", Module.Id, null);
    }

    /// <summary>Changes a base ability score; Constitution carries hit points along, Wisdom and Charisma Force points.</summary>
    public void AdjustAbilityBase(CreatureObject creature, int ability, int amount)
    {
        // Only ability indices 0 through 5 are accepted; anything else is ignored.
        if (ability < 0 || ability > 5) return;
        bool constitution = ability == 2;
        bool forceAbility = ability is 4 or 5;
        // Maximums are computed before the change so that only the difference is applied
        // afterwards, keeping other bonuses already in MaxHitPoints.
        int oldMaxHp = constitution ? LevelRules.MaxHitPoints(Data, creature) : 0;
        int oldMaxFp = forceAbility ? LevelRules.MaxForcePoints(Data, creature) : 0;
        int before = creature.Abilities[ability];
        // The byte cast requires the new score to stay within 0..255.
        creature.Abilities[ability] = (byte)(before + amount);
        if (constitution)
        {
            // Both maximum and current hit points move by the same amount: a maximum that goes
            // from 40 to 45 adds 5 to each, and a drop subtracts from both.
            int gain = LevelRules.MaxHitPoints(Data, creature) - oldMaxHp;
            creature.MaxHitPoints += gain;
            creature.CurrentHitPoints += gain;
            // MinOneHP stops a Constitution loss from leaving the creature below 1 hit point.
            if (creature.MinOneHP && creature.CurrentHitPoints < 1)
                creature.CurrentHitPoints = 1;
        }
        if (forceAbility)
            creature.MaxForcePoints += LevelRules.MaxForcePoints(Data, creature) - oldMaxFp;
        if (Trace)
            Log($"[trace] {creature}: base {(Ability)ability} {before} → {creature.Abilities[ability]} ({amount:+0;-0}); "
                + $"HP {creature.CurrentHitPoints}/{creature.MaxHitPoints}, FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
    }

    /// <summary>
    /// Eight skill indices are valid; others read as rank 0, and the stored value is clamped to
    /// -127..127.
    /// </summary>
    public static int BaseSkillRank(CreatureObject creature, int skill)
    {
        if (skill < 0 || skill >= 8) return 0;
        return Math.Clamp(creature.Skills[skill], -127, 127);
    }

    public void AdjustSkillBase(CreatureObject creature, int skill, int amount)
    {
        if (skill < 0 || skill >= 8) return;
        int before = BaseSkillRank(creature, skill);
        // The sum is stored through an sbyte cast, so it must stay within -128..127.
        creature.Skills[skill] = (sbyte)(before + amount);
        if (Trace)
            Log($"[trace] {creature}: base skill {skill} {before} → {creature.Skills[skill]} ({amount:+0;-0})");
    }

    public void ModifySaveBase(CreatureObject creature, SaveBase save, int amount)
    {
        // Each save bonus is kept in sbyte range through this cast.
        static int Add(int value, int change) => (sbyte)(value + change);

        var (fortitude, reflex, will) = creature.SaveBonuses;
        // Any SaveBase other than Fortitude or Reflex changes the Will bonus.
        creature.SaveBonuses = save switch
        {
            SaveBase.Fortitude => (Add(fortitude, amount), reflex, will),
            SaveBase.Reflex => (fortitude, Add(reflex, amount), will),
            _ => (fortitude, reflex, Add(will, amount)),
        };
        if (Trace)
            Log($"[trace] {creature}: base {save} save bonus {amount:+0;-0} → {creature.SaveBonuses}");
    }

    public void SetBonusForcePoints(CreatureObject creature, int value)
    {
        int before = creature.BonusForcePoints;
        // The notice goes only to the main character and only when the value changes; it carries
        // the new total.
        if (LevelRules.IsMainCharacter(creature) && value != before)
            Notify(value > before ? NotificationType.BonusForceGained : NotificationType.BonusForceLost, value);
        StoreBonusForcePoints(creature, value);
    }

    public void AddBonusForcePoints(CreatureObject creature, int amount)
    {
        // Unlike SetBonusForcePoints, the notice here carries the amount added rather than the new
        // total.
        StoreBonusForcePoints(creature, creature.BonusForcePoints + amount);
        if (LevelRules.IsMainCharacter(creature))
            Notify(amount < 0 ? NotificationType.BonusForceLost : NotificationType.BonusForceGained, amount);
    }

    /// <summary>
    /// Stores bonus Force points and moves MaxForcePoints by the change in the computed maximum,
    /// leaving current Force points alone.
    /// </summary>
    private void StoreBonusForcePoints(CreatureObject creature, int value)
    {
        int oldMax = LevelRules.MaxForcePoints(Data, creature);
        creature.BonusForcePoints = value;
        creature.MaxForcePoints += LevelRules.MaxForcePoints(Data, creature) - oldMax;
        if (Trace)
            Log($"[trace] {creature}: bonus Force points {value}, FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
    }

    public void GrantFeat(CreatureObject creature, int feat)
    {
        // Only the low 16 bits of the feat id are used, and ids beyond the feat table's rows are
        // ignored.
        feat &= 0xFFFF;
        if (feat >= Data.Get2DA("feat").RowCount) return;
        int oldMaxHp = LevelRules.MaxHitPoints(Data, creature);
        int oldMaxFp = LevelRules.MaxForcePoints(Data, creature);
        // A feat the creature already has changes nothing, so maximums are adjusted only once per
        // feat.
        if (!creature.Feats.Add(feat)) return;
        // Maximum hit points and Force points grow by the difference the feat makes; current
        // values stay as they were.
        creature.MaxHitPoints += LevelRules.MaxHitPoints(Data, creature) - oldMaxHp;
        creature.MaxForcePoints += LevelRules.MaxForcePoints(Data, creature) - oldMaxFp;
        if (Trace)
            Log($"[trace] {creature}: granted feat {feat}; HP {creature.CurrentHitPoints}/{creature.MaxHitPoints}, "
                + $"FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
    }

    /// <summary>The <c>npc</c> table row whose `percentxp` scales every award.</summary>
    public int GeneralXpRow => IsTsl ? 13 : 9;

    /// <summary>When on, party NPCs level up by themselves as soon as they have the experience for it.</summary>
    public bool AutoLevelUpNpcs { get; private set; }

    public event Action<GameObject, FloatingTextKind, int> FloatingText;

    /// <summary>
    /// Drops a spawned NPC from the slot map; the creature object itself is untouched.
    /// </summary>
    internal void ForgetSpawnedNpc(int slot) => _spawnedNpcs.Remove(slot);

    /// <summary>
    /// Returns a materialised list ordered by slot, skipping destroyed creatures, so callers can
    /// change the map while iterating.
    /// </summary>
    internal IEnumerable<CreatureObject> SpawnedPartyNpcs() =>
        _spawnedNpcs.OrderBy(kv => kv.Key).Select(kv => kv.Value).Where(c => !c.Destroyed).ToList();

    public void SetAutoLevelUpNpcs(bool on)
    {
        // Marking the option as read first makes turning it on here immediately level up eligible
        // NPCs.
        _autoLevelOptionRead = true;
        ApplyAutoLevelOption(on);
    }

    private void ApplyAutoLevelOption(bool on)
    {
        bool was = AutoLevelUpNpcs;
        AutoLevelUpNpcs = on;
        // Level-ups happen only on an off-to-on change after the option has been read once; the
        // first call just records the value.
        bool levelUp = _autoLevelOptionRead && on && !was;
        _autoLevelOptionRead = true;
        if (levelUp)
            LevelUpPartyMembers();
    }

    /// <summary>Levels up every active party NPC that has the experience for it.</summary>
    public void LevelUpPartyMembers()
    {
        // Only active party members with a loaded, non-destroyed creature are considered.
        foreach (CreatureObject creature in ActivePartyNpcs())
            if (LevelRules.CanLevelUp(this, creature))
                AutoLevelUp(creature, true);
    }

    /// <summary>True if the HUD levels this party member up automatically instead of opening the level-up screen.</summary>
    public bool HudAutoLevels(CreatureObject member) =>
        AutoLevelUpNpcs && !ReferenceEquals(member, Leader)
        && !LevelRules.IsMainCharacter(member);

    /// <summary>
    /// Returns whether the member was levelled up automatically; if false, the caller opens the
    /// level-up screen.
    /// </summary>
    public bool HudAutoLevel(CreatureObject member)
    {
        if (!HudAutoLevels(member)) return false;
        AutoLevelUp(member, true);
        return true;
    }

    /// <summary>
    /// Follows Party.Members order and skips slots with no loaded creature or a destroyed one.
    /// </summary>
    private System.Collections.Generic.List<CreatureObject> ActivePartyNpcs()
    {
        var result = new System.Collections.Generic.List<CreatureObject>();
        foreach (int slot in Party.Members)
            if (_partyCreatures.TryGetValue(slot, out var c) && !c.Destroyed) result.Add(c);
        return result;
    }

    /// <summary>The party slot a creature stands in for, or <c>null</c> if it is not one:
    /// a loaded party member or a spawned party NPC.</summary>
    public int? NpcSlotOf(CreatureObject creature)
    {
        // Loaded party creatures are checked before spawned NPCs, so a creature present in both
        // reports its loaded slot.
        foreach (var (slot, c) in _partyCreatures)
            if (ReferenceEquals(c, creature)) return slot;
        foreach (var (slot, c) in _spawnedNpcs)
            if (ReferenceEquals(c, creature)) return slot;
        return null;
    }

    /// <summary>The `percentxp` of a row of the <c>npc</c> table: its share of each award in percent.
    /// 100 – one full share – is what a row without a value gets.</summary>
    public int PercentXP(int row)
    {
        // A row without a percentxp value gives 100.
        try { return Data.Get2DA("npc").GetInt(row, "percentxp") ?? 100; }
        catch (FileNotFoundException) { return 100; } // with no table to consult, everybody starts at full share
    }

    /// <summary>Gives the party an award: the active party NPCs, then the player. No-op for amounts up to 0.
    /// <paramref name="feedback"/>: whether the player gets the XP feedback line.</summary>
    public void AddPartyXP(int amount, XpSource source, bool feedback = true)
    {
        // Non-positive amounts are rejected both before and after scaling, because scaling can
        // reduce an award to zero.
        if (amount <= 0) return;
        amount = LevelCapExperience.ScaleAward(Data, amount, source, ModuleName);
        if (amount <= 0) return;
        // The rule calculation scope stays open until the method returns, covering the hook and
        // every award.
        using var _ = BeginRuleCalculation();
        if (RuleHooked("XpAward")) {
            // A registered XpAward hook may replace the amount; without a player, the subject is a
            // fixed id.
            amount = RunRuleHook("XpAward", new RuleInputs().Int("amount", amount)
                .Object("subject", Player?.Id ?? 0x7F000000u).Int("source", (int)source), amount);
            if (amount <= 0) return;
        }
        // The pool grows by the amount before the mentor bonus, so the bonus is not pooled.
        Party.XpPool += amount;
        if (IsTsl) {
            // E.g. an award of 1000 with a level-10 mentor becomes 1050 for every recipient.
            amount += MentorBonus(amount);
        }
        Log($"[xp] party XP {amount} ({source}{(feedback ? "" : ", no feedback")}), pool {Party.XpPool}");

        foreach (CreatureObject slot in ActivePartyNpcs())
        {
            // Each NPC gets the same base amount; AwardExperience applies its own percentage.
            AwardExperience(slot, amount, source);
            // Auto level-up happens per NPC right after its award.
            if (AutoLevelUpNpcs && LevelRules.CanLevelUp(this, slot)) AutoLevelUp(slot, true);
        }

        if (Player is {} p)
        {
            AwardExperience(p, amount, source);
            // The feedback line shows the party amount, not the player's scaled share.
            if (feedback)
                SendFeedback(p, Data.Tlk.GetString(42438).Replace("<CUSTOM0>",
                    amount.ToString(), StringComparison.Ordinal), false);
        }
    }

    /// <summary>
    /// Reports the scaled amount without awarding any experience.
    /// </summary>
    public void NotifyPlotXp(int amount, XpSource source) =>
        Notify(NotificationType.PlotXp,
            LevelCapExperience.ScaleAward(Data, amount, source, ModuleName));

    /// <summary>One creature's share of an award: scaled by its party XP percentage and the general row's,
    /// then reduced by the multiclass penalty. Returns the experience actually added.</summary>
    public int AwardExperience(CreatureObject creature, int amount, XpSource source)
    {
        // Outside IsTsl the share is scaled in double precision and rounded up; the multiclass
        // penalty applies only when the data enables TslPrestigeClasses.
        if (!IsTsl)
        {
            double scale = 1d;
            if (NpcSlotOf(creature) is {} s) scale = PercentXP(s) / 100d;
            scale *= PercentXP(GeneralXpRow) / 100d;
            // E.g. 150 with a slot share of 50 and a general share of 100 gives ceil(75.0) = 75.
            int cluster = (int)Math.Ceiling(amount * scale);
            if (Data.Features.TslPrestigeClasses)
                cluster = K1MulticlassExperience(creature, cluster);
            SetExperience(creature, creature.Experience + cluster);
            return cluster;
        }
        // Under IsTsl, creatures whose tag matches NoShareXpTags, ignoring case, receive nothing.
        foreach (var tag in NoShareXpTags)
            if (creature.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) return 0;
        float bonus = 1f;
        if (NpcSlotOf(creature) is { } slot) bonus = PercentXP(slot) / 100f;
        bonus *= PercentXP(GeneralXpRow) / 100f;
        float amountToAdd = amount * bonus;
        // The scaled amount is rounded up before the multiclass penalty, e.g. 333 × 0.5 = 166.5 →
        // 167.
        int award = MulticlassExperience(creature, (int)MathF.Ceiling(amountToAdd));
        SetExperience(creature, creature.Experience + award);
        // The main character's potential level is mirrored into G_PC_LEVEL after each award.
        if (LevelRules.IsMainCharacter(creature))
            Globals.SetNumber("G_PC_LEVEL", LevelRules.PotentialLevel(Data, creature));
        return award;
    }

    /// <summary>The extra experience a mentor in the party adds to an award: 7% from level 13, 5% from
    /// level 7, 3% below.</summary>
    public int MentorBonus(int amount)
    {
        // The first active NPC with the mentor feat decides the bonus; others are not checked.
        foreach (CreatureObject creature in ActivePartyNpcs())
        {
            if (!creature.Feats.Contains(MentorFeat)) continue;
            int total = LevelRules.TotalLevel(creature);
            float factor = total >= 13 ? 0.07f : total >= 7 ? 0.05f : 0.03f;
            // Rounded up: 100 × 0.03 gives 3, and 1000 at level 13 gives 70.
            return (int)MathF.Ceiling(factor * amount);
        }
        return 0;
    }

    /// <summary>The multiclass penalty for the first game: prestige classes don't count; every class other than
    /// the favoured one that lags at least two levels behind the highest of them costs 20% of the award.</summary>
    public int K1MulticlassExperience(CreatureObject creature, int amount)
    {
        // Prestige classes are dropped before counting, so a creature whose only extra class is a
        // prestige class pays no penalty.
        System.Collections.Generic.List<(int Class, int Level)> classes = creature.Classes
            .Where(c => !TslRules.IsPrestigeClass(c.Class)).ToList();
        if (classes.Count < 2) return amount;
        int favored = -1;
        try { favored = Data.Get2DA("racialtypes").GetInt(creature.Race, "favored") ?? -1; }
        catch (FileNotFoundException) { }
        // Without a table value, the highest-level non-prestige class is favoured; on a tie the
        // earlier class wins.
        if (favored < 0)
        {
            // No favoured class in the table: the highest class counts as favoured.
            int sourceLevel = -1;
            foreach (var (cls, lvl) in classes)
                if (lvl > sourceLevel) { sourceLevel = lvl; favored = cls; }
        }
        // The reference is the highest level among the non-favoured classes, or 0 if there are
        // none.
        int highest = classes.Where(c => c.Class != favored).Select(c => c.Level).DefaultIfEmpty(0).Max();
        // E.g. favoured 6, others 4 and 2: highest is 4, only the level-2 class lags two levels,
        // so one penalty.
        int over = classes.Count(c => c.Class != favored && c.Level <= highest - 2);
        // Each lagging class removes 20% and the result is truncated: 99 × 0.8 = 79.2 → 79.
        return over != 0 ? (int)(amount * (1d - 0.2 * over)) : amount;
    }

    /// <summary>The multiclass penalty: every class other than the favoured one that lags more than one level
    /// behind the highest of them costs 20% of the award. Without a favoured class in <c>racialtypes</c> the
    /// highest of the first three classes counts as favoured.</summary>
    public int MulticlassExperience(CreatureObject creature, int amount)
    {
        // Every class counts here, prestige or not.
        IReadOnlyList<(int Class, int Level)> classes = creature.Classes;
        if (classes.Count < 2) return amount;

        int favored = -1;
        try { favored = Data.Get2DA("racialtypes").GetInt(creature.Race, "favored") ?? -1; }
        catch (FileNotFoundException) { }
        if (favored < 0)
        {
            int highest0 = -1;
            // The fallback looks only at the first three classes, keeping the earliest on a tie.
            for (int i = 0; i < Math.Min(3, classes.Count); i++)
                if (classes[i].Level > highest0) { highest0 = classes[i].Level; favored = classes[i].Class; }
        }

        int highest = 0;
        foreach (var (cls, level) in classes) if (cls != favored) highest = Math.Max(highest, level);
        int over = 0;
        // A level below highest − 1 means lagging by two or more, the same cut as the first-game
        // rule.
        foreach (var (cls, level) in classes) if (cls != favored && level < highest - 1) over++;
        // Here the result is rounded and never negative: 99 × 0.8 = 79.2 → 79, and with six
        // lagging classes 0.
        return over != 0 ? Math.Max(0, (int)Math.Round((1d - 0.2 * over) * amount)) : amount;
    }

    /// <summary>Sets XP (it never reduces: XP is never taken back).</summary>
    public void SetExperience(CreatureObject creature, int experience)
    {
        // A lower value is logged and ignored; an equal value is written but triggers nothing.
        if (experience < creature.Experience)
        {
            Log($"Tried to reduce XP of creature '{creature.Tag}' to '{experience}'. Cannot reduce XP.");
            return;
        }
        int old = creature.Experience;
        creature.Experience = experience;
        if (experience > old && IsPartyMember(creature) && LevelRules.CanLevelUp(this, creature))
        {
            // The notice is sent only when the previous total was below the requirement for the
            // current level, so further awards past that point do not repeat it.
            if ((uint)old < LevelRules.ExperienceNeeded(Data, LevelRules.TotalLevel(creature)))
                SendLevelUpNotice(creature);
            // Under IsTsl the main character's level-up conversation starts unless a dialog is
            // already running.
            if (IsTsl && LevelRules.IsMainCharacter(creature) && !DialogState)
                FireLevelDialog("experience");
        }
    }

    /// <summary>Starts the level-up conversation if the player can level up.</summary>
    public void CheckLevelUpDialog()
    {
        if (IsTsl && Player is { } p && LevelRules.IsMainCharacter(p) && LevelRules.CanLevelUp(this, p))
            FireLevelDialog("notification");
    }

    private void FireLevelDialog(string site)
    {
        // Only the low byte of the global is tested; setting it to 1 keeps the script from running
        // again until the global is cleared.
        if ((Globals.GetNumber(LevelDialogFiredGlobal) & 0xFF) != 0) return;
        Globals.SetNumber(LevelDialogFiredGlobal, 1);
        Log($"[level] level-up conversation hook ({site}): {LevelDialogScript}");
        RunScript(LevelDialogScript, Module.Id, null);
    }

    /// <summary>Sends the level-up notice for a creature.</summary>
    public void SendLevelUpNotice(CreatureObject creature) =>
        SendFeedback(creature, Data.Tlk.GetString(1438), false);

    /// <summary>The experience a joining NPC still needs for its level beyond its share of the party pool.</summary>
    public int JoiningXP(int slot, int totalLevel)
    {
        // Uses the requirement for the level below totalLevel, capped at int.MaxValue; totalLevel
        // 0 needs nothing.
        int needed = totalLevel >= 1
            ? (int)Math.Min(LevelRules.ExperienceNeeded(Data, totalLevel - 1), (uint)int.MaxValue)
            : 0;
        // The pool share is computed in long arithmetic: a pool of 5000 at 50% gives 2500, so a
        // requirement of 3000 leaves 500.
        int pooled = (int)((long)Party.XpPool * PercentXP(slot) / 100);
        return Math.Max(0, needed - pooled);
    }

    public int TslJoiningAward(int slot, int totalLevel)
    {
        int percent = PercentXP(slot);
        // Unlike PercentXP elsewhere, a percentage of 0 counts as a full share here.
        float share = percent != 0 ? (float)(percent / 100d) : 1f;
        int pooled = (int)(Party.XpPool * (double)share);
        // The requirement is 1000 × L × (L−1) / 2, e.g. level 4 needs 6000.
        long needed = totalLevel > 1 ? 1000L * totalLevel * (totalLevel - 1) / 2 : 0;
        // When the pool share covers the requirement, the whole share is returned; otherwise only
        // the shortfall, e.g. a share of 4000 at level 4 returns 2000.
        if (needed <= pooled) return pooled;
        return (int)Math.Min(needed - pooled, int.MaxValue);
    }

    /// <summary>Makes a party slot available, from a loaded creature or else from its template.
    /// False if the slot is out of range or already available.</summary>
    public bool MakeNpcAvailable(int slot, string templateResRef, CreatureObject creature = null)
    {
        // Slots range over 0..31; a slot already in Available is left alone.
        if (slot < 0 || slot >= 32 || Party.Available.ContainsKey(slot)) return false;
        // Making a slot available again removes it from the cleared list.
        Party.ClearedMembers.Remove(slot);
        if (creature != null)
        {
            int level = LevelRules.TotalLevel(creature);
            Party.Available[slot] = new PartyNpc(slot, templateResRef)
            {
                JoiningXP = IsTsl ? 0 : JoiningXP(slot, level),
                ItemsAbsorbed = true,
            };
            AbsorbCreatureInventory(creature);
            if (IsTsl)
                AwardJoiningXp(slot, creature, level);
            // A loaded creature is switched to faction 0 and movement rate 0 at once, and its
            // state is saved for the slot.
            JoinPlayerFactionAtRateZero(creature);
            RecomputeCompanionAlignment(creature);
            CatchUpCompanionFeats(creature);
            SaveNpcState(slot, creature);
        }
        else
        {
            // Without a loaded creature any stored NPC state for the slot is discarded and rebuilt
            // from the template.
            Campaign.Npcs.Remove(slot);
            int? experience = null;
            int? goodEvil = null;
            // The template's level is used only if no temporary creature can be built.
            int level = TemplateLevel(templateResRef);
            // The temporary creature exists only to absorb its inventory and, under IsTsl, to
            // compute experience and alignment; it is destroyed afterwards.
            CreatureObject temporary = AreaPopulator.TemporaryCreature(this, templateResRef);
            if (temporary != null)
            {
                level = LevelRules.TotalLevel(temporary);
                AbsorbCreatureInventory(temporary);
                if (IsTsl)
                {
                    AwardJoiningXp(slot, temporary, level);
                    experience = temporary.Experience;
                    RecomputeCompanionAlignment(temporary);
                    goodEvil = temporary.GoodEvil;
                }
                AreaPopulator.DestroyTemporary(this, temporary);
            }
            // Values for the template path are recorded on the PartyNpc so ApplyJoinedState can
            // apply them once the creature is loaded.
            Party.Available[slot] = new PartyNpc(slot, templateResRef)
            {
                JoiningXP = IsTsl ? 0 : JoiningXP(slot, level),
                ItemsAbsorbed = true,
                Experience = experience,
                GoodEvil = goodEvil,
                MovementRate = 0,
                Faction = 0,
            };
        }
        return true;
    }

    private void JoinPlayerFactionAtRateZero(CreatureObject creature)
    {
        creature.Faction = 0;
        SetMovementRate(creature, 0);
    }

    /// <summary>
    /// Copies only the recorded values; null fields leave the creature unchanged.
    /// </summary>
    internal void ApplyJoinedState(PartyNpc npc, CreatureObject creature)
    {
        if (npc.Faction is int faction)
            creature.Faction = faction;
        if (npc.MovementRate is int rate)
            SetMovementRate(creature, rate);
        if (npc.GoodEvil is int goodEvil)
            creature.GoodEvil = goodEvil;
    }

    internal void SetMovementRate(CreatureObject creature, int rate)
    {
        // The movement row and the rates come from the appearance's data for the requested rate.
        CreatureMovement movement = ObjectAppearance.Movement(Data, creature.AppearanceType, rate);
        creature.MovementRate = ObjectAppearance.MovementRow(Data, creature.AppearanceType, rate);
        creature.WalkRate = movement.WalkRate;
        creature.RunRate = movement.RunRate;
        creature.Immobile = movement.Immobile;
    }

    private void AwardJoiningXp(int slot, CreatureObject creature, int level)
    {
        using var _ = BeginRuleCalculation();
        // The pool-based award may be changed by a hook and is then scaled again by
        // AwardExperience's percentages and penalty.
        int award = CreatureXpAward(creature, TslJoiningAward(slot, level), XpSource.Joining);
        int gained = AwardExperience(creature, award, XpSource.Joining);
        // The log records both the requested award and what was actually gained after scaling.
        Log($"[party] {creature} joins slot {slot} with {gained} XP (pool {Party.XpPool}, level {level}, award {award})");
    }

    private int CreatureXpAward(CreatureObject creature, int amount, XpSource source)
    {
        // Without an XpAwardCreature hook the amount passes through unchanged.
        if (!RuleHooked("XpAwardCreature")) return amount;
        return RunRuleHook("XpAwardCreature", new RuleInputs().Int("amount", amount)
            .Object("creature", creature.Id).Int("source", (int)source), amount);
    }
}
