#nullable enable warnings
using Pelbenia.Core.Diagnostics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>
    /// One frame of the world in a fixed order. Walkmesh probes, map reveal, journal, cooldowns,
    /// pazaak, the weather client and the screen effects run even while paused; everything from the
    /// clock advance on runs only unpaused.
    /// </summary>
    private void UpdateFrame(float dt)
    {
        // Probe preparation is spread over frames, one slice per call, until ProbesPrepared turns
        // true. It sits above the paused return, so a paused game keeps preparing.
        Formats.Walkmesh.AreaWalkmesh? hulled = Walkmesh;
        if (hulled != null && !hulled.ProbesPrepared)
        {
            using var section = Profiler.Scope("World.PrepareProbes");
            Pass("World.PrepareProbes", static w => w.Walkmesh!.PrepareProbes(ProbePrepareSlice));
        }
        Pass("World.MapReveal", static w => w.UpdateMapReveal());
        Pass("World.Journal", static w => w.Journal.Flush());
        Pass("World.PartyKilledCooldown", dt, static (w, d) => w.TickPartyKilledCooldown(d));
        Pass("World.PartyAiStyles", static w => w.PartyStyles.Update());
        Pass("World.LeaderAiStyle", static w => w.ForceLeaderAiStyle());
        Pass("World.Pazaak", dt, static (w, d) => w.StepPazaak(d));
        using (var section = Profiler.Scope("World.ConversationHold"))
            Pass("World.ConversationHold", static w => w.HoldHostilesInConversation());
        Pass("World.AutoPauseDoorWindow", dt, static (w, d) => w.TickAutoPauseDoorWindow(d));
        using (var section = Profiler.Scope("World.LeaderScreenEffects"))
            Pass("World.LeaderScreenEffects", static w => w.UpdateLeaderScreenEffects());
        // The weather client advances before the paused return, so hints while the game is paused
        // (a cutscene, a conversation, a dialog) age on the real clock rather than off never.
        Pass("World.WeatherClient", IsPaused ? 0f : dt, static (w, d) => w.Weather.UpdateClient(d));
        // The paused path never advances Time, so no delayed event, timer or round clock can come
        // due while paused. The mini-game steps with its paused flag, and party recovery skips its
        // ticks.
        if (IsPaused)
        {
            Pass("World.PausedEquips", static w => w.RunPausedEquips());
            Pass("World.FollowClientObjects", static w => w.FollowClientObjects());
            Pass("World.HandChanges", static w => w.ResolveHandChanges(party: true));
            Pass("World.PartyRecovery", dt, static (w, d) => w.UpdatePartyRecovery(d, skipTicks: true));
            Pass("World.MiniGame", dt, static (w, d) => w.StepMiniGame(d, true));
            return;
        }

        // Time moves forward before the clock, the due checks and the elapsed-millisecond sum
        // below, so each of them sees this frame's end time.
        Time += dt;
        _stepDt = dt;
        using var scope = Profiler.Scope("World.Update");
        Pass("World.UnsentSwings", static w => w.SendUnsentSwings());
        Pass("World.PendingGrunts", static w => w.PlayPendingGrunts());
        Pass("World.ModuleClock", static w => w.ModuleClock.Update(ModuleClock.WorldMs(w.Time))); // ahead of dispatch, so an event scheduled against the right-now reads the right time
        // Ahead of dispatch, like the clock, so a script's dispatch-time reads catch up first.
        Pass("World.MiniGame", dt, static (w, d) => w.StepMiniGame(d, false));
        Pass("World.PendingSpawns", static w => w.RunPendingSpawns());
        // Opened without a using block so the one section covers both the due events and the
        // timers. It is disposed by hand once the timers have run.
        var delayed = Profiler.Scope("World.Delayed");
        Pass("World.Delayed", static w => w.RunDueEvents());
        // Checking the count first and AnyDue second means an empty queue, or one with nothing
        // due, costs no rewrite of the list.
        if (_timers.Count > 0 && AnyDue(_timers))
        {
            // Due timers are moved out before any runs. Anything a callback queues goes into
            // _timers, not this list, so this loop never sees it.
            TakeDue(_timers, _dueTimers);
            using var timers = Profiler.Scope("World.Timers");
            for (int i = 0; i < _dueTimers.Count; i++)
            {
                // Each timer's fault is contained on its own; one throwing callback does not stop
                // the timers after it.
                try { _dueTimers[i].Item2.Invoke(); }
                catch (Exception ex) when (Faults.Catch("World.Timers", ex)) { }
            }
            // Cleared so the finished delegates are not held until the next due frame.
            _dueTimers.Clear();
        }
        delayed.Dispose();
        using (var section = Profiler.Scope("World.Encounters"))
            Pass("World.Encounters", static w => w.UpdateEncounters());
        using (var section = Profiler.Scope("World.Heartbeats"))
            Pass("World.Heartbeats", static w => w.UpdateHeartbeats());
        // After the heartbeats: a script end fires here, where the game ran its local weather.
        Pass("World.Weather", dt, static (w, d) => w.Weather.UpdateServer(d * 1000f));
        using (var section = Profiler.Scope("World.Effects"))
            Pass("World.Effects", static w => w.UpdateEffects());
        // After effects retire, so a lesson recalls a power no longer in force; K1 forms only.
        if (FormLearning.K1Forms(Data))
            Pass("World.StarMapLessons", static w => w.StarMapLessons.Update());
        // On the same engine branch as the form.ssf learning: taught in place, on-level, quest powers
        // and a targeted power left out.
        if (AlignmentPowerGrant.Applies(Data))
            Pass("World.AlignmentPowerGrant", static w => w.AlignmentPowerGrant.Update());
        // Before combat: the leader's walk-to order and a held position are what the follow pull fights.
        using (var section = Profiler.Scope("World.Following"))
            Pass("World.Following", dt, static (w, d) => w.Following.Update(d));

        // Everything below can destroy objects, including via a script: running within the combat
        // pass once dereferenced a creature a timer event's script had disposed. Snapshot first,
        // and careful where the whole composite already is.
        var combat = Profiler.Scope("World.Combat");
        // The combat snapshot is taken once and reused by the combat-script-timer and
        // rolling-sound passes later in the frame. A creature destroyed after this point is still
        // in the buffer.
        Snapshot(_combatBuffer); PartyFirst(_combatBuffer, _combatRest);
        // Both ends are floored to whole milliseconds, so fractions carry over between frames
        // instead of being lost. With Time 1.0166 and dt 0.0166 this gives 1016 - 1000 = 16; the
        // next frame at 1.0333 gives 1033 - 1016 = 17. The per-frame values sum to floor(Time *
        // 1000).
        uint elapsedMs = (uint)(long)Math.Floor(Time * 1000) - (uint)(long)Math.Floor((Time - dt) * 1000);
        // The SW4.6 count sums the whole frame's elapsed time and is consumed here, in a target update's place.
        Pass("World.RoundClock", dt, static (w, d) => w.AdvanceRoundClock(d));
        // A fault in one creature's AI is contained and charged to that creature; the rest of the
        // snapshot still runs.
        foreach (CreatureObject creature in _combatBuffer)
        {
            try { UpdateCreatureAi(creature, dt, elapsedMs); }
            catch (Exception ex) when (Faults.Catch("World.Combat", ex, creature)) { }
        }
        combat.Dispose();

        using (var actionsScope = Profiler.Scope("World.Actions"))
        {
            // Creatures are always included, even with an empty action queue; other objects only
            // when they have actions. Encounters must also be active.
            _actionBuffer.Clear();
            foreach (GameObject o in _objects.Values)
            {
                if (!o.Destroyed && (o.Actions.Count > 0 || o is CreatureObject)
                    && (o is not EncounterObject encounter || encounter.Active)) _actionBuffer.Add(o);
            }
            PartyFirst(_actionBuffer, _actionRest);
            // RunningActions is reset in the finally block, so a fault that Faults.Catch declines
            // to swallow still cannot leave it set.
            RunningActions = true;
            try { foreach (GameObject o in _actionBuffer)
                { try { UpdateActions(o, dt); }
                  catch (Exception ex) when (Faults.Catch("World.Actions", ex, o)) { } }
            }
            finally { RunningActions = false; }
            // Off the run, where the walk writes the placeables an action script moves.
            Pass("World.FollowTrail", static w => w.Following.FlushPendingTrail());
        }
        // This runs after the actions pass, so the join approach and script timer see the
        // positions and states that actions left this frame.
        using (var combatScriptTimer = Profiler.Scope("World.CombatScriptTimer"))
        {
            foreach (CreatureObject creature in _combatBuffer)
            {
                try
                {
                    UpdateJoinApproach(creature);
                    UpdateCombatScriptTimer(creature);
                }
                catch (Exception ex) when (Faults.Catch("World.CombatScriptTimer", ex, creature)) { }
            }
        }

        // At the tail, so the reaction's block lands in vision that already sees the leader.
        if (_deflectReactions is { Count: > 0 })
            Pass("World.DeflectReactions", static w => w._deflectReactions!.Update());

        // Retires the cast visual holds once they are long enough to have played.
        if (_castVisualBlocks.Count > 0) Pass("World.CastVisuals", dt, static (w, d) => w.UpdateCastVisuals(d));

        // The lopsided run cadence over wheeled and hover steps, ahead of the mini-game's own read of it.
        using (var section = Profiler.Scope("World.Rolling"))
            Pass("World.Rolling", static w => w.UpdateRollingSounds(w._combatBuffer));

        using (var section = Profiler.Scope("World.Conversation"))
            if (Conversation is { Ended: false }) Pass("World.Conversation", dt, static (w, d) => w.Conversation!.Update(d));

        if (_clearedLoops.Count > 0) Pass("World.ClearedLoops", static w => w.EndClearedLoops());
        // The unpaused pass resolves non-party hand changes; the paused path resolves the party's.
        Pass("World.HandChanges", static w => w.ResolveHandChanges(party: false));

        using (var section = Profiler.Scope("World.Triggers"))
        {
            Pass("World.Triggers", static w => w.UpdateTriggers());
            Pass("World.PostedEvents", static w => w.RunPostedEvents());
        }

        using (var section = Profiler.Scope("World.Perception"))
            Pass("World.Perception", dt, static (w, d) => w.UpdatePerception(d));

        // Once the leader is rebuilt: this re-credits undetected traps, for which detection is on, past discoveries.
        Pass("World.TrapDetection", static w => w.UpdateTrapDetection());

        Pass("World.PartyRecovery", dt, static (w, d) => w.UpdatePartyRecovery(d, skipTicks: false));

        if (Data.Features.CompanionArchetypes)
            Pass("World.ArchetypeChoice", static w => w.Archetypes.Update());

        Pass("World.IdleLeaderFacing", static w => w.IdleLeaderFacing.Update());

        // Behind turn-based targeting, which runs these once per round; replayed per frame it downgrades duelists.
        if (!TargetingRunsCombatModes) Pass("World.CombatModes", static w => w.UpdateCombatModes());

        // The second send, after the one at the top of the frame, flushes swings queued by combat,
        // actions and scripts during this frame, so they do not wait a frame.
        Pass("World.UnsentSwings", static w => w.SendUnsentSwings());
    }

    /// <summary>
    /// Per-creature order matters: stealth ends before UpdateCombat runs, so an attacking creature
    /// never fights a round while still stealthed.
    /// </summary>
    private void UpdateCreatureAi(CreatureObject creature, float dt, uint elapsedMs)
    {
        creature.MovementElapsed += dt;
        if (creature.ItemUseTimerMs > 0f)
            creature.ItemUseTimerMs = Math.Max(0f, creature.ItemUseTimerMs - dt * 1000f);
        UpdateStealthXpTimer(creature, dt); // the 6s/12s elapsed-without-XP timer; may open a 3 min throttle window
        if (creature.StealthMode && creature.InCombat && creature.CombatStateMode == ActionState.Attack)
            EndStealth(creature, false);
        UpdateForcedMovement(creature);
        UpdateCombat(creature, dt);
        Stalls.Check(creature);
        UpdateQueuedFlinch(creature);
        UpdateQueuedFlourishes(creature);
        UpdateConversationOverride(creature);
        UpdateQueuedOneShots(creature);
        UpdateExcitedTimer(creature, elapsedMs);
        RegenerateHitPoints(creature, elapsedMs);
        RegenerateForcePoints(creature, elapsedMs);
        ClampPartyHitPointsK1(creature);
    }

    /// <summary>
    /// Runs one pass of the simulation at its depth. A broken pass loses that pass, not the frame:
    /// a throw out of here once stopped every pass below it for the rest of the session.
    /// </summary>
    private void Pass(string pass, Action<GameWorld> step)
    {
        // The exception filter runs before unwinding. A fault Faults.Catch returns false for still
        // propagates out of the frame.
        try { step(this); }
        catch (Exception ex) when (Faults.Catch(pass, ex)) { }
    }

    /// <summary>
    /// Passing dt as an argument lets each caller's lambda be static. It captures nothing, so no
    /// closure is allocated per pass per frame.
    /// </summary>
    private void Pass(string pass, float dt, Action<GameWorld, float> step)
    {
        try { step(this, dt); }
        catch (Exception ex) when (Faults.Catch(pass, ex)) { }
    }

    /// <summary>
    /// Decides, per frame, whether the behaviour/AI pass runs mid-combat. SW4.6's global two-second
    /// round clock — which the engine advances inside that pass — drives turn-based targeting and
    /// the /attack queue schedulers but never calls the combat-state updater, so a target update
    /// says there is no round and those queues never drain. Cores with no such clock replay that
    /// updater each frame and do; replaying it there instead demoted an on-foot duelist's ranged
    /// weapon the moment a combat melee node ended — a mode the engine would have left alone.
    /// Detected once per GFF; settable after it for a core recognised by its build and not its
    /// data tree.
    /// </summary>
    public bool TargetingRunsCombatModes { get; set; }

    /// <summary>
    /// Script closures come due on the quantized reference grid; the plain-action overload below
    /// compares raw Time.
    /// </summary>
    private bool AnyDue(List<(double Due, Scripting.ScriptClosure Closure, uint Caller, long Pin)> list)
    {
        foreach (var t in list)
            if (EventDue(t.Due)) return true;
        return false;
    }

    private bool AnyDue(List<(double Due, Action Action)> list)
    {
        foreach (var t in list)
            if (t.Due <= Time) return true;
        return false;
    }

    /// <summary>
    /// Moves the due entries out of <paramref name="queue"/> into <paramref name="due"/>, preserving
    /// the insertion order of those still waiting. The parameterless TimerAdd has a delay of zero,
    /// and it has to run in the same update pass, so nothing here may wait for a later frame.
    /// </summary>
    private void TakeDue(List<(double Due, Scripting.ScriptClosure Closure, uint Caller, long Pin)> queue,
        List<(double Due, Scripting.ScriptClosure Closure, uint Caller, long Pin)> due)
    {
        // An insertion sort that only steps back past strictly later entries, so it is stable. Due
        // 2.0 (A), 1.5 (B), 2.0 (C) come out as B, A, C.
        due.Clear();
        int keep = 0;
        for (int i = 0; i < queue.Count; i++)
        {
            var r = queue[i];
            if (EventDue(r.Due))
            {
                // Ordered by due time, the sort held with a comparator, so ties come in insertion order.
                int at = due.Count;
                while (at > 0 && due[at - 1].Due > r.Due) at--;
                due.Insert(at, r);
            }
            else queue[keep++] = r;
        }
        // Entries still waiting were compacted to the front in order; the tail is removed in one
        // call rather than one RemoveAt per due entry.
        queue.RemoveRange(keep, queue.Count - keep);
    }

    /// <summary>
    /// Whether a delayed event falls due at <paramref name="now"/>. Both sides are quantized to the
    /// fixed reference clock first (FUN_00565c40 + FUN_005f9e10): an event scheduled a frame into the
    /// future was otherwise due almost immediately, because a frame is about a hundredth of the 0.8 s
    /// tick schedulers use, so the loops those schedulers exist to pace ran at a rate no other part of
    /// the game shares.
    /// </summary>
    private bool EventDue(double due) => ReferenceFrameGrid.Reached(Time, due);

    private void TakeDue(List<(double Due, Action Action)> queue, List<(double Due, Action Action)> due)
    {
        due.Clear();
        int keep = 0;
        for (int i = 0; i < queue.Count; i++)
        {
            var r = queue[i];
            if (r.Due <= Time)
            {
                int at = due.Count;
                while (at > 0 && due[at - 1].Due > r.Due) at--;
                due.Insert(at, r);
            }
            else queue[keep++] = r;
        }
        queue.RemoveRange(keep, queue.Count - keep);
    }

    /// <summary>
    /// Snapshot the trigger and AOE volumes into a buffer, so an entry a trigger script destroys
    /// cannot be dereferenced mid-iteration by the processing loop.
    /// </summary>
    private void SnapshotSubareas()
    {
        // Unlike the actions buffer, inactive encounters are included here.
        _triggerBuffer.Clear();
        foreach (var o in _objects.Values)
            if (!o.Destroyed && o is TriggerObject or EncounterObject) _triggerBuffer.Add(o);
    }

    /// <summary>
    /// The player party to the front of one pass. A creature's enter event fires its script before it
    /// commits to the area it stands in, so whether a trigger's filters see the leader depended on the
    /// snapshot's order — roster order was the old answer, name order a guess, and read order the one
    /// that matched every capture. The party is confirmed first, so Kreia's lines and the shock squad
    /// keep it regardless.
    /// </summary>
    private void PartyFirst<T>(List<T> buffer, List<T> rest) where T : GameObject
    {
        // A stable partition done in place. Party creatures move forward in their existing order
        // and the rest follow in theirs, so [x, P1, y, P2] becomes [P1, P2, x, y]. Writing at head
        // is safe because head never passes i.
        rest.Clear();
        int head = 0;
        for (int i = 0; i < buffer.Count; i++)
        {
            T creature = buffer[i];
            if (creature is CreatureObject && IsPartyMember(creature)) buffer[head++] = creature;
            else rest.Add(creature);
        }
        for (int i = 0; i < rest.Count; i++) buffer[head++] = rest[i];
        rest.Clear();
    }

    /// <summary>Snapshot the live objects of a type before processing them, so mid-update
    /// destruction (a script destroying a distant creature) cannot invalidate the iteration.</summary>
    private void Snapshot<T>(List<T> buffer) where T : GameObject
    {
        // Destroyed objects are left out at snapshot time only; anything destroyed later stays in
        // the buffer.
        buffer.Clear();
        foreach (var o in _objects.Values)
            if (!o.Destroyed && o is T t) buffer.Add(t);
    }
}
