using System.Buffers;
using System.Numerics;
using System.Text;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World.MiniGames;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// Advances the running mini-game by one step with the input gathered since the last one.
    /// The one-shot buttons are released once read; outside input mode 1 no input reaches the game.
    /// </summary>
    private void StepMiniGame(float dt, bool paused)
    {
        if (MiniGame is not { Started: true } game)
        {
            return;
        }

        // The one-shot buttons are cleared only in the stored copy. This step still sees a press,
        // and the next one will not unless it is pressed again.
        var input = _miniGameInput;
        _miniGameInput.Fire = _miniGameInput.Accelerate = _miniGameInput.Brake = false;
        // Outside mode 1, both this step's input and the stored input are zeroed, so held axes do
        // not carry over once the mode returns.
        if (MiniGameInputMode != 1)
        {
            input = default;
            _miniGameInput = default;
        }

        game.Step(dt, input, paused);
        // Auto-win never runs while paused.
        if (Data.DebugMiniGameAutoWin && !paused)
        {
            AutoWinMiniGame(game);
        }
    }

    /// <summary>The debug auto-win: every enemy still standing in a type 2 mini-game is dealt its hit points.</summary>
    internal void AutoWinMiniGame(MiniGameWorld game)
    {
        if (game.Type != 2 || game.Enemies.Count == 0)
        {
            return;
        }

        // Iterates a copy, so Damage may change the enemy list without breaking the loop.
        foreach (var enemy in game.Enemies.ToArray())
        {
            if (!enemy.Dead && enemy.HitPoints > 0)
            {
                // The negated hit points are passed, so an enemy at 40 hit points receives -40.
                game.Damage(enemy, -Math.Max(1, enemy.HitPoints));
            }
        }
    }

    public void MiniGamePause() => TogglePlayerPause();

    /// <summary>Whether a paused swoop race may be quit (TSL only).</summary>
    public bool CanQuitSwoop =>
        IsTsl && InMiniGame && MiniGame is { Type: 1 }
        && (PausedBy & (PauseSource.Player | PauseSource.AutoPause)) != 0;

    /// <summary>Quits the swoop race by raising <see cref="QuitSwoopGlobal"/> and unpausing.</summary>
    public bool MiniGameQuitSwoop()
    {
        if (!CanQuitSwoop)
        {
            return false;
        }

        // The global is raised before the pause is toggled, so it is already set when play
        // resumes.
        Globals.SetBoolean(QuitSwoopGlobal, true);
        TogglePlayerPause();
        return true;
    }

    public bool SpeedBlurEnabled { get; set; }

    internal MdlAnimation? FindModelAnimation(MdlModel model, string name)
    {
        _modelAnimations ??= new ModelAnimations(CachedModel);
        return _modelAnimations.Find(model, name)?.Animation;
    }

    public bool IsMiniGameObject(uint id) => MiniGame is { } game && game.Contains(id);

    /// <summary>
    /// Remembers a creature whose looping animation was left playing by <c>ClearAllActions</c>,
    /// so that it can be ended once the creature moves or turns (<see cref="EndClearedLoops"/>).
    /// </summary>
    internal void KeepClearedLoop(CreatureObject creature)
    {
        creature.RecordClearedLoop();
        // Kept free of duplicates, so EndClearedLoops handles each creature once.
        if (!_clearedLoops.Contains(creature))
        {
            _clearedLoops.Add(creature);
        }

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {creature}: ClearAllActions left its looping {creature.Animation} playing");
        }
    }

    internal void EndClearedLoops()
    {
        // Walks backwards so that RemoveAt does not skip entries.
        for (int i = _clearedLoops.Count - 1; i >= 0; i--)
        {
            var creature = _clearedLoops[i];
            // Creatures that are gone, dead, or no longer showing the loop are dropped without
            // touching their animation.
            if (creature.Destroyed || creature.IsDead || !creature.ShowsClearedLoop)
            {
                creature.ForgetClearedLoop();
                _clearedLoops.RemoveAt(i);
            }
            else if (creature.MovedSinceClearedLoop())
            {
                if (Trace)
                {
                    Log($"[trace] {Time:0.000}s {creature}: moved or turned after ClearAllActions: its leftover {creature.Animation} ends");
                }

                creature.ForgetClearedLoop();
                _clearedLoops.RemoveAt(i);
                // Stopping the leftover loop and interrupting the idle hand the creature back to
                // idle selection.
                creature.PlayAnimation(null, loop: true);
                creature.IdleState.Interrupt();
            }
        }
    }

    /// <summary>Raised when a creature's rolling sound starts, changes speed or stops.</summary>
    public event Action<RollingSoundChange>? RollingSoundChanged;

    private (string ResRef, float Volume)? RollingSoundOf(int appearance)
    {
        // Misses are cached too (a stored null), so an appearance without a rolling sound is
        // looked up once.
        if (!_rollingSounds.TryGetValue(appearance, out var sound))
        {
            _rollingSounds[appearance] = sound = FootstepRules.RollingSound(Data, appearance);
        }

        return sound;
    }

    /// <summary>
    /// Tells the host what each creature should be rolling, and at what speed. It is the host's to
    /// play and stop, since it is the host's audio that plays them.
    ///
    /// <para>
    /// Which sound a creature rolls to, is its appearance's <c>rollmaterial</c>, and its speed is
    /// its movement animation run through <c>RollSnd2da.Init</c>'s table
    /// (<see cref="FootstepRules.RollSpeedFor"/>). Only a change of either goes out, as
    /// <c>ServerSounds::UpdateDirectionalCreature</c> has it, so the host never stops and restarts a
    /// sound that is going on correctly. It runs every frame: it reads nothing but the running
    /// animations and the cut state, both of which are settled by now.
    /// </para>
    /// </summary>
    private void UpdateRollingSounds(List<CreatureObject> creatures)
    {
        int remembered = 0;
        foreach (var creature in creatures)
        {
            if (creature.Destroyed)
            {
                continue;
            }

            bool wasRolling = _rollStates.TryGetValue(creature.Id, out var previous);
            if (wasRolling && previous.Appearance != creature.AppearanceType)
            {
                // A creature whose appearance changes has not only swapped its rolling sound but
                // is no longer tracked under its old one, so that sound is stopped.
                if (previous.Speed != RollSpeed.Stopped && RollingSoundOf(previous.Appearance) is (string resRef, _))
                {
                    RaiseRolling(creature, resRef, RollSpeed.Stopped, 1f);
                }

                // The stop above uses the old appearance's sound. The creature then starts fresh
                // as not rolling.
                _rollStates.Remove(creature.Id);
                wasRolling = false;
            }

            // Creatures without a rolling sound are never put in _rollStates and do not count in
            // remembered.
            if (RollingSoundOf(creature.AppearanceType) is not var (stockResRef, pitch))
            {
                continue;
            }

            remembered++;
            var speed = FootstepRules.RollSpeedFor(CurrentAnimationId(creature));
            // A creature seen for the first time counts as stopped, so a stopped speed sends
            // nothing.
            var was = wasRolling ? previous.Speed : RollSpeed.Stopped;
            if (speed != was)
            {
                RaiseRolling(creature, stockResRef, speed, FootstepRules.RollFixedVariance(speed, pitch));
            }

            // The state is stored even at Stopped, so the creature stays tracked for the sweep.
            _rollStates[creature.Id] = (creature, creature.AppearanceType, speed);
        }

        // The sweep is a no-op until something has left Creatures while still remembered here.
        // What left is what was rolling: nothing removes a creature but destroying it.
        if (remembered != _rollStates.Count)
        {
            // Ids are gathered into _rollGone first, because removing from _rollStates while
            // enumerating it would throw.
            foreach (var (id, (creature, _, _)) in _rollStates)
            {
                if (creature.Destroyed)
                {
                    _rollGone.Add(id);
                }
            }

            foreach (uint id in _rollGone)
            {
                var (gone, appearance, speed) = _rollStates[id];
                _rollStates.Remove(id);
                // A stop is only sent for a sound that was actually moving.
                if (speed != RollSpeed.Stopped && RollingSoundOf(appearance) is (string goneResRef, _))
                {
                    RaiseRolling(gone, goneResRef, RollSpeed.Stopped, 1f);
                }
            }

            // Kept as a reusable buffer, emptied for the next frame.
            _rollGone.Clear();
        }
    }

    private void RaiseRolling(
        CreatureObject creature, string resRef, RollSpeed speed, float fixedVariance)
    {
        var group = FootstepRules.Group(this, creature);
        if (Trace)
        {
            Log(speed == RollSpeed.Stopped
                ? $"[trace] {Time:0.00}s rolling {resRef} for {creature}: stopped"
                : $"[trace] {Time:0.00}s rolling {resRef} ({group}) for {creature}: "
                    + $"{speed.ToString().ToLowerInvariant()}, x{fixedVariance:0.##}");
        }

        RollingSoundChanged?.Invoke(new RollingSoundChange(creature, resRef, speed, fixedVariance, group));
    }

    private string[]? FootstepColumns(int material)
    {
        // Null results are cached too, so a material without a name is looked up once.
        if (!_footstepColumns.TryGetValue(material, out var columns))
        {
            string? name = Data.Get2DA("surfacemat").GetString(material, "name");
            // A surfacemat name such as "Dirt" gives the columns Dirt0, Dirt1 and Dirt2.
            _footstepColumns[material] = columns = name != null ? [name + "0", name + "1", name + "2"] : null;
        }

        return columns;
    }

    private void Footstep(CreatureObject creature)
    {
        int material = CombatSoundRules.SurfaceMaterialAt(this, creature.Position);
        // Rolling rows play no footsteps; UpdateRollingSounds sounds them instead.
        if (FootstepRules.Row(this, creature) is not { } row || FootstepRules.IsRollingRow(Data, row)
            || FootstepColumns(material) is not { } columns)
        {
            return;
        }

        var group = FootstepRules.Group(this, creature);
        PlaySoundAt(
            Data.Get2DA("footstepsounds").GetString(row, columns[BasicFunctions.CrtRand(Random) % 3]),
            creature.Position,
            group,
            creature,
            "snd_footstep",
            variance: FootstepRules.StepVariance(Data, row));
        RumbleForFootstep(creature, row, group);

        // The creak's random draw is deferred into the lambda. It happens after the column draw,
        // and only for rows with extras.
        if (FootstepRules.HasExtras(row)
            && FootstepRules.WoodCreak(material, creature == Leader, () => BasicFunctions.CrtRand(Random)) is { } creak)
        {
            PlaySoundAt(creak, creature.Position, SoundGroup.PlayerFootsteps, creature, "florcreak");
        }
    }

    // --- head tracking: who looks at what, with how few sweeps, and when it stops --------------
    //
    // Recovered from TSLPatcher's stripped GameObject::SetHeadLookTarget
    // (patchers/tslpatcher/exe_recovery/r4149/r4149_3c80_findings.md), where it is the sole
    // writer of m_oaHeadTrackTarget (+0x1f4) and m_fHeadTrackRange (+0x1f8), and the single
    // call site of Creature::UpdateHeadLocation (+0x2f1c).

    /// <summary>
    /// The one path that makes a creature look at something.
    ///
    /// <para>
    /// Refused outright while the creature is fighting, which is the original's guard and the source
    /// of the 3841 war's beat: <c>EffectPlayVisual</c> at every swing waits for the target's head to
    /// actually turn toward the shot, so a sparring partner that is already fighting never looks at
    /// the player, and the visual — the war's whole point — never plays. The preamble barely fights;
    /// its blaster is a prop. Confirmed against <c>war1.bic</c> 18:07:18 (t.md 24).
    /// </para>
    /// </summary>
    public bool SetHeadLookTarget(CreatureObject creature, GameObject? target, float range)
    {
        // The in-combat refusal comes first, so ClearHeadLook also leaves a fighting creature's
        // current target in place.
        if (creature.InCombat)
        {
            return false;
        }
        // The original's earliest clear, on the same caller when it re-asks every tenth frame
        // — which only the closest neighbour ever does — for a creature that may not look and
        // is already tracking (head-tracking.md 22: 52 of the 178 body-cut frames). Only where
        // there is an arc to talk about: its body-only guard stops no creature without one.
        if (target == creature.Presentation.HeadLookTarget || creature.PlayingCutsceneClip)
        {
            return false;
        }

        if (!creature.Presentation.HeadColumns.Track || target == null)
        {
            ClearLook(creature);
            return false;
        }

        // A refused target leaves any existing look untouched. Range runs from the creature's
        // position to the target's client position, and the object must still be the one
        // registered under its id.
        if (target.Destroyed || Get<GameObject>(target.Id) != target
            || Vector3.Distance(creature.Position, target.ClientPosition) > range)
        {
            return false;
        }

        creature.Presentation.HeadLookTarget = target;
        creature.Presentation.HeadLookRange = range;
        // The serial advances on every new target and every clear, so readers can tell that the
        // look changed even when the same object is chosen again.
        creature.Presentation.HeadLookSerial++;
        if (Trace || TraceFollowers)
        {
            // The one line per sweep 459's trust depends on (t.md 20): a target that is destroyed,
            // left, unmapped, or out of range is refused here, whatever sent it.
            Log($"[look] {creature} looks at {target} (within {range} m)");
        }

        return true;
    }

    /// <summary>The original's two-argument <c>SetHeadLookTarget</c> with zero range (r4149_3c80).</summary>
    public void ClearHeadLook(CreatureObject creature) => SetHeadLookTarget(creature, null, 0f);

    /// <summary>The clearing half, used by <see cref="ClearHeadLook"/> and by the range sweep.</summary>
    private void ClearLook(CreatureObject creature)
    {
        if (creature.Presentation.HeadLookTarget != null && (Trace || TraceFollowers))
        {
            Log($"[look] {creature} stops looking at {creature.Presentation.HeadLookTarget}");
        }

        creature.Presentation.HeadLookTarget = null;
        creature.Presentation.HeadLookSerial++;
    }

    /// <summary>
    /// How close anyone must stand to the named character for the leader to watch him
    /// (head-tracking.md 13.3). Beyond it the target is cleared and the head relaxes
    /// within 0.5 s; the dialogue's own <c>addStart</c> range, which is what bounds how
    /// far a shot's subject can be, is unrelated to this figure.
    /// </summary>
    public void LeaderTargetNotified(GameObject target)
    {
        if (Leader is { } leader)
        {
            // A target beyond 10 m is refused, and the leader's current look stays.
            SetHeadLookTarget(leader, target, 10f);
        }
    }

    /// <summary>
    /// The world's dialogue locks, the familiar's onto the conversation host's. A setter
    /// for the few callers that wire a fresh catalogue in; <see cref="AllocateConversationId"/>
    /// releases the finished conversation's locks itself.
    /// </summary>
    public DialogLocks DialogLocks
    {
        get => Conversations.DialogLocks;
        set
        {
            Conversations.DialogLocks = value;
            // The new catalogue is installed first; each lock that lapsed on the visit is then
            // logged.
            foreach ((var lost, var lostObj) in value.BeginVisit(this))
            {
                Log($"[look] {lost} dialogue lock on {lostObj} lapses with its module "
                    + "(the original's stale id could lock another object: head-tracking.md 8)");
            }
        }
    }

    /// <summary>The conversation host's property, under this surface's spelling.</summary>
    public uint OriginalPlayerId
    {
        get => Conversations.OriginalPlayerId;
        set => Conversations.OriginalPlayerId = value;
    }

    /// <summary>
    /// What a dialogue lock and its guard identify the party's player character by
    /// (head-tracking.md 8): the original player's id. Null — nothing — for any other object,
    /// and while the player character is swapped out.
    /// </summary>
    private uint? LockId(GameObject obj)
    {
        // Only the un-swapped player gets an id; every other object is keyed by the object alone.
        if (obj != Player || Party.PlayerSwappedOut)
        {
            return null;
        }

        return OriginalPlayerId;
    }

    /// <summary>
    /// <c>SetLockOrientationInDialog</c> on an object, its id standing in where the argument
    /// is an entity (head-tracking.md 15): the on/off verbs' keys. TSL-only ('tslfunc.md' 00000004).
    /// </summary>
    public void SetLockOrientationInDialog(GameObject obj, bool locked)
    {
        SetDialogLock(DialogLock.Orientation, obj, locked);
    }

    /// <summary>
    /// The head-following half (head-tracking.md 13.3). Locking a creature also ends its head
    /// tracking outright, so nothing it watches survives a lock.
    /// </summary>
    public void SetLockHeadFollowInDialog(GameObject obj, bool locked)
    {
        SetDialogLock(DialogLock.HeadFollow, obj, locked);
        if (locked && obj is CreatureObject creature)
        {
            ClearHeadLook(creature);
        }
    }

    // The conversation a lock raised now belongs to: the running one, while it has neither
    // ended nor begun finishing (head-tracking.md 16).
    private Conversation? ConversationMakingLocks
    {
        get
        {
            var running = Conversation;
            return running is { Ended: false, Finishing: false } ? running : null;
        }
    }

    // A lock raised by a line of the conversation carries its id, which 96b3f00 deducts from the
    // global when the record completes (head-tracking.md 16). The record completes a frame or more
    // after the node ends, so a StopConversation in that window releases it first
    // (head-tracking.md 17).
    private void SetDialogLock(DialogLock list, GameObject obj, bool locked)
    {
        // Objects other than the un-swapped player are keyed by the object alone and are never
        // tied to a conversation.
        if (LockId(obj) is not { } playerId)
        {
            Conversations.DialogLocks.Set(list, obj, null, locked);
            return;
        }

        if (!locked)
        {
            // Unlocking drops every record of this list for the player id, whichever conversation
            // raised it.
            Conversations.ConversationPlayerLocks.RemoveAll(e => e.Item2 == list && e.Item3 == playerId);
        }
        else if (ConversationMakingLocks is { } conversation
            && !Conversations.DialogLocks.Contains(list, obj, playerId))
        {
            Conversations.ConversationPlayerLocks.Add((conversation, list, playerId));
        }

        Conversations.DialogLocks.Set(list, obj, playerId, locked);
    }

    /// <summary>
    /// Releases the player-character locks a conversation holds (<c>half-locks.md</c> 13.3), or
    /// every conversation's when none is named (head-tracking.md 17).
    /// </summary>
    private void ReleaseConversationPlayerLocks(Conversation? conversation)
    {
        // Walks backwards so that RemoveAt does not skip the entry after a removed one.
        for (int i = Conversations.ConversationPlayerLocks.Count - 1; i >= 0; i--)
        {
            var (raised, list, playerId) = Conversations.ConversationPlayerLocks[i];
            // Matching is by reference, and a null conversation matches every record.
            if (conversation != null && !ReferenceEquals(raised, conversation))
            {
                continue;
            }

            Conversations.ConversationPlayerLocks.RemoveAt(i);
            Conversations.DialogLocks.SetPlayer(list, playerId, false);
            Log($"[look] {list} dialogue lock on the player character released with "
                + $"'{raised.ResRef}' (docs/feature-ideas.md \"TSL: the player character's lock from a_pcmapjump\")");
        }
    }

    /// <summary>
    /// What the original's guard answers (head-tracking.md 8): yes unless an entry names the
    /// object. The id an entry holds is this module's, so one outlived by its module is reused.
    /// </summary>
    public bool CanTurnInDialog(GameObject obj) => !Conversations.DialogLocks.Contains(DialogLock.Orientation, obj, LockId(obj));

    /// <summary>What the original's head-tracking guard answers (head-tracking.md 8).</summary>
    public bool CanHeadFollowInDialog(GameObject obj) => !Conversations.DialogLocks.Contains(DialogLock.HeadFollow, obj, LockId(obj));

    /// <summary>
    /// A set-down that turns the creature the way it is going takes its follow artefacts along
    /// with the facing (<c>follow.md</c> 16): a follower's occupied entry is made to look the new way.
    /// </summary>
    public void SnapFacing(CreatureObject creature, float facing)
    {
        creature.SnapFacing(facing);
        if (creature.Actions.First?.Value is FollowLeaderAction)
        {
            var entry = Following.EntryOf(creature);
            if (entry != null && entry.Occupied)
            {
                // The same facing-to-vector rule as elsewhere: facing 0 gives (0,1), and π/2 gives
                // (-1,0).
                entry.Look = new Vector2(-MathF.Sin(facing), MathF.Cos(facing));
            }
        }
    }

    /// <summary>
    /// What a dialogue's camera shot makes a speaker do with his body
    /// (<c>dialogue-movement.md</c>, <c>dialogue_movement.py</c>), and whether anything did.
    ///
    /// <para>
    /// <c>8005-09f0</c>'s condition is start happening, the camera shot of a line that has one:
    /// the second call of <c>ProcessCameraShot</c> (<c>74f330</c>), with the At the line's node,
    /// when the dialogue has not been repositioned (<c>79f2d0</c>) and the person active walks or
    /// runs beneath a player (<c>79f200</c>). Only the one the line is spoken on is made to move.
    /// </para>
    /// </summary>
    public bool TurnForDialogueShot(GameObject who, GameObject partner)
    {
        if (who is not CreatureObject speaker || who == partner
            || !CanTurnInDialog(who) || speaker.WalkRate <= 0f)
        {
            return false;
        }

        // ++++++++++::TurnInDialog (8005-24b0): its vector is the person positions minus the
        // player position, with the target below intact (dialogue_movement.py 13), whatever
        // of it the guard that follows turns away. The creature's own height is never in it.
        var towardPartner = partner.ClientPosition - speaker.Position;
        // A squared length under 1e-12 means under 1e-6 m, too short to normalize.
        if (towardPartner.LengthSquared() < 1e-12f)
        {
            return false;
        }

        var wanted = Vector3.Normalize(towardPartner);
        var facing = Following.ShownFacing(speaker);
        var direction =
            new Vector3(-MathF.Sin(facing), MathF.Cos(facing), 0);
        bool head = CanHeadFollowInDialog(who);

        // A creature that may not head-track keeps its magnitude, which is what makes the next of
        // the two calls fail (dialogue_movement.py 13).
        var partial = head
            ? HeadLook.PartialFacing(direction, wanted, speaker.Presentation.HeadArc)
            : direction;

        // ::SetActor (9ba3-0) — the guard 08 describes, and the function's first effect — stops
        // the attack animation running in place... (dialogue_movement.py 13, questions 45)
        speaker.AttackTarget = null;
        bool tracking = head && SetHeadLookTarget(speaker, partner, 10f);

        // ...and then turns the creature by SetFacing. A facing that resolves to nothing is the
        // original's own failure, and no-zero turns to face nothing (facing.md 05).
        if (tracking)
        {
            // While the head is tracking, the body turns only the partial amount and the head
            // covers the rest.
            wanted = partial;
        }

        // A partner straight above or below leaves no flat heading, so there is no turn. Any head
        // target set above is kept.
        if (wanted.X == 0 && wanted.Y == 0)
        {
            return false;
        }

        float angle = GameGeometry.FacingOf(wanted);
        speaker.SnapFacing(angle);
        if (Trace || TraceFollowers)
        {
            // Radians to degrees: π/2 logs as 90.0°.
            Log($"[look] dialogue shot: {speaker} turns to {angle * 180 / MathF.PI:0.0}° "
                + $"({(tracking ? "head follows" : "full turn")}) toward {partner}");
        }

        return true;
    }

    /// <summary>
    /// A creature asking for an idling animation, whose row is held over until the running
    /// animation comes to an end (see <see cref="IdleState"/>). A creature who refuses the server's
    /// visual (below) refuses this too: the server never starts an idle on it.
    /// </summary>
    public void RequestIdle(CreatureObject creature, bool getIdle = false)
    {
        // A refused creature gets neither a server idle nor an idle request.
        if (RefusesServerAnimation(creature))
        {
            return;
        }

        SetServerIdle(creature, getIdle);

        int appearance = IdleRules.IdleAnimationId(this, creature);
        creature.IdleState.Request(appearance);
        // LoopRequested may empty the creature's queues when the idle is a different loop.
        LoopRequested(creature, appearance);
        // The running animation is stopped so the idle can show, except a stationary one-shot,
        // which plays on.
        if (creature.Animation != null && !creature.StationaryOneShotPlaying(this))
        {
            creature.PlayAnimation(null, loop: true);
        }

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {creature}: idle requested: {appearance}"
                + $"{(creature.Animation is { } under ? $" (under {under})" : "")}");
        }
    }

    /// <summary>
    /// The creature whose server visual the original holds still (<c>8884-20f7</c>): a dead one,
    /// one whose death has been applied, and a party member reading 0 hit points or less.
    /// </summary>
    internal bool RefusesServerAnimation(CreatureObject creature) =>
        creature.IsDead
        || creature.DeathApplied
        || (creature.CurrentHitPoints < 1 && IsPartyMember(creature)); // NPC death & the vuur stand (t.md 22)

    /// <summary>
    /// The idling animation the server will have running on a creature: the strongest state it holds,
    /// then its held pose, and otherwise the ready stance, in or out of combat
    /// (<see cref="IdleRules.StateIdleId"/>). This is the animation the 3841 original has at the far
    /// end of the hit-reaction overlay the moment that overlay's one-shot is cancelled and its
    /// <c>useloopactiononce</c> loop started (<c>war1_giant.md</c> 7b) — so it is also the one a queued
    /// one-shot that finds nothing to follow falls back to (<c>war1_giant.md</c> answer 3).
    /// </summary>
    internal static int ServerIdleId(CreatureObject creature)
    {
        // A creature without a world reads powers as false.
        bool powers = creature.World is { } owner && TslRules.Powers(owner.Data);

        // The highest state outranks the posture the script sits the creature in, and both
        // outrank the plain ready stance.
        return IdleRules.StateIdleId(creature.HighestState, powers)
            ?? IdleRules.StateIdleId(creature.HeldPoseState, powers)
            ?? (creature.InCombat ? 10001 : 10000);
    }

    /// <summary>
    /// The animation an operation names, returned as the one it is played under: the two ready
    /// stances, 10000 and 10001, resolve to the idling animation the server will have running
    /// (<see cref="ServerIdleId"/>). Every other id keeps the animation it names.
    /// </summary>
    internal static int ResolvedAnimation(CreatureObject creature, int id)
    {
        // For example, 10000 requested on a stateless creature in combat resolves to 10001.
        return id is 10000 or 10001
            ? ServerIdleId(creature)
            : id;
    }

    /// <summary>
    /// <see cref="ServerIdleId"/> set on the creature — the one property the model resolver reads on
    /// the server's behalf, as the original's resolver reads the creature's own combat state
    /// (<c>piece.md</c> 12).
    /// </summary>
    internal void SetServerIdle(CreatureObject creature, bool getIdle = false)
    {
        // A refused creature keeps whatever ServerAnimation it last had.
        if (!RefusesServerAnimation(creature))
        {
            creature.ServerAnimation = getIdle
                ? IdleRules.IdleAnimationId(this, creature)
                : ServerIdleId(creature);
        }
    }

    /// <summary>
    /// Whether creatures move the way the original's runs do
    /// (<c>9ba3-05e1</c> and <c>09f0-59c</c>).
    /// </summary>
    public bool CombatMovement { get; set; }

    /// <summary>
    /// The option's off switch: nothing else.
    /// </summary>
    public static bool LoadCombatMovement(GameOptions options) => options.Game.CombatMovement;

    /// <summary>
    /// Queues a one-shot animation until the creature is showing a looping
    /// animation, because only a looping animation can play over another
    /// without the game replacing it.
    /// </summary>
    internal void QueueOneShot(
        CreatureObject creature, string clip, int id, bool overlay = false, bool overOwnLoop = false)
    {
        // The queue time is stamped for the lateness figure and for the same-frame repeat check.
        creature.QueuedOneShots.Enqueue(new QueuedOneShot(clip, id, Time, overlay, overOwnLoop));
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {creature}: {clip} queued until a looping clip shows"
                + $"{(creature.Animation is { } under ? $" (under {under})" : "")}");
        }
    }

    /// <summary>
    /// Queues an animation given as the state it represents, which is how every
    /// caller says it: behaviour knows a creature became Dying, not which clip
    /// that is called on the creature's model. A clip the creature does not know
    /// is not queued.
    /// </summary>
    internal void QueueStateOneShot(CreatureObject creature, int id)
    {
        // Unknown clips and creatures held by an animated cut queue nothing.
        string? clip = CombatRules.Clip(this, creature, id);
        if (clip == null || !CreatureHasAnimation.Invoke(creature, clip) || creature.HeldByAnimatedCut)
        {
            return;
        }

        // The same hit's wave, passing from the last early shot into its first on-impact shot
        // (t.md 23.4): both ask for the creature's reaction in the very same frame, so the
        // second one is the first one repeated.
        foreach (var queued in creature.QueuedOneShots)
        {
            // Exact time equality means only a request made in the same frame is treated as a
            // repeat.
            if (queued.Id == id && queued.At == Time)
            {
                return;
            }
        }

        // Over the creature's own loop, which is the loop this pending clip is already playing:
        // its clearcombat ended no loop (t.md 24.3), so the reaction plays over the running combat
        // idle, as the engine plays 1601 and 1602 over 1600 the instant it wants a reaction
        // (answers.md 32).
        QueueOneShot(creature, clip, id, overOwnLoop: true);
    }

    private void UpdateQueuedOneShots(CreatureObject creature)
    {
        var queue = creature.QueuedOneShots;
        if (queue.Count == 0)
        {
            return;
        }

        // Death clears the whole queue rather than leaving entries to wait.
        if (creature.IsDead || creature.DeathApplied)
        {
            queue.Clear();
            return;
        }

        // 0x005388b0: the queue is checked only while ShowingLoopActiOnce, so a one-shot
        // queued behind a non-combat loop waits until the engine swaps in a combat idle.
        if (!CombatRules.ShowsLoopingClip(this, creature))
        {
            return;
        }

        // One entry is taken per call. An entry dropped below is already dequeued and is lost.
        var (clip, id, at, overlay, overOwnLoop) = queue.Dequeue();
        // A clip that finds the creature already animating has nothing coherent left to play,
        // unless it was queued to play over the creature's own loop.
        if (creature.Animation != null && !overOwnLoop)
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {creature}: queued {clip} dropped over its own loop {creature.Animation}");
            }

            return;
        }

        float full = CreatureAnimationLength(creature, clip);
        // This is the time left of the clip, never below 0.05 s. A 1.2 s clip queued 0.5 s ago
        // plays for 0.7 s; one queued 2 s ago plays for 0.05 s.
        float plays = MathF.Max(full - (float)(Time - at), 0.05f);

        // An overlay flourish plays over a loop and carries its own timer
        // (awaiting_player.md 13). A replacement takes the creature's time in the
        // engine's rate-over-duration form instead (awaiting_player.md 16.1): the
        // clip's node stays on its own timetable and is stretched, never cut off.
        bool wasOverlay = overlay || CombatRules.IsOverlayRow(this, clip);
        // There are three paths. An explicit overlay uses its own timer. An overlay row plays over
        // the running loop. Anything else replaces the animation at a stretched rate.
        if (overlay)
        {
            PlayQueuedOverlay(creature, clip, id, plays);
        }
        else if (wasOverlay)
        {
            // A hit reaction that found its creature alive (t.md 24.4): a one-shot overlay over
            // whatever plays now, the creature's combat idle loop, running through its own timer.
            creature.PlayAnimation(clip, loop: false, overlay: true, duration: plays, id: id, fromClient: true);
            // The flinch is only cut when the clip actually took over.
            if (creature.Animation == clip)
            {
                if (CutFlinchOverlay(creature, clip, plays) is { } flinch)
                {
                    creature.CutOverlayAfter(flinch);
                }
            }
        }
        else
        {
            // The clip is sped up to fit the remaining time. 1.2 s over 0.7 s gives a rate of
            // about 1.71; a clip of zero or unknown length plays at 1.
            float rate = full > 0 ? full / plays : 1f;
            creature.PlayAnimation(clip, loop: false, rate: rate, duration: plays, id: id, fromClient: true);

            if (CastSounds.IsConjureClip(id) && creature.Actions.First?.Value is CastSpellAction conjuring)
            {
                // The effect this attempt caused is recorded, not the send's outcome: it is the queued
                // flourish that started the timelines and so ended any earlier cast (conjure.md 15).
                NoteCastClip(creature, id, conjuring.Cast.Spell);
            }
        }

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {creature}: queued {clip} starts "
                + $"({Time - at:0.000}s late, {plays:0.000}s"
                + $"{(overlay || wasOverlay ? "" : $" at {creature.AnimationRate:0.00}x")})");
        }
    }

    /// <summary>
    /// Records a looping animation's request the way <c>HandleBodyAnimationFromBody</c> does before
    /// anything else in it (<c>8005-0340</c>): a request for a different loop empties the creature's
    /// queues, unless both the old and the new loop are 0 or 1.
    /// </summary>
    /// <remarks>
    /// The queue is emptied before any of the body animation's own variants is chosen, so the flag
    /// reads the request as it arrived: nothing the choice does changes which halves of the queue
    /// disappear.
    /// </remarks>
    /// <param name="clipKnown">
    /// The caller already knows the request is real, so the creature's clip for it is not looked up.
    /// Otherwise a request whose clip the creature does not have is ignored.
    /// </param>
    internal void LoopRequested(CreatureObject creature, int id, bool clipKnown = false)
    {
        int previous = creature.RememberedLoopId;
        if (previous == id || creature.HeldByAnimatedCut)
        {
            return;
        }

        // A request for a clip the creature lacks changes nothing, not even RememberedLoopId.
        if (!clipKnown
            && (CombatRules.Clip(this, creature, id) is not { } clip || !CreatureHasAnimation(creature, clip)))
        {
            return;
        }

        // The new loop is remembered before the flush, so a repeat of the same request returns
        // early at the top.
        creature.RememberedLoopId = id;
        // Switching between loops 0 and 1 keeps the queues; any other change empties them. For
        // example, 0 to 1 keeps them and 0 to 10000 flushes them.
        if (previous is not (0 or 1) || id is not (0 or 1))
        {
            FlushAnimationQueue(creature, id);
        }
    }

    private void FlushAnimationQueue(CreatureObject creature, int id)
    {
        int flourishes = creature.Presentation.QueuedFlourishes.Count;
        int shots = creature.QueuedOneShots.Count;
        // The trace and the clears run only when there is something to drop.
        if (flourishes > 0 || shots > 0 || creature.Presentation.QueuedFlinch != null)
        {
            if (Trace)
            {
                Log($"[trace] {Time:0.000}s {creature}: loop {id} empties the queue ({flourishes} flourish or draw, {shots} one-shot, flinch {creature.QueuedFlinch?.Clip ?? "none"})");
            }

            creature.Presentation.QueuedFlourishes.Clear();
            creature.QueuedOneShots.Clear();
            creature.Presentation.QueuedFlinch = null;
        }
    }

    /// <summary>
    /// What <c>CDelayedAnimation::EndWithoutRun</c> (<c>0x004827e0</c>) does to each kind of pending
    /// animation when an attack begins (their constructors have it called, <c>0x00482390</c>):
    /// the queued hand change (the draw) is dropped, every other flourish stays.
    /// <paramref name="swing"/> is whether the attack is a weapon swing, which is remembered for
    /// <see cref="AttackHoldsOffDraw"/>.
    /// </summary>
    internal void AttackEndsDraws(CreatureObject creature, bool swing)
    {
        // The serial and swing flag are recorded before the queue changes; AttackHoldsOffDraw
        // reads them.
        creature.DrawEndingSerial = creature.AnimationSerial;
        creature.DrawEndingSwing = swing;

        var queue = creature.Presentation.QueuedFlourishes;
        // Rotates the queue exactly Count times, so each entry is dequeued once. Every non-draw
        // goes back in at the end, which keeps the survivors in their original order.
        for (int i = queue.Count; i > 0; i--)
        {
            var queued = queue.Dequeue();
            if (queued.Item2 != HandChangeClipId)
            {
                queue.Enqueue(queued);
            }
            else if (Trace)
            {
                Log($"[trace] {Time:0.000}s {creature}: queued draw cancelled by the {(swing ? "swing" : "reaction")}");
            }
        }
    }

    /// <summary>
    /// Whether the held-weapon change still standing in a creature's queue cannot play yet: the
    /// attack that would have ended it has announced itself from a model that is running one of
    /// its swings. Decides nothing once the swing is over, so whether it ran at all has already
    /// shown: the running clip is the one it played and this rule is mute.
    /// </summary>
    private bool AttackHoldsOffDraw(CreatureObject creature)
    {
        if (creature is { ShowsDrawEndingClip: true, Animation: { } running })
        {
            // An animation that started this very frame always holds the draw off.
            if (creature.AnimationStarted == Time)
            {
                return true;
            }

            // Elapsed time is measured one 30 fps frame ahead (about 0.033 s). A swing started 0.5
            // s ago with a 0.55 s duration gives 0.533 < 0.55, so the draw is still held off. Only
            // swings hold it; a reaction never does.
            double elapsed = Time + (double)(1f / 30) - creature.AnimationStarted;
            return creature.DrawEndingSwing
                && elapsed < (creature.AnimationDuration ?? CreatureAnimationLength(creature, running));
        }

        return false;
    }

    /// <summary>
    /// Drops the clips waiting to play once the current animation reaches its end: the original's
    /// <c>EndWaitingAnimations</c> at the top of every motion change.
    /// </summary>
    internal static void ClearQueuedOneShots(CreatureObject creature)
    {
        creature.QueuedOneShots.Clear();
    }

    /// <summary>
    /// Whether <paramref name="mover"/> may bump <paramref name="other"/>
    /// (<c>follow.md</c> 13.3). The prompt and the original's <c>BumpOffToSide</c>
    /// answer the same question.
    /// </summary>
    public bool CanBumpCreature(CreatureObject mover, CreatureObject other) =>
        !DialogState && mover == Leader && other != mover && (IsPartyMember(other) || other.IsPuppet);

    /// <summary>
    /// <c>CActionMoveToObject::BumpOffToSide</c> (<c>0x0055d950</c>): a move that ends on its
    /// target with the edges of their personal-space circles touching turns into one in which
    /// the target runs out of the way rather than being walked into. Where it runs is decided
    /// by a safe-location search, and a run that would cross a closed door is not taken.
    /// A target that cannot run is set down where there is room instead
    /// (<c>follow.md</c> 13.3.1).
    /// </summary>
    public bool BumpCreature(CreatureObject mover, CreatureObject other, Vector2 start, Vector2 end)
    {
        if (!CanBumpCreature(mover, other))
        {
            return false;
        }

        // The point on the mover's route nearest the target, which the distances are
        // measured to (CActionMoveToObject::BumpOffToSide, `3841-the-giant.md` entry 8).
        var target = GameGeometry.Flat(other.Position);
        var hop = end - start;
        // Projects the target onto the whole line through start and end; the result is not clamped
        // to the segment. With start (0,0), end (4,0) and the target at (1,2), nearest is (1,0).
        var nearest = hop.LengthSquared() > 1e-12f
            ? start + (Vector2.Dot(target - start, hop) / hop.LengthSquared()) * hop
            : start;

        // The sum the ranges are tested against, the target's 0.1 and the mover's own
        // allowance both: bumping starts where the mover may no longer reach him.
        float gap = other.CreaturePersonalSpace + 0.1f + mover.CreaturePersonalSpace;

        // A target the mover has not quite reached stays on his side rather than being
        // pushed to the far one (`follow_moveonobject3.bic`, entry 99). A target already on
        // the line runs across it: there is no square with which to say what it sees of the move.
        var outward = target - nearest;
        // In the example above, outward (0,2) gives away (0,1) and a spot at (1,1). A target
        // exactly on the line goes to the left of the hop (-Y, X). With no hop at all, it goes
        // along +X.
        var away = outward.LengthSquared() > 1e-12f
            ? Vector2.Normalize(outward)
            : hop.LengthSquared() > 1e-12f ? Vector2.Normalize(new Vector2(-hop.Y, hop.X)) : Vector2.UnitX;
        var spot = nearest + away * gap;

        // The mover is stood at the nearest point of his route while the safe spot is searched,
        // so the fallback measures from there.
        var saved = mover.Position;
        // The mover is moved temporarily. The finally block restores the saved position on every
        // return path and on exceptions.
        mover.Position = new Vector3(nearest, saved.Z);
        try
        {
            var safe = new Vector3(spot, other.Position.Z);
            // The search radius is 5 m. A safe spot behind a closed door is refused.
            if (TrySafeLocation(safe, other.Size, other, 5f, out var world, false, null, null)
                && !DoorBetween(other, other.Position, world))
            {
                // A target that already has a move anywhere in its queue keeps it, but the bump
                // still counts as done and returns true.
                if (!HasMoveQueued(other))
                {
                    if (PlansRoundMines(other))
                    {
                        CollectMines(other, _bumpMines);
                        // When no spot off the mines is found, the safe spot stands.
                        world = SpotOffMines(other, world, _bumpMines) ?? world;
                        _bumpMines.Clear();
                    }

                    // Actions are cleared first, so the run becomes the only action.
                    ClearAllActions(other);
                    var move = new MoveAction(world, true, 0f);
                    var entry = Following.EntryOf(other);
                    // A straight single-point path is only given to followers behind the head of
                    // the line (Index > 0), and only when Line reports nothing in the way. The
                    // clearance is PersonalSpace less 0.1, floored at 0.
                    if (entry != null && entry.Index > 0
                        && Following.Line(other, other.Position, world, MathF.Max(0f, other.PersonalSpace - 0.1f), _noBumpBlockers) == 0)
                    {
                        move = new MoveAction(world, true, 0f) { GivenPath = [world] };
                    }

                    other.Actions.AddFirst(move);
                    other.AttackTarget = null;
                    if (Trace || TraceFollowers)
                    {
                        Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: runs to ({world.X:0.00}, {world.Y:0.00})");
                    }
                }
                else if (Trace || TraceFollowers)
                {
                    Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: already moving, left alone");
                }

                return true;
            }

            // The set-down is measured from the mover's true position (saved), although the mover
            // still stands at the nearest point during this call.
            if (SetDownSpot(mover, other, start, end, GameGeometry.Flat(saved)) is { } down)
            {
                var landing = down;
                if (PlansRoundMines(other))
                {
                    CollectMines(other, _bumpMines);
                    landing = SpotOffMines(other, landing, _bumpMines) ?? landing;
                    _bumpMines.Clear();
                }

                // The target is placed directly, without a move.
                other.Position = landing;
                other.Placed();

                // ::GetLocationNotWithinTargetDistance (its 0x00557400 result binding,
                // r4148_4c30): the one site that binds it, so the next place he is told to
                // match is measured from where he now stands.
                var member = Following.EntryOf(other);
                if (member is { Index: > 0 })
                {
                    // Zeroing T makes the follower's next matched place measure from where it was
                    // just put down.
                    member.T = Vector3.Zero;
                }

                if (Trace || TraceFollowers)
                {
                    Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: set down at ({landing.X:0.00}, {landing.Y:0.00})");
                }

                return true;
            }

            if (Trace || TraceFollowers)
            {
                Log($"[bump] t {Time:0.000} {mover.Tag} bumps {other.Tag}: no room");
            }

            // No run and no set-down means the target stays where it is.
            return false;
        }
        finally
        {
            mover.Position = saved;
        }
    }

    /// <summary>Whether any of the creature's actions is a move (action ids 1 and 17).</summary>
    private static bool HasMoveQueued(CreatureObject creature)
    {
        foreach (var action in creature.Actions)
        {
            // Any queued move counts, not only the first action.
            if (action.ActionId is 1 or 17)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a closed door of the walkmesh lies across the creature's straight run.</summary>
    private bool DoorBetween(CreatureObject creature, Vector3 from, Vector3 to) =>
        Walkmesh is { } walkmesh
        && walkmesh.DoorOnSegment(
            GameGeometry.Flat(from),
            GameGeometry.Flat(to),
            MathF.Min(from.Z, to.Z) - 0.1f,
            MathF.Max(from.Z, to.Z) + creature.Size.Height,
            creature.PersonalSpace);
}
