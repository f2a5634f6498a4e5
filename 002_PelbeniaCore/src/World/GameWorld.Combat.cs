/*
 * Resolves trap and mine work and adjusts creature stats. Finding the nearest trap, queuing
 * Demolitions actions, resolving them as a d20 plus rank against a DC, and building mine triggers
 * from the "traps" 2DA all work over the shared _traps list. ResolveMine and ResolveSetMine report
 * through MineFeedback, then remove, recover or set off traps, spending kits as needed. IsTsl
 * switches the DC rules, adding DifficultyModifier with a floor of 1. Alignment, ability, skill,
 * save, Force point and feat changes move stored maxima by the before/after difference of
 * LevelRules formulas.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Fills the &lt;CUSTOM0&gt;..&lt;CUSTOM3&gt; tokens of a talk-table line. For
    /// TrapDetectedStrRef the tokens are creature name, trap name, roll+rank and DC. Any other
    /// strref gets creature name, roll+rank, raw roll and rank. With roll 12, rank 5 and DC 15, the
    /// detected line receives "17" and "15".
    /// </summary>
    private string TrapDetectionLine(uint strref, CreatureObject creature, TriggerObject trap, int roll, int rank, int dc)
    {
        string line = Data.Tlk.GetString(strref);
        if (strref == TrapDetectedStrRef)
        {
            return line.Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM1>", trap.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM2>", (roll + rank).ToString(), StringComparison.Ordinal)
                .Replace("<CUSTOM3>", dc.ToString(), StringComparison.Ordinal);
        }

        return line.Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", (roll + rank).ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", roll.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", rank.ToString(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the closest live trap in origin's area, or null for a null origin or when none
    /// qualifies. With detected == 1 (the default), only traps whose DetectedBy holds origin.Id
    /// count; any other value ignores detection.
    /// </summary>
    public TriggerObject? NearestTrap(GameObject? origin, int detected = 1)
    {
        if (origin is null)
        {
            return null;
        }

        TriggerObject? best = null;
        // Starting bound on squared distance, so traps farther than 10,000 units are never chosen.
        // The strict comparison keeps the earlier trap on ties.
        float bestDistance = 1e8f;
        foreach (var trap in _traps)
        {
            if (trap.Destroyed || trap.AreaId != origin.AreaId
                || detected == 1 && !trap.DetectedBy.Contains(origin.Id))
            {
                continue;
            }

            // Squared distance orders traps the same as true distance without a square root.
            float distance = Vector3.DistanceSquared(origin.Position, trap.Position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = trap;
            }
        }

        return best;
    }

    public bool CanPlaceMine
    {
        get
        {
            // Counts live traps with SetByPlayerParty across every area, not just the current one.
            int mines = 0;
            for (int i = 0; i < _traps.Count; i++)
            {
                if (!_traps[i].Destroyed && _traps[i].SetByPlayerParty)
                {
                    mines++;
                }
            }

            // True while that count stays below MaxPartyMines, so placing the last allowed mine
            // turns this false.
            return mines < MaxPartyMines;
        }
    }

    /// Returns whether an action was queued.
    public bool UseDemolitions(CreatureObject user, GameObject? target, int subskill = 0)
    {
        // The target must be a live TriggerObject with IsTrap set, and the user must accept
        // commands; otherwise nothing is queued.
        if (!user.Commandable || !(target is TriggerObject mine) || !mine.IsTrap || target.Destroyed)
        {
            return false;
        }

        if (!CharacterRules.HasSkill(this, user, Skill.Demolitions))
        {
            // Lacking the skill gives the user feedback, while the other rejections return false
            // silently.
            SendFeedback(user, Data.Tlk.GetString(CannotUseSkillStrRef), false);
            return false;
        }

        // Subskill 100, 101 and 102 pick flag, recover and examine. Every other value, including
        // the default 0, disarms.
        MineActionKind kind = subskill switch
        {
            100 => MineActionKind.Flag,
            101 => MineActionKind.Recover,
            102 => MineActionKind.Examine,
            _ => MineActionKind.Disarm,
        };
        // Flagging and examining are allowed even on traps that cannot be disarmed.
        if ((kind == MineActionKind.Disarm || kind == MineActionKind.Recover) && !mine.TrapDisarmable)
        {
            return false;
        }

        // For the Leader, pending actions are cleared so the command takes effect at once. Other
        // creatures append behind whatever they already have queued.
        if (user == Leader)
        {
            ClearActionsForCommand(user);
        }

        // Only queues the action; no roll or DC check happens here.
        user.Actions.AddLast(new MineAction(mine, kind));
        return true;
    }

    public bool QueueSetMine(CreatureObject user, ItemObject kit, int propertyIndex, GameObject? target, Vector3 point)
    {
        // Rejects out-of-range property indexes before indexing Properties. The party mine cap
        // from CanPlaceMine is applied here to any user, party or not.
        if (!user.Commandable || kit.Destroyed || propertyIndex < 0 || propertyIndex >= kit.Properties.Count
            || !CanPlaceMine || !CharacterRules.HasSkill(this, user, Skill.Demolitions)
            || target is null || target.Destroyed)
        {
            return false;
        }

        ItemProperty cast = kit.Properties[propertyIndex];
        // The chosen property must be the Trap row, be Useable and be installed on the kit.
        if (cast.Property != ItemPropertyRows.Trap || !cast.Useable || !kit.IsInstalled(cast))
        {
            return false;
        }

        if (user == Leader)
        {
            ClearActionsForCommand(user);
        }

        user.Actions.AddLast(new SetMineAction(kit, propertyIndex, target, point));
        return true;
    }

    internal void ResolveMine(TriggerObject trap, CreatureObject user, MineActionKind kind)
    {
        int rank = CharacterRules.SkillRank(this, user, Skill.Demolitions, null);
        // Random.Next(1, 21) yields 1..20. Out of combat the roll is always 20.
        int roll = user.InCombat ? Random.Next(1, 21) : 20;
        CreatureObject? creator = this.Get<CreatureObject>(trap.CreatorId);
        // A user always succeeds on their own mine. Disarm and recover also succeed automatically
        // when both creator and user are PCs or party members. Flag and examine are automatic only
        // for the creator.
        bool automatic = creator == user
            || (kind == MineActionKind.Disarm || kind == MineActionKind.Recover) && creator is not null
                && (creator.IsPC || IsPartyMember(creator))
                && (user.IsPC || IsPartyMember(user));
        bool tsl = IsTsl;
        int baseDc = TrapDisarmDC(trap);
        // Example: base DC 15 gives 25 to recover, 10 to flag and 8 to examine. Base DC 5 to
        // examine gives -2, which the floor below raises to 1.
        int modifier = kind switch
        {
            MineActionKind.Recover => 10,
            MineActionKind.Flag => -5,
            MineActionKind.Examine => -7,
            _ => 0,
        };
        int dc = Math.Max(1, baseDc + modifier);
        // Only disarming can be impossible. With IsTsl the limit is dc >= TslImpossibleDisarmDC;
        // otherwise it is dc > MaxDisarmDC. Past it, any roll fails unless the attempt is
        // automatic.
        bool tooHard = kind == MineActionKind.Disarm && (tsl ? dc >= TslImpossibleDisarmDC : dc > MaxDisarmDC);
        bool success = automatic || !tooHard && roll + rank >= dc;

        // For automatic attempts the DC slot of the feedback shows rank for flagging, roll for
        // examining and 0 otherwise.
        int shownDc = dc;
        if (automatic)
        {
            shownDc = kind switch
            {
                MineActionKind.Flag => rank,
                MineActionKind.Examine => roll,
                _ => 0,
            };
        }

        // Result codes: 4 automatic, 1 success, 3 failure out of combat, 2 in-combat failure by
        // more than 10, 0 other failure. With DC 25, roll 8 and rank 5, the total 13 is below 15,
        // giving 2.
        int result = automatic ? 4 : success ? 1 : !user.InCombat ? 3 : roll + rank < dc - 10 ? 2 : 0;
        // Flagging has no action line and passes 0u.
        uint action = kind switch
        {
            MineActionKind.Disarm => DisableMineStrRef,
            MineActionKind.Recover => RecoverMineStrRef,
            MineActionKind.Examine => ExamineMineStrRef,
            _ => 0u,
        };
        MineFeedback(user, trap, action, roll, rank, shownDc, result);
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s {user} {kind} {trap}: {(automatic ? "automatic" : $"{roll} + {rank} vs DC {dc}")} → {(success ? "success" : "failure")}");
        }

        // Flag and examine end here after feedback. They never remove a trap, award XP or set it
        // off.
        switch (kind)
        {
            case MineActionKind.Flag:
                if (success)
                {
                    trap.Flagged = true;
                }

                return;
            case MineActionKind.Examine:
                return;
        }

        if (success)
        {
            // Disarm XP is based on the unmodified DC. Recover XP uses the raised DC and is
            // skipped for automatic recoveries.
            if (kind == MineActionKind.Disarm)
            {
                AwardSkillXp(user, Math.Max(1, baseDc), 10, 15);
            }
            else if (kind == MineActionKind.Recover && !automatic)
            {
                AwardSkillXp(user, dc, 10, 15);
            }

            // The trap is dropped from _traps before its destroy event, so NearestTrap and
            // CanPlaceMine stop seeing it at once.
            _traps.Remove(trap);
            if (kind == MineActionKind.Recover)
            {
                // Recovery creates one item from the resref on the trap's TrapType row. A missing
                // resref yields no item, but the trap is still destroyed.
                string? resref = Data.Get2DA("traps").GetString(trap.TrapType, "resref");
                if (!string.IsNullOrEmpty(resref))
                {
                    ItemRules.Create(this, resref, 1, user, false);
                }
            }
            else
            {
                PostDisarmedEvent(trap, user.Id);
            }

            trap.DeleteStyle = 2;
            // Both disarm and recover end in the trap's destruction with no delay, credited to the
            // user.
            PostDestroyEvent(trap, 0f, user.Id, null);
            return;
        }

        if (kind == MineActionKind.Disarm && user == Leader)
        {
            PlaySoundSet(user, 24, SoundSetSource.Client, null);
        }

        // A failure sets off the trap when it misses by more than 10 for disarm or more than 5 for
        // recover. With recover DC 25, a total of 19 triggers it and 20 does not. Even the
        // out-of-combat roll of 20 can trigger it when rank is low enough.
        if (roll + rank < dc - (kind == MineActionKind.Recover ? 5 : 10))
        {
            // TriggerEntered runs later through Defer instead of inside this resolution.
            Defer(() => TriggerEntered(trap, user, false));
        }
    }

    /// <summary>
    /// Without IsTsl the stored DC is returned as is. With IsTsl, DifficultyModifier is added and
    /// the result is floored at 1.
    /// </summary>
    public int TrapDisarmDC(TriggerObject trap)
    {
        if (!IsTsl)
        {
            return trap.DisarmDC;
        }

        return Math.Max(1, trap.DisarmDC + DifficultyModifier);
    }

    public int TrapDisarmDC(SituatedObject obj)
    {
        if (!IsTsl)
        {
            return obj.TrapDisarmDC;
        }

        // The sum is narrowed to a byte, keeping the result in 0..255, and 0 becomes 1. For
        // example, 20 plus a modifier of 2 gives 22.
        int dc = (byte)(obj.TrapDisarmDC + DifficultyModifier);
        return dc != 0 ? dc : 1;
    }

    public int TrapDetectDC(TriggerObject trap)
    {
        if (!IsTsl)
        {
            return trap.DetectDC;
        }

        return Math.Max(1, trap.DetectDC + DifficultyModifier);
    }

    public int TrapDetectDC(SituatedObject obj)
    {
        if (!IsTsl)
        {
            return obj.TrapDetectDC;
        }

        // Doors use the same floor-at-1 rule as triggers; other situated objects take the byte
        // path below.
        if (obj is DoorObject)
        {
            return Math.Max(1, obj.TrapDetectDC + DifficultyModifier);
        }

        int dc = (byte)(obj.TrapDetectDC + DifficultyModifier);
        return dc != 0 ? dc : 1;
    }

    internal void ResolveSetMine(CreatureObject user, ItemObject kit, int propertyIndex, GameObject? target)
    {
        int trapType = kit.Properties[propertyIndex].Subtype;
        TwoDATable traps = Data.Get2DA("traps");
        bool tsl = IsTsl;
        // A missing setdc cell reads as 0. Under IsTsl the difficulty modifier is added, and the
        // DC never drops below 1.
        int dc = Math.Max(1, traps.GetInt(trapType, "setdc").GetValueOrDefault() + (tsl ? DifficultyModifier : 0));
        // Adds 2 to the rank when the creature's base skill at index 1 is above 4.
        int rank = CharacterRules.SkillRank(this, user, Skill.Demolitions, null) + (user.Skills[1] > 4 ? 2 : 0);
        // A user takes 20 out of combat, or under IsTsl whenever a target is given. A take-twenty
        // attempt can never fumble.
        bool takeTwenty = !user.InCombat || tsl && target is not null;
        int roll = takeTwenty ? 20 : Random.Next(1, 21);
        bool success = roll + rank >= dc;
        // A fumble needs a real roll that misses by more than 10. With DC 25, roll 3 and rank 8,
        // the total 11 is below 15. A fumble still places the mine and spends the kit.
        bool fumble = !takeTwenty && roll + rank < dc - 10;
        if (success || fumble)
        {
            // Under IsTsl a door or placeable target receives the trap itself. Every other case
            // creates a mine trigger at the user's position, using roll+rank as the setting total.
            if (tsl && target is (DoorObject or PlaceableObject))
            {
                TrapObjectWithMine(user, (SituatedObject)target, trapType, roll + rank, success);
            }
            else
            {
                PlaceMine(user, trapType, roll + rank);
            }

            // Stacked kits lose one use. The last one is detached, reported as lost and destroyed.
            if (kit.StackSize > 1)
            {
                kit.StackSize--;
            }
            else
            {
                ItemLostFeedback(kit);
                ItemRules.Detach(kit, this);
                PostDestroyEvent(kit, 0f, user.Id, null);
            }

            // On a fumble, a trigger target gets its trap flag and is then entered by the user
            // after a deferral. Doors and placeables get an object trap event instead.
            if (fumble && target is TriggerObject trigger)
            {
                trigger.SetTrapFlag();
                Defer(() => TriggerEntered(trigger, user, true));
            }
            else if (fumble && target is SituatedObject situated && situated is (DoorObject or PlaceableObject))
            {
                PostObjectTrapEvent(situated, user, true);
            }
        }

        // The code is 1 for success, 2 for a fumble, 3 for a take-twenty failure and 0 otherwise.
        // A plain failure places nothing and keeps the kit, but the user still gets feedback and
        // loses invisibility and sanctuary.
        MineFeedback(user, target, SetMineStrRef, roll, rank, dc, success ? 1 : fumble ? 2 : takeTwenty ? 3 : 0);
        PlaySoundSet(user, success ? 19 : 24, SoundSetSource.Server, null);
        RemoveInvisibilityAndSanctuary(user);
    }

    /// <summary>
    /// Detect and disarm DCs are the row's mod columns plus settingTotal: detectdcmod 5 with total
    /// 22 gives 27. OwnerDemolitions records the setter's rank only under IsTsl. SetByPlayerParty
    /// counts the mine toward CanPlaceMine.
    /// </summary>
    public TriggerObject PlaceMine(CreatureObject setter, int trapType, int settingTotal)
    {
        TwoDATable table = Data.Get2DA("traps");
        int rank = IsTsl ? SetterRank(setter) : 0;
        TriggerObject trigger = MineTrigger(setter, trapType, setter.Position, 2f, mine =>
        {
            mine.TrapDetectable = true;
            mine.TrapDisarmable = true;
            mine.SetByPlayerParty = setter == Player || IsPartyMember(setter);
            mine.DetectDC = table.GetInt(trapType, "detectdcmod").GetValueOrDefault() + settingTotal;
            mine.DisarmDC = table.GetInt(trapType, "disarmdcmod").GetValueOrDefault() + settingTotal;
            mine.OwnerDemolitions = rank;
        });
        // A missing trapscript cell leaves an empty script name.
        trigger.Scripts["OnTrapTriggered"] = table.GetString(trapType, "trapscript") ?? "";
        RaiseSpawned(trigger);
        return trigger;
    }

    private int SetterRank(CreatureObject setter)
        => (sbyte)CharacterRules.SkillRank(this, setter, Skill.Demolitions, null);

    /// <summary>
    /// The caller supplies base DCs, and the row's mod columns are added to them. The mine goes
    /// into the current Area, or Invalid when there is none.
    /// </summary>
    public TriggerObject SpawnMine(int trapType, Vector3 at, int detectDCBase, int disarmDCBase, uint creatorId)
    {
        TwoDATable table = Data.Get2DA("traps");
        GameObject? creator = Get(creatorId);
        // Faction comes from a creature creator or a placeable's Faction, and is 1 when the
        // creator is missing or of another kind.
        int faction = creator switch
        {
            CreatureObject creature => Factions.FactionOf(this, creature),
            PlaceableObject placeable => placeable.Faction,
            _ => 1,
        };
        int rank = creator is CreatureObject setter ? SetterRank(setter) : 0;
        bool party = creator is CreatureObject member && (member == Player || IsPartyMember(member));
        // TrapType keeps only the low 8 bits, while the full trapType still selects the 2DA row
        // for name, DC mods and script. For 0x105, TrapType is 5 and row 261 is read.
        TriggerObject trigger = MineTrigger(faction, creatorId, Area?.Id ?? Invalid, trapType & 0xFF, at, 2f, mine =>
        {
            mine.TrapDetectable = true;
            mine.TrapDisarmable = true;
            mine.SetByPlayerParty = party;
            mine.DetectDC = detectDCBase + table.GetInt(trapType, "detectdcmod").GetValueOrDefault();
            mine.DisarmDC = disarmDCBase + table.GetInt(trapType, "disarmdcmod").GetValueOrDefault();
            mine.OwnerDemolitions = rank;
        }, trapType);
        trigger.Scripts["OnTrapTriggered"] = table.GetString(trapType, "trapscript") ?? "";
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s SpawnMine row {trapType} at {at} faction {faction} rank {rank}: {trigger}");
        }

        RaiseSpawned(trigger);
        return trigger;
    }

    /// <summary>
    /// Reads the stored setter rank from doors, placeables and triggers, and gives 0 for any other
    /// object.
    /// </summary>
    public static int OwnerDemolitionsSkill(GameObject obj) => obj switch
    {
        DoorObject door => door.TrapSetterRank,
        PlaceableObject placeable => placeable.TrapSetterRank,
        TriggerObject trigger => trigger.OwnerDemolitions,
        _ => 0,
    };

    private TriggerObject MineTrigger(CreatureObject setter, int trapType, Vector3 at, float halfSize, Action<TriggerObject> init)
        => MineTrigger(Factions.FactionOf(this, setter), setter.Id, setter.AreaId, trapType, at, halfSize, init, trapType);

    /// <summary>
    /// Builds GFF trigger geometry from MineCorners scaled by halfSize. Each point's Z is stored
    /// relative to at.Z, snapped to the walkmesh floor under that corner when one is found and 0
    /// otherwise. The polygon therefore follows the terrain around the mine's position.
    /// </summary>
    private TriggerObject MineTrigger(int faction, uint creatorId, uint areaId, int trapType, Vector3 at, float halfSize,
        Action<TriggerObject> init, int row)
    {
        TwoDATable traps = Data.Get2DA("traps");
        var source = new GffStruct(0);
        var geometry = new GffList();
        foreach (Vector2 corner in MineCorners)
        {
            Vector2 offset = corner * halfSize;
            float z = at.Z;
            if (Walkmesh is { } walkmesh && walkmesh.TryFindFloor(new Vector2(at.X, at.Y) + offset, z, out float floor))
            {
                z = floor;
            }

            var point = new GffStruct(3);
            point.Set("PointX", GffFieldType.Float, offset.X);
            point.Set("PointY", GffFieldType.Float, offset.Y);
            point.Set("PointZ", GffFieldType.Float, z - at.Z);
            geometry.Add(point);
        }

        source.Set("Geometry", GffFieldType.List, geometry);
        // A missing trapname cell falls back to -1, which the uint cast turns into 0xFFFFFFFF.
        var name = new LocString { StringRef = (uint)traps.GetInt(row, "trapname").GetValueOrDefault(-1) };
        source.Set("LocalizedName", GffFieldType.LocString, name);
        var instance = new GitObject(GitObjectKind.Trigger, "", "", at, 0f, source);
        // Add supplies the new id to the factory. init runs after the common fields are set, so
        // callers can set trap-specific values.
        return this.Add<TriggerObject>(id =>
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
            init(trigger);
            return trigger;
        });
    }

    private void MineFeedback(CreatureObject user, GameObject? target, uint action, int roll, int rank, int dc, int result)
    {
        // Only the Leader sees feedback and temporary names.
        if (user != Leader)
        {
            return;
        }

        string actionText = Data.Tlk.GetString(action);
        string outcome = Data.Tlk.GetString(result is 1 or 4 ? 1392u : FailureStrRef);
        // These values fill <CUSTOM0>..<CUSTOM8> of the template: name, outcome, action, total,
        // roll, sign, a talk-table string, absolute rank and DC. With rank -2 and roll 14 this
        // gives "12", "14", "-" and "2". Results 1 and 4 select the success outcome.
        string[] values = [user.Name, outcome, actionText, (roll + rank).ToString(), roll.ToString(), rank < 0 ? "-" : "+",
            Data.Tlk.GetString(324), Math.Abs(rank).ToString(), dc.ToString()];
        string message = Data.Tlk.GetString(1408);
        for (int i = 0; i < values.Length; i++)
        {
            message = message.Replace($"<CUSTOM{i}>", values[i], StringComparison.Ordinal);
        }

        Feedback(message, false);

        if (target is null)
        {
            return;
        }

        // Disable and recover show a name on results 0, 1 and 3. Setting a mine shows one only on
        // a door or placeable and only for results 0 or 3.
        bool showName = action is DisableMineStrRef or RecoverMineStrRef
            ? result is 0 or 1 or 3
            : action == SetMineStrRef && target is (DoorObject or PlaceableObject) && result is 0 or 3;
        if (!showName)
        {
            return;
        }

        // Result 3 shows the skill-too-low line in asterisks; others show the action and outcome.
        // The name lasts 5 time units.
        target.TemporaryName = result == 3 ? "*" + Data.Tlk.GetString(SkillTooLowStrRef) + "*" : SecurityResultName(actionText, outcome);
        target.TemporaryNameUntil = Time + 5;
    }

    public void AdjustAlignment(CreatureObject creature, int alignment, int shift, bool dontModifyNpcs = false)
    {
        int before = creature.GoodEvil;
        // The shift is computed once from the creature's current value and narrowed to short, and
        // both the totals and the core change reuse it.
        short delta = (short)AlignmentRules.Delta(before, alignment, shift);
        bool tsl = IsTsl;
        bool playerCreated = LevelRules.IsPlayerCreated(creature);
        // Under IsTsl, a player-created creature has its light and dark shares added to the global
        // totals before the alignment changes.
        if (tsl && !dontModifyNpcs && playerCreated)
        {
            var (light, dark) = AlignmentRules.TotalAmounts(alignment, shift, delta);
            if (light != 0)
            {
                Globals.SetNumber("G_PC_Light_Total", AlignmentRules.AddToTotal(Globals.GetNumber("G_PC_Light_Total"), light));
            }

            if (dark != 0)
            {
                Globals.SetNumber("G_PC_Dark_Total", AlignmentRules.AddToTotal(Globals.GetNumber("G_PC_Dark_Total"), dark));
            }
        }

        AdjustAlignmentCore(creature, delta, dontModifyNpcs);
        if (Trace)
        {
            Log($"[trace] {creature}: alignment {before} → {creature.GoodEvil} (AdjustAlignment {alignment}, {shift}{(dontModifyNpcs ? ", don't modify NPCs" : "")})");
        }

        // Under IsTsl, dontModifyNpcs skips both feedback and notification.
        if (tsl && dontModifyNpcs)
        {
            return;
        }

        if (creature == Leader)
        {
            var (direction, amount) = AlignmentRules.Feedback(before, alignment, shift);
            Feedback(AlignmentRules.FeedbackLine(Data.Tlk, direction, amount), false);
        }

        // Only a nonzero shift on a party member raises a notification.
        if (delta != 0 && IsPartyMember(creature))
        {
            Notify(NotificationType.Alignment, delta);
        }
    }

    public void AdjustAlignmentCore(CreatureObject creature, int delta, bool dontModifyNpcs = false)
    {
        short amount = (short)delta;
        bool tsl = IsTsl;
        bool playerCreated = LevelRules.IsPlayerCreated(creature);
        // Under IsTsl, party-flagged companions that are not player-created move BaseAlignment
        // instead, clamped to 0..100, and then recompute. A negative BaseAlignment falls back to
        // GoodEvil: -1 with GoodEvil 60 and delta 10 gives 70.
        if (tsl && !playerCreated && creature.PartyMemberFlag)
        {
            int baseAlignment = creature.BaseAlignment < 0 ? creature.GoodEvil : creature.BaseAlignment;
            creature.BaseAlignment = Math.Clamp(baseAlignment + amount, 0, 100);
            RecomputeCompanionAlignment(creature);
            UpdateAlignmentMastery(creature);
            return;
        }

        // PC globals are updated only under IsTsl for player-created creatures without
        // dontModifyNpcs.
        AdjustGoodEvilCore(creature, amount, tsl && playerCreated && !dontModifyNpcs);
    }

    private void AdjustGoodEvilCore(CreatureObject creature, short delta, bool pcTotals = false)
    {
        // The value is clamped to 0..100, so 95 plus 10 gives 100. This happens before the global
        // is written, so the stored value is the clamped one.
        creature.GoodEvil = Math.Clamp(creature.GoodEvil + delta, 0, 100);
        if (pcTotals)
        {
            Globals.SetNumber("G_PC_Align_Val", creature.GoodEvil);
            RecomputeSpawnedCompanions();
        }

        UpdateAlignmentMastery(creature);
    }

    public void SetGoodEvilValue(CreatureObject creature, int value)
    {
        int before = creature.GoodEvil;
        if (IsTsl)
        {
            // Under IsTsl the value is narrowed to short, clamped and written directly, so 130
            // becomes 100 and mastery is not updated. Otherwise the difference goes through
            // AdjustGoodEvilCore.
            creature.GoodEvil = Math.Clamp((int)(short)value, 0, 100);
        }
        else
        {
            AdjustGoodEvilCore(creature, (short)((short)value - before), false);
        }

        if (Trace)
        {
            Log($"[trace] {creature}: alignment {before} → {creature.GoodEvil} (SetGoodEvilValue {value})");
        }
    }

    public void PlayAlignmentShiftVisual(int row)
    {
        CreatureObject? leader = Leader;
        // Row 0 means no visual. The effect is applied only to a player-created leader.
        if (row == 0 || leader is null || !LevelRules.IsPlayerCreated(leader))
        {
            return;
        }

        var effect = new Effect(EffectTypes.Visual) { Creator = leader.Id };
        effect.Ints[0] = row;
        if (Trace)
        {
            Log($"[trace] {Time:0.00}s alignment shift visual {row} on {leader}");
        }

        // The effect is instant and carries the row in Ints[0].
        ApplyEffect(leader, effect, EffectDuration.Instant, 0f, false);
    }

    public void RunAlignMovieScript()
    {
        if (IsTsl)
        {
            // The script runs only under IsTsl, with the module as owner.
            RunScript("k_align_movie", Module.Id, null);
        }
    }

    public void AdjustAbilityBase(CreatureObject creature, int ability, int amount)
    {
        // Indexes outside 0..5 are ignored. Index 2 changes hit points, and indexes 4 and 5 change
        // Force points.
        if (ability < 0 || ability > 5)
        {
            return;
        }

        bool constitution = ability == 2;
        bool forceAbility = ability is 4 or 5;
        int hitPointsBefore = constitution ? LevelRules.MaxHitPoints(Data, creature) : 0;
        int forcePointsBefore = forceAbility ? LevelRules.MaxForcePoints(Data, creature) : 0;
        int before = creature.Abilities[ability];
        // The new score is narrowed to a byte.
        creature.Abilities[ability] = (byte)(before + amount);
        if (constitution)
        {
            // Max and current HP move by the formula difference: a formula going from 40 to 46
            // adds 6 to both. MinOneHP keeps current HP at 1 or more after a loss.
            int gained = LevelRules.MaxHitPoints(Data, creature) - hitPointsBefore;
            creature.MaxHitPoints += gained;
            creature.CurrentHitPoints += gained;
            if (creature.MinOneHP && creature.CurrentHitPoints < 1)
            {
                creature.CurrentHitPoints = 1;
            }
        }

        if (forceAbility)
        {
            // Only the Force point maximum moves; current Force points are left as they are.
            creature.MaxForcePoints += LevelRules.MaxForcePoints(Data, creature) - forcePointsBefore;
        }

        if (Trace)
        {
            Log($"[trace] {creature}: base {(Ability)ability} {before} → {creature.Abilities[ability]} ({amount:+0;-0}); "
                + $"HP {creature.CurrentHitPoints}/{creature.MaxHitPoints}, FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
        }
    }

    public static int BaseSkillRank(CreatureObject creature, int skill)
    {
        // Only skill indexes 0..7 exist; any other index reads as 0.
        if (skill < 0 || skill >= 8)
        {
            return 0;
        }

        return Math.Clamp(creature.Skills[skill], -127, 127);
    }

    public void AdjustSkillBase(CreatureObject creature, int skill, int amount)
    {
        if (skill < 0 || skill >= 8)
        {
            return;
        }

        int before = BaseSkillRank(creature, skill);
        // The new rank is narrowed to a signed byte, and indexes outside 0..7 are ignored.
        creature.Skills[skill] = (sbyte)(before + amount);
        if (Trace)
        {
            Log($"[trace] {creature}: base skill {skill} {before} → {creature.Skills[skill]} ({amount:+0;-0})");
        }
    }

    public void ModifySaveBase(CreatureObject creature, SaveBase save, int amount)
    {
        // Each save bonus is narrowed to a signed byte. Any value other than Fortitude or Reflex
        // changes Will.
        static int Add(int value, int delta) => (sbyte)(value + delta);

        var (fortitude, reflex, will) = creature.SaveBonuses;
        creature.SaveBonuses = save switch
        {
            SaveBase.Fortitude => (Add(fortitude, amount), reflex, will),
            SaveBase.Reflex => (fortitude, Add(reflex, amount), will),
            _ => (fortitude, reflex, Add(will, amount)),
        };
        if (Trace)
        {
            Log($"[trace] {creature}: base {save} save bonus {amount:+0;-0} → {creature.SaveBonuses}");
        }
    }

    public void SetBonusForcePoints(CreatureObject creature, int value)
    {
        int before = creature.BonusForcePoints;
        // Notifies only on an actual change and reports the new value. AddBonusForcePoints
        // notifies on every call, including 0 (as gained), and reports the amount.
        if (LevelRules.IsPlayerCreated(creature) && value != before)
        {
            Notify(value > before ? NotificationType.MaxForceGained : NotificationType.MaxForceLost, value);
        }

        StoreBonusForcePoints(creature, value);
    }

    public void AddBonusForcePoints(CreatureObject creature, int amount)
    {
        StoreBonusForcePoints(creature, creature.BonusForcePoints + amount);
        if (LevelRules.IsPlayerCreated(creature))
        {
            Notify(amount < 0 ? NotificationType.MaxForceLost : NotificationType.MaxForceGained, amount);
        }
    }

    private void StoreBonusForcePoints(CreatureObject creature, int value)
    {
        int before = LevelRules.MaxForcePoints(Data, creature);
        creature.BonusForcePoints = value;
        // The maximum moves by the formula difference, so earlier changes to MaxForcePoints are
        // kept.
        creature.MaxForcePoints += LevelRules.MaxForcePoints(Data, creature) - before;
        if (Trace)
        {
            Log($"[trace] {creature}: bonus Force points {value}, FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
        }
    }

    public void GrantFeat(CreatureObject creature, int feat)
    {
        // Only the low 16 bits of the feat are used. Feats past the feat 2DA's rows are ignored,
        // and a duplicate feat (Add returns false) changes nothing.
        feat &= 0xFFFF;
        if (feat >= Data.Get2DA("feat").RowCount)
        {
            return;
        }

        int hitPointsBefore = LevelRules.MaxHitPoints(Data, creature);
        int forcePointsBefore = LevelRules.MaxForcePoints(Data, creature);
        if (!creature.Feats.Add(feat))
        {
            return;
        }

        // Both maxima move by the formula difference, while current HP and FP stay unchanged.
        creature.MaxHitPoints += LevelRules.MaxHitPoints(Data, creature) - hitPointsBefore;
        creature.MaxForcePoints += LevelRules.MaxForcePoints(Data, creature) - forcePointsBefore;
        if (Trace)
        {
            Log($"[trace] {creature}: granted feat {feat}; HP {creature.CurrentHitPoints}/{creature.MaxHitPoints}, "
                + $"FP {creature.CurrentForcePoints}/{creature.MaxForcePoints}");
        }
    }

    public int GeneralXpRow => IsTsl ? 13 : 9;

    public bool AutoLevelUpNpcs { get; private set; }

    public event Action<GameObject, FloatingTextKind, int>? FloatingText;

    internal IEnumerable<CreatureObject> SpawnedPartyNpcs()
        => _spawnedNpcs.OrderBy(kv => kv.Key).Select(kv => kv.Value).Where(c => !c.Destroyed).ToList();

    private void ApplyAutoLevelOption(bool on)
    {
        var was = AutoLevelUpNpcs;
        AutoLevelUpNpcs = on;
        // Levels the party only when the option turns on after it has been read once, so the first
        // call only records it. SetAutoLevelUpNpcs marks the option read first, so an explicit
        // switch-on levels the party at once.
        bool fire = _autoLevelOptionRead && on && !was;
        _autoLevelOptionRead = true;
        if (fire)
        {
            LevelUpPartyMembers();
        }
    }

    internal IDisposable HoldAutoLevel()
    {
        // Switches auto-levelling off and returns a Restore built with an action that puts back
        // the earlier value.
        bool was = AutoLevelUpNpcs;
        AutoLevelUpNpcs = false;
        return new Restore(() => AutoLevelUpNpcs = was);
    }

    public void SetAutoLevelUpNpcs(bool on)
    {
        _autoLevelOptionRead = true;
        ApplyAutoLevelOption(on);
    }

    public void LevelUpPartyMembers()
    {
        // Levels only active, non-destroyed party NPCs that LevelRules allows to level.
        foreach (var member in ActivePartyNpcs())
        {
            if (LevelRules.CanLevelUp(this, member))
            {
                AutoLevelUp(member, true);
            }
        }
    }

    public bool HudAutoLevels(CreatureObject member)
        => AutoLevelUpNpcs && member != Leader && !LevelRules.IsPlayerCreated(member);

    public bool HudAutoLevel(CreatureObject member)
    {
        if (!HudAutoLevels(member))
        {
            return false;
        }

        AutoLevelUp(member, true);
        return true;
    }

    private List<CreatureObject> ActivePartyNpcs()
    {
        var result = new List<CreatureObject>();
        // Follows the order of Party.Members and skips selections that have no creature or a
        // destroyed one.
        foreach (int selection in Party.Members)
        {
            if (_partyCreatures.TryGetValue(selection, out var creature) && !creature.Destroyed)
            {
                result.Add(creature);
            }
        }

        return result;
    }
}
