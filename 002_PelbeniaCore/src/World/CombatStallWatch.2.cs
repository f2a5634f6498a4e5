/*
 * Records a trail of combat events for each creature and, from a repeated Check, writes one
 * multi-line log report when a creature keeps being attacked but has not attacked, cast or used an
 * item for a while. The combat hooks append entries through Add, which creates the trail on first
 * use. AttackStarted, an unrefused CastBegun and ItemUseBegun also call Acted, which clears the
 * counters Check reads. Attacked raises those counters and stamps the time. The Reported flag
 * limits each stall to one report until the creature acts, dies or leaves combat. Describe turns
 * the creature, its round and its trail into report lines.
 */
using System.Text;

namespace Pelbenia.Core.World;

/// <summary>
/// Watches creatures in combat for stalls. It keeps each creature's rolling trail of recent combat
/// events: round start and end, fired events, scheduled and taken round actions, attacks, casts,
/// item uses, cleared queues, finished actions and incoming attacks. When a creature that keeps being
/// attacked goes too long without acting, it writes one report to the log. Only the trail is written,
/// so no combat result depends on the watch.
/// </summary>
public sealed class CombatStallWatch
{
    /// <summary>
    /// Supplies the clock (Time), the leader, the running conversation, the log and lookup by id.
    /// </summary>
    private GameWorld _world;

    /// <summary>
    /// Stall thresholds, all used in Check. Suppose the creature last acted at t=3 and was attacked
    /// at t=10 and t=12. At t=13 it has 2 attacks since acting, the latest 1 s ago (within 3.5),
    /// and 10 s idle (at least 9), so a report is written.
    /// </summary>
    public const double StallSeconds = 9d;
    public const int AttackedAtLeast = 2;
    public const double AttackedWithinSeconds = 3.5;

    /// <summary>
    /// Codes stored as the value of RoundEnd entries; Entry maps each to its text, and any other
    /// value reads as "no script".
    /// </summary>
    internal const int RoundEndScript = 0;
    internal const int RoundEndLeader = 1;
    internal const int RoundEndNotNormal = 2;
    internal const int RoundEndWalking = 3;
    internal const int RoundEndFakeCast = 4;
    internal const int RoundEndDead = 5;
    internal const int RoundEndCutscene = 6;
    internal const int RoundEndNoScript = 7;

    public CombatStallWatch(GameWorld world)
    {
        _world = world;
    }

    /// <summary>Reports written to the log so far (one per stall).</summary>
    public int Reports { get; private set; }

    /// <summary>
    /// Creates the trail lazily and seeds LastActedAt with the current time, so a newly tracked
    /// creature starts with zero idle time rather than looking long stalled.
    /// </summary>
    private CombatTrail Trail(CreatureObject creature) => creature.CombatTrail ??= new CombatTrail { LastActedAt = _world.Time };

    private void Add(
        CreatureObject creature,
        CombatTrailKind kind,
        GameObject? other = null,
        string? text = null,
        string? text2 = null,
        int value = 0,
        int value2 = 0)
    {
        CombatTrail trail = Trail(creature);
        CombatTrailEntry entry = new(
            _world.Time,
            kind,
            other?.Id ?? 0x7F000000u,
            text,
            text2,
            value,
            value2);
        trail.Add(in entry);
    }

    /// <summary>
    /// Value 0 means not engaged, 1 engaged as master, 2 engaged as slave; Entry decodes these.
    /// </summary>
    internal void RoundStarted(CreatureObject creature, GameObject target, bool engaged, bool master) =>
        Add(creature, CombatTrailKind.RoundStart, target, value: !engaged ? 0 : master ? 1 : 2);

    internal void RoundEnded(CreatureObject creature, int how) =>
        Add(creature, CombatTrailKind.RoundEnd, text: creature.Actions.First?.Value.GetType().Name, value: how);

    internal void EventFired(CreatureObject creature, string field)
    {
        // Events are recorded only for creatures already tracked or in combat, so events outside
        // combat never start a trail.
        if (creature.CombatTrail is null && !creature.InCombat)
        {
            return;
        }
        // Value and Value2 hold the queue and scheduled counts as they stand when the entry is
        // recorded.
        Add(creature, CombatTrailKind.Event, text: field, text2: creature.Script(field), value: creature.Actions.Count,
            value2: creature.ScheduledAttacks.Count);
    }

    internal void Scheduled(CreatureObject creature, GameObject target, ScheduledAttack attack) =>
        Add(creature, CombatTrailKind.Scheduled, target, text: KindOf(attack), value: creature.ScheduledAttacks.Count);

    /// <summary>
    /// Entry reads result 1 as refused for a friend, 2 as refused for an uncommandable creature,
    /// anything else as taken.
    /// </summary>
    internal void Taken(CreatureObject creature, ScheduledAttack attack, int result) =>
        Add(creature, CombatTrailKind.Taken, attack.Target, text: KindOf(attack), value: result);

    internal void AttackStarted(CreatureObject creature, GameObject target)
    {
        Add(creature, CombatTrailKind.AttackStarted, target);
        Acted(creature);
    }

    internal void CastBegun(CreatureObject creature, GameObject target, int spell, bool refused)
    {
        Add(creature, CombatTrailKind.Cast, target, value: spell, value2: refused ? 1 : 0);
        // A refused cast is still logged but does not count as acting, so the stall timer keeps
        // running.
        if (!refused)
        {
            Acted(creature);
        }
    }

    /// <summary>
    /// Item use adds no trail entry; it only resets the stall counters.
    /// </summary>
    internal void ItemUseBegun(CreatureObject creature) => Acted(creature);

    internal void Cleared(GameObject obj, int queued, bool refused)
    {
        // Cleared records for a creature that is tracked or in combat, whereas ActionDone needs
        // both a trail and combat.
        if (obj is CreatureObject creature && (creature.CombatTrail is not null || creature.InCombat))
        {
            Add(creature, CombatTrailKind.Cleared, value: queued, value2: refused ? 1 : 0);
        }
    }

    internal void ActionDone(GameObject obj, ObjectAction action)
    {
        if (obj is CreatureObject creature && creature.CombatTrail is not null && creature.InCombat)
        {
            Add(creature, CombatTrailKind.ActionDone, text: action.GetType().Name);
        }
    }

    internal void Attacked(CreatureObject defender, CreatureObject attacker)
    {
        Add(defender, CombatTrailKind.Attacked, attacker);
        // Add has just gone through Trail, so the trail exists and the null-forgiving access
        // holds.
        CombatTrail trail = defender.CombatTrail!;
        trail.LastAttackedAt = _world.Time;
        trail.LastAttacker = attacker.Id;
        // Only Acted resets this count; Check needs it to reach AttackedAtLeast.
        trail.AttackedSinceActed++;
    }

    /// <summary>
    /// The creature acted (attacked, cast or used an item), so a later stall needs a fresh run of
    /// attacks, and the report is re-armed.
    /// </summary>
    private void Acted(CreatureObject creature)
    {
        CombatTrail trail = Trail(creature);
        trail.LastActedAt = _world.Time;
        trail.AttackedSinceActed = 0;
        // Re-arms reporting, so the creature can be reported again after a fresh stall.
        trail.Reported = false;
    }

    /// <summary>The kind of queue entry a scheduled action stands for, as the trail text.</summary>
    private static string KindOf(ScheduledAttack? attack)
    {
        // Checks run in a fixed order, so an entry with several fields set takes the first
        // matching label; a weapon switch wins over an item use, for example.
        if (attack is null)
        {
            return "attack";
        }
        if (attack.SwitchWeapons)
        {
            return "weapon switch";
        }
        if (attack.Use is not null)
        {
            return "item use";
        }
        if (attack.Cast is not null)
        {
            return attack.Cast.Fake ? "fake cast" : "cast";
        }
        if (attack.Equip is not null)
        {
            return "equip";
        }
        if (attack.Cutscene)
        {
            return "cutscene attack";
        }
        // A positive Feat marks a feat attack; zero or below is a plain attack.
        return attack.Feat > 0 ? "feat attack" : "attack";
    }

    /// <summary>
    /// Stall check for one creature: a creature that has been attacked repeatedly, still in combat, and
    /// gone several seconds without any attack, cast or item use has stalled, and gets one report; an
    /// action clears it, and a creature that dies or leaves combat is re-armed. The leader, a moving
    /// creature, a running conversation and a debilitated creature reset the timer instead.
    /// </summary>
    internal void Check(CreatureObject creature)
    {
        CombatTrail? trail = creature.CombatTrail;
        if (trail is null)
        {
            // A creature with no trail has never had a combat entry and is never checked.
            return;
        }
        double now = _world.Time;
        // Conversation matches the pattern only when it exists and has not ended; with no
        // conversation or an ended one, this part is true.
        bool owned = !creature.IsDead && creature.InCombat && creature != _world.Leader && creature.Motion == MotionType.None
            && _world.Conversation is not { Ended: false };
        if (!owned)
        {
            // Time spent dead, out of combat, as leader, moving or in conversation never counts as
            // idle. The timer restarts from here once the creature is eligible again.
            trail.LastActedAt = now;
            if (creature.IsDead || !creature.InCombat)
            {
                // Reported is cleared only on death or leaving combat. Being the leader, moving or
                // a conversation keeps a stall already reported from reporting again.
                trail.Reported = false;
            }
            return;
        }
        // Returns unless every stall condition holds: not yet reported, enough attacks since
        // acting, the last attack recent enough, and enough idle time.
        if (trail.Reported || trail.AttackedSinceActed < AttackedAtLeast || now - trail.LastAttackedAt > AttackedWithinSeconds
            || now - trail.LastActedAt < StallSeconds)
        {
            return;
        }
        // A debilitated creature cannot act, so its idle time restarts instead of being reported.
        if (CharacterRules.IsDebilitated(_world, creature))
        {
            trail.LastActedAt = now;
            return;
        }
        // Set before logging, so later Check calls during the same stall skip straight out at the
        // guard.
        trail.Reported = true;
        Reports++;
        // The reason reads, for example, "no attack, cast or item use for 10.0 s while attacked 2
        // time(s)".
        foreach (string line in Describe(creature, $"no attack, cast or item use for {now - trail.LastActedAt:0.0} s while attacked {trail.AttackedSinceActed} time(s)"))
        {
            _world.Log(line);
        }
    }

    /// <summary>
    /// The whole picture of a creature's combat, one line per report: who struck it last, its state,
    /// the round state, the queued actions, the scheduled round actions, the chosen targets, the
    /// effects still running, and the trail of events, each stamped with the time it happened.
    /// </summary>
    public IEnumerable<string> Describe(CreatureObject creature, string? why = null)
    {
        // Describe is an iterator, so every value is read when its line is enumerated; Check
        // enumerates it at once.
        double now = _world.Time;
        CombatTrail? trail = creature.CombatTrail;
        CombatRound round = creature.Round;
        StringBuilder s = new();
        s.Append("[stall] ").Append(creature).Append(": ").Append(why ?? "combat state");
        // The "last attacked" part is omitted while LastAttackedAt is negative infinity.
        if (trail is not null && !double.IsNegativeInfinity(trail.LastAttackedAt))
        {
            s.Append($"; last attacked by {ObjectLabel(trail.LastAttacker)} {now - trail.LastAttackedAt:0.0} s ago");
        }
        yield return s.ToString();
        yield return $"[stall]   hp {creature.CurrentHitPoints}/{creature.MaxHitPoints}, in combat {(creature.InCombat ? $"({creature.InCombatSeconds:0.0} s left)" : "no")}, "
            + $"commandable {(creature.Commandable ? 1 : 0)}, debilitated {(CharacterRules.IsDebilitated(_world, creature) ? 1 : 0)}, "
            + $"motion {creature.Motion}, animation {creature.Animation ?? "-"}, leader {ObjectLabel(_world.Leader)}";
        yield return $"[stall]   round: started {(round.Started ? 1 : 0)} (#{round.Number}), timer {round.TimerMs:0}/{round.RoundLengthMs:0} ms, "
            + $"attacks started {round.AttacksStarted}, paused {(round.Paused ? 1 : 0)} ({round.PauseMs:0} ms, by {ObjectLabel(round.PausedBy)}, held {(round.PauseHeld ? 1 : 0)}), "
            + $"engaged {(round.Engaged ? 1 : 0)}, master {(round.IsMaster ? 1 : 0)}, master obj {ObjectLabel(round.Master)}, slave {ObjectLabel(round.Slave)}, "
            + $"action underway {(round.ActionUnderway ? 1 : 0)}, pending hits {round.PendingHits.Count}, cast round {(creature.CastRound ? 1 : 0)}, fake cast round {(creature.FakeCastRound ? 1 : 0)}";
        // The builder is reused for each list line and the trailing comma is trimmed; an empty
        // list prints just the header, such as "actions (0):".
        s.Clear().Append("[stall]   actions (").Append(creature.Actions.Count).Append("):");
        foreach (ObjectAction action in creature.Actions)
        {
            s.Append(' ').Append(action.GetType().Name);
            if (action is AttackAction attackAction)
            {
                s.Append(" → ").Append(attackAction.Attack.Target);
            }
            s.Append(',');
        }
        yield return s.ToString().TrimEnd(',');
        s.Clear().Append("[stall]   scheduled (").Append(creature.ScheduledAttacks.Count).Append("):");
        foreach (ScheduledAttack scheduled in creature.ScheduledAttacks)
        {
            s.Append(' ').Append(KindOf(scheduled)).Append(" → ").Append(scheduled.Target).Append(',');
        }
        yield return s.ToString().TrimEnd(',');
        yield return $"[stall]   targets: attack {ObjectLabel(creature.AttackTarget)}, attempted {ObjectLabel(creature.AttemptedAttackTarget)}, "
            + $"last attack {ObjectLabel(creature.LastAttackTarget)}, last hostile {ObjectLabel(creature.LastHostileTarget)}, "
            + $"going to be attacked by {ObjectLabel(creature.GoingToBeAttackedBy)}, spell {ObjectLabel(creature.SpellTarget)}";
        s.Clear().Append("[stall]   effects (").Append(creature.Effects.Count).Append("):");
        foreach (Effect effect in creature.Effects)
        {
            s.Append(" type ").Append(effect.Type);
            if (effect.SpellId >= 0)
            {
                s.Append(" (spell ").Append(effect.SpellId).Append(')');
            }
            s.Append(',');
        }
        yield return s.ToString().TrimEnd(',');
        // Without a trail the report ends here, after the state lines.
        if (trail is null)
        {
            yield return "[stall]   trail: none (no combat event yet)";
            yield break;
        }
        yield return $"[stall]   trail (oldest first; last acted {now - trail.LastActedAt:0.0} s ago):";
        foreach (CombatTrailEntry entry in trail.Entries())
        {
            // Times are shown relative to now: an entry at t=10 seen at t=13 prints as "-3.00 s",
            // right-aligned to seven characters.
            yield return $"[stall]     {entry.Time - now,7:0.00} s {Entry(entry, ObjectLabel)}";
        }
    }

    /// <summary>One trail entry in a report.</summary>
    private static string Entry(CombatTrailEntry entry, System.Func<uint, string> byId) => entry.Kind switch
    {
        CombatTrailKind.RoundStart => "round starts vs " + byId(entry.Other) + entry.Value switch
        {
            1 => " (engaged, master)",
            2 => " (engaged, slave)",
            _ => "",
        },
        CombatTrailKind.RoundEnd => "round ends (" + entry.Value switch
        {
            RoundEndScript => "OnEndCombatRound fired",
            RoundEndLeader => "the leader's continuation",
            RoundEndWalking => "walking: no script",
            RoundEndFakeCast => "fake cast round: no script",
            RoundEndDead => "dead: no script",
            RoundEndCutscene => "cutscene round: no script",
            RoundEndNotNormal => "not a normal end: no script",
            _ => "no script",
        } + "), head " + (entry.Text ?? "none"),
        CombatTrailKind.Event => $"event {entry.Text} ({entry.Text2 ?? "no script"}): queue {entry.Value}, scheduled {entry.Value2} after",
        CombatTrailKind.Scheduled => $"scheduled {entry.Text} → {byId(entry.Other)} ({entry.Value} scheduled)",
        CombatTrailKind.Taken => $"round action takes {entry.Text} → {byId(entry.Other)}" + entry.Value switch
        {
            1 => ": refused, a friend",
            2 => ": refused, uncommandable",
            _ => "",
        },
        CombatTrailKind.AttackStarted => "attack starts → " + byId(entry.Other),
        CombatTrailKind.Cast => $"cast of spell {entry.Value} → {byId(entry.Other)}" + (entry.Value2 != 0 ? ": refused" : ""),
        CombatTrailKind.Cleared => $"ClearAllActions ({entry.Value} queued)" + (entry.Value2 != 0 ? ": refused, uncommandable" : ""),
        CombatTrailKind.ActionDone => "action done: " + entry.Text,
        CombatTrailKind.Attacked => "attacked by " + byId(entry.Other),
        _ => entry.Kind.ToString(),
    };

    /// <summary>
    /// Prints "-" for a null object and its ToString otherwise.
    /// </summary>
    internal static string ObjectLabel(GameObject? o) => o?.ToString() ?? "-";

    /// <summary>
    /// Resolves a stored id. The sentinel prints "-"; an id that no longer resolves prints in hex
    /// with "(gone)", so id 255 gives "#FF (gone)".
    /// </summary>
    private string ObjectLabel(uint id) => id == 0x7F000000u ? "-" : _world.Get(id)?.ToString() ?? $"#{id:X} (gone)";
}
