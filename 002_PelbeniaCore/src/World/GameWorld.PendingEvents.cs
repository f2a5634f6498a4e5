/*
 * Tracks the open menu sub-screen and holds timed work that must survive a save: effect
 * applications, spell impacts, body bags and combat hits each get an entry in a pending list and a
 * callback scheduled through After. Most callbacks act only if they can still remove their own
 * entry, so draining or clearing a list cancels them. Restore methods rebuild entries from saved
 * ids and look the objects up again when the entry is due, dropping the work if the target or
 * caster is gone. Perception dice, detect mode and the current animation id are also derived here,
 * and the stationary check builds on them.
 */
using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    public int SubScreen { get; private set; }

    /// <summary>
    /// The guiopen script runs only when moving from sub-screen 0 to another screen, while the
    /// screen-change script runs on every call. For example, 0→3 runs both scripts, but 3→5 runs
    /// only the second.
    /// </summary>
    public void MenuOpened(int subScreen)
    {
        bool firstScreen = SubScreen == 0;
        SubScreen = subScreen;
        if (firstScreen)
        {
            RunScript("k_sup_guiopen", Invalid);
        }
        RunScript("k_pend_screenchg", Invalid);
    }

    /// <summary>
    /// Resetting to 0 makes the next MenuOpened count as the first screen again.
    /// </summary>
    public void MenuClosed() => SubScreen = 0;

    internal IReadOnlyList<PendingEffectEvent> PendingEffectEvents => _effectEvents;

    /// <summary>
    /// The event is keyed by target id rather than by reference, so it can be saved and resolved
    /// later.
    /// </summary>
    internal void PostEffectEvent(GameObject target, uint caller, Effect effect, double at) =>
        QueueEffectEvent(new PendingEffectEvent(at, target.Id, caller, effect, NextEventSeq()));

    /// <summary>
    /// Used on load, where the absolute time may already have passed; QueueEffectEvent then fires
    /// it with no delay.
    /// </summary>
    internal void RestoreEffectEvent(double at, uint target, uint caller, Effect effect)
    {
        if (Trace)
        {
            Log($"[trace] restored apply-effect event {effect} to #{target:X} in {at - Time:0.000} s");
        }
        QueueEffectEvent(new PendingEffectEvent(at, target, caller, effect, NextEventSeq()));
    }

    private void QueueEffectEvent(PendingEffectEvent pending)
    {
        _effectEvents.Add(pending);
        // The delay is clamped at zero, so an overdue restored event fires at the next run: Time
        // 12.0 with pending.Time 11.5 gives 0, not -0.5.
        After((float)Math.Max(0d, pending.Time - Time), () =>
        {
            // A missing entry means something else removed it, which cancels this event.
            if (!_effectEvents.Remove(pending))
            {
                return;
            }
            // The target is looked up at fire time because it may have been destroyed while the
            // event waited.
            var target = Get(pending.TargetId);
            if (target == null || target.Destroyed)
            {
                if (Trace)
                {
                    Log($"[trace] apply-effect event {pending.Effect} dropped: #{pending.TargetId:X} is gone");
                }
                return;
            }
            ApplyEventEffect(target, pending.Effect);
        });
    }

    private void ApplyEventEffect(GameObject target, Effect effect)
    {
        // The queued Effect stays untouched because the code works on a copy; any non-temporary
        // effect has its duration zeroed.
        var own = effect.Copy();
        if (own.DurationType != EffectDuration.Temporary)
        {
            own.Duration = 0f;
        }
        // Id 0 gets a fresh id. An explicit id pushes the counter past itself, so fresh ids never
        // collide with it: Id 40 with a counter of 10 sets the counter to 41.
        if (own.Id == 0)
        {
            own.Id = _nextEffectId++;
        }
        else
        {
            _nextEffectId = Math.Max(_nextEffectId, own.Id + 1);
        }
        own.Propagate();
        if (Trace)
        {
            Log($"[trace] apply {own} to {target} at {Time:0.000} s (event 5)");
        }
        ApplyCore(target, own);
    }

    internal IReadOnlyList<PendingSpellImpact> PendingSpellImpacts => _spellImpacts;

    internal IReadOnlyList<(double Time, string What)> PendingCombatHits => _pendingHits;

    internal void PostSpellImpact(GameObject caster, int spell, GameObject? target,
        Vector3 point, ItemObject? item, float seconds, string? script = null, int forceCost = 0)
    {
        // A non-positive delay never enters the pending list, so it is not listed or saved, but it
        // still runs through After rather than at once.
        if (seconds <= 0f)
        {
            After(0f, () => SpellImpact(caster, spell, target, point, item, script, forceCost));
            return;
        }
        // Ids are stored for saving and the live references in Live; this callback uses the
        // captured objects directly, unlike the restore path.
        var pending = new PendingSpellImpact(Time + seconds, caster.Id, spell,
            target?.Id ?? Invalid, point, item?.Id ?? Invalid, script, NextEventSeq())
        {
            Live = (caster, target, item),
            FinalForceCost = forceCost
        };
        _spellImpacts.Add(pending);
        After(seconds, () =>
        {
            if (_spellImpacts.Remove(pending))
            {
                SpellImpact(caster, spell, target, point, item, script, forceCost);
            }
        });
    }

    /// <summary>
    /// Caster, target and item arrive as ids and are resolved when the impact is due. A missing or
    /// destroyed caster drops the impact, but a missing target or item just becomes null and the
    /// impact still runs.
    /// </summary>
    internal void RestoreSpellImpact(double at, uint caster, int spell, uint target,
        Vector3 point, uint item, string? script, int forceCost = 0)
    {
        var pending = new PendingSpellImpact(at, caster, spell, target, point, item, script,
            NextEventSeq())
        {
            FinalForceCost = forceCost
        };
        _spellImpacts.Add(pending);
        if (Trace)
        {
            Log($"[trace] restored spell impact {spell} of #{caster:X} in {at - Time:0.000} s");
        }
        After((float)Math.Max(0d, at - Time), () =>
        {
            if (!_spellImpacts.Remove(pending))
            {
                return;
            }
            var source = Get(caster);
            if (source == null || source.Destroyed)
            {
                if (Trace)
                {
                    Log($"[trace] spell impact {spell} dropped: its caster #{caster:X} is gone");
                }
                return;
            }
            var tgt = Get(target);
            var itm = Get(item) as ItemObject;
            SpellImpact(source, spell, tgt != null && !tgt.Destroyed ? tgt : null, point,
                itm, script, forceCost);
        });
    }

    /// <summary>
    /// A bag waits half a second before entering the area unless PlacePendingBodyBags places it
    /// first; the remove check stops the bag from being added twice.
    /// </summary>
    private void PostBodyBag(PlaceableObject bag)
    {
        _pendingBodyBags.Add(bag);
        After(0.5f, () =>
        {
            if (_pendingBodyBags.Remove(bag))
            {
                AddBodyBagToArea(bag);
            }
        });
    }

    /// <summary>
    /// Drains the queue in insertion order and returns how many bags were placed; their delayed
    /// callbacks then find nothing to remove.
    /// </summary>
    internal int PlacePendingBodyBags()
    {
        int n = _pendingBodyBags.Count;
        while (_pendingBodyBags.Count > 0)
        {
            var bag = _pendingBodyBags[0];
            _pendingBodyBags.RemoveAt(0);
            AddBodyBagToArea(bag);
        }
        return n;
    }

    /// <summary>
    /// A non-positive delay goes to Defer and records nothing. Otherwise the (due time, label) pair
    /// stays in PendingCombatHits until the callback runs, and that callback runs the action
    /// whether or not the entry was still present.
    /// </summary>
    internal void AfterHit(float delay, string what, System.Action action)
    {
        if (delay <= 0f)
        {
            Defer(action);
            return;
        }
        var entry = (Time + delay, what);
        _pendingHits.Add(entry);
        After(delay, () =>
        {
            _pendingHits.Remove(entry);
            action();
        });
    }

    public bool TraceStealth { get; set; }

    /// <summary>
    /// Detection tracing is on when either flag is set.
    /// </summary>
    private bool TraceDetection => TraceStealth || Trace;

    public int ModListenCheck { get; set; } = CombatRules.ModListenCheck;

    /// <summary>
    /// Rolls refresh at most once per PerceptionRerollSeconds. Constructor rolls are made first, so
    /// a creature checked inside the window still has values.
    /// </summary>
    internal void RerollPerception(CreatureObject perceiver)
    {
        var random = PerceptionRandom;
        MakeConstructorRolls(perceiver);
        if (Time - perceiver.PerceptionRerollTime < PerceptionRerollSeconds)
        {
            return;
        }
        if (perceiver.StealthMode)
        {
            // Next(10) yields 0..9, so both stealth rolls land in 11..20. Outside stealth mode the
            // stealth rolls keep their earlier values.
            perceiver.StealthSpotRoll = random.Next(10) + 11;
            perceiver.StealthListenRoll = random.Next(10) + 11;
        }
        // Detect modes 1 and 2 roll 1..20; other modes roll 1..10.
        bool rollsD20 = GetDetectMode(perceiver) is 1 or 2;
        perceiver.SpotRoll = rollsD20 ? random.Next(20) + 1 : random.Next(10) + 1;
        perceiver.ListenRoll = rollsD20 ? random.Next(20) + 1 : random.Next(10) + 1;
        // Stamping the time restarts the reroll window.
        perceiver.PerceptionRerollTime = Time;
        if (TraceDetection)
        {
            Log($"[trace] {Time:0.00}s perception rolls of {perceiver}: spot {perceiver.SpotRoll}, listen {perceiver.ListenRoll}" +
                (perceiver.StealthMode ? $", stealth {perceiver.StealthSpotRoll}/{perceiver.StealthListenRoll}" : "") +
                (rollsD20 ? " (d20)" : " (d10)"));
        }
    }

    /// <summary>
    /// Runs once per creature because the flag is set before rolling. All four rolls start in
    /// 1..10.
    /// </summary>
    internal void MakeConstructorRolls(CreatureObject creature)
    {
        if (creature.PerceptionRollsMade)
        {
            return;
        }
        var random = PerceptionRandom;
        creature.PerceptionRollsMade = true;

        creature.StealthSpotRoll = random.Next(10) + 1;
        creature.StealthListenRoll = random.Next(10) + 1;
        creature.SpotRoll = random.Next(10) + 1;
        creature.ListenRoll = random.Next(10) + 1;
    }

    /// <summary>
    /// Mode 1 always stands. Otherwise animation 10000 gives mode 2, and any other animation leaves
    /// the creature's own mode.
    /// </summary>
    public int GetDetectMode(CreatureObject creature) =>
        creature.DetectMode == 1
            ? 1
            : (CurrentAnimationId(creature) == 10000 ? 2 : creature.DetectMode);

    public int CurrentAnimationId(CreatureObject creature)
    {
        // An explicit animation counts as finished when its id is 10136 and the server animation
        // differs. A finished or absent animation falls back to the motion animation while moving,
        // then to the idle state, then to the computed idle id; a live animation with a null id
        // yields -1.
        bool finished = creature.AnimationId == 10136
            && creature.ServerAnimation != 10136;
        if (creature.Animation != null && !finished)
        {
            return creature.AnimationId ?? -1;
        }
        if (creature.Moving)
        {
            return CombatRules.MotionAnimationId(this, creature, creature.MovingAtRun);
        }
        return creature.IdleState.Current ?? IdleRules.IdleAnimationId(this, creature);
    }

    /// <summary>
    /// Stationary means the current id is not a movement id and the creature either plays an
    /// explicit animation or is not moving.
    /// </summary>
    public bool IsStationary(CreatureObject creature) =>
        (creature.Animation != null || !creature.Moving) && !IsMovementAnimation(CurrentAnimationId(creature));

    /// <summary>
    /// The ranges are inclusive, so 10003 and 10133 are movement ids but 10080 is not.
    /// </summary>
    public static bool IsMovementAnimation(int id) => id is (>= 10002 and <= 10004)
        or (>= 10078 and <= 10079) or (>= 10084 and <= 10087) or (>= 10093 and <= 10094) or 10133;
}
