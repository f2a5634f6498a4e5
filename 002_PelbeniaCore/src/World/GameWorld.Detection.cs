/*
 * Keeps each creature's record of which other creatures it sees or hears, and decides what the
 * player's client is told. Each tick, UpdatePerception refreshes every perceiver's entries,
 * delivers the queued notices, then marks creatures the client has newly been told of and holds
 * their bodies still for a short time. PerceivePair picks the case for one pair, Spot and Listen
 * run the stealth contests built by SpotTerms and ListenTerms, and Perceive writes the entry and
 * posts the notices. Line-of-sight and wall answers are cached per pair and stay valid only while
 * both positions and _doorVersion are unchanged; RefreshSightVersion bumps _doorVersion when door
 * states or obstacles change. During a sweep pass, _perceptionLeader pins the leader.
 */
using System.Numerics;
using Pelbenia.Core.Audio;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// While this or Loading is set, InPlay is false, so arrivals are not recorded and no body hold
    /// starts.
    /// </summary>
    public bool LoadSettling { get; set; }
    private bool InPlay => !Loading && !LoadSettling;

    /// <summary>True while the creature's body is held still; the leader is never held.</summary>
    public bool BodyHeld(CreatureObject creature) =>
        creature.BodyHeldUntil > Time && creature != Leader;

    /// <summary>
    /// Static, so it works on any object; anything that is not a creature is left alone.
    /// </summary>
    internal static void ReleaseBody(GameObject obj)
    {
        if (obj is CreatureObject creature)
            creature.BodyHeldUntil = 0;
    }

    /// <summary>Releases every held body at once.</summary>
    internal void ReleaseHeldBodies()
    {
        // Only entries with a hold set are written. Zero is below any current Time, so it counts
        // as released.
        foreach (var obj in _objects.Values)
            if (obj is CreatureObject c && c.BodyHeldUntil > 0)
                c.BodyHeldUntil = 0;
    }

    /// <summary>Called when a script start queues its conversation, before it takes the screen.</summary>
    internal void NoteConversationQueued()
    {
        // A run of 0 means no script run is active. Nothing is recorded, and later arrivals are
        // not released by NoteArrival.
        long run = CurrentScriptRun;
        if (run == 0) return;
        // NoteArrival compares against this, so creatures that arrive later in the same run are
        // released too, as long as the conversation has not yet taken the screen.
        _conversationRun = run;
        foreach (var obj in _objects.Values)
            if (obj is CreatureObject c && c.ArrivalRun == run)
                c.BodyHeldUntil = 0;
    }

    /// <summary>Starts the hold when the client is newly told of this body.</summary>
    private void FollowClientObject(CreatureObject creature)
    {
        // Acts only when the told state changes. A hold starts only when the creature goes from
        // untold to told, in play and not paused. Going back to untold does not clear an existing
        // hold.
        bool told = TellsClient(creature);
        if (told == creature.ToldToClient) return;
        creature.ToldToClient = told;
        if (told && InPlay && !IsPaused)
            creature.BodyHeldUntil = Time + BodyHoldSeconds;
    }

    /// <summary>Records a creature's arrival in the current script run and whether the client is told of it.</summary>
    private void NoteArrival(CreatureObject creature)
    {
        // Outside play the arrival is not stamped with a run, so NoteConversationQueued will never
        // release it.
        if (!InPlay) return;
        creature.ArrivalRun = CurrentScriptRun;
        // Resetting to untold makes FollowClientObject see a change whenever the client is told of
        // the creature now, so a new arrival always gets its hold.
        creature.ToldToClient = false;
        FollowClientObject(creature);
        // The conversation for this run is queued but not yet shown (Conversation is null), so
        // this arrival drops the hold it just got, like the arrivals NoteConversationQueued
        // released.
        if (CurrentScriptRun != 0 && CurrentScriptRun == _conversationRun && Conversation == null)
            creature.BodyHeldUntil = 0;
    }

    /// <summary>
    /// Runs after perception has been updated for the tick, so TellsClient reads this tick's
    /// entries.
    /// </summary>
    private void FollowClientObjects()
    {
        // Reuses a shared buffer and clears it afterwards, so each tick avoids a new list.
        var snapshot = _clientObjectBuffer;
        Snapshot(snapshot);
        foreach (var creature in snapshot) FollowClientObject(creature);
        snapshot.Clear();
    }

    /// <summary>
    /// A creature the client knows of is still not drawn while its body is held. The leader is
    /// never held.
    /// </summary>
    public bool DrawnForPlayer(GameObject obj) =>
        TellsClient(obj) && !(obj is CreatureObject creature && BodyHeld(creature));

    /// <summary>
    /// The cast is safe here: PerceivedByPlayer has already returned true for non-creatures and for
    /// a null leader.
    /// </summary>
    private bool TellsClient(GameObject obj)
    {
        if (PerceivedByPlayer(obj)) return true;
        var creature = (CreatureObject)obj;
        CreatureObject leader = Leader;
        // A creature the leader has an entry for, but that was not reported as perceived above, is
        // not told. Neither is a sneaking or invisible creature. Only the rest are told by range.
        if (leader.Perception.ContainsKey(creature.Id) || creature.StealthMode || InvisibleFlag(leader, creature))
            return false;
        // Example: primary range 20 and distance 15 give told; at distance 21 the creature is not
        // told.
        return Vector3.Distance(leader.Position, creature.Position) <= PerceptionRanges(leader).primary;
    }

    public bool PerceivedByPlayer(GameObject obj)
    {
        // Non-creatures, and every case in the next test, count as perceived without looking at
        // the leader's entries.
        if (obj is not CreatureObject creature) return true;
        CreatureObject leader = Leader;
        if (leader is null || creature == leader || creature.Destroyed || IsPartyMember(creature) ||
            creature.ForceAlwaysUpdate)
            return true;
        // Needs an entry that is seen or heard. An entry kept with both false gives false.
        return leader.Perception.TryGetValue(creature.Id, out var state) && (state.Seen || state.Heard);
    }

    /// <summary>
    /// Same answer as PerceivedByPlayer, limited to creatures.
    /// </summary>
    public bool ClientKnows(CreatureObject creature) => PerceivedByPlayer(creature);

    /// <summary>True when the client knows of the object and it lies within the leader's wider
    /// perception range on the ground plane.</summary>
    public bool ClientHasObject(GameObject obj)
    {
        CreatureObject leader = Leader;
        // Objects in another area are never present on the client, and neither is anything when
        // there is no leader.
        if (leader is null || obj.AreaId != leader.AreaId) return false;
        // Doors and triggers always count as known, placeables only when their template is not
        // static, and items only while on the floor.
        bool known = obj switch
        {
            CreatureObject creature => PerceivedByPlayer(creature),
            DoorObject or TriggerObject => true,
            PlaceableObject placeable => !placeable.Template.Static,
            ItemObject item => item.IsOnFloor,
            _ => false,
        };
        if (!known) return false;
        // Uses the larger of the leader's two ranges, measured on X and Y only, so height
        // difference is ignored.
        var (primary, secondary) = PerceptionRanges(leader);
        float range = MathF.Max(primary, secondary);
        float dx = obj.Position.X - leader.Position.X;
        float dy = obj.Position.Y - leader.Position.Y;
        // Compares squares to avoid a square root. Example: range 20, dx 12, dy 16 give 144 + 256
        // = 400 ≤ 400, so the object is present.
        return dx * dx + dy * dy <= range * range;
    }

    /// <summary>True when the perceiver's perception entry for the object has it seen.</summary>
    public static bool SeenBy(CreatureObject perceiver, GameObject obj) =>
        perceiver is not null && perceiver.Perception.TryGetValue(obj.Id, out var state) && state.Seen;

    /// <summary>Area flags; either of the low two bits softens the wall term.</summary>
    public int AreaFlags { get; set; }
    /// <summary>Supplies one sound path for the wall term. Left unset, SoundSegment answers.</summary>
    public Func<Vector3, Vector3, SoundBlock?>? ListenTrace { get; set; }

    /// <summary>
    /// Keyed by perceiver, target and check kind (spot or listen). It answers true the first time
    /// and whenever the score differs from the last one, so trace lines appear only when a result
    /// changes.
    /// </summary>
    private bool TraceCheckChanged(CreatureObject perceiver, CreatureObject target, bool spot, int score)
    {
        var key = (perceiver.Id, target.Id, spot);
        if (_tracedChecks.TryGetValue(key, out int last) && last == score) return false;
        _tracedChecks[key] = score;
        return true;
    }

    /// <summary>The perceiver's Awareness rank, halved outside detect modes 1 and 2.</summary>
    public int EffectiveAwareness(CreatureObject perceiver, CreatureObject target) =>
        CharacterRules.SkillRank(this, perceiver, Skill.Awareness, target)
        * (GetDetectMode(perceiver) is 1 or 2 ? 2 : 1) / 2;

    /// <summary>One sight check's numbers against the two rolls it was drawn from, in their own order
    /// and under their own signs.</summary>
    public DetectionTerms SpotTerms(CreatureObject perceiver, CreatureObject target, int stealthRank, float distance)
    {
        // The rear-arc penalty applies only when a non-leader looks at the leader.
        int rearArc = 0;
        if (perceiver != Leader && target == Leader)
        {
            // (-sin, cos) is the unit heading for the facing angle.
            var facing = new Vector3(-MathF.Sin(perceiver.Facing), MathF.Cos(perceiver.Facing), 0);
            var toTarget = target.Position - perceiver.Position;
            // A dot product below -0.707 puts the target more than about 135° off the heading,
            // that is, behind the perceiver. A zero offset falls back to the heading itself, which
            // gives a dot of 1 and no penalty.
            if (Vector3.Dot(toTarget.LengthSquared() > 0 ? Vector3.Normalize(toTarget) : facing, facing) < -0.707f)
                rearArc = -5;
        }
        // The first six units of distance are free. Example: distance 15 gives over = 5 and a term
        // of -3; distance 7 gives over ≈ 2.33 and -(int)0.33 = 0.
        float over = distance / 3;
        return new DetectionTerms(
            Awareness: EffectiveAwareness(perceiver, target),
            Roll: perceiver.SpotRoll,
            StealthRank: stealthRank,
            StealthRoll: target.StealthSpotRoll,
            PerceiverStill: IsStationary(perceiver) ? 5 : 0,
            TargetStill: IsStationary(target) ? 5 : 0,
            Distance: over > 2 ? -(int)(over - 2) : 0,
            RearArc: rearArc,
            Combat: perceiver.InCombat ? -10 : 0,
            Area: 0,
            Size: 0);
    }

    /// <summary>
    /// Unlike sight, the distance penalty starts at zero and truncates toward zero (distance 10
    /// gives -3). The term also carries the area's listen modifier, the target's size modifier and
    /// the wall term passed in.
    /// </summary>
    public DetectionTerms ListenTerms(CreatureObject perceiver, CreatureObject target, int stealthRank, float distance, int wall = 0) =>
        new(Awareness: EffectiveAwareness(perceiver, target),
            Roll: perceiver.ListenRoll,
            StealthRank: stealthRank,
            StealthRoll: target.StealthListenRoll,
            PerceiverStill: IsStationary(perceiver) ? 5 : 0,
            TargetStill: IsStationary(target) ? 5 : 0,
            Distance: (int)(-distance / 3),
            RearArc: 0,
            Combat: perceiver.InCombat ? -10 : 0,
            Area: ModListenCheck,
            Size: SizeListenModifier(CharacterSheet.CreatureSize(this, target)),
            Wall: wall);

    /// <summary>The listen modifier for the size of the creature being listened to.</summary>
    public static int SizeListenModifier(int sizeCategory) => sizeCategory switch
    {
        1 => -8,
        2 => -4,
        4 => 4,
        5 => 8,
        _ => 0,
    };

    private bool Spot(CreatureObject perceiver, CreatureObject target, float distance,
        float sight, bool invisible, bool feedback = true)
    {
        // The && binds first: a target with ForceAlwaysUpdate can still be spotted beyond sight
        // range, but an invisible target or a blind perceiver never spots anything.
        if (invisible || perceiver.Blind || distance > sight && !target.ForceAlwaysUpdate) return false;
        // True seeing, or a target that is not sneaking, is seen with no roll.
        if (perceiver.TrueSeeing || !target.StealthMode) return true;
        int stealthRank = CharacterRules.SkillRank(this, target, Skill.Stealth, perceiver);
        // A sneaking target with no Stealth rank is seen without a contest.
        if (stealthRank == 0) return true;
        // Called before the terms read the target's stealth rolls.
        MakeConstructorRolls(target);
        var terms = SpotTerms(perceiver, target, stealthRank, distance);
        // A score of 1 or more means seen, so a tie at 0 goes to the hider.
        bool seen = terms.Score >= 1;
        if (TraceDetection && TraceCheckChanged(perceiver, target, true, terms.Score))
            Log($"[trace] {Time:0.00}s spot {perceiver} → {target}: awareness {terms.AwarenessTotal} vs " +
                $"stealth {terms.StealthTotal} ({terms.Describe()}) d {distance:0.0}: {(seen ? "seen" : "not seen")}");
        // Feedback lines appear only when the leader is one side of a successful spot, and only if
        // the caller allows them.
        if (seen && feedback && (perceiver == Leader || target == Leader))
            SpotFeedback(perceiver, target, terms);
        return seen;
    }

    /// <summary>The feedback lines when the leader spots or is spotted: who found whom, the two
    /// totals, and the modifiers behind them.</summary>
    private void SpotFeedback(CreatureObject perceiver, CreatureObject target, DetectionTerms t)
    {
        // Each string from the table carries <CUSTOMn> tokens that are replaced by ordinal text.
        var tlk = Data.Tlk;
        string Breakdown(uint strRef, string name, int total, int roll, int rank) => tlk.GetString(strRef)
            .Replace("<CUSTOM0>", name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", total.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM2>", roll.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", rank.ToString(), StringComparison.Ordinal);
        // Appends a modifier only when it is non-zero, so lines list just the terms that applied.
        void Modifier(System.Text.StringBuilder line, uint strRef, int value)
        {
            if (value != 0)
                line.Append(", ").Append(tlk.GetString(strRef).Replace("<CUSTOM0>", value.ToString(), StringComparison.Ordinal));
        }
        // The headline line, built from the perceiver, target and both totals, goes out first.
        Feedback(tlk.GetString(DetectsStrRef)
            .Replace("<CUSTOM0>", perceiver.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM1>", target.Name, StringComparison.Ordinal)
            .Replace("<CUSTOM2>", t.AwarenessTotal.ToString(), StringComparison.Ordinal)
            .Replace("<CUSTOM3>", t.StealthTotal.ToString(), StringComparison.Ordinal), true);
        // One line per side's breakdown - the total, the raw roll, the rank - followed by whichever
        // modifiers applied to this check.
        var awarenessLine = new System.Text.StringBuilder(Breakdown(AwarenessBreakdownStrRef,
            perceiver.Name, t.AwarenessTotal, t.Roll, t.Awareness));
        // The perceiver's side lists standing still, distance, rear arc and combat.
        Modifier(awarenessLine, StandingStillModifierStrRef, t.PerceiverStill);
        Modifier(awarenessLine, DistanceModifierStrRef, t.Distance);
        Modifier(awarenessLine, RearArcModifierStrRef, t.RearArc);
        Modifier(awarenessLine, CombatModifierStrRef, t.Combat);
        Feedback(awarenessLine.ToString(), false);
        var stealthLine = new System.Text.StringBuilder(Breakdown(StealthBreakdownStrRef,
            target.Name, t.StealthTotal, t.StealthRoll, t.StealthRank));
        // The target's side can only carry its own standing-still bonus.
        if (t.TargetStill != 0)
            stealthLine.Append(", ").Append(tlk.GetString(StandingStillModifierStrRef)
                .Replace("<CUSTOM0>", t.TargetStill.ToString(), StringComparison.Ordinal));
        Feedback(stealthLine.ToString(), false);
    }

    /// <summary>
    /// Listening never produces feedback lines.
    /// </summary>
    private bool Listen(CreatureObject perceiver, CreatureObject target, float distance, float hearing, bool invisible)
    {
        // A silenced target is never heard, at any range.
        if (target.Silenced) return false;
        // With the invisible flag set or a blind perceiver, hearing is also capped at attack
        // range. Beyond that, the normal hearing range does not matter.
        if ((invisible || perceiver.Blind) &&
            distance > CombatRules.AttackRange(this, perceiver, target, false, false))
            return false;
        if (distance > hearing) return false;
        // As with Spot, a target that is not sneaking, or has no Stealth rank, is heard with no
        // roll.
        if (!target.StealthMode) return true;
        int stealthRank = CharacterRules.SkillRank(this, target, Skill.Stealth, perceiver);
        if (stealthRank == 0) return true;
        MakeConstructorRolls(target);
        // The wall term comes from the cached traces, so the contest is computed only for sneaking
        // targets with a rank.
        var terms = ListenTerms(perceiver, target, stealthRank, distance, ListenWallTerm(perceiver, target));
        bool heard = terms.Score >= 1;
        if (TraceDetection && TraceCheckChanged(perceiver, target, false, terms.Score))
            Log($"[trace] {Time:0.00}s listen {perceiver} → {target}: {terms.Describe()} d {distance:0.0}: {(heard ? "heard" : "not heard")}");
        return heard;
    }

    /// <summary>The wall term for hearing between two creatures, cached per pair until either moves
    /// or a door or obstacle changes.</summary>
    internal int ListenWallTerm(CreatureObject perceiver, CreatureObject target)
    {
        // Used only for trace lines.
        static string Describe(SoundBlock? n) => n is { } b ? $"{b.Kind} {b.Object} at {b.Point}" : "clear";
        var key = (perceiver.Id, target.Id);
        long version = _doorVersion;
        // Keyed on the ordered pair: perceiver to target and the reverse are cached apart. An
        // entry is reused only when both positions and _doorVersion match exactly.
        if (_wallCache.TryGetValue(key, out var cached) && cached.From == perceiver.Position &&
            cached.To == target.Position && cached.DoorVersion == version)
            return cached.Term;
        // Both traces start 1.5 units above each creature's position.
        var up = new Vector3(0, 0, 1.5f);
        Vector3 first = perceiver.Position + up, second = target.Position + up;
        // Traces run both ways, so each trace's stop marks one face of whatever lies between.
        SoundBlock? gap = ListenTrace is { } trace ? trace(first, second) : SoundSegment(first, second, 0);
        SoundBlock? reverse = ListenTrace is { } traceReverse ? traceReverse(second, first) : SoundSegment(second, first, 0);
        // Only an object hit by the forward trace is looked up. Its position feeds
        // WallDistanceSquared.
        GameObject? door = gap is { Object: not 0 } n ? Get(n.Object) : null;
        var term = WallTerm(WallDistanceSquared(gap, reverse, door?.Position ?? Vector3.Zero), AreaFlags);
        // Both zero and non-zero terms are cached.
        _wallCache[key] = new WallCacheEntry(perceiver.Position, target.Position, version, term);
        if (TraceDetection && term != 0)
            Log($"[trace] {Time:0.00}s listen wall {perceiver} → {target}: {Describe(gap)} / {Describe(reverse)}: {term}");
        return term;
    }

    /// <summary>The squared distance between where the two traces stop, which is the wall between the
    /// two creatures. A trace stopped by an object measures from that object's position instead.</summary>
    public static float WallDistanceSquared(SoundBlock? first, SoundBlock? second, Vector3 firstObjectPosition)
    {
        // A missing block counts as object 0.
        uint firstObject = first is { } a ? a.Object : 0, secondObject = second is { } b ? b.Object : 0;
        // Both traces stopped by the same object gives a fixed 0.16. WallTerm turns that into 0
        // (the square root 0.4 truncates to 0), or -2 when the area bits are set.
        if (firstObject != 0 && firstObject == secondObject) return 0.16f;
        // A missing block uses the origin as its point, so two clear traces give distance 0 and no
        // term.
        Vector3 one = first is { } f ? f.Point : Vector3.Zero, two = second is { } s ? s.Point : Vector3.Zero;
        // If the forward trace hit an object, its position replaces the first point. If the
        // reverse trace also hit one, both points become that position and the distance is 0.
        if (firstObject != 0) { one = firstObjectPosition; if (secondObject != 0) two = firstObjectPosition; }
        return Vector3.DistanceSquared(one, two);
    }

    /// <summary>
    /// The low two area bits give a flat -2. Otherwise it is -5 per whole unit of thickness.
    /// Example: distanceSquared 6.25 gives a square root of 2.5, truncated to 2, so the term is
    /// -10.
    /// </summary>
    public static int WallTerm(float distanceSquared, int areaFlags) =>
        distanceSquared <= 0 ? 0 : (areaFlags & 3) != 0 ? -2 : -5 * (int)MathF.Sqrt(distanceSquared);

    /// <summary>Whether the leader can target the creature: seen outright, or heard and found by a
    /// spot check, remembered for the rest of the moment.</summary>
    public bool TargetableByLeader(CreatureObject leader, CreatureObject creature)
    {
        // The creature needs an entry that is seen or heard. Seen entries are targetable outright.
        if (!leader.Perception.TryGetValue(creature.Id, out var state) || (!state.Seen && !state.Heard)) return false;
        if (state.Seen) return true;
        // Asked several times a frame by the queue, the act and the cursor: the check's display of a
        // difficult roll is recorded once per spot, not once per ask.
        if (_candidateSpots.TryGetValue(creature.Id, out var remembered) && remembered.Item1 == Time &&
            remembered.Item2 == leader.Id) return remembered.Item3;
        // Feedback is shown below only for a sneaking target that the leader does not see through
        // with true seeing.
        bool plainTarget = !creature.StealthMode || leader.TrueSeeing;
        float distance = Vector3.Distance(leader.Position, creature.Position);
        // Spot runs without feedback here. Feedback is issued below only on a change to seen.
        bool verdict = Spot(leader, creature, distance, PerceptionRanges(leader).primary,
            InvisibleFlag(leader, creature), false);
        // The remembered verdict can come from an earlier Time. A true verdict for this leader
        // suppresses repeated feedback until a check fails.
        bool seenBefore = remembered.Item3 && remembered.Item2 == leader.Id;
        if (verdict && !seenBefore && !plainTarget)
        {
            int stealthRank = CharacterRules.SkillRank(this, creature, Skill.Stealth, leader);
            if (stealthRank != 0)
                SpotFeedback(leader, creature, SpotTerms(leader, creature, stealthRank, distance));
        }
        // Stores time, leader and verdict, so asks at the same Time by the same leader reuse the
        // answer.
        _candidateSpots[creature.Id] = (Time, leader.Id, verdict);
        return verdict;
    }

    /// <summary>
    /// Defaults lazily to the walkmesh test.
    /// </summary>
    public Func<GameObject, GameObject, bool> LineOfSight
    {
        get => _lineOfSight ??= WalkmeshLineOfSight;
        // Setting a new function clears the sight cache, because its answers came from the old
        // one.
        set { _lineOfSight = value; _sightCache.Clear(); }
    }

    /// <summary>
    /// Order matters: the lists are updated first, which fills the notice queue. The notices are
    /// then delivered. Client-side updates read the fresh entries last.
    /// </summary>
    private void UpdatePerception(float dt)
    {
        UpdatePerceptionLists(dt);
        while (_perceptionNotices.Count > 0)
        {
            var (receiver, args) = _perceptionNotices.Dequeue();
            // Receivers destroyed since their notice was queued get nothing.
            if (!receiver.Destroyed) FireEvent(receiver, "ScriptOnNotice", args);
        }
        FollowClientObjects();
    }

    /// <summary>Seconds between full sweeps: a fifth of a second for a PC, four for anyone else.</summary>
    public static float PerceptionSweepInterval(CreatureObject creature) => creature.IsPC ? 0.2f : 4.0f;

    /// <summary>
    /// The party list is built once per pass, so membership is fixed for the whole pass.
    /// </summary>
    private void UpdatePerceptionLists(float dt)
    {
        var snapshot = _perceptionBuffer;
        Snapshot(snapshot);
        var party = _perceptionParty;
        party.Clear();
        foreach (var c in snapshot)
            if (IsPartyMember(c)) party.Add(c);
        // Door and obstacle changes since the last pass invalidate the cached sight and wall answers.
        RefreshSightVersion();
        // The leader is pinned for the pass and cleared afterwards, so PairLineOfSight and
        // Perceive use this pass's leader.
        _perceptionLeader = Leader;
        foreach (var perceiver in snapshot)
        {
            // Dead non-PCs neither sweep nor run the per-tick party check.
            if (perceiver.IsDead && !perceiver.IsPC) continue;
            bool inParty = party.Contains(perceiver);
            var (sight, hearing) = PerceptionRanges(perceiver);
            if (!inParty)
            {
                // Outside the party, every party member already known, forced or within range is
                // perceived each tick.
                float closest = MathF.Max(sight, hearing);
                // Uses the larger of the two ranges, so a party member inside either range is
                // checked every tick, not just every four seconds.
                foreach (var other in party)
                    if (other != perceiver && (perceiver.Perception.ContainsKey(other.Id) ||
                        other.ForceAlwaysUpdate || Vector3.Distance(perceiver.Position, other.Position) <= closest))
                        PerceivePair(perceiver, other, false, sight, hearing);
            }
            // The timer is reset rather than carried over, so overshoot is dropped. Example: a PC
            // at 0.2 with dt 0.25 reaches -0.05, sweeps, and restarts at 0.2.
            perceiver.PerceptionTimer -= dt;
            if (perceiver.PerceptionTimer > 0) continue;
            perceiver.PerceptionTimer = PerceptionSweepInterval(perceiver);
            Sweep(perceiver, snapshot, party, inParty, sight, hearing);
        }
        _perceptionLeader = null;
    }

    /// <summary>One perceiver against every creature of the snapshot. Party members seen from outside
    /// the party are left to the per-tick pass, and forced creatures far off along X and not yet known
    /// are skipped.</summary>
    private void Sweep(CreatureObject perceiver, List<CreatureObject> creatures, List<CreatureObject> party,
        bool inParty, float sight, float hearing)
    {
        // Used only to skip distant forced creatures, which are tested along X alone.
        float maxRange = MathF.Max(sight, hearing);
        foreach (var other in creatures)
        {
            if (other == perceiver) continue;
            bool otherInParty = party.Contains(other);
            // Non-party perceivers skip party members here, because the per-tick pass above
            // already covered them.
            if (!inParty && otherInParty) continue;
            // Forced creatures that are far apart on X and not yet known are skipped, unless both
            // creatures are in the party.
            if (other.ForceAlwaysUpdate && !(inParty && otherInParty) &&
                MathF.Abs(other.Position.X - perceiver.Position.X) > maxRange &&
                !perceiver.Perception.ContainsKey(other.Id))
                continue;
            PerceivePair(perceiver, other, inParty && otherInParty, sight, hearing);
        }
    }

    /// <summary>Whether the first sweep the perceiver owes would list anyone it does not already know,
    /// without listing them.</summary>
    internal bool FirstSweepFindsSomeone(CreatureObject perceiver)
    {
        // Mirrors UpdatePerceptionLists' two passes for one perceiver, using PairWouldList in
        // place of PerceivePair. It returns at the first creature that would get a new entry.
        if (perceiver.Destroyed || (perceiver.IsDead && !perceiver.IsPC)) return false;
        var snapshot = _firstSweepBuffer;
        Snapshot(snapshot);
        // The finally clears the shared buffer on every exit, including the early returns.
        try
        {
        // Party membership is asked directly, not from a prepared list.
        bool inParty = IsPartyMember(perceiver);
        var (sight, hearing) = PerceptionRanges(perceiver);
        float closest = MathF.Max(sight, hearing);
        if (!inParty)
        {
            foreach (var other in snapshot)
            {
                if (other == perceiver || !IsPartyMember(other)) continue;
                if ((perceiver.Perception.ContainsKey(other.Id) || other.ForceAlwaysUpdate ||
                        Vector3.Distance(perceiver.Position, other.Position) <= closest) &&
                    PairWouldList(perceiver, other, false, sight, hearing))
                    return true;
            }
        }
        foreach (var other in snapshot)
        {
            if (other == perceiver) continue;
            bool otherInParty = IsPartyMember(other);
            if (!inParty && otherInParty) continue;
            // Same skip rule as Sweep, with the wider range.
            if (other.ForceAlwaysUpdate && !(inParty && otherInParty) &&
                MathF.Abs(other.Position.X - perceiver.Position.X) > closest &&
                !perceiver.Perception.ContainsKey(other.Id)) continue;
            if (PairWouldList(perceiver, other, inParty && otherInParty, sight, hearing)) return true;
        }
        return false;
        }
        finally { snapshot.Clear(); }
    }

    /// <summary>PerceivePair's test for a new entry, without recording it and without feedback.</summary>
    private bool PairWouldList(CreatureObject perceiver, CreatureObject other, bool bothInParty,
        float sight, float hearing)
    {
        // Only creatures without an entry count as new. PerceivePair would still reroll the
        // perceiver, and so does this.
        if (perceiver.Perception.ContainsKey(other.Id)) return false;
        RerollPerception(perceiver);
        // Two party members always perceive each other, as PerceivePair does.
        if (bothInParty) return true;
        float distance = Vector3.Distance(perceiver.Position, other.Position);
        bool lineOfSight = PairLineOfSight(perceiver, other, distance, sight, hearing);
        // Feedback is off, so this test shows nothing to the player.
        var (seen, heard) = NewEntryPerceived(perceiver, other, distance,
            lineOfSight, sight, hearing, InvisibleFlag(perceiver, other), false);
        return seen || heard;
    }

    /// <summary>Line of sight for a pair: the sweep's leader always has it; anyone else needs the pair
    /// within the wider range or forced, and a clear line.</summary>
    private bool PairLineOfSight(CreatureObject perceiver, CreatureObject other, float distance,
        float sight, float hearing) =>
        perceiver == (_perceptionLeader ?? Leader) ||
        (distance <= MathF.Max(sight, hearing) || other.ForceAlwaysUpdate) && PerceptionSight(perceiver, other);

    /// <summary>Spots and hears a creature with no entry: a creature without line of sight is still heard.</summary>
    private (bool seen, bool heard) NewEntryPerceived(CreatureObject perceiver, CreatureObject other,
        float distance, bool lineOfSight, float sight, float hearing, bool invisible, bool feedback = true)
    {
        // Listen runs even without line of sight. Spot is skipped entirely without it.
        bool heard = Listen(perceiver, other, distance, hearing, invisible);
        return (lineOfSight && Spot(perceiver, other, distance, sight, invisible, feedback), heard);
    }

    /// <summary>Moves the old leader's perception to the new one, then sweeps once from the old
    /// leader's place with the new leader's view.</summary>
    internal void HandOverPerception(CreatureObject old, CreatureObject leader)
    {
        // The new leader's row is set even when there is nothing to hand over.
        leader.PerceptionRow = 12;
        if (old is null || old == leader || old.Destroyed) return;
        // The entries are copied, replacing whatever the new leader already had.
        leader.Perception.Clear();
        foreach (var (id, state) in old.Perception)
            leader.Perception[id] = state;
        // The old leader starts over with row 11 and no entries, so everything its sweep finds is
        // new.
        old.PerceptionRow = 11;
        old.Perception.Clear();
        // A dead non-PC old leader gets no sweep.
        if (old.IsDead && !old.IsPC) return;
        var snapshot = _switchSweepBuffer;
        Snapshot(snapshot);
        var party = _switchSweepParty;
        party.Clear();
        foreach (var c in snapshot)
            if (IsPartyMember(c)) party.Add(c);
        RefreshSightVersion();
        // The new leader is pinned during this sweep, so the old leader, now the perceiver, does
        // not get the leader's automatic line of sight.
        _perceptionLeader = leader;
        var (sight, hearing) = PerceptionRanges(old);
        // Uses the old leader's ranges and place. Its party membership comes from the list just
        // built.
        Sweep(old, snapshot, party, party.Contains(old), sight, hearing);
        _perceptionLeader = null;
        snapshot.Clear();
        party.Clear();
    }

    private void PerceivePair(CreatureObject perceiver, CreatureObject other, bool bothInParty,
        float sight, float hearing)
    {
        // The reroll happens before any check, once per pair evaluation.
        RerollPerception(perceiver);
        bool known = perceiver.Perception.TryGetValue(other.Id, out var was);
        bool invisible = InvisibleFlag(perceiver, other);
        // A change in invisibility is written at once. When the other creature becomes invisible,
        // actions targeting it are dropped.
        if (known && was.Invisible != invisible)
        {
            was = was with { Invisible = invisible };
            perceiver.Perception[other.Id] = was;
            if (invisible) RemoveActionsTargeting(perceiver, other);
        }
        bool seen, heard, change = false;
        if (bothInParty)
        {
            // Party members always see and hear each other, and are never treated as invisible to
            // one another.
            seen = heard = true;
            invisible = false;
        }
        else
        {
            // States 18 and 19 are removed only when TslRules.Powers holds, the other creature is
            // already perceived and not sneaking, is within squared distance 10 (about 3.16
            // units), and has reputation below 11.
            if (perceiver.HighestState is 18 or 19 && TslRules.Powers(Data) && known &&
                (was.Seen || was.Heard) && !other.StealthMode &&
                Vector3.DistanceSquared(perceiver.Position, other.Position) <= 10 &&
                Factions.Reputation(this, perceiver, other) < 11)
                RemoveSetStates18And19(perceiver);
            float distance = Vector3.Distance(perceiver.Position, other.Position);
            bool lineOfSight = PairLineOfSight(perceiver, other, distance, sight, hearing);
            // A creature with no entry goes through the full spot and listen checks.
            if (!known)
            {
                (seen, heard) = NewEntryPerceived(perceiver, other, distance, lineOfSight, sight, hearing, invisible);
            }
            else if (!lineOfSight)
            {
                seen = false;
                heard = Listen(perceiver, other, distance, hearing, invisible);
                // Without line of sight, sight is always lost. Hearing is re-rolled, and Perceive
                // is told to apply losses whenever sight was held or hearing failed.
                change = was.Seen || !heard;
            }
            else
            {
                // Sight already held is kept with no roll. Hearing keeps its old value.
                if (was.Seen)
                {
                    seen = true;
                    heard = was.Heard;
                }
                else
                {
                    // Without change, Perceive only adds senses, so a failed roll here does not
                    // remove hearing already held.
                    heard = Listen(perceiver, other, distance, hearing, invisible);
                    seen = Spot(perceiver, other, distance, sight, invisible);
                }
                // Becoming invisible ends sight, and being silenced ends hearing. Either one
                // forces losses to be applied.
                if (was.Seen && invisible) { seen = false; change = true; }
                if (was.Heard && other.Silenced) { heard = false; change = true; }
                if (invisible && (was.Seen || was.Heard)) change = true;
            }
        }
        Perceive(perceiver, other, known, was, seen, heard, invisible, change);
    }

    /// <summary>
    /// Keyed on the ordered pair and checked like the wall cache. It is cleared when LineOfSight is
    /// replaced.
    /// </summary>
    private bool PerceptionSight(CreatureObject from, CreatureObject to)
    {
        var key = (from.Id, to.Id);
        if (_sightCache.TryGetValue(key, out var cached) && cached.From == from.Position &&
            cached.To == to.Position && cached.DoorVersion == _doorVersion)
            return cached.Clear;
        bool clear = LineOfSight(from, to);
        _sightCache[key] = new SightCacheEntry(from.Position, to.Position, _doorVersion, clear);
        return clear;
    }

    internal void ObstaclesChanged() => _objectsVersion++;

    private void RefreshSightVersion()
    {
        // Either source changing bumps _doorVersion once, which invalidates both the sight cache
        // and the wall cache.
        long stateVersion = DoorStateVersion(), obstacles = ObstacleVersion;
        if (stateVersion != _lastDoorState || obstacles != _lastObstacles)
        {
            (_lastDoorState, _lastObstacles) = (stateVersion, obstacles);
            _doorVersion++;
        }
    }

    /// <summary>The sum of every door's state counter: it moves whenever any door changes state.</summary>
    public long DoorStateVersion()
    {
        // Sums the door counters of every door object. Objects of any other kind add nothing.
        long version = 0;
        foreach (var obj in _objects.Values)
            if (obj is DoorObject door) version += door.StateVersion;
        return version;
    }

    private (float primary, float secondary) PerceptionRanges(CreatureObject creature)
    {
        // The row picks the ranges table line. Rows are also written by HandOverPerception (12 for
        // the new leader, 11 for the old).
        int perceptionRow = creature.PerceptionRow;
        // Non-leaders in combat always use row 18.
        if (creature.InCombat && creature != Leader)
            perceptionRow = 18;
        else if (perceptionRow == 11)
        {
            // Row 11 takes the appearance's own perception distance row.
            if (!_perceptionDistances.TryGetValue(creature.AppearanceType, out int perception))
                _perceptionDistances[creature.AppearanceType] = perception =
                    Data.Get2DA("appearance").GetInt(creature.AppearanceType, "perceptiondist") ?? 11;
            perceptionRow = perception;
        }
        // Range pairs are cached per row. Missing columns default to 20.
        if (!_perceptionRanges.TryGetValue(perceptionRow, out var range))
        {
            var ranges = Data.Get2DA("ranges");
            _perceptionRanges[perceptionRow] = range = (
                ranges.GetFloat(perceptionRow, "primaryrange") ?? 20,
                ranges.GetFloat(perceptionRow, "secondaryrange") ?? 20);
        }
        return range;
    }

    internal event Action<CreatureObject, EventContext>? PerceptionNoticePosted;

    private void Perceive(CreatureObject perceiver, CreatureObject other, bool known, PerceptionState was,
        bool seen, bool heard, bool invisible, bool change)
    {
        // A new entry is made only if the creature was seen or heard. A hearing notice is posted
        // before a sight notice.
        if (!known)
        {
            if (!seen && !heard) return;
            perceiver.Perception[other.Id] = new PerceptionState(seen, heard, invisible);
            if (heard) FirePerceptionNotice(perceiver, other, false);
            if (seen)
            {
                FirePerceptionNotice(perceiver, other, true);
                // Arming stealth experience loss is tied to being seen, and uses the pinned leader
                // when one is set.
                ArmStealthXpLoss(perceiver, other, _perceptionLeader ?? Leader);
            }
        }
        else
        {
            PerceptionState state = was;
            // Losing an invisible creature keeps its entry.
            if (change)
            {
                if (state.Heard && !heard) FirePerceptionNotice(perceiver, other, false, lost: true);
                if (state.Seen && !seen)
                {
                    KeepLostTarget(perceiver, other, state.Invisible);
                    FirePerceptionNotice(perceiver, other, true, lost: true);
                }
                state = state with { Seen = seen, Heard = heard };
                // The entry is dropped when neither sense remains, unless the creature is marked
                // invisible. In that case the entry stays with both senses false.
                if (!seen && !heard && !state.Invisible) { perceiver.Perception.Remove(other.Id); return; }
            }
            // Gains apply whether or not change is set, each with its own notice.
            if (seen && !state.Seen)
            {
                state = state with { Seen = true };
                FirePerceptionNotice(perceiver, other, true);
                ArmStealthXpLoss(perceiver, other, _perceptionLeader ?? Leader);
            }
            if (heard && !state.Heard)
            {
                state = state with { Heard = true };
                FirePerceptionNotice(perceiver, other, false);
            }
            // Records compare by value, so the entry is rewritten only when a field actually
            // changed.
            if (state != was) perceiver.Perception[other.Id] = state;
        }
    }
}
