/*
 * Runs one frame of the running module. UpdateFrame calls a fixed sequence of passes, and each
 * pass is wrapped so that a fault Faults accepts is swallowed and the later passes still run.
 * While paused, only a short set of passes runs and Time stays put. Otherwise Time grows by dt,
 * and delayed events, timers, creature AI, actions, triggers and perception run in that order over
 * snapshot buffers that put party creatures first. The rest of the class opens and settles Pazaak
 * games, queues controller rumble through per-row 2DA caches, works out speed blur from drive
 * rows, and hands datapad text to the reading panel.
 */
using System.Globalization;
using System.Numerics;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World.Pazaak;

namespace Pelbenia.Core.World;

/// <summary>The running module: combat tick, AI, scripts, events, triggers, visual effects.</summary>
public sealed partial class GameWorld
{
    /// <summary>
    /// Advances the world by dt seconds. The order of the passes matters, because later passes read
    /// state that earlier passes in the same frame have just written.
    /// </summary>
    private void UpdateFrame(float dt)
    {
        // Probe preparation runs in slices of ProbePrepareSlice per frame until ProbesPrepared
        // turns true. It sits before the pause check, so it keeps going while the game is paused.
        if (Walkmesh is { ProbesPrepared: false })
            using (Profiler.Scope("World.PrepareProbes"))
                Pass("World.PrepareProbes", w => w.Walkmesh!.PrepareProbes(ProbePrepareSlice));
        // The passes from here to the pause check run on every frame, paused or not.
        Pass("World.MapReveal", w => w.UpdateMapReveal());
        Pass("World.Journal", w => w.Journal.Flush());
        Pass("World.PartyKilledCooldown", dt, (w, step) => w.TickPartyKilledCooldown(step));
        Pass("World.PartyAiStyles", w => w.PartyStyles.Update());
        Pass("World.LeaderAiStyle", w => w.ForceLeaderAiStyle());
        Pass("World.Pazaak", dt, (w, step) => w.StepPazaak(step));
        using (Profiler.Scope("World.ConversationHold"))
            Pass("World.ConversationHold", w => w.HoldHostilesInConversation());
        Pass("World.AutoPauseDoorWindow", dt, (w, step) => w.TickAutoPauseDoorWindow(step));
        using (Profiler.Scope("World.LeaderScreenEffects"))
            Pass("World.LeaderScreenEffects", w => w.UpdateLeaderScreenEffects());
        // Client weather gets a step of 0 while paused, so it is still updated but does not move
        // forward in time.
        Pass("World.WeatherClient", IsPaused ? 0f : dt, (w, step) => w.Weather.UpdateClient(step));

        // The paused branch returns before Time is advanced, so delayed events, timers, AI and
        // actions all hold still until unpause.
        if (IsPaused)
        {
            Pass("World.PausedEquips", w => w.RunPausedEquips());
            Pass("World.FollowClientObjects", w => w.FollowClientObjects());
            Pass("World.HandChanges", w => w.ResolveHandChanges(true));
            Pass("World.WholePartyDown", w => w.CheckWholePartyDown());
            // The mini-game is stepped with the paused flag set; the unpaused path below passes
            // false.
            Pass("World.MiniGame", dt, (w, step) => w.StepMiniGame(step, true));
            return;
        }

        // Time advances only on unpaused frames. _stepDt keeps this frame's dt for code that runs
        // during the passes below.
        Time += dt;
        _stepDt = dt;
        using (Profiler.Scope("World.Update"))
        {
            // Swings are sent both at the start and at the very end of the frame, so swings queued
            // between frames and swings queued by this frame's passes both leave within the frame.
            Pass("World.UnsentSwings", w => w.SendUnsentSwings());
            Pass("World.PendingGrunts", w => w.PlayPendingGrunts());
            // The module clock is fed from the world Time that was just advanced.
            Pass("World.ModuleClock", w => w.ModuleClock.Update(Pelbenia.Core.World.ModuleClock.WorldMs(w.Time)));
            Pass("World.MiniGame", dt, (w, step) => w.StepMiniGame(step, false));
            Pass("World.PendingSpawns", w => w.RunPendingSpawns());

            using (Profiler.Scope("World.Delayed"))
            {
                Pass("World.Delayed", w => w.RunDueEvents());
                // AnyDue is checked first, so TakeDue only rewrites the timer list on frames where
                // something is actually due.
                if (_timers.Count > 0 && AnyDue(_timers))
                {
                    // Due timers are moved out of _timers before any of them runs. A timer that
                    // schedules another timer therefore adds to _timers and not to the list being
                    // walked; the new timer waits at least until the next frame.
                    TakeDue(_timers, _dueTimers);
                    using (Profiler.Scope("World.Timers"))
                    {
                        // Each timer runs in its own try, so a fault in one still lets the timers
                        // after it run; no object is reported with the fault.
                        for (var i = 0; i < _dueTimers.Count; i++)
                        {
                            try
                            {
                                _dueTimers[i].Item2();
                            }
                            catch (Exception exception) when (Faults.Catch("World.Timers", exception, null))
                            {
                            }
                        }
                        // The buffer is cleared after use so it can be reused on the next due
                        // frame.
                        _dueTimers.Clear();
                    }
                }
            }

            using (Profiler.Scope("World.Encounters"))
                Pass("World.Encounters", w => w.UpdateEncounters());
            using (Profiler.Scope("World.Heartbeats"))
                Pass("World.Heartbeats", w => w.UpdateHeartbeats());
            // Server weather takes milliseconds, hence the step times 1000.
            Pass("World.Weather", dt, (w, step) => w.Weather.UpdateServer(step * 1000f));
            using (Profiler.Scope("World.Effects"))
                Pass("World.Effects", w => w.UpdateEffects());
            if (FormLearning.K1Forms(Data))
                Pass("World.StarMapLessons", w => w.StarMapLessons.Update());
            if (AlignmentPowerGrant.Applies(Data))
                Pass("World.AlignmentPowerGrant", w => w.AlignmentPowerGrant.Update());
            using (Profiler.Scope("World.Following"))
                Pass("World.Following", dt, (w, step) => w.Following.Update(step));

            using (Profiler.Scope("World.Combat"))
            {
                // A snapshot of every creature not destroyed, reordered so party creatures come
                // first. The same buffer is used again by the CombatScriptTimer and Rolling
                // passes. Those passes therefore see this set and order, and creatures spawned
                // later in the frame wait for the next one.
                Snapshot(_combatBuffer);
                PartyFirst(_combatBuffer, _combatRest);
                // Whole milliseconds are taken as the difference of floored totals, so fractions
                // carry over between frames and never get lost. For example, with dt 0.0016 from
                // Time 0, three frames give 1, 2 and 1 ms: four in all, which matches floor(4.8).
                var elapsedMs = (uint)((long)Math.Floor(Time * 1000d) - (long)Math.Floor((Time - dt) * 1000d));
                // The round clock advances once per frame, before any creature's AI runs.
                Pass("World.RoundClock", dt, (w, step) => w.AdvanceRoundClock(step));
                foreach (var creature in _combatBuffer)
                {
                    try
                    {
                        // Every creature gets the same dt and elapsedMs. A fault is reported with
                        // that creature, and the loop moves on to the next one.
                        UpdateCreatureAi(creature, dt, elapsedMs);
                    }
                    catch (Exception exception) when (Faults.Catch("World.Combat", exception, creature))
                    {
                    }
                }
            }

            using (Profiler.Scope("World.Actions"))
            {
                // The action buffer holds every live object with queued actions and every creature
                // even with an empty queue. Encounters that are not active are left out.
                _actionBuffer.Clear();
                foreach (var obj in _objects.Values)
                    if (!obj.Destroyed && (obj.Actions.Count > 0 || obj is CreatureObject)
                                       && obj is not EncounterObject { Active: false })
                        _actionBuffer.Add(obj);
                PartyFirst(_actionBuffer, _actionRest);
                // RunningActions is true for the whole action loop and is reset in finally, even
                // if an exception escapes the inner filter.
                RunningActions = true;
                try
                {
                    foreach (var obj in _actionBuffer)
                    {
                        try
                        {
                            UpdateActions(obj, dt);
                        }
                        catch (Exception exception) when (Faults.Catch("World.Actions", exception, obj))
                        {
                        }
                    }
                }
                finally
                {
                    RunningActions = false;
                }
                // The follow trail is flushed once, after every object's actions have run.
                Pass("World.FollowTrail", w => w.Following.FlushPendingTrail());
            }

            using (Profiler.Scope("World.CombatScriptTimer"))
            {
                // This loop walks the combat snapshot taken before the actions ran, in party-first
                // order.
                foreach (var creature in _combatBuffer)
                {
                    try
                    {
                        UpdateJoinApproach(creature);
                        UpdateCombatScriptTimer(creature);
                    }
                    catch (Exception exception) when (Faults.Catch("World.CombatScriptTimer", exception, creature))
                    {
                    }
                }
            }

            // At the tail of the combat passes, so the reaction's block lands in vision that
            // already sees the leader.
            if (_deflectReactions is { Count: > 0 })
                Pass("World.DeflectReactions", w => w._deflectReactions!.Update());
            // Cast visuals update only while some cast visual block is pending.
            if (_castVisualBlocks.Count > 0)
                Pass("World.CastVisuals", dt, (w, step) => w.UpdateCastVisuals(step));
            using (Profiler.Scope("World.Rolling"))
                Pass("World.Rolling", w => w.UpdateRollingSounds(w._combatBuffer));
            using (Profiler.Scope("World.Conversation"))
            {
                // The conversation steps only while one exists and has not ended.
                if (Conversation is { Ended: false })
                    Pass("World.Conversation", dt, (w, step) => w.Conversation!.Update(step));
            }
            // Cleared loops are ended only when some are pending.
            if (_clearedLoops.Count > 0)
                Pass("World.ClearedLoops", w => w.EndClearedLoops());
            // Hand changes resolve with false here; the paused branch passes true.
            Pass("World.HandChanges", w => w.ResolveHandChanges(false));
            using (Profiler.Scope("World.Triggers"))
            {
                // Triggers update before posted events run, so events posted by triggers in this
                // frame are handled in this same frame.
                Pass("World.Triggers", w => w.UpdateTriggers());
                Pass("World.PostedEvents", w => w.RunPostedEvents());
            }
            using (Profiler.Scope("World.Perception"))
                Pass("World.Perception", dt, (w, step) => w.UpdatePerception(step));
            Pass("World.TrapDetection", w => w.UpdateTrapDetection());
            Pass("World.PartyRecovery", dt, (w, step) => w.UpdatePartyRecovery(step));
            if (Data.Features.CompanionArchetypes)
                Pass("World.ArchetypeChoice", w => w.Archetypes.Update());
            Pass("World.IdleLeaderFacing", w => w.IdleLeaderFacing.Update());
            // When TargetingRunsCombatModes is set, combat modes are skipped here.
            if (!TargetingRunsCombatModes)
                Pass("World.CombatModes", w => w.UpdateCombatModes());
            Pass("World.UnsentSwings", w => w.SendUnsentSwings());
        }
    }

    /// <summary>
    /// Per-creature update for one frame. It runs the stealth, movement, combat, queued animation,
    /// timer and regeneration steps in a fixed order, with dt in seconds and elapsedMs as the whole
    /// milliseconds of this frame.
    /// </summary>
    private void UpdateCreatureAi(CreatureObject creature, float dt, uint elapsedMs)
    {
        creature.MovementElapsed += dt;
        // The item-use timer counts down in milliseconds and stops at zero. For example, 30 ms
        // left with dt 0.05 gives max(0, 30 − 50) = 0.
        if (creature.ItemUseTimerMs > 0f)
            creature.ItemUseTimerMs = Math.Max(0f, creature.ItemUseTimerMs - dt * 1000f);
        UpdateStealthXpTimer(creature, dt);
        // Stealth ends once the creature is in combat and its CombatStateMode is 1.
        if (creature.StealthMode && creature.InCombat && creature.CombatStateMode == 1)
            EndStealth(creature, false);
        UpdateForcedMovement(creature);
        UpdateCombat(creature, dt);
        Stalls.Check(creature);
        UpdateQueuedFlinch(creature);
        UpdateQueuedFlourishes(creature);
        UpdateConversationOverride(creature);
        UpdateQueuedOneShots(creature);
        UpdateExcitedTimer(creature, elapsedMs);
        // Hit and force point regeneration take the integer elapsedMs, so they follow the same
        // millisecond count as the excited timer.
        RegenerateHitPoints(creature, elapsedMs);
        RegenerateForcePoints(creature, elapsedMs);
        ClampPartyHitPointsK1(creature);
    }

    /// <summary>Runs one pass of the frame; a fault that Faults takes is swallowed so the rest of the frame goes on.</summary>
    private void Pass(string pass, Action<GameWorld> step)
    {
        // The filter decides what is swallowed. An exception for which Faults.Catch returns false
        // propagates out of UpdateFrame.
        try
        {
            step(this);
        }
        catch (Exception exception) when (Faults.Catch(pass, exception, null))
        {
        }
    }

    /// <summary>
    /// The step receives the world and dt as arguments, so the lambdas at the call sites need no
    /// captured state.
    /// </summary>
    private void Pass(string pass, float dt, Action<GameWorld, float> step)
    {
        try
        {
            step(this, dt);
        }
        catch (Exception exception) when (Faults.Catch(pass, exception, null))
        {
        }
    }

    /// <summary>
    /// Set by outside code. When true, UpdateFrame skips its own UpdateCombatModes pass.
    /// </summary>
    public bool TargetingRunsCombatModes { get; set; }

    /// <summary>
    /// Script events are due by EventDue, which asks ReferenceFrameGrid.Reached, and not by a plain
    /// comparison.
    /// </summary>
    private bool AnyDue(List<(double Due, ScriptClosure Closure, uint CalendarDay, long TimeOfDay)> list)
    {
        foreach (var entry in list)
            if (EventDue(entry.Due)) return true;
        return false;
    }

    /// <summary>
    /// Plain timers are due as soon as Due is at or below Time.
    /// </summary>
    private bool AnyDue(List<(double Due, Action Step)> list)
    {
        foreach (var entry in list)
            if (entry.Due <= Time) return true;
        return false;
    }

    /// <summary>Moves the due entries from the queue into due, sorted by due time; the rest keep their order.</summary>
    private void TakeDue(List<(double Due, ScriptClosure Closure, uint CalendarDay, long TimeOfDay)> queue,
        List<(double Due, ScriptClosure Closure, uint CalendarDay, long TimeOfDay)> due)
    {
        // Compacts the queue in place and builds due by insertion. The insertion stops at an equal
        // Due, so ties keep their queue order. For example, with Time 6 and dues 5, 3, 9, 3, due
        // becomes 3, 3, 5 and the queue keeps 9.
        due.Clear();
        var kept = 0;
        for (var i = 0; i < queue.Count; i++)
        {
            var entry = queue[i];
            if (EventDue(entry.Due))
            {
                var at = due.Count;
                while (at > 0 && due[at - 1].Due > entry.Due) at--;
                due.Insert(at, entry);
            }
            else
                queue[kept++] = entry;
        }
        // Drops the stale tail that is left after the kept entries were shifted forward.
        queue.RemoveRange(kept, queue.Count - kept);
    }

    private bool EventDue(double due) => ReferenceFrameGrid.Reached(Time, due);

    /// <summary>
    /// Same compaction as the overload above, but an entry is due when Due is at or below Time.
    /// </summary>
    private void TakeDue(List<(double Due, Action Step)> queue, List<(double Due, Action Step)> due)
    {
        due.Clear();
        var kept = 0;
        for (var i = 0; i < queue.Count; i++)
        {
            var entry = queue[i];
            if (entry.Due <= Time)
            {
                var at = due.Count;
                while (at > 0 && due[at - 1].Due > entry.Due) at--;
                due.Insert(at, entry);
            }
            else
                queue[kept++] = entry;
        }
        queue.RemoveRange(kept, queue.Count - kept);
    }

    /// <summary>
    /// Fills _triggerBuffer with every trigger and encounter that has not been destroyed.
    /// </summary>
    private void SnapshotSubareas()
    {
        _triggerBuffer.Clear();
        foreach (var obj in _objects.Values)
            if (!obj.Destroyed && (obj is TriggerObject or EncounterObject))
                _triggerBuffer.Add(obj);
    }

    /// <summary>Reorders the buffer so party creatures come first, the others after them in their order.</summary>
    private void PartyFirst<T>(List<T> buffer, List<T> rest) where T : GameObject
    {
        // A stable two-pass partition. For example, npcA, party1, npcB, party2 becomes party1,
        // party2, npcA, npcB. The rest list is only scratch space and is cleared afterwards.
        rest.Clear();
        var front = 0;
        for (var i = 0; i < buffer.Count; i++)
        {
            var item = buffer[i];
            if (item is CreatureObject && IsPartyMember(item))
                buffer[front++] = item;
            else
                rest.Add(item);
        }
        for (var i = 0; i < rest.Count; i++)
            buffer[front++] = rest[i];
        rest.Clear();
    }

    /// <summary>
    /// Keeps only live objects of type T, in the dictionary's enumeration order.
    /// </summary>
    private void Snapshot<T>(List<T> buffer) where T : GameObject
    {
        buffer.Clear();
        foreach (var obj in _objects.Values)
            if (!obj.Destroyed && obj is T typed)
                buffer.Add(typed);
    }

    /// <summary>The Pazaak game running now: card deck, hands and wager.</summary>
    public PazaakSession? Pazaak { get; private set; }

    /// <summary>True while a Pazaak game runs.</summary>
    public bool PazaakRunning => Pazaak is not null;

    /// <summary>Raised when a game opens; the UI opens its panel for the session.</summary>
    public event Action<PazaakSession>? PazaakRequested;

    /// <summary>Raised when a game ends, after its end script has run.</summary>
    public event Action<PazaakSession>? PazaakEnded;

    /// <summary>The card draw for new games; null uses the world's random.</summary>
    public Func<int>? PazaakRandom { get; set; }

    /// <summary>Opens a Pazaak game against the given deck, the wager capped by the leader's gold.
    /// False when a game is already running.</summary>
    public bool PlayPazaak(int deck, string endScript, int maxWager, bool tutorial = false, uint opponent = Invalid)
    {
        if (Pazaak is not null)
        {
            if (Trace)
                Log($"[trace] PlayPazaak({deck}, \"{endScript}\", {maxWager}) dropped: a game is running");
            return false;
        }
        var wager = maxWager;
        // The wager is capped only when it is positive and there is a leader. For example, a
        // maximum of 500 with 200 gold gives 200. A negative wager is turned into 0 when the
        // session is built.
        if (maxWager > 0 && Leader is { } leader)
            wager = Math.Min(maxWager, GoldOf(leader));
        // The last result is reset to 0 so that a script reading it before the game ends sees the
        // same value as a loss.
        Campaign.LastPazaakResult = 0;
        // A null end script is stored as empty, which makes EndPazaak skip running any script.
        _pazaakEndScript = endScript ?? "";
        // The default draw gives values from 0 to 32767 from the world's random.
        var random = PazaakRandom ?? (() => Random.Next(32768));
        var session = new PazaakSession(deck, Math.Max(0, wager), tutorial, opponent, Data.TryGet2DA("pazaakdecks"),
            Party, random, EndPazaak, Invalid, Data.Install.Game, Data.Features.PazaakTslRules);
        // The callback reads the leader at the moment it is called and sets Invalid when there is
        // no leader.
        session.PlayerCreatureAtTable = s => s.PlayerCreature = Leader?.Id ?? Invalid;
        Pazaak = session;
        if (Trace)
            Log($"[trace] PlayPazaak({deck}, \"{endScript}\", {maxWager}, {tutorial}) wager {wager}, opponent deck {string.Join(" ", session.Game.OpponentDeck)}");
        // The session is opened before PazaakRequested is raised, so handlers get a session that
        // is already open.
        session.Open();
        PazaakRequested?.Invoke(session);
        return true;
    }

    /// <summary>
    /// The session calls this back when a game ends. Pazaak is cleared first, so the end script and
    /// PazaakEnded handlers can start a new game.
    /// </summary>
    private void EndPazaak(bool win, int wager)
    {
        var session = Pazaak;
        Campaign.LastPazaakResult = win ? 1 : 0;
        Pazaak = null;
        if (Leader is { } leader && wager > 0)
        {
            var gold = GoldOf(leader);
            // A win adds the wager, and a loss takes it away but never goes below zero. For
            // example, 150 gold losing a 200 wager becomes 0. The notification then reports the
            // real change of −150, read back after SetGold.
            var target = win ? gold + wager : Math.Max(gold - wager, 0);
            if (target != gold)
            {
                SetGold(leader, target);
                var change = GoldOf(leader) - gold;
                if (change != 0)
                    Notify(NotificationType.Credits, change);
            }
        }
        if (Trace)
            Log($"[trace] pazaak ended: {(win ? "win" : "loss")}, wager {wager}, end script \"{_pazaakEndScript}\"");
        if (_pazaakEndScript.Length > 0)
            RunScript(_pazaakEndScript, Invalid, null);
        if (session is not null)
            PazaakEnded?.Invoke(session);
    }

    /// <summary>
    /// Does nothing when no game is running.
    /// </summary>
    private void StepPazaak(float dt) => Pazaak?.Tick(dt);

    /// <summary>Controller rumble the world queues into; null when there is none.</summary>
    public Rumble? Rumble { get; set; }

    /// <summary>Where rumble is measured from this frame: the leader, a running conversation or the listener, as Rumble.Reference picks.</summary>
    private System.Numerics.Vector3? RumbleReference()
    {
        var reference = Leader?.Position;
        // The leader's position is passed as the first candidate; Rumble.Reference picks among it,
        // the conversation state and the listener.
        return Rumble.Reference(reference, Conversation is { Ended: false },
            Rumble?.Listener);
    }

    /// <summary>A critical hit on the leader jars the player's controller.</summary>
    private void RumbleForHit(GameObject target, int result)
    {
        var rumble = Rumble;
        // Nothing is queued when there is no rumble, when the result is anything but 2, or when
        // the target is not the leader object itself.
        if (rumble is null || result != 2 || !ReferenceEquals(target, Leader)) return;
        rumble.Queue(20, "critical hit");
    }

    /// <summary>A visual effect beats like its visualeffects rumblepattern/rumblecutoff row,
    /// the cutoff measured from the effect's target or, without one, from its point in the area.</summary>
    private void RumbleForVisual(VisualEffectPlayed effect)
    {
        var rumble = Rumble;
        if (rumble is null) return;
        // Each row's lookup is cached, misses included, so visualeffects is searched only once per
        // row. An empty rumblecutoff falls back to 10.
        if (!_visualRumble.TryGetValue(effect.Row, out var pattern))
        {
            pattern = null;
            var table = Data.TryGet2DA("visualeffects");
            if (table is not null)
            {
                // The row is found by its label in invariant culture, not by its position in the
                // table.
                var index = table.FindRow(effect.Row.ToString(CultureInfo.InvariantCulture));
                if (index >= 0 && table.GetInt(index, "rumblepattern") is { } value)
                    pattern = (value, table.GetFloat(index, "rumblecutoff") ?? 10f);
            }
            _visualRumble[effect.Row] = pattern;
        }
        if (pattern is { } found)
            rumble.QueueNear(found.Item1, found.Item2, effect.Target?.Position ?? effect.Position,
                RumbleReference(), "a visual effect");
    }

    /// <summary>A footstep beats like the played sound's footstepsounds rumblepattern/rumblecutoff row,
    /// but only when the sound is audible from the listener, or else the leader.</summary>
    private void RumbleForFootstep(CreatureObject creature, int row, SoundGroup group)
    {
        var rumble = Rumble;
        if (rumble is null) return;
        // Unlike visual effects, footstepsounds is indexed by row position. Rows at or past
        // RowCount cache null and give no rumble.
        if (!_footstepRumble.TryGetValue(row, out var pattern))
        {
            pattern = null;
            var table = Data.TryGet2DA("footstepsounds");
            if (table is not null && row < table.RowCount
                                  && table.GetInt(row, "rumblepattern") is { } value)
                pattern = (value, table.GetFloat(row, "rumblecutoff")
                                  ?? 10f);
            _footstepRumble[row] = pattern;
        }
        // The listener falls back to the leader's position; with neither, nothing is queued.
        if (pattern is not { } found || (rumble.Listener ?? Leader?.Position) is not { } listener) return;
        // The sound's cutoff range (prioritygroups.minvolumedist), falling back to the group default.
        var silentDistance = (Data.TryGet2DA("prioritygroups") is { } groups
            ? groups.GetFloat((int)group, SoundGroupInfo.Column(groups, "minvolumedist")) : null) ?? SoundGroupInfo.Defaults.SilentDistance;
        if (Rumble.FootstepAudible(creature.Position, listener, silentDistance))
            rumble.QueueNear(found.Item1, found.Item2, creature.Position, RumbleReference(), "a footstep");
    }

    /// <summary>Screen blur from the leader's drive speed: needs the speed-blur visual on the leader,
    /// no mini-game and a leader that is not debilitated; the ratio caps at 0.75.</summary>
    public bool ForceSpeedBlur(out float ratio)
    {
        // The ratio is 0.75 times the speed fraction capped at 1. For example, speed 2 with max 4
        // gives 0.375, and speed 6 gives 0.75. A max speed of 0 gives 0 but still returns true.
        ratio = 0f;
        var leader = Leader;
        if (leader is null || MiniGame is not null || !HasSpeedBlurVisual(leader)
            || CharacterRules.IsDebilitated(this, leader))
            return false;
        var maxSpeed = DriveMaxSpeed(leader);
        ratio = 0.75f * (maxSpeed > 0 ? MathF.Min(1, leader.DriveSpeed / maxSpeed) : 0);
        return true;
    }

    /// <summary>Which speed-blur passes draw this frame: during a mini-game its own blur, otherwise the
    /// leader's force-speed blur.</summary>
    public MiniGames.SpeedBlurPasses SpeedBlurThisFrame(bool frameBuffer, out float ratio, out bool race)
    {
        // Any running mini-game counts as a race, even when its own blur is off.
        race = MiniGame is not null;
        bool enabled;
        if (race)
        {
            enabled = InMiniGame && SpeedBlurEnabled;
            ratio = SpeedBlurRatio;
        }
        else
            enabled = ForceSpeedBlur(out ratio);
        return MiniGames.SpeedBlur.Drawn(enabled, race, Data.Options.Graphics.ForceSpeed, frameBuffer);
    }

    private const int VisualEffectType = 30;

    private bool HasSpeedBlurVisual(CreatureObject creature)
    {
        // Only effects of type VisualEffectType count, and their first integer is taken as the
        // visualeffects row.
        foreach (var effect in creature.Effects)
            if (effect.Type == VisualEffectType && IsSpeedBlurRow(effect.Ints[0])) return true;
        return false;
    }

    /// <summary>Row 2004 or a visualeffects row whose progfx_duration is 1601 or 1602; classified once per row.</summary>
    private bool IsSpeedBlurRow(int row)
    {
        // The result is cached per row. Without the table the index is −1, so only
        // ForceSpeedVisualRow matches.
        if (_speedBlurRows.TryGetValue(row, out var known)) return known;
        var table = Data.TryGet2DA("visualeffects");
        var index = table?.FindRow(row.ToString(CultureInfo.InvariantCulture)) ?? -1;
        var result = row == ForceSpeedVisualRow
            || index >= 0 && table!.GetInt(index, "progfx_duration") is (SpeedBlurProgFx or SpeedBlurProgFxAlt);
        _speedBlurRows[row] = result;
        return result;
    }

    /// <summary>The leader's MaxForwardSpeed at its current appearance and movement factor, cached until either changes.</summary>
    private float DriveMaxSpeed(CreatureObject creature)
    {
        // A single-entry cache keyed on appearance and factor. It reloads only when either one
        // changes from the last call.
        var factor = creature.MovementFactorClamped;
        if (creature.AppearanceType != _forceSpeedDriveAppearance || factor != _forceSpeedDriveFactor)
        {
            _forceSpeedDriveAppearance = creature.AppearanceType;
            _forceSpeedDriveFactor = factor;
            try
            {
                _forceSpeedDriveMax = DriveParameters.Load(Data, creature.AppearanceType, factor).MaxSpeed;
            }
            catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException
                                                  or InvalidDataException or NullReferenceException)
            {
                // When the drive rows can't be loaded for one of the listed reasons, the max speed
                // comes from all-zero parameters at the same factor.
                _forceSpeedDriveMax = DriveParameters.From(0, 0, 0, 0, factor).MaxSpeed;
            }
        }
        return _forceSpeedDriveMax;
    }

    /// <summary>A creature's drive rows at its current appearance and movement factor, cached per pair.</summary>
    public DriveParameters DriveOf(CreatureObject creature)
    {
        // Unlike DriveMaxSpeed, this keeps one entry per appearance and factor pair. A fallback
        // built after a load failure is cached too, so that load is not tried again.
        var key = (creature.AppearanceType, creature.MovementFactorClamped);
        if (!_drives.TryGetValue(key, out var drive))
        {
            try
            {
                drive = DriveParameters.Load(Data, key.AppearanceType, key.MovementFactorClamped);
            }
            catch (Exception exception) when (exception is FileNotFoundException or KeyNotFoundException
                                                  or InvalidDataException or NullReferenceException)
            {
                drive = DriveParameters.From(0, 0, 0, 0, key.MovementFactorClamped);
            }
            _drives[key] = drive;
        }
        return drive;
    }

    /// <summary>Datapads just read, for the reading panel.</summary>
    public event Action<IReadOnlyList<DatapadRead>>? DatapadsRead;

    private const int DatapadReadBoolean = 94;

    /// <summary>Reads a datapad as it is looted from a container, when the options allow it;
    /// null when nothing is read.</summary>
    internal DatapadRead? LootDatapad(PlaceableObject container, ItemObject item)
    {
        // Nothing happens unless the game and options read on loot and the item is a datapad.
        if (!DatapadRules.ReadsOnLoot(Data.Install.Game, Data.Options) || !DatapadRules.IsDatapad(Data, item))
            return null;
        // From a silent container the pad is marked read but not shown, and the method falls
        // through to return null.
        if (DatapadRules.IsSilentContainer(container.Tag))
            item.LocalBooleans[DatapadReadBoolean] = true; // found, but not read here
        else if (DatapadRules.IsRead(item))
            return null;
        else
        {
            item.LocalBooleans[DatapadReadBoolean] = true;
            // The description with its tokens substituted.
            var text = SubstituteTokens(item.Description);
            // The pad is marked read even when the substituted text is empty, but then there is no
            // panel entry.
            if (text.Length > 0)
                return new DatapadRead(item,
                    item.Name.Length > 0 ? item.Name : item.Tag,
                    text, ItemRules.Icon(this, item));
        }
        return null;
    }

    /// <summary>Hands datapad reads to the panel through Defer, tracing each.</summary>
    private void RaiseDatapadsRead(List<DatapadRead> reads)
    {
        if (Trace)
            foreach (var read in reads)
                Log($"[trace] datapad read: {read.Item.Tag} \"{read.Name}\"");
        // Handlers are invoked later through Defer, not inside this call, and they receive this
        // same list.
        Defer(() => DatapadsRead?.Invoke(reads));
    }

    /// <summary>Displays a datapad on request and marks it read.</summary>
    public void DisplayDatapad(ItemObject item)
    {
        // Unlike LootDatapad, this marks and shows the pad whatever the options say and whether or
        // not it was read before.
        item.LocalBooleans[DatapadReadBoolean] = true;
        // The description with its tokens substituted.
        var text = SubstituteTokens(item.Description);
        if (text.Length > 0)
            RaiseDatapadsRead([new DatapadRead(item,
                item.Name.Length > 0 ? item.Name : item.Tag,
                text, ItemRules.Icon(this, item))]);
    }
}
