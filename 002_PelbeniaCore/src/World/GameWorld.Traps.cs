using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.World;

/// Mines, traps, demolitions, and skill setup.
public sealed partial class GameWorld
{
    /// An object's footprint along x — false when it has none.
    static bool PersistentRange(GameObject obj, out float minX, out float maxX)
    {
        // The starting extremes mean a trigger with an empty polygon still returns true, with min
        // above max.
        minX = float.MaxValue;
        maxX = float.MinValue;
        switch (obj)
        {
            case EncounterObject encounter:
                minX = encounter.BoundsMin.X;
                maxX = encounter.BoundsMax.X;
                return true;
            case TriggerObject { Area: { } area } trigger:
                foreach (var point in area.Polygon)
                {
                    minX = MathF.Min(minX, point.X);
                    maxX = MathF.Max(maxX, point.X);
                }
                return true;
            default:
                return false;
        }
    }

    /// A point's membership in a footprint — the polygon test, not merely the bounding box beside it.
    static bool PersistentContains(GameObject obj, System.Numerics.Vector3 point) => obj switch
    {
        EncounterObject encounter => encounter.Contains(new System.Numerics.Vector2(point.X, point.Y)),
        TriggerObject { Area: { } area } trigger => area.Contains(new System.Numerics.Vector2(point.X, point.Y)),
        _ => false,
    };

    /// An area's persistent objects, ordered by their low x bound.
    System.Collections.Generic.List<GameObject> FillPersistentScanList(uint area)
    {
        // One list is reused per area and cleared on each call, so a returned list is only valid
        // until the next call for that area.
        if (!_persistentScanLists.TryGetValue(area, out var list))
            _persistentScanLists[area] = list = new();
        list.Clear();
        foreach (var obj in _objects.Values)
            if (obj.AreaId == area
                && !obj.Destroyed
                && obj.Kind is not (ObjectKind.Creature or ObjectKind.Door)
                && obj is not ItemObject { Possessor: not 0x7F000000u })
                list.Add(obj);

        list.Sort(ByX);
        return list;
    }

    // ── Placeable animations ───────────────────────────────────────────────
    /// How long a data-driven placeable animation runs, in seconds.
    public float PlaceableAnimationLength(PlaceableObject placeable, int id)
    {
        if (PlaceableAnimationLengthOverride is { } custom)
            return custom(placeable, id);
        if (PlaceableClipName(id) is not { } name)
            return 0;

        return FindAnimation(placeable.Model, name, true) is { } animation ? animation.Length : 0;
    }

    /// Overrides the play-time of `id`; when null, the model's animation length is used.
    public Func<PlaceableObject, int, float>? PlaceableAnimationLengthOverride { get; set; }

    /// `id`'s clip name, null when the animation isn't a placeable one.
    public string? PlaceableClipName(int id)
    {
        if (Pelbenia.Core.Game.AnimationIds.PlaceableRow(id) is not { } row)
            return null;

        return PlaceableRowName(row);
    }

    /// The placeable-animation clip a 2DA row stands for.
    public string? PlaceableRowName(int row) => Data.TryGet2DA("animations")?.GetString(row, "name");

    /// Whether `id` is a placeable animation the game marks fire-forget — it finishes by falling
    /// through to the model, so the op that set it clears back to normal as soon as its length has
    /// elapsed.
    public bool IsPlaceableFireForget(int id)
    {
        // These two id ranges are always treated as fire-forget without consulting the table.
        if (id is >= 1200 and <= 1327 or >= 1000 and <= 1127)
            return true;
        if (Pelbenia.Core.Game.AnimationIds.PlaceableRow(id) is { } row)
            return Data.TryGet2DA("animations")?.GetInt(row, "fireforget") == 1;
        return false;
    }

    // ── Sound sets ─────────────────────────────────────────────────────────
    // A creature's battle cry, and the soundsets.2da lines behind a skill command.
    //
    //   - Entering combat: for the AI creatures, so not for a PC or a party member. d10 < 3,
    //     line 1+d5.
    //   - Being ordered to attack a creature: party members, one time in ten, line 1+d5.

    public event Action<SoundObject>? SoundObjectChanged;

    /// A sound-set line that starts playing.
    public event Action<SoundSetLine>? SoundSetLineSpoken;
    public event Action<CreatureObject>? SoundSetLineCut;

    internal void RaiseSoundObjectChanged(SoundObject sound) => SoundObjectChanged?.Invoke(sound);

    internal void CutSoundSetLine(CreatureObject speaker)
    {
        if (Trace)
            Log($"[trace] {Time:0.00}s soundset line of {speaker} cut by the skip");
        SoundSetLineCut?.Invoke(speaker);
    }

    /// Which group `speaker`'s sound-set lines play through: the leader's go through player chat,
    /// everyone else's through the creature vocals.
    public SoundGroup SoundSetGroup(CreatureObject speaker) => speaker == Leader
        ? SoundGroup.PlayerChat : CreatureVocalsGroup(speaker);

    /// Creature size from which the large creature vocals are used.
    const int LargeCreatureVocalsThreshold = 4;

    /// The creature vocals group by the speaker's size.
    public SoundGroup CreatureVocalsGroup(CreatureObject speaker) =>
        Pelbenia.Core.Scripting.CharacterSheet.CreatureSize(this, speaker) >= LargeCreatureVocalsThreshold
            ? SoundGroup.LargeCreatureVocals : SoundGroup.SmallCreatureVocals;

    /// Plays line `index` (1 to 28) of `speaker`'s sound set. A dead speaker only says line 16;
    /// a server-side line is heard only near the leader.
    public bool PlaySoundSet(CreatureObject speaker, int index, SoundSetSource source, SoundGroup? group = null)
    {
        // The index must be 1 to 28. A destroyed speaker may still speak only while it counts as
        // dead.
        if (index is < 1 or > 28 || speaker.Destroyed && !speaker.IsDead)
            return false;
        if (speaker.IsDead && index != 16)
            return false;
        // A server line with no leader is never heard; otherwise the speaker must be within
        // combat-log range of the leader.
        if (source == SoundSetSource.Server
            && (Leader is not { } leader
                || System.Numerics.Vector3.DistanceSquared(leader.Position, speaker.Position) > CombatLogRangeSquared))
            return false;

        // The sound set is indexed from 0, so line 1 is entry 0.
        var file = SoundSetSound(speaker, index - 1);
        if (file is null)
            return false;
        SoundSetSpoken?.Invoke(speaker, file);
        var sound = LoadSound(file);
        var playGroup = group ?? SoundSetGroup(speaker);
        if (Trace)
            Log($"[trace] {Time:0.00}s soundset {index} of {speaker}: {file} ({playGroup}){(sound is null ? ": missing" : $", {sound.Duration:0.000} s")}");
        if (sound is null)
            return false;

        SoundSetLineSpoken?.Invoke(new SoundSetLine(speaker, index, file, sound, playGroup));
        if (Conversation is { Ended: false } conversation)
            conversation.NoteSoundSetLine(speaker);
        return true;
    }

    void BattleCryOnCombatEntry(CreatureObject creature)
    {
        // Only non-party, non-PC creatures cry out, with Rand(10) of 0 to 2: three chances in ten.
        if (IsPartyMember(creature) || creature.IsPC || Rand(10) >= 3)
            return;
        // 1 + Rand(5) picks one of lines 1 to 5.
        PlaySoundSet(creature, 1 + Rand(5), SoundSetSource.Server);
    }

    internal void BattleCryOnAttackOrder(CreatureObject attacker)
    {
        // Only party members, when Rand(10) is 0: one chance in ten.
        if (!IsPartyMember(attacker) || Rand(10) != 0)
            return;
        PlaySoundSet(attacker, 1 + Rand(5), SoundSetSource.Server);
    }

    /// One time in five, the line for starting to pick a lock.
    internal bool BeginUnlockBark(CreatureObject creature)
    {
        // Rand(100) under 20: one chance in five.
        if (Rand(100) >= 20)
            return false;
        PlaySoundSet(creature, 23, SoundSetSource.Server);
        return true;
    }

    /// The line for a failed lock always, for an opened one one time in five.
    internal bool UnlockResultBark(CreatureObject creature, bool success)
    {
        if (success && Rand(100) >= 20)
            return false;
        PlaySoundSet(creature, success ? 25 : 24, SoundSetSource.Server);
        return true;
    }

    // ── Mines, traps, and skill setup ──────────────────────────────────────

    /// The item property that places a trap.
    const int MineTrapType = 46;

    /// The traps and mines that exist this session.
    public IReadOnlyList<TriggerObject> Traps => _traps;

    /// Loads a mine or trap's fields from its UTT.
    public void LoadTrap(TriggerObject trap, GffStruct source)
    {
        // The default type 0xFF is used as the row for the traps.2da lookups below.
        trap.TrapType = source.GetInt("TrapType", 0xFF);
        trap.TrapOneShot = source.GetBool("TrapOneShot", true);
        trap.TrapDetectable = source.GetBool("TrapDetectable", false);
        trap.TrapDisarmable = source.GetBool("TrapDisarmable", false);
        trap.KeyName = source.GetString("KeyName", "");
        trap.AutoRemoveKey = source.GetBool("AutoRemoveKey", false);
        trap.Faction = source.GetInt("Faction");
        // Without a stored creator the id defaults to 0x7F000000, the same value the scan list
        // treats as having no possessor.
        trap.CreatorId = (uint)source.GetInteger("CreatorId", 0x7F000000);
        trap.SetByPlayerParty = source.GetBool("SetByPlayerParty", false);
        if (IsTsl)
            trap.OwnerDemolitions = source.GetInt("OwnerDemolitions", 0);

        var table = Data.TryGet2DA("traps");
        // A missing traps table leaves both DCs at 0.
        trap.DetectDC = table?.GetInt(trap.TrapType, "detectdcmod") ?? 0;
        trap.DisarmDC = table?.GetInt(trap.TrapType, "disarmdcmod") ?? 0;

        // A trap without a script of its own, or with "default", takes the one from traps.2da.
        if (trap.Script("OnTrapTriggered") is not { } script || script.Equals("default", StringComparison.OrdinalIgnoreCase))
            trap.Scripts["OnTrapTriggered"] = table?.GetString(trap.TrapType, "trapscript") ?? "";
    }

    /// Whether a trap is hostile to a viewer: another faction, and a reputation below 90.
    public bool TrapHostileTo(TriggerObject trap, GameObject viewer) =>
        trap.Faction != Factions.FactionOf(this, viewer) && Factions.Reputation(this, trap, viewer) < 90;

    /// Whether a viewer knows of a trap — it shows the red marker then: it has detected it, or
    /// the trap isn't hostile to it.
    public bool TrapKnownTo(TriggerObject trap, GameObject viewer) =>
        trap.DetectedBy.Contains(viewer.Id) || !TrapHostileTo(trap, viewer);

    /// Whether `creature` sets the trap off. Trap immunity spares it, and in TSL so do the mine
    /// immunity feat and, for party members, the leader's point guard feat. Otherwise a creature
    /// of another faction whose reputation towards the creator is at most 10 sets it off;
    /// `force` skips that test.
    public bool TrapAffects(TriggerObject trap, CreatureObject creature, bool force = false)
    {
        if (IsImmune(creature, 5 /* trap */))
            return false;

        if (IsTsl && (creature.HasFeat(MineImmunityFeat)
            || IsPartyMember(creature) && Leader is { } l && l.HasFeat(PointGuardFeat)))
            return false;

        // Reputation is measured against the creator when it is a live creature; otherwise the
        // trap itself stands in.
        GameObject probe = Get<CreatureObject>(trap.CreatorId) ?? (GameObject)trap;
        // force bypasses only the faction and reputation test; immunities above still apply.
        return force || trap.Faction != Factions.FactionOf(this, creature)
            && Factions.Reputation(this, creature, probe) <= 10;
    }

    /// A creature walking into a trap or mine.
    public void EnterTrap(TriggerObject trap, CreatureObject creature, bool force = false)
    {
        if (trap.Destroyed || !trap.IsTrap || !TrapAffects(trap, creature, force))
            return;

        // Carrying the trap's key disarms it instead of setting it off; an auto-remove key is
        // used up.
        ItemObject? key = null;
        if (trap.KeyName.Length > 0)
        {
            foreach (var item in RepositoryOf(creature))
                if (!item.Destroyed && item.Tag.Equals(trap.KeyName, StringComparison.OrdinalIgnoreCase))
                {
                    key = item;
                    break;
                }

            // Equipped items are checked after the inventory and overwrite any key found there, so
            // an equipped key is the one used up.
            foreach (var item in creature.Equipment.Values)
                if (!item.Destroyed && item.Tag.Equals(trap.KeyName, StringComparison.OrdinalIgnoreCase))
                    key = item;
        }

        if (key is not null)
        {
            if (trap.AutoRemoveKey)
            {
                ItemRules.Detach(key, this);
                Destroy(key);
            }

            // A key disarm removes the trap from the session list before its deferred destroy, so
            // detection and mine counting stop seeing it at once.
            trap.LastDisarmed = creature.Id;
            FireEvent(trap, "OnDisarm");
            _traps.Remove(trap);
            ExplodeOnDelete(trap);
            PostDestroyEvent(trap, 0.0f, trap.Id);
            return;
        }

        SendFeedback(creature, Data.Tlk.GetString(TriggeredMineStrRef));
        FireEvent(trap, "OnTrapTriggered");
        FireEvent(trap, "ScriptOnEnter");
        if (trap.TrapOneShot)
        {
            ExplodeOnDelete(trap);
            PostDestroyEvent(trap, 0.0f, trap.Id);
        }
    }

    static void ExplodeOnDelete(TriggerObject trap) => trap.DeleteStyle = 1;


    /// <summary>
    /// The CRT random value modulo n gives 0 to n-1; n must be positive.
    /// </summary>
    int Rand(int n) => BasicFunctions.CrtRand(Random) % n;

    /// Fires the trap's OnDisarm one step late, unless it's gone by then.
    void PostDisarmedEvent(TriggerObject trap, uint disarmer) => Defer(() =>
    {
        if (trap.Destroyed)
            return;
        trap.LastDisarmed = disarmer;
        FireEvent(trap, "OnDisarm");
    });

    /// Disarms and removes a trap on a script's behalf.
    public void SetTrapDisabled(TriggerObject trap, uint caller)
    {
        if (trap.Destroyed || !trap.IsTrap)
            return;
        PostDisarmedEvent(trap, caller);
        // The destroy is delayed 0.001 s so the deferred OnDisarm runs before the trap is
        // destroyed.
        PostDestroyEvent(trap, 0.001f, caller);
    }

    /// Removes a mine with its explosion.
    public void DetonateMine(TriggerObject trigger, uint caller)
    {
        if (trigger.Destroyed)
            return;
        if (Trace)
            Log($"[trace] DetonateMine: {trigger}");
        ExplodeOnDelete(trigger);
        PostDestroyEvent(trigger, 0.0f, caller);
    }

    /// A trap's radius, from row 17 of ranges.2da; 1 when there's none.
    float TrapRadius => _trapRadius ??= Data.TryGet2DA("ranges")?.GetFloat(17, "primaryrange") ?? 1f;

    /// The point of a trap's perimeter nearest `from`; `from` itself when it's on the trap's centre.
    public System.Numerics.Vector3 TrapPerimeterPoint(TriggerObject trap, System.Numerics.Vector3 from)
    {
        var offset = from - trap.Position;
        var distanceSquared = offset.LengthSquared();
        if (distanceSquared < 0.0001f)
            return from;
        // The offset is scaled to length TrapRadius, so the point is on a circle around the trap's
        // position. The tiny-distance guard avoids dividing by zero.
        return trap.Position + offset * (TrapRadius / MathF.Sqrt(distanceSquared));
    }

    /// Lets every living creature roll to detect the hostile traps near it — every 3 s within 3
    /// metres, or in a detect mode more often and within 20.
    void UpdateTrapDetection()
    {
        if (_traps.Count == 0)
            return;

        using var scope = Profiler.Scope("World.TrapDetection");
        foreach (var obj in Objects)
        {
            if (obj is not CreatureObject creature || creature.IsDead)
                continue;

            var mode = GetDetectMode(creature);
            var searching = mode != 0;
            var interval = searching ? FastTrapDetectionInterval : 3.0;
            var due = creature.TrapDetectionTime + interval;
            // The small epsilon lets a creature whose due time equals the current time within
            // floating-point error roll this tick rather than one tick later.
            if (Time + 1e-6 < due)
                continue;
            // Keeps the schedule on a fixed grid when only slightly late, so detection stays at a
            // steady rate; after a gap of a whole interval or more it restarts from now instead of
            // firing a burst of catch-up rolls.
            creature.TrapDetectionTime = Time - due < interval ? due : Time;

            float range = searching ? 20 : 3;
            for (var i = 0; i < _traps.Count; i++)
            {
                var trap = _traps[i];
                if (trap.Destroyed || trap.AreaId != creature.AreaId || !trap.TrapDetectable
                    || trap.DetectedBy.Contains(creature.Id) || !TrapHostileTo(trap, creature)
                    || System.Numerics.Vector3.DistanceSquared(creature.Position, TrapPerimeterPoint(trap, creature.Position)) > range * range)
                    continue;

                // Detect modes 1 and 2 add a flat 10 to the d10 roll, so the roll runs 11 to 20
                // instead of 1 to 10.
                var roll = PerceptionRandom.Next(1, 11) + (mode is 1 or 2 ? 10 : 0);
                var rank = CharacterRules.SkillRank(this, creature, Skill.Awareness);
                var dc = TrapDetectDC(trap);
                // A flagged trap is detected by any creature that reaches this point in range,
                // with no roll needed against the DC.
                if (!trap.Flagged && roll + rank < dc)
                    continue;

                var inParty = IsPartyMember(creature);
                // The feedback lines go out only for party members or creatures in the leader's
                // faction, and never for a flagged trap.
                if (!trap.Flagged && (inParty
                    || Leader is { } leader && Factions.FactionOf(this, leader) == Factions.FactionOf(this, creature)))
                {
                    Feedback(TrapDetectionLine(TrapDetectedStrRef, creature, trap, roll, rank, dc), true);
                    Feedback(TrapDetectionLine(AwarenessBreakdownStrRef, creature, trap, roll, rank, dc), false);
                }

                AddTrapDetector(trap, creature);
                // A party member's detection is shared with the whole party, so every member marks
                // the trap as known.
                if (inParty)
                {
                    var members = PartyMembers;
                    for (var m = 0; m < members.Count; m++)
                        AddTrapDetector(trap, members[m]);
                }

                if (Trace)
                    Log($"[trace] {Time:0.00}s {creature} detected {trap}: {roll} + {rank} vs DC {dc}{(trap.Flagged ? " (flagged)" : "")}");
            }
        }
    }

    /// "<name> has perceived <trap> Detect Dc <dc> with a roll of <roll> and a bonus of <rank>."
    /// The detection line takes the name, the trap, the total and the DC; the breakdown takes the
    /// name, the total, the roll and the rank.
    string TrapDetectionLine(uint strref, CreatureObject creature, TriggerObject trap, int roll, int rank, int dc)
    {
        var text = Data.Tlk.GetString(strref);
        if (strref == TrapDetectedStrRef)
            return text.Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM1>", trap.Name, StringComparison.Ordinal)
                .Replace("<CUSTOM2>", (roll + rank).ToString(), StringComparison.Ordinal)
                .Replace("<CUSTOM3>", dc.ToString(), StringComparison.Ordinal);

        return text.Replace("<CUSTOM0>", creature.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", (roll + rank).ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", roll.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", rank.ToString(), StringComparison.Ordinal);
    }

    /// The trap nearest `origin`, in its own area and by a straight line. With `detected` 1 only
    /// the traps it has detected count.
    public TriggerObject? NearestTrap(GameObject? origin, int detected = 1)
    {
        if (origin is null)
            return null;
        TriggerObject? best = null;
        // Squared distances are compared, so 1e8 limits candidates to under 10000 units away.
        var bestDistance = 1e8f;

        foreach (var trap in _traps)
        {
            if (trap.Destroyed || trap.AreaId != origin.AreaId)
                continue;
            if (detected == 1 && !trap.DetectedBy.Contains(origin.Id))
                continue;
            var distance = (origin.Position - trap.Position).LengthSquared();
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = trap;
            }
        }

        return best;
    }

    /// Whether the party may place another mine: fewer than 15 of its mines are in play.
    public bool CanPlaceMine => _traps.Count(t => !t.Destroyed && t.SetByPlayerParty) < 15;

    /// Queues a demolitions action on a trap or mine: subskill 100 flags it, 101 recovers it,
    /// 102 examines it, anything else disarms it.
    public bool UseDemolitions(CreatureObject user, GameObject target, int subskill = 0)
    {
        if (!user.Commandable || target is not TriggerObject trap || !trap.IsTrap || target.Destroyed)
            return false;

        // Without the demolitions skill the user is told so.
        if (!Pelbenia.Core.Scripting.CharacterRules.HasSkill(this, user, Skill.Demolitions))
        {
            SendFeedback(user, Data.Tlk.GetString(1435));
            return false;
        }

        var kind = subskill switch { 100 => MineActionKind.Flag,
                                    101 => MineActionKind.Recover,
                                    102 => MineActionKind.Examine,
                                    _ => MineActionKind.Disarm };
        // Disarm and recover need a disarmable trap; flag and examine don't.
        if (kind is MineActionKind.Disarm or MineActionKind.Recover && !trap.TrapDisarmable)
            return false;
        // Only the leader's queue is cleared first; other creatures append behind their current
        // actions.
        if (user == Leader)
            ClearActionsForCommand(user);
        user.Actions.AddLast(new MineAction(trap, kind));
        return true;
    }

    /// Queues setting a mine on `target` from a kit's usable, installed trap property.
    public bool QueueSetMine(CreatureObject user, ItemObject kit, int propertyIndex,
        GameObject? target, System.Numerics.Vector3 point)
    {
        // The unsigned cast rejects a negative index in the same test as an index past the end.
        if (!user.Commandable || kit.Destroyed || (uint)propertyIndex >= (uint)kit.Properties.Count
            || !CanPlaceMine || !Pelbenia.Core.Scripting.CharacterRules.HasSkill(this, user, Skill.Demolitions)
            || target is null || target.Destroyed)
            return false;
        var prop = kit.Properties[propertyIndex];
        if (prop.Property != MineTrapType || !prop.Useable || !kit.IsInstalled(prop))
            return false;
        if (user == Leader)
            ClearActionsForCommand(user);
        user.Actions.AddLast(new SetMineAction(kit, propertyIndex, target, point));
        return true;
    }

    /// Rolls a disarm, recover, flag or examine.
    internal void ResolveMine(TriggerObject trap, CreatureObject user, MineActionKind kind)
    {
        var rank = Pelbenia.Core.Scripting.CharacterRules.SkillRank(this, user, Skill.Demolitions);
        // Out of combat the roll is taken as 20.
        var roll = user.InCombat ? Random.Next(1, 21) : 20;
        var creator = Get<CreatureObject>(trap.CreatorId);
        // Disarming or recovering a mine set by a PC or party member is automatic when the user is
        // also a PC or party member; a creator acting on its own mine is always automatic,
        // whatever the kind.
        var automatic = creator == user
            || kind is MineActionKind.Disarm or MineActionKind.Recover
                && creator is not null
                && (creator.IsPC || IsPartyMember(creator))
                && (user.IsPC || IsPartyMember(user));
        var tsl = IsTsl;
        var dc = TrapDisarmDC(trap);
        // The difficulty is floored at 1. For example, a DC 12 flag gives 7, and a DC 3 examine
        // gives 1 instead of -4.
        var difficulty = Math.Max(1, dc + kind switch
        {
            MineActionKind.Recover => OnHitInstantDeath,
            MineActionKind.Flag => -5,
            MineActionKind.Examine => -7,
            _ => 0,
        });
        // A disarm can't succeed against a difficulty of 66 or more in TSL, or over 35 otherwise.
        var instantKill = kind == MineActionKind.Disarm && (tsl ? difficulty >= 66 : difficulty > 35);
        // An automatic action succeeds even when the disarm difficulty is past the instant-kill
        // limit.
        var success = automatic || !instantKill && roll + rank >= difficulty;
        // An automatic action shows another number in place of the difficulty.
        var roll_shown = roll;
        var dc_shown = difficulty;
        if (automatic)
        {
            if (kind == MineActionKind.Flag)
                dc_shown = rank;
            else if (kind == MineActionKind.Examine)
                dc_shown = roll;
            else
                dc_shown = 0;
        }

        // 4 automatic, 1 success, 3 out of combat, 2 a bad miss, 0 a miss.
        var feedback = automatic ? 4 : success ? 1 : !user.InCombat ? 3 : roll + rank < difficulty - OnHitInstantDeath ? 2 : 0;
        var strref = kind switch
        {
            MineActionKind.Disarm => DisableMineStrRef,
            MineActionKind.Recover => RecoverMineStrRef,
            MineActionKind.Examine => ExamineMineStrRef,
            _ => 0u,
        };
        MineFeedback(user, trap, strref, roll_shown, rank, dc_shown, feedback);
        if (Trace)
            Log($"[trace] {Time:0.00}s {user} {kind} {trap}: {(automatic ? "automatic" : $"{roll} + {rank} vs DC {difficulty}")} → {(success ? "success" : "failure")}");

        switch (kind)
        {
            case MineActionKind.Flag:
                if (success)
                    trap.Flagged = true;
                break;
            case MineActionKind.Examine:
                // The line above names the trigger, and nothing else happens.
                break;
            default:
                if (success)
                {
                    if (kind == MineActionKind.Disarm)
                        AwardSkillXp(user, Math.Max(1, dc), OnHitInstantDeath, 15);
                    else if (kind == MineActionKind.Recover && !automatic)
                        AwardSkillXp(user, difficulty, OnHitInstantDeath, 15);
                    // The trap is removed from the list before the deferred disarm event and
                    // destroy, so it can't be detected or acted on again in between.
                    _traps.Remove(trap);
                    if (kind == MineActionKind.Recover)
                    {
                        // The mine comes back as the item its traps.2da row names.
                        var resref = Data.Get2DA("traps").GetString(trap.TrapType, "resref");
                        if (resref is { Length: > 0 })
                            ItemRules.Create(this, resref, 1, user);
                    }
                    else
                        PostDisarmedEvent(trap, user.Id);
                    // Delete style 2 removes the trap quietly, unlike the explosion style 1 that
                    // ExplodeOnDelete sets.
                    trap.DeleteStyle = 2;
                    PostDestroyEvent(trap, 0.0f, user.Id);
                }
                else
                {
                    if (kind == MineActionKind.Disarm && user == Leader)
                        PlaySoundSet(user, 24, SoundSetSource.Client);
                    // A bad miss sets the mine off on the user.
                    if (roll + rank < difficulty - (kind == MineActionKind.Recover ? 5 : OnHitInstantDeath))
                        Defer(() => TriggerEntered(trap, user));
                }
                break;
        }
    }

    /// The disarm DC, with TSL's difficulty modifier added and floored at 1.
    public int TrapDisarmDC(TriggerObject trap) => IsTsl
        ? Math.Max(1, trap.DisarmDC + DifficultyModifier) : trap.DisarmDC;

    /// Any situated object's disarm DC; in TSL with the difficulty modifier, kept to a byte and
    /// a 0 read as 1.
    public int TrapDisarmDC(SituatedObject obj) => IsTsl
        ? Math.Max(1, (int)(byte)(obj.TrapDisarmDC + DifficultyModifier)) : obj.TrapDisarmDC;

    /// The detection DC: vanilla uses the table value as is; TSL adds the difficulty modifier,
    /// floored at 1.
    public int TrapDetectDC(TriggerObject trap) => IsTsl
        ? Math.Max(1, trap.DetectDC + DifficultyModifier) : trap.DetectDC;

    /// Any situated object's detection DC; in TSL a door's is floored at 1, anything else's kept
    /// to a byte with a 0 read as 1.
    public int TrapDetectDC(SituatedObject obj) => !IsTsl ? obj.TrapDetectDC
        : obj is DoorObject ? Math.Max(1, obj.TrapDetectDC + DifficultyModifier)
        : Math.Max(1, (int)(byte)(obj.TrapDetectDC + DifficultyModifier));

    /// Setting a mine or trap on `target` — the ground if there isn't one.
    internal void ResolveSetMine(CreatureObject user, ItemObject kit, int propertyIndex, GameObject? target)
    {
        var subtype = kit.Properties[propertyIndex].Subtype;
        var table = Data.Get2DA("traps");
        var tsl = IsTsl;
        // The set DC is floored at 1 after TSL's difficulty modifier; a missing setdc counts as 0.
        var dc = Math.Max(1, (table.GetInt(subtype, "setdc") ?? 0) + (tsl ? DifficultyModifier : 0));
        // A raw demolitions skill over 4 gives a +2 bonus on top of the rank.
        var rank = Pelbenia.Core.Scripting.CharacterRules.SkillRank(this, user, Skill.Demolitions) + (user.Skills[(int)Skill.Demolitions] > 4 ? 2 : 0);
        // Out of combat, or on a target in TSL, the roll is taken as 20.
        var automatic = !user.InCombat || tsl && target is not null;
        var roll = automatic ? 20 : Random.Next(1, 21);
        var success = roll + rank >= dc;
        // A bad miss still places the mine, and sets it off.
        var detonates = !automatic && roll + rank < dc - OnHitInstantDeath;
        // In TSL a door or placeable is trapped itself; anything else gets a mine at the user's feet.
        if (success || detonates)
        {
            if (tsl && (target is DoorObject or PlaceableObject))
                TrapObjectWithMine(user, (SituatedObject)target, subtype, roll + rank, success);
            else
                PlaceMine(user, subtype, roll + rank);

            // A stack loses one kit; the last kit is detached and destroyed.
            if (kit.StackSize > 1)
                kit.StackSize--;
            else
            {
                ItemLostFeedback(kit);
                ItemRules.Detach(kit, this);
                PostDestroyEvent(kit, 0.0f, user.Id);
            }
        }

        if (detonates)
        {
            // A flagged trigger target is set off on the user one step later.
            if (target is TriggerObject withFlag)
            {
                withFlag.SetTrapFlag();
                Defer(() => TriggerEntered(withFlag, user, true));
            }
            else if (target is DoorObject or PlaceableObject)
                // A trapped door or placeable goes off on the user.
                PostObjectTrapEvent((SituatedObject)target, user, true);
        }

        MineFeedback(user, target, SetMineStrRef, roll, rank, dc, success ? 1 : detonates ? 2 : automatic ? 3 : 0);
        PlaySoundSet(user, success ? 19 : 24, SoundSetSource.Server);
        RemoveInvisibilityAndSanctuary(user);
    }

    /// Places a mine at the setter's feet, its DCs raised by the setting total.
    public TriggerObject PlaceMine(CreatureObject setter, int trapType, int settingTotal)
    {
        var table = Data.Get2DA("traps");
        // Only TSL records the setter's rank on the mine; elsewhere it stays 0.
        var rank = IsTsl ? SetterRank(setter) : 0;
        var mine = MineTrigger(setter, trapType, setter.Position, 2.0f, mine =>
        {
            mine.TrapDetectable = true;
            mine.TrapDisarmable = true;
            mine.SetByPlayerParty = setter == Player || IsPartyMember(setter);
            mine.DetectDC = (table.GetInt(trapType, "detectdcmod") ?? 0) + settingTotal;
            mine.DisarmDC = (table.GetInt(trapType, "disarmdcmod") ?? 0) + settingTotal;
            mine.OwnerDemolitions = rank;
        });
        mine.Scripts["OnTrapTriggered"] = table.GetString(trapType, "trapscript") ?? "";
        RaiseSpawned(mine);
        return mine;
    }

    /// The setter's demolitions rank, as a signed byte.
    int SetterRank(CreatureObject setter) => (sbyte)Pelbenia.Core.Scripting.CharacterRules.SkillRank(this, setter,
        Skill.Demolitions);

    /// Spawns a mine directly. The creator gives its faction, and its demolitions rank when it's
    /// a creature. `detectDCBase` and `disarmDCBase` are added to the 2DA's dcmod values.
    public TriggerObject SpawnMine(int trapType, System.Numerics.Vector3 at, int detectDCBase,
        int disarmDCBase, uint creatorId)
    {
        var table = Data.Get2DA("traps");
        var creator = Get(creatorId);
        var faction = creator is CreatureObject creatorCreature ? Factions.FactionOf(this, creatorCreature)
            : creator is PlaceableObject placeable ? placeable.Faction : 1;
        var rank = creator is CreatureObject setter ? SetterRank(setter) : 0;
        var party = creator is CreatureObject mineSetter && (mineSetter == Player || IsPartyMember(mineSetter));
        // Only the low byte of the trap type goes into the trigger itself, while the full value is
        // used for the table rows.
        var mine = MineTrigger(faction, creatorId, Area?.Id ?? 0x7F000000u, trapType & 0xFF, at, 2.0f, mine =>
        {
            mine.TrapDetectable = true;
            mine.TrapDisarmable = true;
            // Player-placed mines are what CanPlaceMine counts toward the placement cap.
            mine.SetByPlayerParty = party;
            mine.DetectDC = detectDCBase + (table.GetInt(trapType, "detectdcmod") ?? 0);
            mine.DisarmDC = disarmDCBase + (table.GetInt(trapType, "disarmdcmod") ?? 0);
            mine.OwnerDemolitions = rank;
        }, trapType);
        mine.Scripts["OnTrapTriggered"] = table.GetString(trapType, "trapscript") ?? "";
        if (Trace)
            Log($"[trace] {Time:0.00}s SpawnMine row {trapType} at {at} faction {faction} rank {rank}: {mine}");
        RaiseSpawned(mine);
        return mine;
    }
}
