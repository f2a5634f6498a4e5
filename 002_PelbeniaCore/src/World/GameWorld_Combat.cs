/*
 * Queues attacks and starts combat swings and the defender's reactions. ScheduleAttack adds a
 * ScheduledAttack to the attacker's list, which holds up to four, and queues one
 * CombatRoundAction. StartAttack takes one scheduled attack and uses Engageable and BecomesMaster
 * to decide whether the pair share an engaged round with a master and a slave. It then starts
 * those rounds, plays the swing clip, pauses the rounds involved for RoundEquipMs and resolves the
 * hit. React picks and plays the defender's clip, and Pause and ReactionFits read and write the
 * pause state of each CombatRound.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private void ScheduleAttack(CreatureObject attacker, GameObject target, ScheduledAttack? attack,
        bool front = false, bool clearLeaderQueue = false, bool queueRound = true)
    {
        // A dead creature outside the party is dropped outright, so it gets no trace, no stall
        // record and no queued round.
        if (target is CreatureObject dead && dead.IsDead && !IsPartyMember(dead))
        {
            return;
        }
        // An attack on something below 1 hit point, or on a door that isn't closed, is refused.
        bool dying = (target is SituatedObject situated && situated.CurrentHitPoints < 1)
            || (target is DoorObject door && door.CommittedOpenState != DoorState.Closed);
        if (dying && Trace)
        {
            Log($"[trace] {Time:0.000}s {attacker}'s attack on {target} refused: below 1 HP or not closed");
        }
        // An accepted attack becomes the attacker's attempted target unless it already has one.
        if (!dying)
        {
            attacker.AttemptedAttackTarget ??= target;
        }
        // A fifth or later attack is silently not stored, though stall tracking and round queueing
        // below still run. A null attack becomes a plain attack on the target with no animation
        // row, result or damage override.
        if (!dying && attacker.ScheduledAttacks.Count < 4)
        {
            attacker.ScheduledAttacks.Add(attack ?? new ScheduledAttack(target, null, null, null, -1, null, null, null, false, null));
        }
        // Stall tracking hears of every call that gets this far, including refused targets and
        // attacks dropped by the four-entry limit.
        Stalls.Scheduled(attacker, target, attack);
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s scheduled {attacker} → {target}: [{string.Join(", ",
                attacker.ScheduledAttacks.Select(a => a.Feat > 0 ? $"{a.Target} feat {a.Feat}" : a.Target.ToString()))}]");
        }
        // Out of combat, the leader's earlier actions are cleared.
        if (clearLeaderQueue && attacker == Leader && !attacker.InCombat)
        {
            ClearAllActions(attacker);
        }
        if (queueRound)
        {
            // At most one round is queued at a time.
            bool roundQueued = attacker.Actions.Any(a => a is CombatRoundAction);
            if (!roundQueued)
            {
                // && binds tighter than ||, so either front alone or clearLeaderQueue with IsTsl
                // sends the round ahead of everything already queued.
                if (front || clearLeaderQueue && IsTsl)
                {
                    attacker.Actions.AddFirst(new CombatRoundAction());
                }
                else
                {
                    attacker.Actions.AddLast(new CombatRoundAction());
                }
            }
        }
    }

    /// <summary>Schedules an attack whose animation row, result and damage are given.</summary>
    public void CutsceneAttack(CreatureObject attacker, GameObject target, int animationRow, int attackResult, int damage)
    {
        // This clears the leader's whole queue first, so with ScheduleAttack's defaults the new
        // round lands as the only action rather than behind older ones.
        if (attacker == Leader && !attacker.InCombat)
        {
            attacker.Actions.Clear();
        }
        ScheduleAttack(attacker, target,
            new ScheduledAttack(target, animationRow, attackResult, damage, -1, null, null, null, false, null));
    }

    /// <summary>The party won't strike something on its own side; the leader gets feedback.</summary>
    internal void RefuseFriendlyAttack(CreatureObject attacker, GameObject target)
    {
        if (Trace)
        {
            Log($"[trace] {attacker} won't attack {target}: friendly");
        }
        if (attacker == Leader)
        {
            Feedback(Data.Tlk.GetString(0u), false);
        }
    }

    /// <summary>
    /// Returns false when the attacker's round hasn't started, even if rounds were started on the
    /// way. Otherwise it plays the swing, pauses the rounds involved, resolves the hit when resolve
    /// is set, and returns true.
    /// </summary>
    internal bool StartAttack(CreatureObject attacker, ScheduledAttack attack, bool resolve = true)
    {
        var target = attack.Target;
        var round = attacker.Round;
        var defender = target as CreatureObject;
        // The id starts as 10109 for melee engagement and 10009 otherwise. An unengaged pair then
        // forces 10009, and a non-humanoid on either side of an engaged pair forces 10109.
        int attackId = CombatRules.MeleeEngaged(this, attacker, target) ? 10109 : 10009;

        bool engaged = defender != null && Engageable(attacker, defender);
        bool master = engaged && BecomesMaster(attacker, defender!);
        var (animationInstance, instanceModifier) = CombatRules.SpecialAttackFeats(attacker, attack.Feat);
        // Master is always false here, since it requires engagement, so the attacker starts a lone
        // round.
        if (!engaged)
        {
            attackId = 10009;
            StartRound(attacker, target, engaged: false, master, attack.Cutscene, attack.Feat);
        }
        else
        {
            if (CombatRules.IsNonHumanoid(this, attacker) || CombatRules.IsNonHumanoid(this, defender!))
            {
                attackId = 10109;
            }
            // An engaged attacker that isn't master starts no round here, so it swings only if its
            // round had already started.
            if (master)
            {
                // The attacker takes the round and the target counters inside it.
                StartRound(attacker, defender!, engaged: true, master: true, attack.Cutscene, attack.Feat);
                StartRound(defender!, attacker, engaged: true, master: false, attack.Cutscene, feat: 0);
            }
        }
        if (!round.Started)
        {
            return false;
        }

        round.CutsceneRound |= attack.Cutscene;
        // An unseen swing turns nobody to face the target and plays no clip. It only clears
        // ServerAnimation, but the rest of the swing still runs.
        bool unseen = SwingUnseenInConversation(attacker);
        if (!unseen)
        {
            Face(attacker, target);
        }
        attacker.Motion = CreatureMotion.Idle;

        // A given animation row serves as both attack and swing instance. Otherwise both are
        // computed, and a hooked AttackAnimation rule may replace the pair.
        int instance = attack.AnimationRow ?? CombatRules.AttackAnimationRow(this, attacker, target, attackId, instanceModifier);
        var swingInstance = attack.AnimationRow is null
            ? CombatRules.SwingAttackRow(this, attacker, target, attackId, (animationInstance, instanceModifier), instance)
            : instance;
        if (attack.AnimationRow is null && RuleHooked("AttackAnimation"))
        {
            (instance, swingInstance) = ModAttackAnimation(attacker, target, attackId, instanceModifier, instance, swingInstance);
        }
        var name = CombatRules.AnimationName(this, instance);
        float clipRate = CombatRules.AttackClipRate(CreatureAnimationLength(attacker!, name));
        if (unseen)
        {
            attacker.ServerAnimation = -1;
        }
        else
        {
            attacker.PlayAnimation(name, false, false, clipRate, 1.5f, null, true, false, false);
            if (!attacker.HeldByAnimatedCut)
            {
                AttackEndsDraws(attacker, true);
            }
        }
        // The handle returned here is sealed only after resolution, at the end of the method.
        int unsentSwing = BeginUnsentSwing(
            attacker, instanceModifier, CombatRules.WeaponClass(this, attacker), CombatRules.IsRanged(this, attacker));
        Log($"[combat] {attacker} attacks {target}: {name}"
            + (engaged ? (master ? " (engaged, master)" : " (engaged, slave)") : "")
            + (unseen ? " (unseen: held by the conversation)" : "")
            + (Trace ? $" at rate {clipRate:0.000}, feat {attack.Feat}, kept {instanceModifier}" : ""));
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s swing: {attacker} → {target}");
        }

        attacker.AttemptedAttackTarget = target;
        Stalls.AttackStarted(attacker, target);
        if (attacker.JumpKeyHold != null && IsForceJumpFeat(attack.Feat))
        {
            attacker.JumpSwung = true;
        }

        // The attacker's round is paused in its own name. Since the pause isn't held, it adds to
        // any remaining time: 200 ms left plus a RoundEquipMs of 500 gives 700 ms.
        Pause(round, attacker, RoundEquipMs, false);
        round.AttackElapsedMs = 0f;
        round.AttacksStarted++;
        // A master holds its living slave's round, so the slave's pause is set to RoundEquipMs
        // rather than extended. An engaged attacker that isn't master pauses the defender's round
        // in the name of that round's slave.
        if (engaged && master)
        {
            var slave = round.Slave;
            if (slave != null && !slave.IsDead)
            {
                Pause(slave.Round, attacker, RoundEquipMs, true);
            }
        }
        else if (engaged)
        {
            Pause(defender!.Round, defender.Round.Slave, RoundEquipMs, false);
        }
        attacker.AttackTarget = target;
        attacker.LastAttackTarget = target;
        // The profiling scope lasts to the end of the method, covering the shrink, the resolution
        // and the sealing.
        using var scope = Diagnostics.Profiler.Scope("Attack.Resolve");
        ShrinkRound(attacker.Round, RoundEquipMs, false);
        if (resolve)
        {
            Resolve(attacker, attack, attackId, (animationInstance, instanceModifier), instance, swingInstance, clipRate, name);
        }
        SealUnsentSwing(unsentSwing, unseen);
        return true;
    }

    // Whether the attacker may engage the defender: the defender alive, not debilitated,
    // and not aimed at anyone else.
    internal bool Engageable(CreatureObject attacker, CreatureObject defender)
    {
        if (defender.IsDead)
        {
            return false;
        }
        var defenderAttacks = SomeObject(defender.AttemptedAttackTarget);
        var defenderSpell = SomeObject(SpellTargetInPass(defender));
        var defenderOrdered = SomeObject(defender.OrderedAttackTarget);
        // A leader is harder to engage than anyone else. With no attempted target, spell target or
        // ordered target, the first test fails, so an idle leader is never free. Any other
        // defender with no aim is free.
        bool free = defender != Leader
            ? defenderAttacks is null || defenderAttacks == attacker || defenderSpell == attacker
            : (defenderAttacks == attacker || (defenderAttacks is null && defenderSpell == attacker))
                && (defenderSpell is null || defenderSpell == attacker)
                && (defenderOrdered is null || defenderOrdered == attacker);
        return free && !DebilitatedForEngagement(defender);
    }

    /// <summary>The spell target of the creature: the attempted one, or, while actions run,
    /// the target of a use finished at this very time.</summary>
    internal GameObject? SpellTargetInPass(CreatureObject creature) =>
        creature.AttemptedSpellTarget ?? (RunningActions && creature.FinishedUseAt == Time
            ? creature.FinishedUseTarget
            : null);

    /// <summary>Whether the creature is debilitated and so can't be engaged.</summary>
    internal bool DebilitatedForEngagement(CreatureObject creature) =>
        CharacterRules.IsDebilitated(this, creature);

    /// <summary>
    /// Party attackers always take the master role. A destroyed attempted target of the defender
    /// counts as no aim at all.
    /// </summary>
    private bool BecomesMaster(CreatureObject attacker, CreatureObject defender)
    {
        if (IsPartyMember(attacker))
        {
            return true;
        }
        var aimed = defender.AttemptedAttackTarget is { Destroyed: false } at ? at : null;
        // The target going for nobody, or for the attacker without mastering its own round.
        return aimed is null || (aimed == attacker && !defender.Round.IsMaster);
    }

    private static void Face(CreatureObject creature, GameObject target)
    {
        // Only X and Y decide facing. When both coincide the old facing is kept, since there is no
        // direction to turn to.
        var delta = target.Position - creature.Position;
        if (delta.X != 0 || delta.Y != 0)
        {
            creature.Facing = GameGeometry.FacingOf(delta);
        }
    }

    internal static void Pause(CombatRound round, GameObject by, float ms, bool held)
    {
        round.Paused = true;
        round.PausedBy = by;
        round.PauseHeld = held;
        // A held pause, or one with no time left, restarts at ms. A pause still running, and not
        // held, grows by ms instead.
        round.PauseMs = held || round.PauseMs <= 0
            ? ms
            : round.PauseMs + ms;
    }

    /// <summary>
    /// Every pause field goes back to its idle value, so ReactionFits no longer sees a pause.
    /// </summary>
    internal static void UnpauseRound(CombatRound round)
    {
        round.Paused = false;
        round.PausedBy = null;
        round.PauseHeld = false;
        round.PauseMs = 0;
    }

    /// <summary>Whether a reaction fits the round: not paused by someone other than the
    /// attacker, and, once started, with enough of the round left.</summary>
    internal static bool ReactionFits(CombatRound round, CreatureObject attacker, float ms)
        => !(round.Paused && round.PausedBy != attacker && round.PauseMs > 0)
            && (!round.Started || ms <= round.RoundLengthMs - round.OverlapMs - round.TimerMs + 1000f);

    private void React(CreatureObject attacker, CreatureObject defender, int attackId, int animationRow,
        IReadOnlyList<AttackOutcome> attacks, bool ranged, bool struck, float clipRate, bool unseen = false)
    {
        // Without an engaged attacker round there is nothing to react to.
        if (defender.IsDead || !attacker.Round.Engaged)
        {
            return;
        }
        // Held, in a stun, or dead, there's nothing to flinch with.
        if (CharacterRules.IsDebilitated(this, defender))
        {
            return;
        }
        // Melee picks the hit, knockdown or miss reaction from the last result; ranged only
        // reacts on the miss.
        int reaction;
        if (ranged)
        {
            // A ranged shot gives 10011 only on a miss, and only when the defender holds no
            // lightsaber, its round is engaged and it isn't in a busy animation.
            reaction = !struck && !CombatRules.HoldsLightsaber(defender)
                && defender.Round.Engaged && !CombatRules.InBusyAnimation(this, defender)
                ? 10011 : 0;
        }
        else
        {
            // The list must be non-empty, because ^1 reads the last outcome. For example, a
            // non-hit result of 5 gives 10011, and a non-hit result outside 4 to 6 and 8 to
            // OnHitInstantDeath gives none.
            var decision = attacks[^1].Result;
            reaction = CombatRules.Hits(decision)
                ? 10014
                : decision is >= 8 and <= OnHitInstantDeath ? 10012
                : decision is >= 4 and <= 6 ? 10011
                : 0;
            if (reaction == 0)
            {
                return;
            }
        }
        // A ranged reaction of 0 still gets this far, unlike melee, so a ranged hit still shrinks
        // the round whenever the reaction fits.
        if (!ReactionFits(defender.Round, attacker, RoundEquipMs))
        {
            return;
        }
        if (reaction != 0)
        {
            defender.ServerAnimation = -1;
        }
        if (unseen)
        {
            ShrinkRound(defender.Round, RoundEquipMs, false);
            return;
        }
        // A melee cut-in reaction doesn't end the played-out one-shot, and the defender doesn't
        // need to be on a looping clip.
        bool cutInReaction = !ranged && attackId == 10109;
        if (!cutInReaction && reaction != 0)
        {
            EndPlayedOutOneShot(defender, ClipEndSlackSeconds);
        }
        string? clip = reaction != 0 ? CombatRules.ReactionClip(this, animationRow, reaction, defender) : null;
        if (clip == null)
        {
            ShrinkRound(defender.Round, RoundEquipMs, false);
            return;
        }
        // Only what the model can play is played, and the round ends regardless.
        if (!CreatureHasAnimation(defender, clip))
        {
            Log($"[combat] {defender} reacts unseen ({clip}): the model lacks it");
            ShrinkRound(defender.Round, RoundEquipMs, false);
            return;
        }
        if (defender.Moving || (!cutInReaction && !CombatRules.ShowsLoopingClip(this, defender)))
        {
            Log($"[combat] {defender} reacts unseen ({clip}): {(defender.Moving ? "moving" : "not on a looping clip")}"
                + (Trace && defender is { Animation: { } rowClip, AnimationLoops: false }
                    ? $" ({rowClip}, {((defender.AnimationDuration ?? CreatureAnimationLength(defender, rowClip)) - (Time - defender.AnimationStarted)) * 1000:0} ms left)"
                    : ""));
            ShrinkRound(defender.Round, RoundEquipMs, false);
            return;
        }
        string cutting = Trace && defender is { Animation: { } cutClip, AnimationLoops: false, AnimationOverlay: false }
            ? $", cutting {cutClip} at {Time - defender.AnimationStarted:0.000} s ({defender.Round.PendingHits.Count} unsent)"
            : "";
        Face(defender, attacker);
        // Comparing the serial tells whether PlayAnimation really started the clip. Only then is
        // the return timer armed and the attacker recorded.
        int serialBefore = defender.AnimationSerial;
        defender.PlayAnimation(clip, false, false, clipRate, 1.5f, null, true, false, false);
        if (defender.AnimationSerial != serialBefore)
        {
            ArmReactionReturn(defender, clip, clipRate);
            defender.ReactsTo(attacker);
        }
        if (cutInReaction)
        {
            defender.ReactionReplayedLoop();
        }
        if (cutInReaction && !defender.HeldByAnimatedCut)
        {
            AttackEndsDraws(defender, false);
        }
        Log($"[combat] {defender} reacts: {clip}"
            + (Trace ? $" at rate {clipRate:0.000}{cutting}" : ""));
        // Each path that passes ReactionFits shrinks the defender's round exactly once, whether a
        // clip played or not.
        ShrinkRound(defender.Round, RoundEquipMs, false);
    }

    /// <summary>Arms how long the reaction shows: nothing when the clip is the stance's own
    /// idle, else the clip's length at the given rate.</summary>
    private void ArmReactionReturn(CreatureObject defender, string clip, float rate)
    {
        // The names are compared without regard to case. A reaction clip equal to the stance idle
        // shows for 0 s, while a 1.2 s clip at rate 1.5 shows for 0.8 s.
        bool restoreIdle = string.Equals(clip, CombatRules.StanceClip(this, defender, IdleRules.IdleAnimationId(this, defender)), StringComparison.OrdinalIgnoreCase);
        defender.ReactionShowsFor(restoreIdle ? 0f : CreatureAnimationLength(defender, clip) / rate);
    }
}
