/*
 * Runs the combat round clock, lands queued hits, ends rounds, chooses the leader's next attack,
 * applies damage and deaths, and brings a downed party back. AdvanceRound ticks a creature's round
 * and calls EndRound when it runs out. EndRound clears stale targets and unsent hits, then either
 * passes the leader to ContinueLeaderAttack, which uses AfterRound and NearestEnemy to pick a
 * target, or fires the creature's end of round script. Damage records the hit by type, scales it
 * for difficulty, drains temporary hit points, sets the new hit points and calls Kill when the
 * target reads as dead. Kill defers queued work through _holdDeferred while KillAfterHold runs,
 * and UpdatePartyRecovery revives downed members once no hostile has seen the party for long
 * enough.
 */
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

/// <summary>Live objects of the current area plus running scripted and movement state. Rendering is separate, a client concern.
/// No thread locks here, the game is single threaded.</summary>
public sealed partial class GameWorld : IScriptHost, IObjectSource
{
    /// <summary>Ticks down the combat round the creature is on, then ends the round at 0. Cut scene rounds are paused separately, in UpdatePause.</summary>
    private void AdvanceRound(CreatureObject creature, float ms) {
        // A started round with a negative timer ends on this tick whatever ms is, before any time
        // is added.
        var round = creature.Round;
        if (round.Started && round.TimerMs < 0) {
            round.TimerEnded = true;
            EndRound(creature);
            return;
        }

        // Example: with RoundLengthMs 3000, a timer at 2950 and ms 100 reaches 3050, so the round
        // ends on this tick.
        round.TimerMs += ms;
        if (round.Started && round.TimerMs >= round.RoundLengthMs) {
            if (creature is { CastRound: true, Actions.First.Value: CastSpellAction }) {
                // A force power mid cast: the cast action runs out on its own.
                return;
            }

            round.TimerEnded = true;
            // A creature engaged under another round's master drops that link when its own
            // non-cast round ends.
            if (round is { Engaged: true, IsMaster: false } && !creature.CastRound) {
                round.Master = null;
            }
            EndRound(creature);
        } else if (round is { Engaged: true, IsMaster: false } && round.Master == creature) {
            round.Engaged = false;
            round.Master = null;
        }
    }

    private static void SendFirstDue(CombatRound round) {
        using var _ = Profiler.Scope("Combat.Land");
        // Only the first due hit in list order is sent per call, even when several are due.
        int index = -1;
        for (int i = 0; i < round.PendingHits.Count; i++) {
            if (HitDue(round.PendingHits[i].At, round.PauseMs)) {
                index = i;
                break;
            }
        }

        if (index < 0) {
            return;
        }

        // The hit is taken out of PendingHits before it is sent, so a send that changes the list
        // never sees it.
        Action send = round.PendingHits[index].Fire;
        round.PendingHits.RemoveAt(index);
        send();
    }

    internal static bool HitDue(float hitMs, float pauseLeftMs) {
        // Elapsed time is the attack's length less the pause left, and below zero every hit is due.
        // With AttackMs at 1500 and 400 ms left, a hit at 1000 is due and one at 1100 is not.
        float elapsedMs = CombatRound.AttackMs - pauseLeftMs;
        return elapsedMs < 0 || hitMs < elapsedMs;
    }

    private static void LandDue(CombatRound round, float elapsedMs) {
        using var _ = Profiler.Scope("Combat.Land");
        // Due hits are copied, then removed, then sent in list order. Example: hits at 500 and
        // 1200 with elapsedMs 1000 send only the one at 500.
        List<(float ScheduledMs, Action Send)> due = (from h in round.PendingHits where h.At <= elapsedMs select h).ToList();
        round.PendingHits.RemoveAll(h => h.At <= elapsedMs);
        foreach ((float _, Action send) in due) {
            send();
        }
    }

    /// <summary>Pause over. Advances the round the pause preempted, carrying the overrun in with it.</summary>

    private void EndPause(CreatureObject creature, float overrunMs) {
        var round = creature.Round;
        round.Paused = false;
        round.PausedBy = null;
        round.PauseHeld = false;
        round.PauseMs = 0;
        round.ActionUnderway = false;
        round.Underway = null;
        // Read before AdvanceRound, because AdvanceRound may call EndRound, which resets
        // CutsceneRound to false.
        bool fromCutscene = round.CutsceneRound;
        AdvanceRound(creature, overrunMs);
        // Idle is requested only after a normal pause, and only for a creature that is not
        // debilitated.
        if (!fromCutscene && !CharacterRules.IsDebilitated(this, creature)) {
            RequestIdle(creature, true);
        }
    }

    /// <summary>A bar order out of combat mode: a started round ends early to take it, a round not yet started only forgets its attack count.</summary>
    internal void EndRoundForFreeOrder(CreatureObject creature) {
        var round = creature.Round;
        if (Trace) {
            Log($"[trace] {creature}: bar order out of combat mode: the round ends early ({round.TimerMs:0}/{round.RoundLengthMs:0} ms) to take it");
        }

        // A started round ends with normalEnd false, so the early end brings no auto pause, no
        // next attack and no end of round script.
        if (round.Started) {
            EndRound(creature, false);
        } else {
            round.AttacksStarted = 0;
        }
    }

    /// <summary>A target the round's end forgets: gone, or a creature dead or down.</summary>
    private bool ForgetsTarget(GameObject? target) => target is { Destroyed: true } || target is CreatureObject creature && IsDeadOrDown(creature);

    /// <summary>Ends the creatures round: clears its stale targets, timer and unsent hits, then hands the leader on to its next
    /// attack or fires the end of round script.</summary>
    /// <param name="normalEnd">False when the round was cut short: no auto pause, no next attack and no end of round script.</param>
    internal void EndRound(CreatureObject creature, bool normalEnd = true) {
        using var _ = Profiler.Scope("Combat.EndRound");
        var round = creature.Round;
        // Captured before the reset below clears it, because the stall reason and the choice of
        // script both need it.
        bool cutsceneRound = round.CutsceneRound;

        round.AttackRecord = null;

        if (creature.JumpSwung) {
            EndJumpKeyHold(creature);
        }

        if (Trace) {
            Log($"[trace] {Time:0.000}s round ends: {creature}{(normalEnd ? "" : " (not a normal end)")}{(creature.FakeCastRound ? " (fake cast round)" : creature.CastRound ? " (cast round)" : "")}, head {creature.Actions.First?.Value.GetType().Name ?? "none"}");
        }

        if (round.IsMaster) {
            ReleaseSlave(round);
        }

        RefillBodyFuel(creature);

        // This has to run before LastAttackTarget is cleared. The dead target is the spell target
        // in a cast round and the attack target otherwise, and the leader's search may start from
        // it.
        bool attackTargetWasDead = creature.LastAttackTarget is CreatureObject dead && IsDeadOrDown(dead);
        var deadTarget = attackTargetWasDead ? creature.CastRound ? creature.AttemptedSpellTarget : creature.AttemptedAttackTarget : null;
        if (attackTargetWasDead) {
            creature.LastAttackTarget = null;
        }

        // A destroyed target, or a door or placeable that now stands open, stops being the last
        // attack target.
        if (creature.LastAttackTarget is { Destroyed: true } or DoorObject { IsOpen: true } or PlaceableObject { IsOpen: true }) {
            creature.LastAttackTarget = null;
        }

        RequestIdle(creature, false);
        EndUnsentSwings(creature);
        if (ForgetsTarget(creature.AttemptedAttackTarget)) {
            creature.AttemptedAttackTarget = null;
        }

        if (ForgetsTarget(creature.AttackTarget)) {
            creature.AttackTarget = null;
        }

        if (creature.GoingToBeAttackedBy != null && ForgetsTarget(creature.GoingToBeAttackedBy)) {
            creature.GoingToBeAttackedBy = null;
        }

        if (ForgetsTarget(creature.AttemptedSpellTarget)) {
            creature.AttemptedSpellTarget = null;
        }

        if (ForgetsTarget(creature.SpellTarget)) {
            creature.SpellTarget = null;
        }

        round.Started = false;
        round.AttacksStarted = 0;
        round.Paused = false;
        round.PausedBy = null;
        round.PauseMs = 0;
        round.CutsceneRound = false;
        round.CurrentResult = null;
        round.TimerMs = 0;
        round.RoundLengthMs = 3000;
        // Unsent hits are dropped. A living ranged creature still in a one shot, non-overlay clip
        // has that clip cut, so no shot is shown for a hit that never lands.
        if (round.PendingHits.Count > 0) {
            Log($"[combat] {creature}'s round ends with {round.PendingHits.Count} unsent hit(s): dropped");
            if (CombatRules.IsRanged(this, creature) && creature is { Animation: not null, AnimationLoops: false, AnimationOverlay: false, IsDead: false }) {
                creature.PlayAnimation(null);
            }
        }

        round.PendingHits.Clear();
        // An auto pause comes only at the normal end of the leader's round, in combat mode and
        // outside a conversation.
        if (normalEnd && creature == Leader && InCombatMode && Conversation == null) {
            TriggerAutoPause(AutoPauseTrigger.EndOfCombatRound);
        }

        // The first matching case picks the reason. Example: a dead leader is reported as
        // RoundEndDead, not as RoundEndLeader.
        Stalls.RoundEnded(creature, !normalEnd ? CombatStallWatch.RoundEndNotNormal :
            creature.IsDead ? CombatStallWatch.RoundEndDead :
            cutsceneRound ? CombatStallWatch.RoundEndCutscene :
            creature == Leader ? CombatStallWatch.RoundEndLeader :
            creature.Actions.First?.Value is MoveAction ? CombatStallWatch.RoundEndWalking :
            creature.FakeCastRound ? CombatStallWatch.RoundEndFakeCast :
            creature.Script("ScriptEndRound") == null ? CombatStallWatch.RoundEndNoScript :
            CombatStallWatch.RoundEndScript);
        // Walking creatures and fake cast rounds get no end of round script, and dead creatures
        // and cutscene rounds get neither a script nor a next attack.
        if (normalEnd && !creature.IsDead && !cutsceneRound) {
            if (creature == Leader) {
                ContinueLeaderAttack(creature, attackTargetWasDead, deadTarget);
            } else if (creature.Actions.First?.Value is not MoveAction && !creature.FakeCastRound) {
                FireEvent(creature, "ScriptEndRound", null);
            }
        }

        // Computed after the leader's next attack or the script has run, and kept only for a
        // target that is neither destroyed nor a dead creature.
        creature.LastHostileTarget = creature.AttackTarget is { Destroyed: false } t && t is not CreatureObject { IsDead: true } ? creature.AttackTarget : null;
        creature.LastAttackAction = creature.CurrentAttackAction;
        // CastRound is cleared last because ContinueLeaderAttack and AfterRound read it above to
        // choose between the spell target and the attack target.
        if (creature.CastRound) {
            creature.LastForcePowerUsed = creature.CurrentForcePower;
            creature.CastRound = false;
            creature.ForcePointsPaid = false;
        }

        // A zero feat leaves the previously recorded LastCombatFeatUsed in place.
        if (creature.CurrentCombatFeat != 0) {
            creature.LastCombatFeatUsed = creature.CurrentCombatFeat;
        }
    }

    private static void ReleaseSlave(CombatRound round) {
        // When a master's round ends, its slave loses its pending hits, its pause and its
        // engagement, and its round then runs unlinked.
        CreatureObject? slave = round.Slave;
        if (slave == null) {
            return;
        }

        var slaveRound = slave.Round;
        slaveRound.PendingHits.Clear();
        slaveRound.Paused = false;
        slaveRound.PausedBy = null;
        slaveRound.PauseHeld = false;
        slaveRound.PauseMs = 0;
        slaveRound.Engaged = false;
        slaveRound.Master = null;
    }

    /// <summary>After the leader's round: attack the same target again, or search for the nearest enemy when it died or none is left.</summary>
    private void ContinueLeaderAttack(CreatureObject leader, bool targetDied, GameObject? deadTarget) {
        // Attacks already scheduled mean a target is chosen, so a living target is left as it is
        // and no search replaces it.
        bool targetChosen = leader.ScheduledAttacks.Count > 0;

        // In a cast round the target of the spell in flight counts, and otherwise the last attack
        // target does.
        var last = leader.CastRound ? SpellTargetInPass(leader) : leader.LastAttackTarget;
        if (!targetDied && last is { Kind: ObjectKind.Area }) {
            // A point has nothing to attack again, so none of the picks below have anything to say.
            if (Trace) {
                Log($"[trace] {leader} after its round (cast round): Stop, a point");
            }
            return;
        }

        // With no last target the leader searches, unless attacks are already scheduled.
        bool stop = last == null;
        if (!targetDied && last is { } target) {
            if (targetChosen) {
                return;
            }

            if (target.Destroyed) {
                leader.LastAttackTarget = null;
                return;
            }

            var decision = AfterRound(leader, target);
            if (Trace) {
                Log($"[trace] {leader} after its round{(leader.CastRound ? " (cast round)" : "")}: {decision} {target}");
            }

            if (decision == LeaderAfterRound.Attack) {
                AddAttackAction(leader, target);
            }

            // Only Search leads on to the search below. Attack has already queued the attack, and
            // Stop does nothing more.
            stop = decision == LeaderAfterRound.Search;
        }

        // A search runs when the target died, or when stop is set and no attacks are scheduled.
        if (!targetDied && (!stop || targetChosen)) {
            return;
        }

        // The search radius is the leader's attack range plus 2 m.
        float range = CombatRules.AttackRange(this, leader, leader, true) + 2f;
        CreatureObject? next = null;
        // The search looks around the dead creature first, leaving out the leader, and falls back
        // to the area around the leader itself.
        if (deadTarget is CreatureObject { Destroyed: false } kill) {
            next = NearestEnemy(kill, range, leader, leader);
        }

        next ??= NearestEnemy(leader, range, leader, null);
        if (Trace) {
            Log($"[trace] {leader} after its round (target died: {targetDied}, dead {deadTarget?.ToString() ?? "none"}): next {next?.ToString() ?? "none"} within {range:0.00} m");
        }

        if (next == null) {
            RequestIdle(leader, false);
            return;
        }

        Face(leader, next);
        leader.AttemptedAttackTarget = next;
        // Only plain scheduled attacks are moved onto the new target, and any others keep theirs.
        for (int i = 0; i < leader.ScheduledAttacks.Count; i++) {
            var scheduled = leader.ScheduledAttacks[i];
            if (scheduled is { Plain: true }) {
                leader.ScheduledAttacks[i] = scheduled with { Target = next };
            }
        }

        // Listeners hear about the choice before the attack action is queued.
        LeaderTargetChosen?.Invoke(next);
        AddAttackAction(leader, next);
    }

    private LeaderAfterRound AfterRound(CreatureObject leader, GameObject last) {
        // Checks run in order: dead or down, then friend handling, then range for cast rounds, and
        // the first that decides wins.
        if (last is not CreatureObject target) {
            return LeaderAfterRound.Attack; // a door or an interactable, keep on it
        }

        if (IsDeadOrDown(target) || IsDeadOrDown(leader)) {
            return LeaderAfterRound.Stop;
        }

        if (!Factions.IsEnemy(this, leader, target)) {
            // In TSL a friend is a target to be healed or buffed, so it goes through the same path as an enemy.
            if (target == leader) {
                return LeaderAfterRound.Search; // the leader itself, search for someone else
            }

            // Outside TSL a friend ends the follow up. In TSL it falls through to the range check
            // and is attacked, which here means healed or buffed, again.
            if (!IsTsl) {
                return LeaderAfterRound.Stop;
            }
        }

        // A cast round stops when the target is more than attack range plus 2 m away, while a
        // plain attack keeps on it at any distance.
        if (leader.CastRound && Vector3.Distance(leader.Position, target.Position) > CombatRules.AttackRange(this, leader, target, true) + 2f) {
            return LeaderAfterRound.Stop;
        }

        return LeaderAfterRound.Attack;
    }

    private void AddAttackAction(CreatureObject attacker, GameObject target) {
        ScheduleAttack(attacker, target, null);
        // Once an attack is scheduled on the ordered target, the order is treated as carried out
        // and cleared.
        if (attacker.OrderedAttackTarget == target) {
            attacker.OrderedAttackTarget = null;
        }
    }

    /// <summary>The nearest seen enemy within the gap that is in line of sight, the creatures scanned in order of their distance along X.</summary>
    public CreatureObject? NearestEnemy(CreatureObject self, float maxGap, GameObject? exclude, CreatureObject? centre) {
        // Distances are measured from centre when one is given, but perception, personal space and
        // the X sort still use self.
        var from = centre ?? self;
        var candidates = _nearestEnemyScratch;
        candidates.Clear();

        // One pass over the creatures, then only those are sorted by the distance along X, and walked in order.
        foreach (var obj in Objects) {
            if (obj is CreatureObject creature && creature != self && creature != exclude && !creature.Destroyed) {
                candidates.Add((creature, MathF.Abs(creature.Position.X - self.Position.X), candidates.Count));
            }
        }

        // Ties in X distance keep the order the objects were listed in, so the result is stable
        // from one run to the next.
        candidates.Sort((a, b) => a.AbsDx != b.AbsDx ? a.AbsDx.CompareTo(b.AbsDx) : a.Index.CompareTo(b.Index));
        CreatureObject? nearestEnemy = null;
        float distance = maxGap;
        bool cutsceneFrozen = AiIgnoresCutsceneFrozen;
        foreach ((CreatureObject enemy, float along, int _) in candidates) {
            // The gap from 'from' is at least the X distance from self, less the X offset between
            // self and from, less both personal spaces. Example: with maxGap 5, self and from at x
            // 0 and spaces 0.5 each, an enemy at x 8 gives 7, so it is skipped. The loop uses
            // continue, not break, so later candidates are still checked.
            if (along - MathF.Abs(self.Position.X - from.Position.X) - self.CreaturePersonalSpace - enemy.CreaturePersonalSpace > distance) {
                // This one cannot be within the best gap found.
                continue;
            }

            // Only enemies the searcher's perception marks as seen are considered.
            if (IsDeadOrDown(enemy) || !self.Perception.TryGetValue(enemy.Id, out var state) || !state.Seen) {
                continue;
            }

            // Without a centre the candidate must be hostile to self. With a centre it must be an
            // enemy of the centre.
            if ((centre == null ? !Factions.IsEnemy(this, enemy, self) : !Factions.IsEnemy(this, centre, enemy)) || AiSkipsTarget(cutsceneFrozen, self, enemy)) {
                continue;
            }

            float gap = Vector3.Distance(from.Position, enemy.Position) - self.CreaturePersonalSpace - enemy.CreaturePersonalSpace;
            // A candidate must be strictly nearer than the best so far, so on a tie the one found
            // earlier stays.
            if (gap >= distance) {
                continue;
            }

            // Line of sight is checked from self for enemies at lower X than self, and from 'from'
            // for all others.
            var eyes = enemy.Position.X < self.Position.X ? self : from;
            bool sees = LineOfSight(eyes, enemy);
            if (Trace) {
                Log($"[trace] nearest enemy of {self}: {enemy} gap {gap:0.00} of {distance:0.00}, sight from {eyes}: {sees}");
            }

            if (sees) {
                nearestEnemy = enemy;
                distance = gap;
            }
        }

        // The shared scratch list is emptied on the way out so it keeps no creature references
        // between calls.
        candidates.Clear();
        return nearestEnemy;
    }

    public event Action<GameObject>? LeaderTargetChosen;

    public void Damage(CreatureObject target, int amount, GameObject? source, bool fromEffect = false, bool hostile = true, bool logLine = true, int damageType = DamageTypes.Universal, int[]? hitDamage = null, int? scriptAmount = null, bool scriptReaction = false) {
        // A dead target, a negative amount or a zero amount that is not from an effect changes
        // nothing, and no log line is written.
        if (target.IsDead || amount < 0 || amount == 0 && !fromEffect) {
            return;
        }

        if (source != null && logLine) {
            bool shown = CombatLogReaches(target);
            // Up to two identical feedback lines are written: one when the target's log is
            // reached, and one more when the source is of another faction and its log is reached.
            int lines = source != null && Factions.FactionOf(this, source) != Factions.FactionOf(this, target) && CombatLogReaches(source) ? 1 : 0;
            for (int count = (shown ? 1 : 0) + lines, i = 0; i < count; i++) {
                CombatFeedback($"{source.Name} damages {target.Name} for {amount} damage");
            }
        }

        // Plot characters are incapacitated but not dead: the damage is ignored
        if (target.Plot) {
            amount = 0;
        }

        // The amount is recorded after the plot zeroing but before difficulty scaling, and
        // scriptAmount, when given, replaces it as the arriving value.
        RecordDamageByType(target, amount, damageType, hitDamage, scriptAmount ?? amount);

        // The amount as it arrives, before difficulty scaling, decides whether set states are
        // cleared and whether the script reaction runs.
        int granted = amount;
        if (granted > 0 && TslRules.Powers(Data)) {
            RemoveSetStates18And19(target);
        }

        // Damage taken by party members is scaled by the difficulty multiplier.
        amount = DifficultyScaled(target, amount);
        // What comes back is the part of the damage that got past temporary hit points, the hit
        // points this blow actually costs.
        int absorbed = AbsorbTemporaryHitPoints(target, amount);
        // A creature flagged minimum one is left at 1 hit point rather than killed.
        int floor = target.MinOneHP ? 1 : 0;
        int hitPoints = Math.Max(floor, target.CurrentHitPoints - absorbed);
        if (!target.Plot && RuleHooked("HitPointsAfterDamage")) {
            int hp = target.CurrentHitPoints;
            // The hook's result is clamped between the floor and the current hit points, with
            // neither going below the floor. Example: with 20 hit points and a floor of 0, a hook
            // returning 25 gives 20, and the damage taken is recomputed as 0.
            hitPoints = Math.Clamp(RunRuleHook("HitPointsAfterDamage", new RuleInputs()
                .Object("target", target.Id).Object("source", source?.Id ?? Invalid)
                .Int("damage", amount).Int("lost", absorbed).Int("hitPoints", hp).Int("minimum", floor), hitPoints),
                floor, Math.Max(floor, hp));
            absorbed = Math.Max(0, hp - hitPoints);
        }

        target.CurrentHitPoints = hitPoints;
        // Subscribers get the amount after difficulty scaling and the hit points actually lost.
        Damaged?.Invoke(target, source, amount, absorbed);
        target.LastDamager = source;
        // A self hit reads as the creature hitting itself.
        string line = ReferenceEquals(source, target) ? $"{target} hits itself" : $"{source} hits {target}";
        Log(absorbed == amount ? $"[combat] {line} for {amount} ({target.CurrentHitPoints} left)" :
            $"[combat] {line} for {amount}, {amount - absorbed} absorbed by temporary hit points ({target.CurrentHitPoints} left, {target.TemporaryHitPoints} temporary)");
        if (Trace) {
            Log($"[trace] {Time:0.000}s damage: {line} for {amount}");
        }

        if (hostile) {
            SetHostileActor(target, source);
        }

        if (scriptReaction && granted > 0) {
            ScriptDamageReaction(target, damageType, source);
        }

        // The damage script is fired for creatures that are neither a PC nor the leader.
        if (!target.IsPC && target != Leader) {
            FireEvent(target, "ScriptDamaged", new EventContext { LastDamager = source?.Id ?? Invalid });
        }

        if (target.IsDead) {
            // A melee kill counts as spectacular: any creature source without a ranged attack
            // record, including one with no record at all.
            Kill(target, source, source is CreatureObject attacker && attacker.Round.AttackRecord is not { Ranged: true });
        }

        // Raised after Kill, so the reported hit points and the dead flag are the final ones.
        if (EventHooked("Damaged")) {
            RaiseModEvent("Damaged", new RuleInputs()
                .Object("target", target.Id).Object("source", source?.Id ?? Invalid)
                .Int("damage", amount).Int("lost", absorbed).Int("hitPoints", target.CurrentHitPoints)
                .Int("dead", target.IsDead ? 1 : 0));
        }
    }

    /// <summary>Books a hit's damage onto the creature's fifteen damage type slots, the last one holding the total.</summary>
    private void RecordDamageByType(CreatureObject target, int amount, int damageType, int[]? hitDamage, int arriving) {
        // A downed creature's record stays as it was.
        if (IsDowned(target)) {
            return;
        }

        int[] taken = target.DamageDealtByType;
        if (hitDamage != null) {
            if (!target.Plot && amount == 0) {
                return;
            }

            // The per type split of the hit is copied in whole and slot 14 is set to the total.
            // The Plot pass below then zeroes positive slots and keeps the -1 marks.
            System.Array.Copy(hitDamage, taken, 15);
            taken[14] = amount;
            if (target.Plot) {
                for (int i = 0; i < 15; i++) {
                    if (taken[i] > 0) {
                        taken[i] = 0;
                    }
                }
            }

            return;
        }

        // A zero blow on a creature that is not plot leaves the previous record in place.
        if (!target.Plot && arriving == 0) {
            return; // keeps whatever the blow before it recorded
        }

        // Every slot not hit reads -1. Damage type 0 goes to slot 0, and any other type goes to
        // the slot DamageEffects.Bucket gives for it.
        Array.Fill(taken, -1);
        int type = DamageTypes.Correct(damageType);
        taken[type == 0 ? 0 : DamageEffects.Bucket(type)] = amount;
        taken[14] = amount;
    }

    /// <summary>The sum of the positive damage type slots.</summary>
    public static int TotalDamageDealt(GameObject caller) {
        int length = 0;
        int[] damageDealt = caller.DamageDealtByType;
        // Only slots 0 to 13 are summed, so the total in slot 14 and any -1 marks are left out.
        for (int i = 0; i < 14; i++) {
            if (damageDealt[i] > 0) {
                length += damageDealt[i];
            }
        }

        return length;
    }

    /// <summary>The damage booked under one damage type, given as a single power of two flag.</summary>
    public static int DamageDealtByType(GameObject caller, int damageType) {
        // Any kind other than a creature, placeable or door, a value at or below zero or at or
        // past the limit, or a value with more than one bit set gives 0.
        if (caller.Kind is not (ObjectKind.Creature or ObjectKind.Placeable or ObjectKind.Door) || damageType is <= 0 or >= DamageDealtTypeLimit || (damageType & (damageType - 1)) != 0) {
            return 0;
        }

        // The flag's bit position is the slot. Example: a type of 8 reads slot 3.
        return caller.DamageDealtByType[BitOperations.Log2((uint)damageType)];
    }

    /// <summary>Scales damage taken by the player and party members by the difficulty multiplier of the difficultyopt table.</summary>
    private int DifficultyScaled(CreatureObject target, int amount) {
        if (amount <= 0 || !target.IsPC && !IsPartyMember(target)) {
            return amount;
        }

        // The table is loaded once and cached. While it is missing, its presence is checked again
        // on each scaled call.
        if (_difficultyTable == null) {
            // Without the table no scaling is applied.
            if (!Data.Resources.Contains(new ResourceId("difficultyopt", ResourceType.TwoDA))) {
                return amount;
            }

            _difficultyTable = Data.Get2DA("difficultyopt");
        }

        // A missing multiplier leaves the damage as it is. Otherwise the cast truncates: 7 at 0.5
        // gives 3.
        return _difficultyTable.GetFloat(Data.Options.Game.Difficulty, "MULTIPLIER") is { } multiplier ? (int)(amount * multiplier) : amount;
    }

    /// <summary>Temporary hit points are drained first, one at a time, the remainder is returned.</summary>
    private int AbsorbTemporaryHitPoints(CreatureObject target, int damage) {
        if (target.TemporaryHitPoints <= 0 || damage <= 0) {
            return damage;
        }

        // Copied first, used up effects are removed from the live collection below.
        _temporaryHpScratch.Clear();
        // Pools are drained in the order the target lists its effects, and each effect's first int
        // is its remaining pool.
        foreach (var effect in target.Effects) {
            if (effect.Type == EffectTypes.TemporaryHitpoints) {
                _temporaryHpScratch.Add(effect);
            }
        }

        foreach (var effect in _temporaryHpScratch) {
            if (damage <= 0) {
                break;
            }

            // The check skips any pool that is no longer on the target by the time the loop
            // reaches it.
            if (target.Effects.Contains(effect)) {
                // A pool equal to the damage is used up and removed. Example: pools of 5 and 10
                // hit for 8 remove the first, leave 7 in the second and return 0.
                if (damage < effect.Ints[0]) {
                    effect.Ints[0] -= damage;
                    damage = 0;
                } else {
                    damage -= effect.Ints[0];
                    if (Trace) {
                        Log($"[trace] temporary hit points {effect} on {target} used up");
                    }

                    RemoveEffect(target, effect.Id);
                }
            }
        }

        _temporaryHpScratch.Clear();
        int remaining = 0;
        // The total is recounted from the effects that remain, not worked out by subtraction.
        foreach (var effect in target.Effects) {
            if (effect.Type == EffectTypes.TemporaryHitpoints) {
                remaining += effect.Ints[0];
            }
        }

        target.TemporaryHitPoints = remaining;
        return damage;
    }

    public void Kill(CreatureObject target, GameObject? source, bool spectacular = false, bool noFade = false) {
        // Plot creatures are never killed. MinOneHP creatures are left at 1 hit point and nothing
        // else happens to them.
        if (target.Plot) {
            return;
        }

        if (target.MinOneHP) {
            target.CurrentHitPoints = 1;
            return;
        }

        // A repeat kill only stops the creature's attacks and actions. The death script, XP and
        // animation run once.
        if (target.DeathApplied) {
            target.AttackTarget = null;
            ClearAllActions(target);
            target.ScheduledAttacks.Clear();
            return;
        }

        target.DeathApplied = true;
        int animation = CurrentAnimationId(target);
        // Decided before anything below changes the creature's state, it picks the alternate death
        // clip for creatures in one of those falls or set state loops.
        bool deadThree = animation is DeadThreeFromWhirlwind or DeadThreeFromProne or DeadThreeFromKnockedBack ||
            LoopTransitions.IsSetStateLoop(target.LoopAnimationId) || target.InPushFall(this);
        PowerDownOnDeath(target);
        target.DiedAt = Time;
        target.Actions.Clear();
        target.ScheduledAttacks.Clear();
        // noFade also withholds the kill XP.
        if (!noFade) {
            AwardKillXP(target, source);
        }

        CreatureKilled?.Invoke(target, source);
        if (!IsPartyMember(target)) {
            target.Faction = 5;
        }

        LeaveDuel(target);
        CutExchangeClips(target, source);
        target.Round.Reset();
        target.Motion = CreatureMotion.Idle;
        bool held = _holdDeferred;
        // Work posted during the death is held back. Only the outermost Kill, called when no
        // script is running, runs it afterwards, and the finally puts the outer flag back even if
        // KillAfterHold throws.
        _holdDeferred = true;
        try {
            KillAfterHold(target, source, spectacular, noFade, deadThree);
        } finally {
            _holdDeferred = held;
        }

        if (!held && _scriptDepth == 0) {
            RunDeferred();
        }
    }

    private void KillAfterHold(CreatureObject target, GameObject? source, bool spectacular, bool noFade, bool deadThree) {
        // The death script fires before the death animation starts and before the effects are
        // removed.
        FireEvent(target, "ScriptDeath", new EventContext { LastKiller = source?.Id ?? Invalid });
        if (deadThree) {
            target.DeathAnimationId = DeadThreeAnimation;
            target.PlayAnimation(CombatRules.Clip(this, target, DeadThreeAnimation), true, false, 1f, null, DeadThreeAnimation);
        } else {
            // Without the alternate clip, one of the two death animations is picked at random with
            // even odds.
            int animation = Random.Next(2) == 0 ? DeadAnimation1 : DeadAnimation;
            target.DeathAnimationId = animation;
            target.PlayAnimation(CombatRules.Clip(this, target, animation), true, false, 1f, null, animation);
        }

        target.CurrentHitPoints = Math.Min(target.CurrentHitPoints, -11);
        HashSet<int> keep = RemovedOnDeathExceptions();
        // Innate and equipped effects, script types in the exception set and beams all stay on the
        // dead creature.
        foreach (var effect in target.Effects.Where(e => e.DurationType is not (EffectDuration.Innate or EffectDuration.Equipped) &&
            !keep.Contains(e.ScriptType) && !IsBeam(e) && (e.Type != EffectTypes.Visual || !Effect.IsBeamRow(e.Ints[0]))).ToList()) {
            RemoveEffectCore(target, effect);
        }

        if (!IsPartyMember(target) && target.Destroyable) {
            if (!noFade) {
                // Creatures outside the party fade after their appearance's destroy delay, or
                // after 3 s when the table gives none.
                float delay = Data.Get2DA("appearance").GetFloat(target.AppearanceType, "destroyobjectdelay") ?? 3f;
                PostDestroyEvent(target, delay, target.Id, null);
            }

            if (spectacular) {
                EncounterSpawnGone(target, false);
            }
        }

        target.CurrentHitPoints = Math.Min(target.CurrentHitPoints, -11);
        bool partyMember = IsPartyMember(target);
        if (partyMember) {
            PostPlayerDeath(target);
        }

        PlaySoundSet(target, 16, SoundSetSource.Server, null);
        // A party member's death also reports the member down and drains deferred work if nothing
        // else is running.
        if (partyMember) {
            PartyMemberDown(target);
            DrainDeferredIfIdle();
        }
    }

    private void UpdatePartyRecovery(float dt, bool paused = false) {
        if (GameOver || Loading || Leader is not { } leader) {
            return;
        }

        var members = PartyMembers;
        var down = _downScratch;
        down.Clear();
        foreach (var m in members) {
            if (m.CurrentHitPoints < 1) {
                down.Add(m);
            }
        }

        // With nobody down there is nothing to recover, and with everyone down the party is wiped.
        // Both cases reset the unseen timer.
        if (down.Count == 0 || down.Count == members.Count) {
            _partyUnseenSeconds = 0;
            if (down.Count > 0) {
                WipeParty();
            }
            return;
        }

        if (!paused) {
            TryPartyMemberDownTutorial();
        }

        // Once a second, a hostile that sees any party member holds the recovery off.
        if ((_partyRecoveryCheckSeconds += dt) > PartyRecoveryCheckSeconds) {
            float overshoot = _partyRecoveryCheckSeconds - PartyRecoveryCheckSeconds;
            // Overshoot carries over only when it is smaller than both dt and the period, so a
            // long frame does not stack checks. Example: with a period of 1 s, 1.05 s keeps 0.05,
            // but a single 3 s frame resets to 0.
            _partyRecoveryCheckSeconds = overshoot < MathF.Min(dt, PartyRecoveryCheckSeconds) ? overshoot : 0;
            // Any creature outside the party with a reputation of 10 or less toward the leader
            // that sees at least one member holds recovery off.
            if (Objects.OfType<CreatureObject>().Any(c => !c.Destroyed && !c.IsDead && !members.Contains(c) &&
                Factions.Reputation(this, c, leader) <= 10 && members.Any(m => c.Perception.TryGetValue(m.Id, out var s) && s.Seen))) {
                _partyUnseenSeconds = 0;
                return;
            }
        }

        _partyUnseenSeconds += dt;

        // Recovery waits until the party has gone unseen for longer than PartyRecoverySeconds.
        if (_partyUnseenSeconds <= PartyRecoverySeconds) {
            return;
        }

        foreach (var member in down) {
            // Each downed member is moved to a safe spot within 5 m, then raised by an instant
            // resurrection effect.
            member.Position = SafeLocation(member.Position, member.Size, member, 5f);
            member.Placed();
            ApplyEffect(member, new Effect(EffectTypes.Resurrection), EffectDuration.Instant, 0f);
        }

        if (Party.SoloMode) {
            return;
        }

        // Members far from the leader are brought back to it.
        foreach (var member in members.Where(m => m != leader && Vector3.DistanceSquared(m.Position, leader.Position) > PartyRecoveryRegroupDistance * PartyRecoveryRegroupDistance)) {
            member.Position = Following.RecoveryPoint(leader, member);
            member.Placed();
        }
    }

    /// <summary>True if the attacker's perception marks the target invisible, or unseen while it is in stealth. Party members attack anything.</summary>
    internal bool AttackRefusedByPerception(CreatureObject attacker, CreatureObject target) {
        if (IsPartyMember(attacker)) {
            return false;
        }

        // The check goes by the attacker's own perception record of the target.
        attacker.Perception.TryGetValue(target.Id, out var state);
        if (state.Invisible || (!state.Seen && target.StealthMode)) {
            if (Trace) {
                Log($"[trace] {Time:0.000}s {attacker} can't attack {target}: {(state.Invisible ? "invisible" : "unseen in stealth")}");
            }

            return true;
        }

        return false;
    }

    /// <summary>A creature outside the party keeps a lost attack target that is neither in stealth nor invisible as its last hostile target.</summary>
    private void KeepLostTarget(CreatureObject attacker, GameObject target, bool invisible) {
        // Only the current attempted target is kept, and only when no last hostile target is set
        // yet.
        if (attacker.LastHostileTarget == null && attacker.AttemptedAttackTarget == target && target is CreatureObject { StealthMode: false } && !invisible && !IsPartyMember(attacker)) {
            attacker.LastHostileTarget = target;
        }
    }

    /// <summary>
    /// Gives only the verdict and discards the out value.
    /// </summary>
    internal bool? UnreachableTarget(CreatureObject creature, AttackAction action) => UnreachableTarget(creature, action, out _);
}
