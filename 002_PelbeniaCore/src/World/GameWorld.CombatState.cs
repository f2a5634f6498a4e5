/*
 * Combat bookkeeping for the world, covering several linked jobs. It decides whether party members
 * are still fighting, which keeps combat mode on. It runs the leader's dead-target hold, switches
 * combat mode and combat state on and off, and spreads combat to nearby faction members. It also
 * drives the excited timer and battle music. Animation events become hit, parry, swing, body-fall
 * and pain sounds. Swings gathered during an update are sent or dropped by SendUnsentSwings, and
 * the grunts it queues are then played by PlayPendingGrunts. The dead-target timer fields, the
 * swing list with its open index, and the two grunt lists are world state shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// Whether a member is actually going at someone: an enemy focus, a locked door or placeable being
    /// bashed, a living attack or spell target, or an enemy about to attack. The hold works only while true.
    private bool Holds(CreatureObject member, bool isLeader)
    {
        // The checks run in order and the first one that passes holds; the focus is read once and
        // reused for the creature, door and placeable tests.
        GameObject focus = member.PartyFocus;
        // A creature focus counts only while it exists, is not the member itself and is an enemy
        // of the member.
        if (focus is CreatureObject other && !focus.Destroyed && !ReferenceEquals(other, member) && Factions.IsEnemy(this, other, member))
            return true;
        // Only the leader uses the dead-target hold; DeadTargetTimerRunning needs the flag set and
        // Time still before the end time.
        if (isLeader && DeadTargetTimerRunning)
            return true;
        // A locked door or placeable as focus counts only if Bashing finds the member actually
        // attacking it; just focusing a locked door does not hold.
        if ((focus is DoorObject door && !focus.Destroyed && door.Locked
                || focus is PlaceableObject placeable && !focus.Destroyed && placeable.Locked)
            && Bashing(member, focus))
            return true;
        // Living accepts creatures and situated objects; a null, destroyed or dead target fails.
        if (Living(member.AttemptedAttackTarget) || Living(member.AttemptedSpellTarget))
            return true;
        // A creature about to attack the member counts only while it exists, is alive and is
        // hostile to the member.
        if (member.GoingToBeAttackedBy is CreatureObject attacker && !attacker.Destroyed
            && !attacker.IsDead && Factions.IsEnemy(this, attacker, member))
            return true;
        // The last rule covers only the leader, using SwitchCombatHold (set by
        // CombatModeLeaderChanged) as long as FightingHostile still finds an enemy.
        return isLeader && member.SwitchCombatHold && FightingHostile(member) != null;
    }

    /// The living enemy a member is fighting, or null when the member is down or not engaged.
    internal CreatureObject? FightingHostile(CreatureObject member)
    {
        // A destroyed, dead or downed member is never fighting, even when enemies still target it.
        if (member.Destroyed || member.IsDead || IsDowned(member))
            return null;
        // The enemy wanting this member is taken first from GoingToBeAttackedBy; only when that is
        // not a living hostile is every object scanned.
        CreatureObject? wantedBy = LivingHostile(member.GoingToBeAttackedBy, member)
            // or any living enemy that has this one as its target:
            ?? AttackerOf(member);
        // Engagement is proven by an enemy wanting the member, the InCombat flag or any scheduled
        // attack.
        bool engaged = wantedBy != null || member.InCombat || member.ScheduledAttacks.Count > 0;
        // The whole action queue is scanned, not only its front, so an attack waiting behind other
        // actions still counts.
        foreach (ObjectAction action in member.Actions)                 // including one parked behind a `MoveAction`
            if (action is CombatRoundAction or AttackAction)
                engaged = true;
        // Without engagement the result is null, even with an enemy standing close.
        if (!engaged)
            return null;
        // Preference order: focus, attempted attack target, attack target, attempted spell target,
        // the enemy wanting the member, then the nearest enemy within 30. For example, an engaged
        // member whose focus has died but whose AttackTarget lives gets that AttackTarget.
        return LivingHostile(member.PartyFocus, member)
            ?? LivingHostile(member.AttemptedAttackTarget, member)
            ?? LivingHostile(member.AttackTarget, member)
            ?? LivingHostile(member.AttemptedSpellTarget, member)
            ?? wantedBy
            ?? NearestEnemy(member, 30f, null, null);
    }

    /// `obj` if it is a living creature other than `member` and hostile to it, else null.
    private CreatureObject? LivingHostile(GameObject? obj, CreatureObject member)
        => obj is CreatureObject creature && !obj.Destroyed && !creature.IsDead
            && !ReferenceEquals(creature, member) && Factions.IsEnemy(this, creature, member)
                ? creature : null;

    /// A living enemy whose attack target, attempted or current, is `member`.
    private CreatureObject? AttackerOf(CreatureObject member)
    {
        // A linear scan of all objects that returns the first match in enumeration order, not the
        // nearest one.
        foreach (GameObject obj in Objects)
            if (obj is CreatureObject attacker
                && (ReferenceEquals(attacker.AttemptedAttackTarget, member)
                    || ReferenceEquals(attacker.AttackTarget, member))
                && LivingHostile(attacker, member) != null)
                return attacker;
        return null;
    }

    /// <summary>
    /// Any object that is neither a creature nor a situated object counts as not living.
    /// </summary>
    private static bool Living(GameObject? target)
        => target is CreatureObject creature ? !target.Destroyed && !creature.IsDead
            : target is SituatedObject situated && !target.Destroyed && !situated.IsDead;

    /// Whether the member is attacking `target`: as its attack target, in a scheduled attack or in a
    /// queued attack action.
    private static bool Bashing(CreatureObject member, GameObject target)
    {
        // The direct attack targets are checked first, then the scheduled attacks, then queued
        // attack actions.
        if (ReferenceEquals(member.AttackTarget, target) || ReferenceEquals(member.AttemptedAttackTarget, target))
            return true;
        foreach (ScheduledAttack attack in member.ScheduledAttacks)
            if (ReferenceEquals(attack.Target, target))
                return true;
        foreach (ObjectAction action in member.Actions)
            if (action is AttackAction queued && ReferenceEquals(queued.Attack.Target, target))
                return true;
        return false;
    }

    /// Whether the leader keeps a focus that just went down rather than choose a new one. Only in
    /// combat mode, for a hostile candidate that is not itself the focus, and for at most 1.5 seconds.
    public bool HoldDeadTarget(GameObject? focus, bool focusIsCandidate, bool hostileCandidate)
    {
        // Every guard must pass: combat mode, a hostile candidate that is not the focus, and a
        // creature focus. Failing any one of them stops the timer, so the next hold starts fresh.
        if (!(InCombatMode && hostileCandidate && !focusIsCandidate) || focus is not CreatureObject creature)
        {
            StopDeadTargetTimer();
            return false;
        }
        bool downed = IsDeadOrDown(creature);
        // When no hold is running, one starts only if the focus is dead or down right now.
        if (!_deadTargetRunning)
        {
            if (!downed)                                                // only while the focus is really down
                return false;
            _deadTargetRunning = true;
            // For example, started at Time 10.0 with 1.5 seconds, the hold lasts while Time stays
            // below 11.5.
            _deadTargetTimerEnds = Time + DeadTargetSeconds;
            if (Trace)
                Log($"[trace] dead-target hold: {focus} from {Time:0.00} to {_deadTargetTimerEnds:0.00}");
            return true;
        }
        // A running hold ends at the end time or as soon as the focus is neither dead nor down;
        // either way the timer is cleared.
        if (Time >= _deadTargetTimerEnds || !downed)
        {
            if (Trace)
                Log($"[trace] dead-target hold ends at {Time:0.00} ({(downed ? "time out" : "a living focus")}: {focus})");
            StopDeadTargetTimer();
            return false;
        }
        return true;
    }

    private void StopDeadTargetTimer()
    {
        _deadTargetRunning = false;
        // Negative infinity as the end time keeps DeadTargetTimerRunning false even on its own.
        _deadTargetTimerEnds = double.NegativeInfinity;
    }

    /// Whether the dead-target hold is running.
    public bool DeadTargetTimerRuns(GameObject? focus)
        => DeadTargetTimerRunning;

    /// <summary>
    /// An expired hold already reads as not running here, before HoldDeadTarget is next called and
    /// clears the flag.
    /// </summary>
    private bool DeadTargetTimerRunning => _deadTargetRunning && Time < _deadTargetTimerEnds;

    /// Dead, or a party member left with less than 1 hit point.
    private bool IsDeadOrDown(CreatureObject creature)
        => !creature.Destroyed && (creature.IsDead
            || creature.CurrentHitPoints < 1 && IsPartyMember(creature));

    /// <summary>Whether the leader is in combat mode.</summary>
    public bool InCombatMode => Leader is { CombatMode: true };

    /// <summary>
    /// Any member can be switched on. The trace is written once per world and only for the leader.
    /// </summary>
    public void EnterCombatMode(CreatureObject member)
    {
        member.CombatMode = true;
        if (Trace && ReferenceEquals(member, Leader) && !_tracedCombatMode)
        {
            _tracedCombatMode = true;
            Log($"[trace] combat mode on: ordered against {member.AttemptedAttackTarget}");
        }
        // Runs after the flag is set. Because InCombatMode reads the leader, free look ends only
        // when the leader is in combat mode.
        EndFreeLookInCombatMode();
    }

    /// Combat mode ends free look.
    private void EndFreeLookInCombatMode()
    {
        // Only an open free-look view is ended.
        if (InCombatMode && _freeLook is { Up: true } view)
            view.End("combat mode");
    }

    /// Runs an order on a targeted object. Outside combat mode the scheduled attacks and the earlier
    /// actions are cleared, and an enemy creature as target switches combat mode on.
    public void UseTargetAction(CreatureObject leader, GameObject target, System.Action order)
    {
        // In combat mode the order runs as is: nothing is cleared and no mode change follows.
        if (leader.CombatMode)
        {
            order();
            return;
        }
        // Hostility is judged before the order runs, because the order may change the target or
        // the leader.
        bool switchesCombatMode = target is CreatureObject creature && !target.Destroyed
            && !ReferenceEquals(creature, leader) && Factions.IsEnemy(this, creature, leader);
        leader.ScheduledAttacks.Clear();
        // Actions are copied before the order runs, so the actions the order queues survive and
        // only those queued earlier are removed afterwards.
        List<ObjectAction>? earlier = leader.Actions.Count > 0 ? new List<ObjectAction>(leader.Actions) : null;
        order();
        // When the order switched combat mode on, the earlier actions and the forced destination
        // stay.
        if (leader.CombatMode)
            return;                                                     // the order itself entered combat mode
        if (switchesCombatMode)
            EnterCombatMode(leader);
        // Removal goes by the saved entries, so an earlier action no longer queued is simply not
        // found.
        if (earlier != null)
            foreach (ObjectAction action in earlier)
                leader.Actions.Remove(action);
        leader.ForcedDestination = null;                                // the old path no longer applies
        if (Trace)
            Log($"[trace] {leader}: target action on {target}{(switchesCombatMode ? " turned combat mode on" : "")}, {earlier?.Count ?? 0} earlier actions cleared");
    }

    /// A new party leader focuses their attack target; combat mode is switched on and held while the
    /// leader is still fighting.
    private void CombatModeLeaderChanged(CreatureObject leader)
    {
        // The focus may become null when the new leader has no attack target.
        leader.PartyFocus = leader.AttackTarget;
        StopDeadTargetTimer();                                          // a dead target is not carried over
        // FightingHostile decides whether combat mode is kept. SwitchCombatHold then lets Holds
        // keep it for as long as the leader keeps fighting.
        CreatureObject? hostile = FightingHostile(leader);
        if (hostile != null)
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s leader switch: {leader} is fighting {hostile}: combat mode {(leader.CombatMode ? "kept" : "on")}");
            if (!leader.CombatMode)
                EnterCombatMode(leader);
            leader.SwitchCombatHold = true;
            return;
        }
        leader.SwitchCombatHold = false;
    }

    private static bool ResetsCombatScriptTimer(ObjectAction action)
        => action is AttackAction or ItemCastAction or CastSpellAction;

    /// <summary>
    /// Only attacks and spell or item casts reset the timer. The reset flag makes the next update
    /// skip its countdown.
    /// </summary>
    private void NoteCombatScriptAction(CreatureObject creature, ObjectAction action)
    {
        if (!ResetsCombatScriptTimer(action))
            return;
        creature.CombatScriptTimerMs = 3000f;
        creature.CombatScriptTimerReset = true;
    }

    /// Counts down the combat script timer; when it runs out, the end-of-round script fires.
    private void UpdateCombatScriptTimer(CreatureObject creature)
    {
        // The reset flag is consumed every update, even when the early return below follows.
        bool reset = creature.CombatScriptTimerReset;
        creature.CombatScriptTimerReset = false;
        // A creature out of combat keeps its timer only while PartyHealKeepsAiRunning says so.
        if (creature.Destroyed || !creature.InCombat && !PartyHealKeepsAiRunning(creature))
            return;
        // No countdown in the update right after a reset, nor while JoinApproach is set. For
        // example, 3000 ms at a 500 ms step reaches 0 after six counted updates.
        if (!reset && creature.JoinApproach == null)
            creature.CombatScriptTimerMs -= creature.Round.StepMs;
        // The script fires once the timer falls below 1 ms; it is reloaded to 3000 first, so a
        // dead creature only restarts its countdown.
        if (creature.CombatScriptTimerMs >= 1f)
            return;
        creature.CombatScriptTimerMs = 3000f;
        if (creature.IsDead)
            return;
        if (Trace)
            Log($"[trace] {Time:0.000}s combat script timer runs OnEndCombatRound: {creature}");
        // FireEvent is given the event name ScriptEndRound and no extra object.
        FireEvent(creature, "ScriptEndRound", null);
    }

    public void CreatureAnimationEvent(CreatureObject creature, string name)
    {
        // A destroyed creature gets animation events only if it is dead.
        if (creature.Destroyed && !creature.IsDead)
            return;
        if (Trace)
            Log($"[trace] {Time:0.00}s event {name} on {creature} ({creature.Animation ?? "idle/move"})");
        // Named events are tested in order and the first match handles the event and returns; any
        // other name may be a swing sound.
        if (AnimationEventNames.Is(name, "hit"))
        {
            HitEvent(creature);
            return;
        }
        if (AnimationEventNames.Is(name, "snd_hitground"))
        {
            BodyFall(creature);
            return;
        }
        if (AnimationEventNames.Is(name, "snd_footstep"))
        {
            Footstep(creature);
            return;
        }
        if (AnimationEventNames.Is(name, "contact"))
        {
            ContactSpark(creature);
            return;
        }
        // SwingColumns gives the candidate columns for the event name, or null. One column is
        // chosen by CrtRand modulo their count, the row comes from SwingRow, and the sound plays
        // 1.5 above the creature.
        string[]? sounds = CombatSoundRules.SwingColumns(name);
        if (sounds != null)
            PlaySoundAt(
                Data.Get2DA("weaponsounds").GetString(CombatSoundRules.SwingRow(this, creature), sounds[BasicFunctions.CrtRand(Random) % sounds.Length]),
                creature.Position + new Vector3(0f, 0f, 1.5f), SoundGroup.Combat, creature, name);
    }

    /// The strike frame of the melee attack clip currently shown: the hit sound and reactions, or the
    /// parry sound.
    private void HitEvent(CreatureObject attacker)
    {
        // A hit event counts only for the melee clip still on show: its target exists and the
        // attacker's animation equals the attack's clip, ignoring case. A stale event does
        // nothing.
        ClipAttack? current = attacker.ClipAttack;
        if (current == null || current.Ranged || current.Target.Destroyed
            || !string.Equals(attacker.Animation, current.Clip, StringComparison.OrdinalIgnoreCase))
            return;
        Vector3 origin = attacker.Position + new Vector3(0f, 0f, 1.5f);
        int swingRow = CombatSoundRules.HitRow(this, attacker, current.WeaponAttackType);
        // These result codes count as a strike; any other result can at most give a parry.
        bool struck = current.Result is 1 or 2 or 3 or 5;
        if (struck)
        {
            // The column is the target's material name plus "0" or "1", picked by CrtRand. Without
            // a material there is no hit sound.
            string? pain = CombatSoundRules.TargetMaterial(this, current.Target);
            if (pain != null)
                PlaySoundAt(
                    Data.Get2DA("weaponsounds").GetString(swingRow,
                        pain + (BasicFunctions.CrtRand(Random) % 2).ToString()),
                    origin, SoundGroup.Combat, attacker, "hit");
            // The flinch, pain line and hit visual run even when no hit sound was found.
            HitFlinch(current);
            PainLine(current);
            HitVisual(attacker, current);
            return;
        }
        // The parry sound plays only for these two results against a creature that shows a parry
        // clip, and the attack is then aborted.
        if (current.Result is 4 or 8 && current.Target is CreatureObject parrier
            && CombatSoundRules.ShowsParryClip(this, parrier))
        {
            PlaySoundAt(Data.Get2DA("weaponsounds").GetString(swingRow,
                CombatSoundRules.ParryColumns[BasicFunctions.CrtRand(Random) % 2]), origin, SoundGroup.Combat, attacker, "parry");
            AbortOnParry(attacker);
        }
    }

    /// A body hits the floor: the sound for the material of the ground under it.
    private void BodyFall(CreatureObject creature)
    {
        // The column comes from the surface under the creature and the row from its sound
        // appearance; if either is missing, nothing plays.
        string? column = CombatSoundRules.BodyFallColumn(CombatSoundRules.SurfaceMaterialAt(this, creature.Position));
        if (column == null || CombatSoundRules.SoundAppearance(this, creature) is not int row)
            return;
        PlaySoundAt(Data.Get2DA("appearancesndset").GetString(row, column), creature.Position, SoundGroup.Unmaskable, creature, column);
    }

    internal void DeathVisual(CreatureObject creature)
    {
        // DeathVisual returns a pair, or null when the creature has no death visual.
        if (CombatSoundRules.DeathVisual(this, creature) is not { } visual)
            return;
        if (Trace)
            Log($"[trace] {Time:0.00}s death visual {visual.Item1} at {visual.Item2} of {creature}");
        RaiseVisualEffect(new VisualEffectPlayed(0L, visual.Item1, creature, creature.Position, false, null, 0, false, visual.Item2, false, null, null));
    }

    /// A pain sound from a creature that was hit and survived: always for the leader, else one time in five.
    private void PainLine(ClipAttack attack)
    {
        // No pain sound for a non-creature target, a target at 0 or fewer hit points, or a killing
        // blow.
        if (attack.Target is not CreatureObject target || target.CurrentHitPoints <= 0 || attack.KillingBlow)
            return;
        if (ReferenceEquals(target, Leader) || Rand(5) == 0)
            PlaySoundSet(target, 13 + Rand(2), SoundSetSource.Client);
    }

    internal void AttackStartSounds(CreatureObject attacker, GameObject target, bool ranged, bool rolledCritical)
    {
        // The critical sound is skipped for plot targets, and during dialog when the attacker is a
        // party member.
        if (rolledCritical && !IsPlotTarget(target) && (!DialogState || !IsPartyMember(attacker)))
            PlaySoundSet(attacker, 17, SoundSetSource.Server);
        // Ranged attacks leave no swing record, so they never grunt.
        if (ranged)
            return;
        // If this attacker has a swing opened by BeginUnsentSwing and not yet sealed, the grunt is
        // marked on that record instead of adding a second one.
        if (_startingSwing >= 0 && ReferenceEquals(_unsentSwings[_startingSwing].Attacker, attacker))
        {
            UnsentSwing swing = _unsentSwings[_startingSwing];
            swing.Grunt = true;
            _unsentSwings[_startingSwing] = swing;
            return;
        }
        // Otherwise a grunt-only record is added, stamped with the attacker's current animation
        // serial.
        _unsentSwings.Add(new UnsentSwing(attacker, attacker.AnimationSerial, true, false, 0, 0, false, false));
    }

    /// <summary>
    /// Opens a visual record with serial 0. Its index becomes _startingSwing until SealUnsentSwing
    /// stamps the serial and closes it.
    /// </summary>
    private int BeginUnsentSwing(CreatureObject attacker, int feat, int weaponClass, bool ranged)
    {
        _unsentSwings.Add(new UnsentSwing(attacker, 0, false, true, feat, weaponClass, ranged, false));
        return _startingSwing = _unsentSwings.Count - 1;
    }

    private void SealUnsentSwing(int index, bool ended = false)
    {
        UnsentSwing swing = _unsentSwings[index];
        // Stamping at seal time means the swing is sent only if the animation serial is unchanged
        // when SendUnsentSwings runs.
        swing.Serial = swing.Attacker.AnimationSerial;
        swing.Ended = ended;
        _unsentSwings[index] = swing;
        _startingSwing = -1;
    }

    /// <summary>
    /// Marks every record of the creature as ended except the still-open one, so those records are
    /// dropped when sending.
    /// </summary>
    private void EndUnsentSwings(CreatureObject creature)
    {
        for (int i = 0; i < _unsentSwings.Count; i++)
        {
            if (i == _startingSwing || !ReferenceEquals(_unsentSwings[i].Attacker, creature))
                continue;
            UnsentSwing swing = _unsentSwings[i];
            swing.Ended = true;
            _unsentSwings[i] = swing;
        }
    }

    /// Sends the swings of this update whose clip is still the one they started: the special attack
    /// visual, and a grunt queued for playing.
    private void SendUnsentSwings()
    {
        if (_unsentSwings.Count == 0)
            return;
        for (int i = 0; i < _unsentSwings.Count; i++)
        {
            UnsentSwing swing = _unsentSwings[i];
            if (swing.Attacker.Destroyed)
                continue;
            // A record that was ended, or whose attacker has started another animation since
            // stamping, is dropped without sound or visual.
            if (swing.Ended || swing.Attacker.AnimationSerial != swing.Serial)
            {
                if (Trace)
                    Log($"[trace] {Time:0.000}s {swing.Attacker}'s swing replaced in its update: never sent (no grunt, no special attack visual)");
                continue;
            }
            if (swing.Visual)
                PlaySpecialAttackVisual(swing.Attacker, swing.Feat, swing.WeaponClass, swing.Ranged);
            // Each attacker gets at most one pending grunt, however many swings it made.
            if (swing.Grunt && !_pendingGrunts.Contains(swing.Attacker))
                _pendingGrunts.Add(swing.Attacker);
        }
        // Records last one update: the list is emptied after each send, including records skipped
        // for destroyed attackers.
        _unsentSwings.Clear();
    }

    private static bool IsPlotTarget(GameObject target)
        => target is CreatureObject creature ? creature.Plot
            : target is SituatedObject situated && situated.Plot;

    /// Plays the queued grunts: always for the leader, else one time in five.
    private void PlayPendingGrunts()
    {
        // The lists are swapped so grunts queued while these play go into the other list. The
        // finally block empties the played list even if playback throws.
        if (_pendingGrunts.Count == 0)
            return;
        (_playingGrunts, _pendingGrunts) = (_pendingGrunts, _playingGrunts);
        try
        {
            for (int i = 0; i < _playingGrunts.Count; i++)
            {
                CreatureObject grunter = _playingGrunts[i];
                if (grunter.Destroyed || grunter.IsDead)
                    continue;
                // For example, a non-leader passes only when Rand(5) returns 0.
                if (ReferenceEquals(grunter, Leader) || Rand(5) == 0)
                    PlaySoundSet(grunter, 10 + Rand(3), SoundSetSource.Client);
            }
        }
        finally
        {
            _playingGrunts.Clear();
        }
    }

    public void SetCombatState(CreatureObject creature, bool on, int mode, bool fake = false)
    {
        // Creatures of this faction never enter combat state; the request is turned into an off
        // request.
        if (on && Factions.FactionOf(this, creature) == 5)
            on = false;
        // FakeCombat is set only when the state is on and fake was asked for, and it is cleared
        // otherwise.
        creature.FakeCombat = on & fake;
        // Switching off clears every target, the scheduled attacks and the round data, and ends a
        // started round.
        if (!on)
        {
            if (Trace && creature.InCombat)
                Log($"[trace] {Time:0.00}s combat state of {creature}: off");
            creature.InCombat = false;
            creature.InCombatSeconds = 0f;
            creature.AttackTarget = null;
            creature.AttemptedAttackTarget = null;
            creature.AttemptedSpellTarget = null;
            creature.LastHostileTarget = null;
            creature.LastHostileActor = null;
            creature.ScheduledAttacks.Clear();
            creature.Round.PendingHits.Clear();
            creature.Round.CurrentResult = null;
            creature.Round.AttackRecord = null;
            creature.LastAttackTarget = null;
            if (creature.Round.Started)
                EndRound(creature, false);
            creature.ResetLastRoundData();
            return;
        }
        // A battle cry plays only when entering combat fresh with mode 1.
        if (!creature.InCombat && mode == 1)
            BattleCryOnCombatEntry(creature);
        EnterCombatState(creature, mode);
    }

    /// <summary>
    /// Enabling enters fake combat with mode 2 unless the creature is already in mode 1 combat.
    /// Disabling leaves only mode 2 combat, so real combat is never ended here.
    /// </summary>
    public void SetFakeCombatState(CreatureObject creature, bool enable)
    {
        if (enable)
        {
            if (!creature.InCombat || creature.CombatStateMode != 1)
                SetCombatState(creature, true, 2, true);
        }
        else if (creature.InCombat && creature.CombatStateMode == 2)
            SetCombatState(creature, false, 2);
    }

    private void EnterCombatState(CreatureObject creature, int mode)
    {
        // The head look is cleared only on the change into combat, not on repeated calls.
        if (!creature.InCombat)
        {
            ClearHeadLook(creature);
            if (Trace)
                Log($"[trace] {Time:0.00}s combat state of {creature}: on, mode {mode}");
        }
        creature.InCombat = true;
        // Every call refills InCombatSeconds to 8.
        creature.InCombatSeconds = 8f;
        // Mode 1 is kept: a later call with another mode does not replace it.
        if (creature.CombatStateMode != 1)
            creature.CombatStateMode = mode;
    }

    /// Puts `self` and the members of its faction in range that dislike `source` into combat state.
    public void SignalCombatToFaction(CreatureObject self, GameObject? source)
    {
        if (source == null || source.Destroyed)
            return;
        CreatureObject? attacker = source as CreatureObject;
        GameObject? attackTarget = attacker?.AttemptedAttackTarget;
        GameObject? spellTarget = attacker?.AttemptedSpellTarget;
        // Mode 1 goes to the creature the source is trying to attack or cast at, and mode 2 to all
        // others; a non-creature source gives mode 2 to all.
        int Mode(CreatureObject creature)
            => ReferenceEquals(attackTarget, creature) || ReferenceEquals(spellTarget, creature) ? 1 : 2;
        if (Trace)
            Log($"[trace] {Time:0.00}s {self} signals combat against {source}");
        // Self joins if it is the source or its reputation toward the source is 10 or less.
        if (ReferenceEquals(source, self) || Factions.Reputation(this, self, source) <= 10)
            SetCombatState(self, true, Mode(self));
        // A plot creature does not spread the signal to its faction.
        if (self.Plot)
            return;
        int faction = FactionIdOf(self);
        bool partyMember = IsPartyMember(self);
        // The faction members are collected before any state changes. Self belongs to its own
        // faction, so it is visited again and can also get the excited duration.
        _signalScratch.Clear();
        foreach (GameObject obj in Objects)
            if (obj is CreatureObject creature && !creature.Destroyed && FactionIdOf(creature) == faction)
                _signalScratch.Add(creature);
        foreach (CreatureObject member in _signalScratch)
        {
            // With ForceAlwaysUpdate on self, members join at any distance.
            if (!self.ForceAlwaysUpdate)
            {
                // A party member uses 30, anyone else the first perception range of the member.
                // Squared distances are compared, e.g. 30 becomes 900.
                float range = partyMember ? 30f : PerceptionRanges(member).Item1;
                if (Vector3.DistanceSquared(self.Position, member.Position) > range * range)
                    continue;
            }
            if (Factions.Reputation(this, member, source) <= 10)
            {
                SetCombatState(member, true, Mode(member));
                SetExcitedDuration(member, 1);
            }
        }
        _signalScratch.Clear();
    }

    internal void SetExcitedDuration(CreatureObject creature, int row)
    {
        // The duration is taken from the given row. A missing value, or one not longer than the
        // time left, changes nothing, so the timer only grows.
        if (Data.Get2DA("excitedduration").GetInt(row, "duration") is not int duration
            || (uint)duration <= creature.ExcitedMs)
            return;
        creature.ExcitedMs = (uint)duration;
        // Battle music starts only for the leader, when area music exists and an enemy is within
        // 30.
        if (ReferenceEquals(creature, Leader) && Music != null && NearestEnemy(creature, 30f, null, null) != null)
            SetBattlePlaying(true, "excited");
    }

    private void UpdateExcitedTimer(CreatureObject creature, uint elapsedMs)
    {
        if (creature.ExcitedMs == 0u)
            return;
        // For example, 1000 ms left and 300 elapsed leave 700; 1000 or more elapsed ends the
        // timer.
        if (elapsedMs < creature.ExcitedMs)
        {
            creature.ExcitedMs -= elapsedMs;
            return;
        }
        creature.ExcitedMs = 0u;
        // Only the leader's timer running out stops battle music; for others it ends silently.
        if (ReferenceEquals(creature, Leader) && Music != null)
        {
            SetBattlePlaying(false, "excited timer ran out");
            return;
        }
        if (Trace && Music is { BattleOn: true } && IsPartyMember(creature))
            Log($"[trace] {Time:0.00}s excited timer of {creature} ran out silently: {Leader} leads, battle music stays on");
    }

    internal void CarryExcitedTimer(CreatureObject? old, CreatureObject? next)
    {
        // Carrying only ever lengthens the next creature's timer.
        if (old == null || next == null || ReferenceEquals(old, next) || old.ExcitedMs <= next.ExcitedMs)
            return;
        if (Trace)
            Log($"[trace] {Time:0.00}s excited timer carried from {old} to {next}: {old.ExcitedMs} ms (was {next.ExcitedMs})");
        next.ExcitedMs = old.ExcitedMs;
    }

    public void SetBattlePlaying(bool on, string reason)
    {
        AreaMusic? music = Music;
        // Nothing happens without area music or when the music is already in the requested state.
        if (music == null || music.BattleOn == on)
            return;
        if (Trace)
            Log($"[trace] {Time:0.00}s battle music {(on ? "on" : "off")} ({reason})");
        if (on)
        {
            music.BattlePlay();
            return;
        }
        music.BattleStop();
    }

    internal bool AiIgnoresCutsceneFrozen => Data.Features.AiIgnoresCutsceneFrozen;

    public static bool IsCutsceneFrozen(CreatureObject creature)
    {
        // A commandable creature is never frozen. Otherwise the creature is frozen if it has a
        // SetState effect with these two int values.
        if (creature.Commandable)
            return false;
        foreach (Effect effect in creature.Effects)
            if (effect.Type == EffectTypes.SetState && effect.Ints[0] == 5 && effect.Ints[1] == 1)
                return true;
        return false;
    }

    /// <summary>
    /// A target is skipped only when the switch is on, the chooser is outside the party and the
    /// candidate is frozen.
    /// </summary>
    internal bool AiSkipsTarget(bool switchOn, GameObject chooser, CreatureObject candidate)
        => switchOn && !IsPartyMember(chooser) && IsCutsceneFrozen(candidate);

    public bool AiSkipsTarget(GameObject chooser, CreatureObject candidate)
        => AiSkipsTarget(AiIgnoresCutsceneFrozen, chooser, candidate);

    /// Makes every hostile creature outside the party forget `held`: scheduled attacks, queued attacks
    /// with the move leading to them, and its targets.
    internal void DropAiPicksOn(CreatureObject held)
    {
        foreach (GameObject obj in Objects)
        {
            // Only existing creatures outside the party that are enemies of the held creature are
            // cleared.
            if (obj is not CreatureObject picker || ReferenceEquals(picker, held) || picker.Destroyed
                || IsPartyMember(picker) || !Factions.IsEnemy(this, held, picker))
                continue;
            // The number of removed scheduled attacks is kept for the trace.
            int scheduled = picker.ScheduledAttacks.RemoveAll(attack => ReferenceEquals(attack.Target, held));
            bool queued = false;
            LinkedListNode<ObjectAction>? node = picker.Actions.First;
            while (node != null)
            {
                // The next node is saved first, because the current node, and possibly the one
                // before it, are removed.
                LinkedListNode<ObjectAction>? next = node.Next;
                if (node.Value is AttackAction attack && ReferenceEquals(attack.Attack.Target, held))
                {
                    // A MoveAction just before the attack is removed too, but only if it heads to
                    // the held creature's id.
                    if (node.Previous is { Value: MoveAction move } approach && move.TargetObject == held.Id)
                        picker.Actions.Remove(approach);
                    picker.Actions.Remove(node);
                    queued = true;
                }
                node = next;
            }
            // Each of the four target fields is cleared if it points at the held creature.
            bool forgot = false;
            if (ReferenceEquals(picker.AttackTarget, held))
            {
                picker.AttackTarget = null;
                forgot = true;
            }
            if (ReferenceEquals(picker.AttemptedAttackTarget, held))
            {
                picker.AttemptedAttackTarget = null;
                forgot = true;
            }
            if (ReferenceEquals(picker.LastAttackTarget, held))
            {
                picker.LastAttackTarget = null;
                forgot = true;
            }
            if (ReferenceEquals(picker.LastHostileTarget, held))
            {
                picker.LastHostileTarget = null;
                forgot = true;
            }
            // The picker is asked to idle only when queued actions were removed.
            if (queued)
                RequestIdle(picker, false);
            if (Trace && (scheduled > 0 || queued || forgot))
                Log($"[trace] {Time:0.000}s {picker} forgets {held} (cutscene-frozen, ai-ignores-cutscene-frozen): {scheduled} scheduled, queued attack {(queued ? "dropped" : "none")}");
        }
    }

    /// <summary>
    /// The table is read on first use and cached, and an empty array is cached when the table is
    /// missing.
    /// </summary>
    public DamageCostRow[] DamageCostRows => _damageCostRows ??= ReadDamageCostRows();

    private DamageCostRow[] ReadDamageCostRows()
    {
        TwoDATable? table = TryGet2DA("iprp_damagecost");
        if (table == null)
            return Array.Empty<DamageCostRow>();
        DamageCostRow[] rows = new DamageCostRow[table.RowCount];
        // Missing cells are read as 0.
        for (int i = 0; i < rows.Length; i++)
            rows[i] = new DamageCostRow(table.GetInt(i, "numdice") ?? 0, table.GetInt(i, "die") ?? 0, table.GetInt(i, "rank") ?? 0);
        return rows;
    }

    /// The reaction to scripted damage: a spasm for the damage buckets 7 and 9, a flinch for any other.
    internal void ScriptDamageReaction(CreatureObject creature, int damageType, GameObject? source)
    {
        // A debilitated creature shows no reaction.
        if (CharacterRules.IsDebilitated(this, creature))
            return;
        // The damage type is corrected, then mapped to a bucket; only buckets 7 and 9 lead to a
        // spasm.
        int channel = DamageEffects.Bucket(DamageTypes.Correct(damageType));
        if (channel is not (7 or 9))
        {
            RequestDamageFlinch(creature);
            return;
        }
        // A spasm needs the server animation to be idle; otherwise nothing is done.
        if (!creature.ServerAtIdle)
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: script damage spasm: id {creature.ServerAnimation}, nothing");
            return;
        }
        CombatRound round = creature.Round;
        // An already paused round gets no second pause, but the spasm is still shown.
        if (round.Paused)
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: script damage spasm: round already paused");
        }
        else
        {
            // The round is paused and shortened by the same SpasmPauseMs.
            Pause(round, source, SpasmPauseMs, false);
            ShrinkRound(round, SpasmPauseMs, false);
            if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: script damage spasm: paused 1000 by {source?.ToString() ?? "nothing"}");
        }
        ShowSpasm(creature);
    }

    /// Shows the damage spasm, if the creature has a clip for it.
    private void ShowSpasm(CreatureObject creature)
    {
        if (RefusesServerAnimation(creature))
            return;
        // ServerAnimation is set before the clip check, so it is recorded even when the model has
        // no spasm clip.
        creature.ServerAnimation = SpasmAnimation;
        string? clip = CombatRules.Clip(this, creature, SpasmAnimation);
        if (clip == null || !CreatureHasAnimation(creature, clip) || creature.HeldByAnimatedCut)
            return;                                                     // nothing for this species
        creature.IdleState.Request(SpasmAnimation);
        // The current animation is replayed unless a stationary one-shot is still playing.
        if (creature.Animation != null && !creature.StationaryOneShotPlaying(this))
            creature.PlayAnimation();
        LoopRequested(creature, SpasmAnimation, true);
    }

    /// Sends the head-hit flinch; it is shown now, or queued until it can be shown.
    internal void RequestDamageFlinch(CreatureObject creature)
    {
        if (creature.IsDead || creature.DeathApplied)
            return;
        // The flinch is not sent again while it is still the current server animation.
        if (creature.ServerAnimation == HitVisualRules.DamageFlinch)                          // already the current flinch
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: flinch not sent, the server animation is still 10302");
            return;
        }
        // Set before the clip check, so the flinch counts as sent even without a clip.
        creature.ServerAnimation = HitVisualRules.DamageFlinch;
        string? clip = CombatRules.Clip(this, creature, HitVisualRules.DamageFlinch);
        if (clip == null || !CreatureHasAnimation(creature, clip))
        {
            if (Trace)
                Log($"[trace] {Time:0.000}s {creature}: flinch sent, no clip on its model");
            return;
        }
        // FlinchShowable gives true to play now, false to drop it, or null to queue it.
        if (FlinchShowable(creature) is bool showNow)
        {
            if (showNow)
                PlayFlinch(creature, clip, null);
            return;
        }
        CreaturePresentation presentation = creature.Presentation;
        (string Clip, double Since) queued = presentation.QueuedFlinch ?? (clip, Time);   // a repeated attack does not restart the flinch
        presentation.QueuedFlinch = queued;
        if (Trace)
            Log($"[trace] {Time:0.000}s {creature}: flinch {clip} queued until a looping clip shows");
    }
}
