using Pelbenia.Core.Game;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Par;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Bwm;
using Pelbenia.Core.Formats.Lyt;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Res;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private const uint InvalidObjectId = 0x7F000000;

    private const int TemporaryHitPointsEffectType = 15;

    private const int VisualEffectType = 30;

    private const int ResurrectionEffectType = 4;

    private const int NeutralFaction = 5;

    /// <summary>Raised when the leader picks a new foe after its round.</summary>
    public event Action<GameObject>? LeaderTargetChosen;

    /// <summary>Advance one creature's round timer by <paramref name="ms" />, ending the round once it has run its
    /// <see cref="CombatRound.RoundLengthMs" />.</summary>
    private void AdvanceRound(CreatureObject creature, float ms)
    {
        CombatRound a = creature.Round;
        // A negative timer on a started round ends it at once, without adding this frame's time.
        if (a.Started && a.TimerMs < 0f)
        {
            a.TimerEnded = true;
            EndRound(creature);
            return;
        }

        a.TimerMs += ms;
        // While the round is still running, a creature that names itself as its own master while
        // engaged and not a master leaves that engagement.
        if (!a.Started || a.TimerMs < a.RoundLengthMs)
        {
            if (a.Engaged && !a.IsMaster && a.Master == creature)
            {
                a.Engaged = false;
                a.Master = null;
            }

            return;
        }

        // A cast round whose head action is still the spell is held open past its length until the
        // cast finishes.
        if (creature.CastRound && creature.Actions.First?.Value is CastSpellAction)
        {
            return;
        }

        a.TimerEnded = true;
        // An engaged slave loses its master when its round times out, except in a cast round.
        if (a.Engaged && !a.IsMaster && !creature.CastRound)
        {
            a.Master = null;
        }

        EndRound(creature);
    }

    /// <summary>Land the first held hit whose animation point is due, measured against the time left in the round's
    /// pause.</summary>
    private static void SendFirstDue(CombatRound round)
    {
        using var _profile = Profiler.Scope("Combat.Land");
        // Only the first due hit in list order lands per call, so several due hits land over
        // successive calls rather than together.
        int due = -1;
        for (int i = 0; i < round.PendingHits.Count; i++)
        {
            if (HitDue(round.PendingHits[i].HitMs, round.PauseMs))
            {
                due = i;
                break;
            }
        }

        if (due < 0)
        {
            return;
        }

        // The hit is taken out of the list before it runs, so a landing that kills the target and
        // ends the round cannot find and land it again.
        Action land = round.PendingHits[due].Land;
        round.PendingHits.RemoveAt(due);
        land();
    }

    /// <summary>
    /// A hit is due once its animation point is behind the time already spent in the pause.
    /// Example: with RoundEquipMs 500 and 200 ms of pause left, 300 ms have passed, so a hit at 250
    /// ms is due and one at 300 ms is not. A pause longer than RoundEquipMs gives a negative
    /// elapsed time, which makes every held hit due at once.
    /// </summary>
    internal static bool HitDue(float hitMs, float pauseLeftMs)
    {
        float elapsedMs = RoundEquipMs - pauseLeftMs; // how much of the pause has passed
        return elapsedMs < 0f || hitMs < elapsedMs;
    }

    /// <summary>Land the held hits whose animation point has passed, in order. Landing makes the hit's effect and
    /// may kill the target.</summary>
    private static void LandDue(CombatRound round, float elapsedMs)
    {
        using var _profile = Profiler.Scope("Combat.Land");
        // The due hits are copied out and removed before any is landed, because landing can end
        // the round and clear PendingHits while the loop is still running.
        var due = round.PendingHits.Where(h => h.HitMs <= elapsedMs).ToList();
        round.PendingHits.RemoveAll(h => h.HitMs <= elapsedMs);
        foreach ((float, Action Land) h in due)
        {
            h.Land();
        }
    }

    /// <summary>Release a held round: the pause ends, the overrun past it carries into the round's timer, and the
    /// creature goes idle unless the round was a cutscene's or the creature is debilitated.</summary>
    private void EndPause(CreatureObject creature, float overrunMs)
    {
        CombatRound round = creature.Round;
        round.Paused = false;
        round.PausedBy = null;
        round.PauseHeld = false;
        round.PauseMs = 0f;
        round.ActionUnderway = false;
        round.Underway = null;
        // The flag is read before AdvanceRound, because that call can end the round and reset
        // CutsceneRound to false.
        bool inCutscene = round.CutsceneRound;
        // The time by which the pause overran goes into the round timer, so a round that runs out
        // on the same frame ends now.
        AdvanceRound(creature, overrunMs);
        if (!inCutscene && !CharacterRules.IsDebilitated(this, creature))
        {
            RequestIdle(creature, forceIdle: true);
        }
    }

    /// <summary>End a creature's round: reset its round state, drop unsent hits, forget targets that are gone, and
    /// either let the leader go on attacking or fire the creature's end-of-round script.</summary>
    internal void EndRound(CreatureObject creature, bool normalEnd = true)
    {
        using var _profile = Profiler.Scope("Combat.EndRound");
        CombatRound r = creature.Round;
        // Read before the reset further down clears it, since the stall watch and the end-of-round
        // script both depend on it.
        bool cutsceneRound = r.CutsceneRound;
        r.AttackRecord = null;
        if (creature.JumpSwung)
        {
            EndJumpKeyHold(creature);
        }

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s round ends: {creature}{(normalEnd ? "" : " (not a normal end)")}" +
                $"{(creature.FakeCastRound ? " (fake cast round)" : creature.CastRound ? " (cast round)" : "")}, head {creature.Actions.First?.Value.GetType().Name ?? "none"}");
        }

        if (r.IsMaster)
        {
            ReleaseSlave(r);
        }

        RefillBodyFuel(creature);

        // Whether the target died has to be known before LastAttackTarget is cleared, because the
        // leader's follow-up searches near the dead foe.
        bool lastTargetDied;
        GameObject? deadTarget;
        if (creature.LastAttackTarget is CreatureObject died && IsDeadOrDown(died))
        {
            lastTargetDied = true;
            // The dead foe is taken from the attempted target of the round's kind, spell or
            // attack, and not from LastAttackTarget.
            deadTarget = creature.CastRound ? creature.AttemptedSpellTarget : creature.AttemptedAttackTarget;
            creature.LastAttackTarget = null; // a dead target is cleared
        }
        else
        {
            lastTargetDied = false;
            deadTarget = null;
        }

        if (creature.LastAttackTarget is GameObject last && (last.Destroyed || last switch
            {
                DoorObject door => door.IsOpen,
                PlaceableObject placeable => placeable.IsOpen,
                _ => false
            }))
        {
            creature.LastAttackTarget = null; // ...as is a destroyed one or an open door/placeable
        }

        // Idle is requested before the swings are ended and the targets are forgotten, so the
        // swing cleanup acts on a creature that is already idle.
        RequestIdle(creature);
        EndUnsentSwings(creature);
        if (ForgetsTarget(creature.AttemptedAttackTarget))
        {
            creature.AttemptedAttackTarget = null;
        }

        if (ForgetsTarget(creature.AttackTarget))
        {
            creature.AttackTarget = null;
        }

        if (creature.GoingToBeAttackedBy != null && ForgetsTarget(creature.GoingToBeAttackedBy))
        {
            creature.GoingToBeAttackedBy = null;
        }

        if (ForgetsTarget(creature.AttemptedSpellTarget))
        {
            creature.AttemptedSpellTarget = null;
        }

        if (ForgetsTarget(creature.SpellTarget))
        {
            creature.SpellTarget = null;
        }

        r.Started = false;
        r.AttacksStarted = 0;
        r.Paused = false;
        r.PausedBy = null;
        r.PauseMs = 0f;
        r.CutsceneRound = false;
        r.CurrentResult = null;
        r.TimerMs = 0f;
        // Every round starts with the default length of 3000 ms, whatever length the previous
        // round had.
        r.RoundLengthMs = 3000f;
        if (r.PendingHits.Count > 0)
        {
            Log($"[combat] {creature}'s round ends with {r.PendingHits.Count} unsent hit(s): dropped");
            // Only a ranged attacker whose non-looping, non-overlay animation is still playing
            // gets its animation reset, so the interrupted shot is not left hanging.
            if (CombatRules.IsRanged(this, creature) && creature?.Animation != null
                                                     && !creature.AnimationLoops && !creature.AnimationOverlay && !creature.IsDead)
            {
                creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
            }
        }

        r.PendingHits.Clear();

        // Auto-pause fires only when the leader's round ends normally, in combat mode, and outside
        // a conversation.
        if (normalEnd && creature == Leader && InCombatMode && Conversation == null)
        {
            TriggerAutoPause(AutoPauseTrigger.EndOfCombatRound);
        }

        // The order of the checks decides which end reason is recorded: the first match wins, so a
        // dead leader counts as EndDead and not EndLeader.
        Stalls.RoundEnded(creature, !normalEnd ? StallWatch.EndNotNormal :
            creature.IsDead ? StallWatch.EndDead :
            cutsceneRound ? StallWatch.EndCutscene :
            creature == Leader ? StallWatch.EndLeader :
            creature.Actions.First?.Value is MoveAction ? StallWatch.EndUnderMove :
            creature.FakeCastRound ? StallWatch.EndFake : creature.Script("ScriptEndRound") == null ? StallWatch.EndNoScript : StallWatch.EndAttacking);
        if (normalEnd && !creature.IsDead && !cutsceneRound)
        {
            if (creature == Leader)
            {
                ContinueLeaderAttack(creature, lastTargetDied, deadTarget);
            }
            else if (creature.Actions.First?.Value is not MoveAction && !creature.FakeCastRound)
            {
                // Skipped when the round's head is a move or a fake cast: either produces its own event on completion
                FireEvent(creature, "ScriptEndRound");
            }
        }

        // This is set after the round's clears, so a target that was forgotten above is not
        // remembered here; a destroyed or dead target gives null.
        creature.LastHostileTarget = creature.AttackTarget is { Destroyed: false } hostile && hostile is not CreatureObject { IsDead: true } ? creature.AttackTarget : null; // remembered past the round's clears
        creature.LastAttackAction = creature.CurrentAttackAction;

        // The spell counts as the last one used only when the round was a cast round, and the
        // force-point flag resets with it.
        if (creature.CastRound)
        {
            creature.LastForcePowerUsed = creature.CurrentForcePower;
            creature.CastRound = false;
            creature.ForcePointsPaid = false;
        }

        if (creature.CurrentCombatFeat != CombatAction.None)
        {
            creature.LastCombatFeatUsed = creature.CurrentCombatFeat;
        }
    }

    /// <summary>The round ending releases its slave.</summary>
    private static void ReleaseSlave(CombatRound round)
    {
        CreatureObject? slave = round.Slave;
        if (slave == null)
        {
            return;
        }

        // The slave's held hits are dropped and its pause is released, so it cannot go on waiting
        // for a master that has finished.
        CombatRound sr = slave.Round;
        sr.PendingHits.Clear();
        sr.Paused = false;
        sr.PausedBy = null;
        sr.PauseHeld = false;
        sr.PauseMs = 0f;
        sr.Engaged = false;
        sr.Master = null;
    }

    /// <summary>The leader's round ending: it keeps attacking its target while that stays legal; otherwise, when the
    /// target died or is gone, it picks the nearest enemy in swing range, searching near the dead foe first. A point
    /// target is never searched from.</summary>
    private void ContinueLeaderAttack(CreatureObject leader, bool targetDied, GameObject? deadTarget)
    {
        bool hasQueuedAttack = leader.ScheduledAttacks.Count > 0;
        // In a cast round the leader continues on its spell target, otherwise on its last attack
        // target.
        GameObject? continueTarget = leader.CastRound ? SpellTargetInPass(leader) : leader.LastAttackTarget;
        // A point target, an area, ends the follow-up without any search, unless the target died.
        if (!targetDied && continueTarget?.Kind == ObjectKind.Area)
        {
            if (Trace)
            {
                Log($"[trace] {leader} after its round (cast round): Stop, a point");
            }

            return;
        }

        bool continueTargetAbsent = continueTarget == null;

        if (!targetDied && continueTarget != null)
        {
            // Already scheduled attacks take precedence, so no new attack is added on top of them.
            if (hasQueuedAttack)
            {
                return;
            }

            if (continueTarget.Destroyed)
            {
                leader.LastAttackTarget = null;
                return;
            }

            LeaderAfterRound after = AfterRound(leader, continueTarget);
            if (Trace)
            {
                Log($"[trace] {leader} after its round{(leader.CastRound ? " (cast round)" : "")}: {after} {continueTarget}");
            }

            if (after == LeaderAfterRound.Attack)
            {
                AddAttackAction(leader, continueTarget);
            }

            // Only a Search result lets the block below look for a new foe; Stop leaves the leader
            // where it is.
            continueTargetAbsent = after == LeaderAfterRound.Search;
        }

        // A dead target always starts a search, and an absent one starts it only when no attack is
        // queued.
        if (targetDied || continueTargetAbsent && !hasQueuedAttack)
        {
            // The 2 m slack widens the leader's own attack range, so foes just past swing reach
            // still qualify.
            float reach = CombatRules.AttackRange(this, leader, leader, true, false) + 2f; // the leader's own swing
            CreatureObject? next = null;
            if (deadTarget is CreatureObject { Destroyed: false } dead) // the foe nearest the dead foe first
            {
                // The leader is passed as the excluded object and the dead foe as the centre, so
                // the search measures from the body and judges enmity by the dead foe's side.
                next = NearestEnemy(dead, reach, leader, leader);
            }

            next ??= NearestEnemy(leader, reach, leader, null);
            if (Trace)
            {
                Log($"[trace] {leader} after its round (target died: {targetDied}, dead {deadTarget?.ToString() ?? "none"}): next {next?.ToString() ?? "none"} within {reach:0.00} m");
            }

            if (next == null)
            {
                RequestIdle(leader);
                return;
            }

            Face(leader, next);
            leader.AttemptedAttackTarget = next;
            // Only plain scheduled attacks are turned onto the new foe; the others keep their own
            // target.
            for (int i = 0; i < leader.ScheduledAttacks.Count; i++)
            {
                if (leader.ScheduledAttacks[i] is { Plain: true } unsent)
                {
                    leader.ScheduledAttacks[i] = unsent with { Target = next };
                }
            }

            LeaderTargetChosen?.Invoke(next);
            AddAttackAction(leader, next);
        }
    }

    /// <summary>Round end: whether the leader keeps attacking the last target, stops, or searches for another.</summary>
    private LeaderAfterRound AfterRound(CreatureObject leader, GameObject last)
    {
        if (last is not CreatureObject target)
        {
            return LeaderAfterRound.Attack;
        }

        if (IsDeadOrDown(target) || IsDeadOrDown(leader))
        {
            return LeaderAfterRound.Stop;
        }

        if (!Factions.IsEnemy(this, leader, target))
        {
            // A target that is the leader itself sends the leader searching instead of attacking
            // itself.
            if (target == leader)
            {
                return LeaderAfterRound.Search;
            }

            // In TSL a non-enemy target may go on being attacked; in other games it stops the
            // leader.
            if (!IsTsl)
            {
                return LeaderAfterRound.Stop;
            }
        }

        // A cast round stops when the target is beyond attack range plus 2 m, so the leader does
        // not chase after casting.
        if (leader.CastRound && Vector3.Distance(leader.Position, target.Position) > CombatRules.AttackRange(this, leader, target, true, false) + 2)
        {
            return LeaderAfterRound.Stop;
        }

        return LeaderAfterRound.Attack;
    }

    private void AddAttackAction(CreatureObject attacker, GameObject target)
    {
        ScheduleAttack(attacker, target);
        // The ordered target counts as handled once an attack on it is scheduled.
        if (attacker.OrderedAttackTarget == target)
        {
            attacker.OrderedAttackTarget = null;
        }
    }

    /// <summary>The nearest living, seen enemy in line of sight whose gap, less both creatures' personal space, is
    /// below <paramref name="maxGap" />. Gaps are measured from <paramref name="centre" /> when given, and
    /// <paramref name="exclude" /> is never picked.</summary>
    public CreatureObject? NearestEnemy(CreatureObject self, float maxGap, GameObject? exclude, CreatureObject? centre)
    {
        CreatureObject c = centre ?? self;

        // Scratch cache: reset at entry and before returning
        List<(CreatureObject Creature, float Gap, int Order)> ordered = _nearestEnemyScratch;
        ordered.Clear();
        foreach (GameObject obj in Objects)
        {
            if (obj is CreatureObject o && o != self && o != exclude && !o.Destroyed)
            {
                // The X-axis gap is a cheap lower bound on the true distance, so it gives a sort
                // key that allows stopping early.
                ordered.Add((o, MathF.Abs(o.Position.X - c.Position.X), ordered.Count));
            }
        }

        // Sorted by X-gap; ties keep the object order
        ordered.Sort((a, b) =>
        {
            int byGap = a.Gap.CompareTo(b.Gap);
            return byGap != 0 ? byGap
                : a.Order.CompareTo(b.Order);
        });

        CreatureObject? best = null;
        float bestGap = maxGap;
        bool cutsceneFrozen = AiIgnoresCutsceneFrozen;
        foreach ((CreatureObject o, float gap, _) in ordered)
        {
            // Once the X-gap less both personal spaces passes the best distance found so far, this
            // candidate cannot be nearer, so it is skipped.
            if (gap - self.CreaturePersonalSpace - o.CreaturePersonalSpace > bestGap)
            {
                continue;
            }

            if (IsDeadOrDown(o)
                || !self.Perception.TryGetValue(o.Id, out PerceptionState state)
                || !state.Seen
                || (centre == null ? !Factions.IsEnemy(this, o, self) : !Factions.IsEnemy(this, centre, o))
                || AiSkipsTarget(cutsceneFrozen, self, o))
            {
                continue;
            }

            // Personal space is taken off both creatures, so large bodies count as nearer. For
            // example, 5 m apart with 0.5 m each gives a gap of 4 m.
            float range = Vector3.Distance(c.Position, o.Position) - self.CreaturePersonalSpace - o.CreaturePersonalSpace;
            if (range >= bestGap)
            {
                continue;
            }

            // Sight is checked from self for candidates on its lower-X side, and from the centre
            // otherwise.
            CreatureObject viewer = o.Position.X < self.Position.X ? self : c;
            bool sees = LineOfSight(viewer, o);
            if (Trace)
            {
                Log($"[trace] nearest enemy of {self}: {o} gap {range:0.00} of {bestGap:0.00}, sight from {viewer}: {sees}");
            }

            if (!sees)
            {
                continue;
            }

            best = o;
            bestGap = range;
        }

        ordered.Clear();
        return best;
    }

    /// <summary>Hit-point damage dealt to a creature, bottoming at zero, or at one for a creature that cannot die.
    /// Damage to the player's side is scaled by difficulty and absorbed by temporary hit points first; the creature
    /// is killed when its hit points run out.</summary>
    public void Damage(CreatureObject target, int amount, GameObject? source, bool fromEffect = false, bool hostile = true, bool logLine = true,
        int damageType = 8, int[]? hitDamage = null, int? scriptAmount = null, bool scriptReaction = false)
    {
        // Zero damage counts only when it comes from an effect, and negative damage never counts.
        if (target.IsDead || amount < 0 || (amount == 0 && !fromEffect))
        {
            return;
        }

        if (source != null && logLine)
        {
            // One feedback line is written per side that the combat log reaches, and the target's
            // side is logged only across factions, so the same line can appear 0, 1 or 2 times.
            int attackerLogs = CombatLogReaches(target) ? 1 : 0;
            int targetLogs = Factions.FactionOf(this, source) != Factions.FactionOf(this, target) && CombatLogReaches(source) ? 1 : 0;
            for (int i = attackerLogs + targetLogs; i-- > 0;)
            {
                CombatFeedback($"{source.Name} damages {target.Name} for {amount} damage");
            }
        }

        if (target.Plot)
        {
            // A plot creature takes no damage, but the zero still goes through the recording,
            // events and reactions below.
            amount = 0;
        }

        RecordDamageByType(target, amount, damageType, hitDamage, scriptAmount ?? amount);
        // The amount is kept before difficulty scaling and shields, so the script reaction and the
        // TSL state removal follow damage that actually arrived.
        int unreducedHp = amount;

        if (unreducedHp > 0 && TslRules.Powers(Data))
        {
            RemoveSetStates18And19(target);
        }

        amount = DifficultyScaled(target, amount);
        int lost = AbsorbTemporaryHitPoints(target, amount);
        int minHp = target.MinOneHP ? 1 : 0;
        int hp = Math.Max(minHp, target.CurrentHitPoints - lost);
        if (!target.Plot && RuleHooked("HitPointsAfterDamage"))
        {
            int before = target.CurrentHitPoints;
            hp = Math.Clamp(RunRuleHook("HitPointsAfterDamage", new RuleInputs()
                .Object("target", target.Id).Object("source", source?.Id ?? InvalidObjectId).Int("damage", amount)
                .Int("lost", lost).Int("hitPoints", before).Int("minimum", minHp), hp), minHp, Math.Max(minHp, before));
            // The loss is recomputed from the hook's hit points, so the events report what the
            // hook decided.
            lost = Math.Max(0, before - hp);
        }

        target.CurrentHitPoints = hp;
        Damaged?.Invoke(target, source, amount, lost);
        target.LastDamager = source;

        string blow = ReferenceEquals(source, target) ? $"{target} hits itself" : $"{source} hits {target}";
        Log(lost == amount ? $"[combat] {blow} for {amount} ({target.CurrentHitPoints} left)"
            : $"[combat] {blow} for {amount}, {amount - lost} absorbed by temporary hit points ({target.CurrentHitPoints} left, " +
              $"{target.TemporaryHitPoints} temporary)");
        if (Trace)
        {
            Log($"[trace] {Time:0.000}s damage: {blow} for {amount}");
        }

        if (hostile)
        {
            SetHostileActor(target, source);
        }

        if (scriptReaction && unreducedHp > 0)
        {
            ScriptDamageReaction(target, damageType, source);
        }

        if (!target.IsPC && target != Leader)
        {
            FireEvent(target, "ScriptDamaged", new EventContext
            {
                LastDamager = source?.Id ?? InvalidObjectId
            });
        }

        // A creature's blow that is not ranged makes a spectacular death
        if (target.IsDead)
        {
            Kill(target, source, source is CreatureObject sc && sc.Round.AttackRecord is not { Ranged: true });
        }

        if (EventHooked("Damaged"))
        {
            RaiseModEvent("Damaged", new RuleInputs().Object("target", target.Id).Object("source", source?.Id ?? InvalidObjectId)
                .Int("damage", amount).Int("lost", lost).Int("hitPoints", target.CurrentHitPoints).Int("dead", target.IsDead ? 1 : 0));
        }
    }

    /// <summary>Record the hit's damage per type on the target, unless it is downed: either the hit's own per-type
    /// damage, or the amount in the bucket its damage type names; the last slot holds the total.</summary>
    private void RecordDamageByType(CreatureObject target, int amount, int damageType, int[]? hitDamage, int arriving)
    {
        if (IsDowned(target))
        {
            return;
        }

        int[] byType = target.DamageDealtByType;
        if (hitDamage is not null)
        {
            if (!target.Plot && amount == 0)
            {
                return;
            }

            // Slots 0 to 14 are copied and slot 14 is then overwritten with the total, so the last
            // per-type value is replaced.
            Array.Copy(hitDamage, byType, 15);
            byType[14] = amount;
            if (target.Plot)
            {
                for (int t = 0; t < 15; t++)
                {
                    if (byType[t] > 0)
                    {
                        byType[t] = 0;
                    }
                }
            }

            return;
        }

        if (!target.Plot && arriving == 0)
        {
            return;
        }

        // Every slot is set to -1 first, so only the named type and the total read as set;
        // TotalDamageDealt skips the negative slots.
        Array.Fill(byType, -1);
        int bit = DamageTypes.Correct(damageType);
        // A damage type that corrects to zero is recorded in bucket 0.
        byType[bit == 0 ? 0 : DamageEffects.Bucket(bit)] = amount;
        byType[14] = amount;
    }

    /// <summary>The sum of the positive entries of the caller's recorded damage per type.</summary>
    public static int TotalDamageDealt(GameObject caller)
    {
        int total = 0;
        int[] byType = caller.DamageDealtByType;
        for (int t = 0; t < 14; t++)
        {
            if (byType[t] > 0)
            {
                total += byType[t];
            }
        }

        return total;
    }

    /// <summary>The damage recorded for one single-bit damage type. Only creatures, doors and placeables record
    /// damage; other callers and an undefined type (not positive, too large, or several bits) read zero.</summary>
    public static int DamageDealtByType(GameObject caller, int damageType)
    {
        bool dealsDamage = caller.Kind is ObjectKind.Creature or ObjectKind.Door or ObjectKind.Placeable;
        // The expression (d & d-1) != 0 rejects values with more than one bit set. For example, 6
        // is bits 2 and 4, so it reads zero, while 4 maps to slot Log2(4) = 2.
        if (!dealsDamage || damageType <= 0 || damageType >= DamageDealtTypeLimit || (damageType & damageType - 1) != 0)
        {
            return 0;
        }

        return caller.DamageDealtByType[BitOperations.Log2((uint)damageType)];
    }

    /// <summary>Damage taken by the PC or a party member scales by the difficulty row of difficultyopt.2da.
    /// Other creatures' damage is untouched.</summary>
    private int DifficultyScaled(CreatureObject target, int amount)
    {
        if (amount <= 0 || (target.IsPC == false && IsPartyMember(target) == false))
        {
            return amount;
        }

        if (_difficultyTable == null)
        {
            // When the table is missing, damage passes unscaled and the lookup is tried again on
            // the next hit.
            if (!Data.Resources.Contains(new ResourceId("difficultyopt", ResourceType.TwoDA)))
            {
                return amount;
            }

            _difficultyTable = Data.Get2DA("difficultyopt");
        }

        // The cast truncates toward zero. For example, 7 damage at a 0.5 scale gives 3, and a
        // scale below 1/amount gives 0.
        return _difficultyTable.GetFloat(Data.Options.Game.Difficulty, "MULTIPLIER") is { } scale
            ? (int)(amount * scale)
            : amount;
    }

    /// <summary>Temporary hit point layers absorb damage in the order they were applied; a layer is removed when its
    /// points run out. Returns the damage the layers could not absorb.</summary>
    private int AbsorbTemporaryHitPoints(CreatureObject target, int damage)
    {
        if (target.TemporaryHitPoints <= 0 || damage <= 0)
        {
            return damage;
        }

        // The layers are copied out first, because RemoveEffect changes target.Effects during the
        // loop.
        _temporaryHpScratch.Clear();
        foreach (Effect e in target.Effects)
        {
            if (e.Type == TemporaryHitPointsEffectType)
            {
                _temporaryHpScratch.Add(e);
            }
        }

        foreach (Effect layer in _temporaryHpScratch)
        {
            if (damage <= 0)
            {
                break;
            }

            // Removing one layer can remove others along with it, so a layer that is already gone
            // is skipped.
            if (!target.Effects.Contains(layer))
            {
                continue; // already removed
            }

            // Damage equal to a layer's points uses it up and removes it. For example, 10 damage
            // on layers of 4 and 8 removes the first and leaves 2 on the second.
            if (damage < layer.Ints[0])
            {
                layer.Ints[0] -= damage;
                damage = 0;
            }
            else
            {
                damage -= layer.Ints[0];
                if (Trace)
                {
                    Log($"[trace] temporary hit points {layer} on {target} used up");
                }

                RemoveEffect(target, layer.Id);
            }
        }

        // the remaining points are summed again after the loss
        _temporaryHpScratch.Clear();
        int sum = 0;
        foreach (Effect e in target.Effects)
        {
            if (e.Type == TemporaryHitPointsEffectType)
            {
                sum += e.Ints[0];
            }
        }

        // The total is summed again from the remaining effects instead of being decreased, so it
        // matches the layers that are left.
        target.TemporaryHitPoints = sum;
        return damage;
    }

    /// <summary>Death: plot creatures are spared and unkillable ones are left at one hit point. Otherwise the creature
    /// stops acting, the killer is awarded experience, the death script, animation and effect cleanup run, and the
    /// body is removed after its appearance's destroy delay; a fallen party member starts the party recovery.</summary>
    public void Kill(CreatureObject target, GameObject? source, bool spectacular = false, bool noFade = false)
    {
        if (target.Plot)
        {
            return;
        }

        if (target.MinOneHP)
        {
            target.CurrentHitPoints = 1;
            return;
        }

        // A second kill of an already dead creature only clears its actions again, without
        // repeating the death script, experience or animation.
        if (target.DeathApplied)
        {
            target.AttackTarget = null;
            ClearAllActions(target);
            target.ScheduledAttacks.Clear();
            return;
        }

        target.DeathApplied = true;

        // The dead-three pose is chosen from the animation state before the power-down and the
        // round reset below change it.
        bool deadThree = CurrentAnimationId(target) is 10117 or 10139 or DeadThreeFromKnockedBack
                         || LoopTransitions.IsSetStateLoop(target.LoopAnimationId) || target.InPushFall(this);
        PowerDownOnDeath(target);
        target.DiedAt = Time;
        target.Actions.Clear();
        target.ScheduledAttacks.Clear();
        if (!noFade)
        {
            // No experience is awarded when the kill does not fade.
            AwardKillXP(target, source);
        }

        CreatureKilled?.Invoke(target, source);
        if (!IsPartyMember(target))
        {
            // Dead non-party creatures become neutral, so nothing goes on treating the body as
            // hostile.
            target.Faction = NeutralFaction;
        }

        LeaveDuel(target);
        CutExchangeClips(target, source);
        target.Round.Reset();
        target.Motion = CreatureMotion.Idle;

        // The outer flag is saved and restored, so kills nested inside the death script defer
        // their work to the outermost kill.
        bool outerHoldDeferred = _holdDeferred;
        _holdDeferred = true;
        try
        {
            KillAfterHold(target, source, spectacular, noFade, deadThree);
        }
        finally
        {
            _holdDeferred = outerHoldDeferred;
        }

        // the outermost kill runs the work deferred meanwhile
        if (!outerHoldDeferred && _scriptDepth == 0)
        {
            RunDeferred();
        }
    }

    private void KillAfterHold(CreatureObject target, GameObject? source, bool spectacular, bool noFade, bool deadThree)
    {
        FireEvent(target, "ScriptDeath", new EventContext
        {
            LastKiller = source?.Id ?? InvalidObjectId
        });

        if (deadThree)
        {
            target.DeathAnimationId = DeadThreeAnimation;
            target.PlayAnimation(CombatRules.Clip(this, target, DeadThreeAnimation), true, false, 1f, null, DeadThreeAnimation, true, false, false);
        }
        else
        {
            int dead = Random.Next(2) == 0 ? DeadAnimation1 : DeadAnimation;
            target.DeathAnimationId = dead;
            target.PlayAnimation(CombatRules.Clip(this, target, dead), true, false, 1f, null, dead, true, false, false);
        }
        // Hit points are forced to -11 or below after the death script runs, and again further
        // down, so scripts and effect removal cannot leave the body alive.
        target.CurrentHitPoints = Math.Min(target.CurrentHitPoints, -11);

        // Effects end on death except the temporary ones, those whose script type is kept, and beams
        System.Collections.Generic.HashSet<int> keep = RemovedOnDeathExceptions();
        // The list is built before removal starts, because RemoveEffectCore changes
        // target.Effects.
        foreach (Effect effect in target.Effects.Where(e => e.DurationType is not (EffectDuration.Temporary or EffectDuration.TemporaryUntilRest)
                     && keep.Contains(e.ScriptType) == false && IsBeam(e) == false
                     && (e.Type != VisualEffectType
                         || !Effect.IsBeamRow(e.Ints[0]))).ToList())
        {
            RemoveEffectCore(target, effect);
        }

        if (!IsPartyMember(target) && target.Destroyable)
        {
            if (!noFade)
            {
                // the appearance's delay, 3 s unless the row names its own
                float destroy = Data.Get2DA("appearance").GetFloat(target.AppearanceType, "destroyobjectdelay") ?? 3f;
                PostDestroyEvent(target, destroy, target.Id, null, true);
            }

            if (spectacular)
            {
                EncounterSpawnGone(target, hidden: false);
            }
        }

        target.CurrentHitPoints = Math.Min(target.CurrentHitPoints, -11);

        bool recovery = IsPartyMember(target);
        if (recovery)
        {
            PostPlayerDeath(target);
        }

        PlaySoundSet(target, SoundSetId.Death, SoundSetSource.Server);
        if (recovery)
        {
            PartyMemberDown(target);
            DrainDeferredIfIdle();
        }
    }

    /// <summary>Per frame: a wholly downed party is wiped; otherwise, once the party has gone five seconds unseen by
    /// any hostile creature, the fallen members are revived where they lie and members far from the leader are
    /// brought back to it. The hostile check runs once a second.</summary>
    private void UpdatePartyRecovery(float dt)
    {
        if (GameOver || Loading || Leader == null)
        {
            return;
        }

        IReadOnlyList<CreatureObject> party = PartyMembers;
        List<CreatureObject> down = _downScratch;
        down.Clear();
        foreach (CreatureObject member in party)
        {
            // Below 1 counts as down, so a member held at 1 by MinOneHP is never down.
            if (member.CurrentHitPoints < 1)
            {
                down.Add(member);
            }
        }

        // With no one down there is nothing to recover; with everyone down the party is wiped at
        // once.
        if (down.Count == 0 || down.Count == party.Count)
        {
            _partyUnseenSeconds = 0;
            if (down.Count > 0)
            {
                WipeParty();
            }

            return;
        }

        TryPartyMemberDownTutorial();

        _partyRecoveryCheckSeconds += dt;
        if (_partyRecoveryCheckSeconds > 1f)
        {
            float carry = _partyRecoveryCheckSeconds - 1f;
            // The overrun past one second is carried over, unless it is as large as a frame or a
            // second, which resets the check.
            _partyRecoveryCheckSeconds = carry < Math.Min(dt, 1f) ? carry : 0f;
            // Reputation of 10 or less toward the leader counts as hostile, and a party member
            // seen by any such creature restarts the unseen count.
            if (Objects.OfType<CreatureObject>().Any(c => !c.Destroyed && !c.IsDead
                    && !party.Contains(c) && Factions.Reputation(this, c, Leader) <= 10
                    && party.Any(m => c.Perception.TryGetValue(m.Id, out PerceptionState state) && state.Seen)))
            {
                _partyUnseenSeconds = 0; // the five seconds must pass unseen
                return;
            }
        }

        // Between the once-a-second checks the unseen time keeps adding up, so a creature that
        // sees the party is only noticed at the next check.
        _partyUnseenSeconds += dt;
        if (_partyUnseenSeconds <= 5f)
        {
            return;
        }

        foreach (CreatureObject member in down) // revived where they lie
        {
            member.Position = SafeLocation(member.Position, member.Size, member, 5f, false);
            member.Placed();
            ApplyEffect(member, new Effect(ResurrectionEffectType), EffectDuration.Instant, 0f, false);
        }

        if (Party.SoloMode)
        {
            return;
        }

        // 1600 is 40 squared, so members more than 40 m from the leader are moved back to it.
        foreach (CreatureObject member in party.Where(m => m != Leader && Vector3.DistanceSquared(m.Position, Leader.Position) > 1600f))
        {
            member.Position = Following.RecoveryPoint(Leader, member);
            member.Placed();
        }
    }

    /// <summary>Per-creature perception gates on an attack launch: a non-party creature can't open attacks on a target
    /// that is invisible to it, or unseen while in a stealth mode. Party members are exempt.</summary>
    internal bool AttackRefusedByPerception(CreatureObject attacker, CreatureObject target)
    {
        if (IsPartyMember(attacker))
        {
            return false;
        }

        // A missing perception entry gives the default state, which counts as neither seen nor
        // invisible.
        attacker.Perception.TryGetValue(target.Id, out PerceptionState perception);
        // An unseen target that is not in stealth can still be attacked; only invisibility or
        // unseen stealth refuses the attack.
        if (!perception.Invisible && (perception.Seen || !target.StealthMode))
        {
            return false;
        }

        if (Trace)
        {
            Log($"[trace] {Time:0.000}s {attacker} can't attack {target}: {(perception.Invisible ? "invisible" : "unseen in stealth")}");
        }

        return true;
    }

    /// <summary>A non-party attacker with no remembered hostile target remembers its attempted target, when that is a
    /// creature that is neither invisible nor in a stealth mode.</summary>
    private void KeepLostTarget(CreatureObject attacker, GameObject target, bool invisible)
    {
        if (attacker.LastHostileTarget == null
            && attacker.AttemptedAttackTarget == target
            && target is CreatureObject { StealthMode: false }
            && !invisible
            && !IsPartyMember(attacker))
        {
            attacker.LastHostileTarget = target;
        }
    }

    internal bool? UnreachableTarget(CreatureObject creature, AttackAction action)
    {
        return UnreachableTarget(creature, action, out _);
    }
}
