using System.Text;

namespace Pelbenia.Core.World;

/// <summary>
/// Watches for combat stalls: a creature in combat that keeps being attacked but does not act.
/// Each watched creature keeps a trail of its combat events. A creature that was attacked several
/// times and has not acted for <see cref="StallSeconds"/> gets its round state and trail dumped to
/// the log once.
/// </summary>
public sealed class CombatStallWatch
{
    private GameWorld _world;

    /// <summary>
    /// Stored as the other-object id of an entry that has no other object; Who prints it as "-".
    /// </summary>
    private const uint InvalidId = 0x7F000000;

    /// <summary>How long a creature may go without acting before it counts as stalled.</summary>
    public const double StallSeconds = 9.0;

    /// <summary>How many attacks since the creature last acted are needed before a stall is reported.</summary>
    public const int AttackedAtLeast = 2;

    /// <summary>How recent the last attack must be for a stall to be reported.</summary>
    public const double AttackedWithinSeconds = 3.5;

    /// <summary>
    /// These values must match the RoundEnd switch in Entry: 0 to 6 have their own text, and 7 or
    /// anything else falls to "no script".
    /// </summary>
    internal const int RoundEndScript = 0;
    internal const int RoundEndLeader = 1;
    internal const int RoundEndNotNormal = 2;
    internal const int RoundEndWalking = 3;
    internal const int RoundEndFakeCast = 4;
    internal const int RoundEndDead = 5;
    internal const int RoundEndCutscene = 6;
    internal const int RoundEndNoScript = 7;

    public CombatStallWatch(GameWorld world) => _world = world;

    /// <summary>How many stalls have been reported.</summary>
    public int Reports { get; private set; }

    /// <summary>
    /// Created on first use with LastActedAt set to now, so a fresh trail cannot already look
    /// stalled.
    /// </summary>
    private CombatTrail Trail(CreatureObject creature) => creature.CombatTrail ??= new CombatTrail
    {
        LastActedAt = _world.Time,
    };

    private void Add(CreatureObject creature, CombatTrailKind kind, GameObject? other = null, string? text = null,
        string? text2 = null, int value = 0, int value2 = 0)
    {
        var trail = Trail(creature);
        // A null other object is stored as InvalidId.
        var entry = new CombatTrailEntry(_world.Time, kind, other?.Id ?? InvalidId, text, text2, value, value2);
        trail.Add(in entry);
    }

    /// <summary>A combat round started against <paramref name="target"/>; <paramref name="engaged"/>
    /// and <paramref name="master"/> tell how the round was set up.</summary>
    internal void RoundStarted(CreatureObject creature, GameObject target, bool engaged, bool master) =>
        Add(creature, CombatTrailKind.RoundStart, target, null, null, engaged ? master ? 1 : 2 : 0);

    /// <summary>The round ended; <paramref name="how"/> is one of the RoundEnd constants.</summary>
    internal void RoundEnded(CreatureObject creature, int how) =>
        Add(creature, CombatTrailKind.RoundEnd, null, creature.Actions.First?.Value.GetType().Name,
            value: how);

    /// <summary>An event field fired, with the script it holds, for a creature that is watched or
    /// in combat.</summary>
    internal void EventFired(CreatureObject creature, string field)
    {
        // Starts no trail for a creature that is neither watched nor in combat; an existing trail
        // keeps logging after combat ends.
        if (creature.CombatTrail == null && !creature.InCombat)
            return;
        Add(creature, CombatTrailKind.Event, text: field, text2: creature.Script(field),
            value: creature.Actions.Count, value2: creature.ScheduledAttacks.Count);
    }

    /// <summary>A round action was scheduled: its kind, its target and how many are now scheduled.</summary>
    internal void Scheduled(CreatureObject creature, GameObject target, ScheduledAttack attack) =>
        Add(creature, CombatTrailKind.Scheduled, target, KindOf(attack), value: creature.ScheduledAttacks.Count);

    /// <summary>A scheduled attack was taken off the round list. 0 taken, 1 refused because the
    /// target is a friend, 2 refused because the creature is uncommandable.</summary>
    internal void Taken(CreatureObject creature, ScheduledAttack attack, int result) =>
        Add(creature, CombatTrailKind.Taken, attack.Target, KindOf(attack), value: result);

    /// <summary>An AttackAction ran: the creature acted.</summary>
    internal void AttackStarted(CreatureObject creature, GameObject target)
    {
        Add(creature, CombatTrailKind.AttackStarted, target);
        Acted(creature);
    }

    /// <summary>A CastAction ran, with the spell id and whether it was refused.</summary>
    internal void CastBegun(CreatureObject creature, GameObject target, int spell, bool refused)
    {
        Add(creature, CombatTrailKind.Cast, target, value: spell, value2: refused ? 1 : 0);
        if (!refused)
            Acted(creature);
    }

    internal void ItemUseBegun(CreatureObject creature) => Acted(creature);

    /// <summary>ClearAllActions ran: how many actions it dropped and whether it was refused.</summary>
    internal void Cleared(GameObject obj, int queued, bool refused)
    {
        // Like EventFired, this can start a trail for a creature in combat.
        if (obj is CreatureObject creature
            && (creature.CombatTrail != null || creature.InCombat))
        {
            Add(creature, CombatTrailKind.Cleared, value: queued, value2: refused ? 1 : 0);
        }
    }

    /// <summary>An action finished this tick.</summary>
    internal void ActionDone(GameObject obj, ObjectAction action)
    {
        // Unlike Cleared, this needs both a trail and combat, so it never starts a trail.
        if (obj is CreatureObject creature && creature.CombatTrail != null && creature.InCombat)
            Add(creature, CombatTrailKind.ActionDone, text: action.GetType().Name);
    }

    /// <summary>The creature had an attack resolved against it.</summary>
    internal void Attacked(CreatureObject defender, CreatureObject attacker)
    {
        // Add runs first so the trail exists before the null-forgiving read below.
        Add(defender, CombatTrailKind.Attacked, attacker);
        var trail = defender.CombatTrail!;
        trail.LastAttackedAt = _world.Time;
        trail.LastAttacker = attacker.Id;
        // Only Acted resets this count.
        trail.AttackedSinceActed++;
    }

    /// <summary>
    /// Resetting Reported here lets a creature that acts and then stalls again be reported again.
    /// </summary>
    private void Acted(CreatureObject creature)
    {
        var trail = Trail(creature);
        trail.LastActedAt = _world.Time;
        trail.AttackedSinceActed = 0;
        trail.Reported = false;
    }

    /// <summary>
    /// Order matters: a fake cast also has Cast set, so it must be tested before plain cast, and a
    /// weapon switch wins over everything else.
    /// </summary>
    private static string KindOf(ScheduledAttack? attack) =>
        attack is null ? "attack"
        : attack.SwitchWeapons ? "weapon switch"
        : attack.Use != null ? "item use"
        : attack.Cast is { Fake: true } ? "fake cast"
        : attack.Cast != null ? "cast"
        : attack.Equip != null ? "equip"
        : attack.Cutscene ? "cutscene attack"
        : attack.Feat > 0 ? "feat attack"
        : "attack";

    // --- the detector ------------------------------------------------------------------------

    /// <summary>
    /// The heartbeat check. A living creature in combat that is not the leader, is not moving and is
    /// not held by a running conversation, that was attacked at least <see cref="AttackedAtLeast"/>
    /// times, last within <see cref="AttackedWithinSeconds"/>, and has not acted for
    /// <see cref="StallSeconds"/> is reported once until it acts again.
    /// </summary>
    internal void Check(CreatureObject creature)
    {
        var trail = creature.CombatTrail;
        if (trail == null)
            return;
        var now = _world.Time;
        // The conversation test is true when there is no conversation or it has ended.
        var watched = !creature.IsDead && creature.InCombat && !ReferenceEquals(creature, _world.Leader)
            && creature.Motion == CreatureMotion.Idle && _world.Conversation is not { Ended: false };
        if (!watched)
        {
            // Not in a state that can stall: restart the clock, and once out of combat or dead
            // allow a new report.
            trail.LastActedAt = now;
            // Reported stays set while the creature is only moving, leading or held by a
            // conversation, so that alone never re-arms a report.
            if (creature.IsDead || !creature.InCombat)
                trail.Reported = false;
            return;
        }

        // All gates must pass. Example: attacked 2 times, last attack 1.0 s ago and last acted 9.5
        // s ago gives a report; with the last attack 4.0 s ago there is none.
        if (trail.Reported || trail.AttackedSinceActed < AttackedAtLeast
            || now - trail.LastAttackedAt > AttackedWithinSeconds || now - trail.LastActedAt < StallSeconds)
            return;

        // A debilitated creature cannot act, so its quiet is not a stall: restart the clock and
        // keep watching.
        if (CharacterRules.IsDebilitated(_world, creature))
        {
            trail.LastActedAt = now;
            return;
        }

        // Set before logging so each heartbeat after this one returns early until the creature
        // acts.
        trail.Reported = true;
        Reports++;
        // Describe is a lazy iterator, so its lines are built only as this loop pulls them.
        foreach (var line in Describe(creature, $"no attack, cast or item use for " +
                $"{now - trail.LastActedAt:0.0} s while attacked {trail.AttackedSinceActed} time(s)"))
            _world.Log(line);
    }

    /// <summary>The state dump for a creature, one line per entry.</summary>
    public IEnumerable<string> Describe(CreatureObject creature, string? why = null)
    {
        // Read on the first pull of the iterator, not when Describe is called.
        var now = _world.Time;
        var trail = creature.CombatTrail;
        var round = creature.Round;

        var builder = new StringBuilder();
        builder.Append("[stall] ").Append(creature).Append(": ").Append(why ?? "combat state");
        // Skipped while LastAttackedAt is negative infinity, so "ago" is never printed as an
        // infinite time.
        if (trail != null && !double.IsNegativeInfinity(trail.LastAttackedAt))
            builder.Append($"; last attacked by {Who(trail.LastAttacker)} {now - trail.LastAttackedAt:0.0} s ago");
        yield return builder.ToString();
        yield return $"[stall]   hp {creature.CurrentHitPoints}/{creature.MaxHitPoints}, in combat {(creature.InCombat ? $"({creature.InCombatSeconds:0.0} s left)" : "no")}, " +
            $"commandable {(creature.Commandable ? 1 : 0)}, debilitated {(CharacterRules.IsDebilitated(_world, creature) ? 1 : 0)}, " +
            $"motion {creature.Motion}, animation {creature.Animation ?? "-"}, leader {Label(_world.Leader)}";
        yield return $"[stall]   round: started {(round.Started ? 1 : 0)} (#{round.Number}), timer {round.TimerMs:0}/{round.RoundLengthMs:0} ms, " +
            $"attacks started {round.AttacksStarted}, paused {(round.Paused ? 1 : 0)} ({round.PauseMs:0} ms, by {Label(round.PausedBy)}, held {(round.PauseHeld ? 1 : 0)}), " +
            $"engaged {(round.Engaged ? 1 : 0)}, master {(round.IsMaster ? 1 : 0)}, master obj {Label(round.Master)}, slave {Label(round.Slave)}, " +
            $"action underway {(round.ActionUnderway ? 1 : 0)}, pending hits {round.PendingHits.Count}, cast round {(creature.CastRound ? 1 : 0)}, fake cast round {(creature.FakeCastRound ? 1 : 0)}";

        builder.Clear().Append("[stall]   actions (").Append(creature.Actions.Count).Append("):");
        foreach (var action in creature.Actions)
        {
            builder.Append(' ').Append(action.GetType().Name);
            if (action is AttackAction attack)
                builder.Append(" → ").Append(attack.Attack.Target);
            builder.Append(',');
        }
        // Drops the trailing comma; an empty list leaves the header ending in ':'.
        yield return builder.ToString().TrimEnd(',');

        builder.Clear().Append("[stall]   scheduled (").Append(creature.ScheduledAttacks.Count).Append("):");
        foreach (var attack in creature.ScheduledAttacks)
            builder.Append(' ').Append(KindOf(attack)).Append(" → ").Append(attack.Target).Append(',');
        yield return builder.ToString().TrimEnd(',');

        yield return $"[stall]   targets: attack {Label(creature.AttackTarget)}, attempted {Label(creature.AttemptedAttackTarget)}, " +
            $"last attack {Label(creature.LastAttackTarget)}, last hostile {Label(creature.LastHostileTarget)}, " +
            $"going to be attacked by {Label(creature.GoingToBeAttackedBy)}, spell {Label(creature.SpellTarget)}";

        builder.Clear().Append("[stall]   effects (").Append(creature.Effects.Count).Append("):");
        foreach (var effect in creature.Effects)
        {
            builder.Append(" type ").Append(effect.Type);
            if (effect.SpellId >= 0)
                builder.Append(" (spell ").Append(effect.SpellId).Append(')');
            builder.Append(',');
        }
        yield return builder.ToString().TrimEnd(',');

        // Only the dump skips the trail here; the header lines above are still returned.
        if (trail == null)
        {
            yield return "[stall]   trail: none (no combat event yet)";
            yield break;
        }

        yield return $"[stall]   trail (oldest first; last acted {now - trail.LastActedAt:0.0} s ago):";
        foreach (var entry in trail.Entries())
            yield return $"[stall]     {entry.Time - now,7:0.00} s {Entry(entry, Who)}";
    }

    private static string Entry(CombatTrailEntry entry, Func<uint, string> byId)
    {
        return entry.Kind switch
        {
            CombatTrailKind.RoundStart => $"round starts vs {byId(entry.Other)}" + entry.Value switch
            {
                1 => " (engaged, master)", 2 => " (engaged, slave)", _ => "",
            },
            CombatTrailKind.RoundEnd => $"round ends ({entry.Value switch
            {
                0 => "OnEndCombatRound fired", 1 => "the leader's continuation", 2 => "not a normal end: no script",
                3 => "walking: no script", 4 => "fake cast round: no script", 5 => "dead: no script",
                6 => "cutscene round: no script", _ => "no script",
            }}), head {entry.Text ?? "none"}",
            CombatTrailKind.Event => $"event {entry.Text} ({entry.Text2 ?? "no script"}): queue {entry.Value}, scheduled {entry.Value2} after",
            CombatTrailKind.Scheduled => $"scheduled {entry.Text} → {byId(entry.Other)} ({entry.Value} scheduled)",
            CombatTrailKind.Taken => $"round action takes {entry.Text} → {byId(entry.Other)}" + entry.Value switch
            {
                1 => ": refused, a friend", 2 => ": refused, uncommandable", _ => "",
            },
            CombatTrailKind.AttackStarted => "attack starts → " + byId(entry.Other),
            CombatTrailKind.Cast => $"cast of spell {entry.Value} → {byId(entry.Other)}" + (entry.Value2 != 0 ? ": refused" : ""),
            CombatTrailKind.Cleared => $"ClearAllActions ({entry.Value} queued)" + (entry.Value2 != 0 ? ": refused, uncommandable" : ""),
            CombatTrailKind.ActionDone => "action done: " + entry.Text,
            CombatTrailKind.Attacked => "attacked by " + byId(entry.Other),
            _ => entry.Kind.ToString(),
        };
    }

    internal static string Label(GameObject? obj) => obj?.ToString() ?? "-";

    private string Who(uint id)
    {
        if (id == InvalidId)
            return "-";
        // An id no longer in the world prints in hex with "(gone)" instead of failing.
        return _world.Get(id)?.ToString() ?? $"#{id:X} (gone)";
    }
}
