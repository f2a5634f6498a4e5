/*
 * Handles party lookup, whether barks are in range, footstep and rolling sounds, head-look and
 * dialogue locks, idle and queued one-shot animation, and the leader pushing party members aside.
 * Footstep and rolling sounds read 2DA rows through per-material and per-appearance caches;
 * _rollStates remembers each rolling creature's speed, so RollingSoundChanged is raised only when
 * that speed changes. Dialogue locks on the player are keyed by OriginalPlayerId and recorded
 * against the live conversation, so ReleaseConversationPlayerLocks can drop them later. Queued
 * one-shots wait until a looping clip shows, and LoopRequested empties those queues when the loop
 * changes.
 */
using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using static Pelbenia.Core.Scripting.BasicFunctions;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    public bool AreaUnescapable { get; set; }

    public bool AreaDisableTransit { get; set; }

    public double NoClicksUntil { get; set; }

    public PartyTable Party => Campaign.Party;

    public event Action<GameObject>? Spawned;
    public event Action<PartySelectionRequest>? PartySelectionRequested;
    public event Action? PartyChanged;

    /// <summary>
    /// Falls back to Player when LeaderSlot is -1, when no party creature is held for that slot, or
    /// when that creature is destroyed.
    /// </summary>
    public CreatureObject? Leader =>
        Party.LeaderSlot == -1 || !_partyCreatures.TryGetValue(Party.LeaderSlot, out var leader) || leader.Destroyed
            ? Player
            : leader;

    /// <summary>
    /// Uses the preloaded object for the slot unless it is destroyed, then a party creature if the
    /// slot is a member; a slot of -1 never reaches PartyCreature.
    /// </summary>
    public CreatureObject? NpcObject(int slot)
    {
        // While the player is swapped out, the player object answers for the NPC slot it is
        // controlling.
        if (Party.PlayerSwappedOut && slot == Party.ControlledNpc && Player is { Destroyed: false } pc) return pc;
        return _npcObjects.TryGetValue(slot, out var preloaded) && !preloaded.Destroyed
            ? preloaded
            : slot != -1 && Party.Members.Contains(slot) ? PartyCreature(slot) : null;
    }

    public void ClearNpcActionsForTransition()
    {
        // Walks the 32 NPC slots and 3 pup slots; the player is skipped even when it stands in for
        // a swapped slot.
        for (var slot = 0; slot < 32; slot++) if (NpcObject(slot) is { } npc && npc != Player) ClearAllActions(npc);
        for (var slot = 0; slot < 3; slot++) if (PupObject(slot) is { } pup) ClearAllActions(pup);
    }

    internal void RaiseSpawned(GameObject obj)
    {
        // The arrival is noted before Spawned subscribers run, so they already see it.
        if (obj is CreatureObject creature)
            NoteArrival(creature);
        Spawned?.Invoke(obj);
    }

    public void SetRestrictMode(int mode)
    {
        // The refresh runs before RestrictMode is assigned, so RefreshPartyMembers still sees the
        // old mode; setting 0 or the same mode skips it.
        if (mode != 0 && mode != RestrictMode)
            RefreshPartyMembers(true);
        RestrictMode = mode;
    }

    /// <summary>
    /// Objects that are not party creatures always get 0.
    /// </summary>
    public int PlayerRestrictModeFor(GameObject creature) =>
        creature is CreatureObject member && IsPartyMember(member) ? RestrictMode : 0;

    public bool BarkSpeakerInRange(GameObject speaker)
    {
        if (speaker.Destroyed)
            return false;
        var members = PartyMembers;
        var leader = Leader;
        if (members.Count == 0 || leader == null)
            return true;
        var leaderDistance = Vector3.DistanceSquared(speaker.Position, leader.Position);
        if (leaderDistance < 36f)
            return true;
        if (leaderDistance >= 256f)
            return false;
        for (var i = 0; i < members.Count; i++)
            if (members[i] != leader && Vector3.DistanceSquared(speaker.Position, members[i].Position) < 36f)
                return true;
        return false;
    }

    private (string ResRef, float Facing)? RollingSoundOf(int appearance)
    {
        if (!_rollingSounds.TryGetValue(appearance, out var sound))
            _rollingSounds[appearance] = sound = FootstepRules.RollingSound(Data, appearance);
        return sound;
    }

    private void Footstep(CreatureObject creature)
    {
        var material = CombatSoundRules.SurfaceMaterialAt(this, creature.Position);
        if (FootstepRules.Row(this, creature) is not { } appearanceRow || FootstepRules.IsRollingRow(Data, appearanceRow)
            || (FootstepColumns(material) is not { } columns))
            return;
        var group = FootstepRules.Group(this, creature);
        PlaySoundAt(Data.Get2DA("footstepsounds").GetString(appearanceRow, columns[CrtRand(Random) % 3]), creature.Position,
            group, creature, "snd_footstep");
        RumbleForFootstep(creature, appearanceRow, group);
        if (FootstepRules.HasExtras(appearanceRow))
        {
            var creak = FootstepRules.WoodCreak(material, creature == Leader, () => CrtRand(Random));
            if (creak != null)
                PlaySoundAt(creak, creature.Position, SoundGroup.PlayerFootsteps, creature, "florcreak");
        }
    }

    /// <summary>
    /// Maps a material to its three column names, name+"0" to name+"2"; a material with no name
    /// caches null.
    /// </summary>
    private string[]? FootstepColumns(int material) =>
        _footstepColumns.TryGetValue(material, out var columns)
            ? columns
            : _footstepColumns[material] = Data.Get2DA("surfacemat").GetString(material, "name") is { } name
                ? [name + "0", name + "1", name + "2"]
                : null;

    private void UpdateRollingSounds(List<CreatureObject> creatures)
    {
        var found = 0;
        foreach (var creature in creatures)
        {
            if (creature.Destroyed) continue;
            var known = _rollStates.TryGetValue(creature.Id, out var state);
            // A changed appearance stops the old sound if it was moving, and then the creature is
            // treated as new.
            if (known && state.Appearance != creature.AppearanceType)
            {
                if (state.Speed != RollSpeed.Stopped && RollingSoundOf(state.Appearance) is { } departingSound)
                    RaiseRolling(creature, departingSound.ResRef, RollSpeed.Stopped, 1f);
                _rollStates.Remove(creature.Id);
                known = false;
            }
            if (RollingSoundOf(creature.AppearanceType) is { } sound)
            {
                found++;
                var speed = FootstepRules.RollSpeedFor(CurrentAnimationId(creature));
                // A new entry starts from Stopped, so a creature that is standing still raises
                // nothing on its first pass.
                var before = known ? state.Speed : RollSpeed.Stopped;
                if (speed != before)
                    RaiseRolling(creature, sound.ResRef, speed, FootstepRules.RollFixedVariance(speed, sound.Facing));
                _rollStates[creature.Id] = (creature, creature.AppearanceType, speed);
            }
        }
        if (found == _rollStates.Count) return;
        // Only entries of destroyed creatures are swept. Their ids are collected first and removed
        // in a second loop, and _rollGone is cleared afterwards for reuse.
        foreach (var (id, (creature, _, _)) in _rollStates)
            if (creature.Destroyed) _rollGone.Add(id);
        foreach (var id in _rollGone)
        {
            var (creature, appearance, speed) = _rollStates[id];
            _rollStates.Remove(id);
            // A stop is raised only if the sound was still moving.
            if (speed != RollSpeed.Stopped && RollingSoundOf(appearance) is { } sound)
                RaiseRolling(creature, sound.ResRef, RollSpeed.Stopped, 1f);
        }
        _rollGone.Clear();
    }

    private void RaiseRolling(CreatureObject creature, string resRef, RollSpeed speed, float fixedVariance)
    {
        // The group is resolved again on each change, and it travels in the event with the speed
        // and variance.
        var group = FootstepRules.Group(this, creature);
        if (Trace)
            Log(speed == RollSpeed.Stopped
                ? $"[trace] {Time:0.00}s rolling {resRef} for {creature}: stopped"
                : $"[trace] {Time:0.00}s rolling {resRef} ({group}) for {creature}: {speed.ToString().ToLowerInvariant()}, x{fixedVariance:0.##}");
        RollingSoundChanged?.Invoke(new(creature, resRef, speed, fixedVariance, group));
    }

    public bool SetHeadLookTarget(CreatureObject creature, GameObject? target, float range)
    {
        // Returns false with no change in combat, during a cutscene clip, or when the target is
        // already set. Because of this, clearing an already-null target does not bump
        // HeadLookSerial.
        if (creature.InCombat || target == creature.Presentation.HeadLookTarget || creature.PlayingCutsceneClip)
            return false;
        // A creature whose head columns do not track, or a null target, clears the look and
        // reports false.
        if (!creature.Presentation.HeadColumns.Track || target == null)
        {
            ClearLook(creature);
            return false;
        }
        // Rejects destroyed targets, targets whose id now resolves to another object, and targets
        // beyond range. The range uses true distance, not squared.
        if (target.Destroyed || Get<GameObject>(target.Id) != target || Vector3.Distance(creature.Position, target.Position) > range)
            return false;
        creature.Presentation.HeadLookTarget = target;
        creature.Presentation.HeadLookRange = range;
        // HeadLookSerial increments on every change so readers can detect a new target.
        creature.Presentation.HeadLookSerial++;
        if (Trace || TraceFollowers)
            Log($"[look] {creature} looks at {target} (within {range} m)");
        return true;
    }

    /// <summary>
    /// Goes through SetHeadLookTarget, so clearing is also refused in combat or during a cutscene
    /// clip.
    /// </summary>
    public void ClearHeadLook(CreatureObject creature) => SetHeadLookTarget(creature, null, 0f);

    private void ClearLook(CreatureObject creature)
    {
        if (creature.Presentation.HeadLookTarget != null && (Trace || TraceFollowers))
            Log($"[look] {creature} stops looking at {creature.Presentation.HeadLookTarget}");
        creature.Presentation.HeadLookTarget = null;
        creature.Presentation.HeadLookSerial++;
    }

    public void LeaderTargetNotified(GameObject target)
    {
        // The leader glances at a notified target only if it is within 10 m.
        if (Leader is { } leader)
            SetHeadLookTarget(leader, target, 10f);
    }

    public DialogLocks DialogLocks
    {
        get => Conversations.DialogLocks;
        set
        {
            Conversations.DialogLocks = value;
            // Each list/object pair that BeginVisit yields for the new locks is logged as lapsing.
            foreach (var (list, obj) in value.BeginVisit(this))
                Log($"[look] {list} dialogue lock on {obj} lapses with its module (the original's stale id could lock another object: docs/unverified.md)");
        }
    }

    public uint OriginalPlayerId
    {
        get => Conversations.OriginalPlayerId;
        set => Conversations.OriginalPlayerId = value;
    }

    private uint? LockId(GameObject obj) =>
        obj != Player || Party.PlayerSwappedOut ? null : OriginalPlayerId;

    public void SetLockOrientationInDialog(GameObject obj, bool locked) =>
        SetDialogLock(DialogLock.Orientation, obj, locked);

    public void SetLockHeadFollowInDialog(GameObject obj, bool locked)
    {
        SetDialogLock(DialogLock.HeadFollow, obj, locked);
        // Locking head follow also drops any current head look.
        if (locked && obj is CreatureObject creature)
            ClearHeadLook(creature);
    }

    private Conversation? ConversationMakingLocks =>
        Conversation is { Ended: false, Finishing: false } conversation ? conversation : null;

    private void SetDialogLock(DialogLock list, GameObject obj, bool locked)
    {
        // For the player, unlocking removes every recorded entry for that list. Locking records
        // the live conversation as owner only when the lock is not yet present, which is why
        // Contains must run before Set adds it.
        var lockId = LockId(obj);
        if (lockId is { } playerId)
        {
            if (!locked)
                Conversations.ConversationPlayerLocks.RemoveAll(e => e.Item2 == list && e.Item3 == playerId);
            else if (ConversationMakingLocks is { } conversation && !Conversations.DialogLocks.Contains(list, obj, lockId))
                Conversations.ConversationPlayerLocks.Add((conversation, list, playerId));
        }
        Conversations.DialogLocks.Set(list, obj, lockId, locked);
    }

    private void ReleaseConversationPlayerLocks(Conversation? conversation)
    {
        // Walks backward so RemoveAt does not skip entries. A null conversation releases every
        // recorded player lock.
        for (var i = Conversations.ConversationPlayerLocks.Count - 1; i >= 0; i--)
        {
            var (owner, list, playerId) = Conversations.ConversationPlayerLocks[i];
            if (conversation != null && owner != conversation)
                continue;
            Conversations.ConversationPlayerLocks.RemoveAt(i);
            Conversations.DialogLocks.SetPlayer(list, playerId, false);
            Log($"[look] {list} dialogue lock on the player character released with '{owner.ResRef}' (docs/feature-ideas.md \"TSL: the player character's lock from a_pcmapjump\")");
        }
    }

    public bool CanTurnInDialog(GameObject obj) =>
        !Conversations.DialogLocks.Contains(DialogLock.Orientation, obj, LockId(obj));

    public bool CanHeadFollowInDialog(GameObject obj) =>
        !Conversations.DialogLocks.Contains(DialogLock.HeadFollow, obj, LockId(obj));

    public void SnapFacing(CreatureObject creature, float facing)
    {
        creature.SnapFacing(facing);
        // A creature following the leader gets its follow entry's Look updated too. Facing f maps
        // to (-sin f, cos f), so f = 0 points along +Y.
        if (creature.Actions.First?.Value is FollowLeaderAction && Following.EntryOf(creature) is { Occupied: true } entry)
            entry.Look = new Vector2(-MathF.Sin(facing), MathF.Cos(facing));
    }

    public bool TurnForDialogueShot(GameObject who, GameObject partner)
    {
        // Refuses non-creatures, turning toward oneself, orientation-locked objects and creatures
        // that cannot walk; a partner at the same point is refused as well.
        if (who is not CreatureObject creature || who == partner || !CanTurnInDialog(who) || creature.WalkRate <= 0f)
            return false;
        var toPartner = partner.Position - creature.Position;
        if (toPartner.LengthSquared() < 1e-12f)
            return false;
        var direction = Vector3.Normalize(toPartner);
        var shown = Following.ShownFacing(creature);
        var forward = new Vector3(-MathF.Sin(shown), MathF.Cos(shown), 0f);
        var headFollows = CanHeadFollowInDialog(who);
        // When the head may follow, the body turns only partway within HeadArc; it turns fully
        // toward the partner when head look is not allowed or does not take.
        var partial = headFollows ? HeadLook.PartialFacing(forward, direction, creature.Presentation.HeadArc) : forward;
        // The attack target is cleared before the look is set, even if the turn is later refused.
        creature.AttackTarget = null;
        var looking = headFollows && SetHeadLookTarget(creature, partner, 10f);
        var turnTo = looking ? partial : direction;
        if (turnTo.X == 0f && turnTo.Y == 0f)
            return false;
        var facing = GameGeometry.FacingOf(turnTo);
        creature.SnapFacing(facing);
        if (Trace || TraceFollowers)
            Log($"[look] dialogue shot: {creature} turns to {facing * 180f / MathF.PI:0.0}° ({(looking ? "head follows" : "full turn")}) toward {partner}");
        return true;
    }

    public void RequestIdle(CreatureObject creature, bool getIdle = false)
    {
        if (RefusesServerAnimation(creature))
            return;
        SetServerIdle(creature, getIdle);
        var id = IdleRules.IdleAnimationId(this, creature);
        creature.IdleState.Request(id);
        LoopRequested(creature, id);
        if (creature.Animation != null && !creature.StationaryOneShotPlaying(this))
            creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature}: idle requested: {id}{(creature.Animation is { } under ? " (under " + under + ")" : "")}");
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the below-1-HP test applies only to party members.
    /// </summary>
    internal bool RefusesServerAnimation(CreatureObject creature) =>
        creature.IsDead || creature.DeathApplied || creature.CurrentHitPoints < 1 && IsPartyMember(creature);

    internal static int ServerIdleId(CreatureObject creature)
    {
        var powers = creature.World is { } world && TslRules.Powers(world.Data);
        return IdleRules.StateIdleId(creature.HighestState, powers)
            ?? IdleRules.StateIdleId(creature.HeldPoseState, powers)
            ?? (creature.InCombat ? 10001 : 10000);
    }

    /// <summary>
    /// Only the generic ids 10000 and 10001 are resolved into a state-specific idle.
    /// </summary>
    internal static int ResolvedAnimation(CreatureObject creature, int id) =>
        id is 10000 or 10001 ? ServerIdleId(creature) : id;

    internal void SetServerIdle(CreatureObject creature, bool getIdle = false)
    {
        // getIdle picks the IdleRules idle instead of the state-based server idle.
        if (!RefusesServerAnimation(creature))
            creature.ServerAnimation = getIdle ? IdleRules.IdleAnimationId(this, creature) : ServerIdleId(creature);
    }

    public bool CombatMovement { get; set; }

    public static bool LoadCombatMovement(GameOptions options) => options.Game.CombatMovement;

    internal void QueueOneShot(CreatureObject creature, string clip, int id, bool overlay = false, bool overOwnLoop = false)
    {
        // The current Time is stamped on the entry so late playback can be shortened later.
        creature.QueuedOneShots.Enqueue(new QueuedOneShot(clip, id, Time, overlay, overOwnLoop));
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature}: {clip} queued until a looping clip shows{(creature.Animation is { } under ? " (under " + under + ")" : "")}");
    }

    internal void QueueStateOneShot(CreatureObject creature, int id)
    {
        // Skips clips that are missing or that the model lacks, skips while an animated cut holds
        // the creature, and skips an entry with the same id already queued at this same Time.
        var clip = CombatRules.Clip(this, creature, id);
        if (clip == null || !CreatureHasAnimation(creature, clip) || creature.HeldByAnimatedCut)
            return;
        foreach (var queued in creature.QueuedOneShots)
            if (queued.Id == id && queued.At == Time)
                return;
        QueueOneShot(creature, clip, id, overOwnLoop: true);
    }

    private void UpdateQueuedOneShots(CreatureObject creature)
    {
        var queue = creature.QueuedOneShots;
        if (queue.Count == 0)
            return;
        if (creature.IsDead || creature.DeathApplied)
        {
            queue.Clear();
            return;
        }
        if (!CombatRules.ShowsLoopingClip(this, creature))
            return;
        var next = queue.Dequeue();
        // An entry is already dequeued here, so a non-OverOwnLoop entry arriving over a current
        // animation is lost.
        if (creature.Animation != null && !next.OverOwnLoop)
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: queued {next.Clip} dropped over its own loop {creature.Animation}");
            return;
        }
        var length = CreatureAnimationLength(creature, next.Clip);
        // Lateness is cut from the clip, with a floor of 0.05 s. Example: a 1.2 s clip queued 0.4
        // s ago gets 0.8 s at rate 1.5, so it still ends on time.
        var remaining = MathF.Max(length - (float)(Time - next.At), 0.05f);
        if (next.Overlay)
            PlayQueuedOverlay(creature, next.Clip, next.Id, remaining);
        else
        {
            var rate = length > 0f ? length / remaining : 1f;
            creature.PlayAnimation(next.Clip, false, false, rate, remaining, next.Id, true, false, true);
            // Conjure clips that start while a spell cast leads the action queue are reported with
            // that spell.
            if (CastSounds.IsConjureClip(next.Id) && creature.Actions.First?.Value is CastSpellAction cast)
                NoteCastClip(creature, next.Id, cast.Cast.Spell);
        }
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature}: queued {next.Clip} starts ({Time - next.At:0.000}s late, {remaining:0.000}s{(next.Overlay ? "" : $" at {creature.AnimationRate:0.00}x")})");
    }

    internal void LoopRequested(CreatureObject creature, int id, bool clipKnown = false)
    {
        var previous = creature.RememberedLoopId;
        // Repeating the same loop id, or running while held by an animated cut, changes nothing.
        // Unless clipKnown, the clip must exist on the creature.
        if (previous == id || creature.HeldByAnimatedCut)
            return;
        if (!clipKnown && (CombatRules.Clip(this, creature, id) is not { } clip || !CreatureHasAnimation(creature, clip)))
            return;
        creature.RememberedLoopId = id;
        // Only a switch between ids 0 and 1 keeps the queues. Example: 0 to 1 keeps them, 0 to
        // 10000 flushes them.
        if (previous is not (0 or 1) || id is not (0 or 1))
            FlushAnimationQueue(creature, id);
    }

    private void FlushAnimationQueue(CreatureObject creature, int id)
    {
        var flourishes = creature.Presentation.QueuedFlourishes.Count;
        var oneShots = creature.QueuedOneShots.Count;
        // Returns early when flourishes, one-shots and the flinch are all empty, so the trace logs
        // only real flushes.
        if (flourishes == 0 && oneShots == 0 && creature.Presentation.QueuedFlinch == null)
            return;
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature}: loop {id} empties the queue ({flourishes} flourish or draw, {oneShots} one-shot, flinch {creature.Presentation.QueuedFlinch?.Item1 ?? "none"})");
        creature.Presentation.QueuedFlourishes.Clear();
        creature.QueuedOneShots.Clear();
        creature.Presentation.QueuedFlinch = null;
    }

    internal void AttackEndsDraws(CreatureObject creature, bool swing)
    {
        // Records which animation the attack ended draws on and whether it was a swing.
        creature.DrawEndingSerial = creature.AnimationSerial;
        creature.DrawEndingSwing = swing;
        var queue = creature.Presentation.QueuedFlourishes;
        // Rotates the queue exactly once, dropping HandChangeClipId entries and keeping the others
        // in order.
        for (int count = queue.Count, i = 0; i < count; i++)
        {
            var flourish = queue.Dequeue();
            if (flourish.Item2 != HandChangeClipId)
                queue.Enqueue(flourish);
            else if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: queued draw cancelled by the {(swing ? "swing" : "reaction")}");
        }
    }

    private bool AttackHoldsOffDraw(CreatureObject? creature)
    {
        // A draw-ending clip that started this tick always holds the draw off. After that, only a
        // swing holds it, while the clip one 30 Hz frame ahead has not reached its length.
        // Example: a 1.0 s clip started at 0 holds at Time 0.95 (0.983 < 1) but not at 0.97.
        if (creature is not { ShowsDrawEndingClip: true, Animation: { } clip })
            return false;
        if (creature.AnimationStarted == Time)
            return true;
        if (!creature.DrawEndingSwing)
            return false;
        return Time + 1f / 30f - creature.AnimationStarted
            < (creature.AnimationDuration ?? CreatureAnimationLength(creature, clip));
    }

    internal static void ClearQueuedOneShots(CreatureObject creature) => creature.QueuedOneShots.Clear();

    /// <summary>
    /// Only the leader, only outside dialogue, and only against other party members or puppets.
    /// </summary>
    public bool CanBumpCreature(CreatureObject mover, CreatureObject other) =>
        !DialogState && mover == Leader && other != mover && (IsPartyMember(other) || other.IsPuppet);

    public bool BumpCreature(CreatureObject mover, CreatureObject other, Vector2 start, Vector2 end)
    {
        if (!CanBumpCreature(mover, other))
            return false;
        // Projects the other creature onto the line through start and end. It is pushed away from
        // that line by both personal spaces plus 0.1. If it lies on the line, the push goes
        // perpendicular; if the path has no length, it goes along +X. Example: other at (1,0.2),
        // path (0,0) to (2,0) gives closest (1,0) and push (0,1).
        var otherAt = GameGeometry.Flat(other.Position);
        var path = end - start;
        var closest = path.LengthSquared() > 1e-12f
            ? start + path * (Vector2.Dot(otherAt - start, path) / path.LengthSquared())
            : start;
        var clearance = other.CreaturePersonalSpace + 0.1f + mover.CreaturePersonalSpace;
        var away = otherAt - closest;
        var push = away.LengthSquared() > 1e-12f ? Vector2.Normalize(away)
            : path.LengthSquared() > 1e-12f ? Vector2.Normalize(new Vector2(-path.Y, path.X))
            : Vector2.UnitX;
        var wanted = closest + push * clearance;
        var moverAt = mover.Position;
        // The mover stands at the closest point during the search, so TrySafeLocation treats that
        // spot as taken; finally restores it.
        mover.Position = new Vector3(closest, moverAt.Z);
        try
        {
            if (TrySafeLocation(new Vector3(wanted, other.Position.Z), other.Size, other, 5f, out var spot, false, null)
                && !DoorBetween(other, other.Position, spot))
            {
                // A creature already moving is left alone, but the bump still reports success.
                if (!HasMoveQueued(other))
                {
                    if (PlansRoundMines(other))
                    {
                        CollectMines(other, _bumpMines);
                        spot = SpotOffMines(other, spot, _bumpMines) ?? spot;
                        _bumpMines.Clear();
                    }
                    ClearAllActions(other);
                    var move = new MoveAction(spot, true, 0f, null, null, null, false, false);
                    // A follower behind the front with a clear straight line gets a one-point path
                    // to the spot.
                    if (Following.EntryOf(other) is { Index: > 0 }
                        && Following.Line(other, other.Position, spot, MathF.Max(0f, other.PersonalSpace - 0.1f), _noBumpBlockers) == default)
                        move = new MoveAction(spot, true, 0f, null, null, null, false, false) { GivenPath = [spot] };
                    other.Actions.AddFirst(move);
                    other.AttackTarget = null;
                    if (Trace || TraceFollowers)
                        Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: runs to ({spot.X:0.00}, {spot.Y:0.00})");
                }
                else if (Trace || TraceFollowers)
                    Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: already moving, left alone");
                return true;
            }
            // With no safe spot, or a door in the way, the creature is placed directly behind the
            // mover's path.
            if (SetDownSpot(mover, other, start, end, GameGeometry.Flat(moverAt)) is { } setDown)
            {
                if (PlansRoundMines(other))
                {
                    CollectMines(other, _bumpMines);
                    setDown = SpotOffMines(other, setDown, _bumpMines) ?? setDown;
                    _bumpMines.Clear();
                }
                other.Position = setDown;
                other.Placed();
                // Followers placed this way get their follow entry's T reset.
                if (Following.EntryOf(other) is { Index: > 0 } entry)
                    entry.T = Vector3.Zero;
                if (Trace || TraceFollowers)
                    Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: set down at ({setDown.X:0.00}, {setDown.Y:0.00})");
                return true;
            }
            if (Trace || TraceFollowers)
                Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: no room");
            return false;
        }
        finally
        {
            mover.Position = moverAt;
        }
    }

    private static bool HasMoveQueued(CreatureObject creature)
    {
        // Queued actions with ids 1 or 17 count as moves.
        foreach (var action in creature.Actions)
            if (action.ActionId is 1 or 17)
                return true;
        return false;
    }

    private bool DoorBetween(CreatureObject creature, Vector3 from, Vector3 to) =>
        Walkmesh is { } walkmesh && walkmesh.DoorOnSegment(GameGeometry.Flat(from), GameGeometry.Flat(to),
            MathF.Min(from.Z, to.Z) - 0.1f, MathF.Max(from.Z, to.Z) + creature.Size.Height, creature.PersonalSpace);

    private Vector3? SetDownSpot(CreatureObject mover, CreatureObject other, Vector2 start, Vector2 end, Vector2 moverFrom)
    {
        // Steps backward from end, opposite the mover's facing, in strides of the other's personal
        // space (at least 0.1) up to 4 m. The 4.0001 bound keeps 4 m reachable despite float
        // drift. Example: a personal space of 0.5 gives 9 candidates.
        var behind = -new Vector2(-MathF.Sin(mover.Facing), MathF.Cos(mover.Facing));
        var step = MathF.Max(other.PersonalSpace, 0.1f);
        var blockers = CreatureCollision.Blockers(this, other);
        var z = other.Position.Z;
        for (var distance = 0f; distance <= 4.0001f; distance += step)
        {
            var candidate = end + behind * distance;
            var ground = z;
            if (Walkmesh is { } walkmesh && !walkmesh.IsPositionWalkable(candidate, z, other.PersonalSpace, other.Size.Height, out ground))
                continue;
            var contact = CreatureCollision.ContactDistance(other.CreaturePersonalSpace, mover);
            // A candidate must be walkable, clear of the mover's start and of its path by contact
            // distance, and clear of every other blocker. The first candidate that passes wins,
            // placed at walkmesh ground height.
            if (Vector2.Distance(candidate, moverFrom) < contact || CreatureCollision.DistanceToSegment(candidate, start, end) < contact)
                continue;
            var free = true;
            foreach (var blocker in blockers)
                if (blocker != other && Vector2.Distance(GameGeometry.Flat(blocker.Position), candidate) < CreatureCollision.ContactDistance(other.CreaturePersonalSpace, blocker))
                {
                    free = false;
                    break;
                }
            if (free)
                return new Vector3(candidate, ground);
        }
        return null;
    }
}
