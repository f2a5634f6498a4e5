using System;
using System.Collections.Generic;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    public bool GameOver => _gameOverFlag || GameEnded;
    public bool EndGamePending => _endRequest && _endDelay > 0;

    public bool GameEnded { get; private set; }

    public void AdvanceFrame(float dt)
    {
        if (dt <= 0.033333335f)
        {
            Update(dt);
            return;
        }
        // The count is capped at 8, so each step is at least dt / 8. A half-second frame runs at
        // most 8 updates of at least 0.0625 s each.
        int subSteps = Math.Min(MaxUpdatesPerFrame, (int)MathF.Ceiling(dt / 0.033333335f - 0.001f));
        float subDt = dt / subSteps;
        // Once an update ends the game, the remaining sub-steps are dropped.
        for (int i = 0; i < subSteps && !GameEnded; i++)
        {
            Update(subDt);
        }
    }

    public void Update(float dt)
    {
        if (GameEnded) return;
        bool gameOverBlocks = false;
        try
        {
            gameOverBlocks = UpdateGameOver(dt);
        }
        catch (Exception exception) when (Faults.Catch("World.GameOver", exception))
        {
        }
        // UpdateGameOver returns true only on the update that sets GameEnded, so that update skips
        // the frame, the animations, the frame counter and the fade. If the game-over step throws
        // and Faults.Catch takes it, the flag stays false and the frame still runs.
        if (gameOverBlocks) return;
        UpdateFrame(dt);
        Pass("World.ServerAnimations", static w => w.SendServerAnimations());
        ServerFrame++;
        Pass("World.ScreenFade", dt, static (w, d) => w.AdvanceScreenFade(d));
    }

    private bool UpdateGameOver(float dt)
    {
        // While the previous fade still plays, the game-over box waits behind it
        if (_gameOverFlag && (!ScreenFadeRunning || _endRequest) && _endDelay <= 0)
        {
            _gameOverFlag = false;
            RaiseFade(false, 0, 0, System.Numerics.Vector3.Zero);
            _endRequest = true;
            _endDelay = 0;
            _endToMenu = true;
        }
        if (!_endRequest) return false;
        if (_endDelay > 0)
        {
            // The first update of a pending end only posts the box, and that sets PartyIsWiped, so
            // the countdown starts on the next update. A party already wiped gets no second box. A
            // paused game holds the countdown.
            if (!PartyIsWiped && _endToMenu)
            {
                ShowPartyKilledMessage("[game over] EndGame(TRUE): the game-over box");
            }
            else if (!IsPaused)
            {
                _endDelay -= dt;
            }
            return false;
        }
        if (_gameOverFlag) return false;
        _endRequest = false;
        GameEnded = true;
        Log("[game over] back to the main menu");
        GameOverEnded?.Invoke();
        return true;
    }

    // EndGame marks the game over on the spot, the schedule below only waits it out.
    internal void RequestEndGame(bool showEndGameGui)
    {
        EndGameRequested?.Invoke(showEndGameGui);
        // The event is raised for every call; only a TRUE request before the end schedules the 5 s
        // delay.
        if (!showEndGameGui || GameEnded) return;
        // GameOverByEndGame is set only when no wipe has already been shown.
        if (!PartyIsWiped) GameOverByEndGame = true;
        _endRequest = true;
        _endDelay = EndGameDelaySeconds;
        _endToMenu = true;
        _gameOverFlag = true;
        Log("[game over] EndGame(TRUE): the main menu in 5 s after the box");
        ReleaseAutoPauseForGameOver();
    }

    // Flipping the game-over flag releases the auto-pause, so the end schedule runs live
    private void ReleaseAutoPauseForGameOver()
    {
        // Only the auto-pause is lifted; every other pause source stays.
        if ((PausedBy & PauseSource.AutoPause) == 0) return;
        Log("[game over] the auto-pause released");
        Unpause(PauseSource.AutoPause);
    }

    private void WipeParty()
    {
        // A wipe while a game over is already showing does nothing.
        if (GameOver) return;
        _gameOverFlag = true;
        ReleaseAutoPauseForGameOver();
        ShowPartyKilledMessage("[party] the whole party is down");
        Log("[game over] wipe camera on " + (LastPartyMemberDown?.Tag ?? "nobody (held)"));
        PartyKilledCamera?.Invoke(LastPartyMemberDown);
        RaiseFade(true, 12f, 1, System.Numerics.Vector3.Zero);
    }

    private void ShowPartyKilledMessage(string logLine)
    {
        PartyIsWiped = true;
        Log(logLine);
        PartyWiped?.Invoke();
    }

    public bool GameOverMenuKey()
    {
        // This applies only while the game-over flag is set and the leader is dead.
        if (!_gameOverFlag || Leader == null || !Leader.IsDead) return false;
        RaiseFade(true, 0, 0.5f, System.Numerics.Vector3.Zero);
        Log("[game over] menu key: the fade cut to 0.5 s");
        return true;
    }

    // While held, the screen fade's counter doesn't advance
    public bool ScreenFadeHeld { get; set; }

    // The manager's fade state: running while the request's frame counter is nonzero and at or
    // under the total length. A length left negative by the no-fade path is never running
    public bool ScreenFadeRunning => _screenFadeElapsed != 0 && _screenFadeElapsed <= _screenFadeLength;

    // The manager's request helper: the first step only counts, so the counter
    // starts just above zero and the first look at the wait lands a step later
    private void StartScreenFade(float wait, float run)
    {
        // Starting at 0.1 rather than 0 makes the fade read as running at once. A total length of
        // 0 is already exceeded, so StartScreenFade(-1, 0) never reads as running. For wait 2 and
        // run 1, the length is 3, and at 1/30 s steps the fade ends after about 87 counted steps.
        _screenFadeElapsed = FadeStartElapsed;
        _screenFadeLength = Math.Max(0, wait) + Math.Max(0, run);
        // The authored wait frame is the next counted step, not the one the start came in on
        _screenFadeJustStarted = true;
    }

    // The counter steps once per running update, every step but the first. A step of five
    // seconds or more, or a held fade, leaves the counter alone; a negative length never counts
    private void AdvanceScreenFade(float dt)
    {
        if (_screenFadeLength < 0) return;
        if (_screenFadeJustStarted) { _screenFadeJustStarted = false; return; }
        if (dt < 5f && !ScreenFadeHeld) _screenFadeElapsed += dt;
    }

    public event Action<string>? FeedbackAdded;

    public void Feedback(string line, bool red = false)
    {
        // During a restore, feedback is neither shown nor added to FeedbackLog.
        if (_restoring != null) return;
        FeedbackLog.Add(line);
        Messages.AddFeedback(line, red, 128u, false);
        Log("[feedback] " + line);
        FeedbackAdded?.Invoke(line);
    }

    public void CombatFeedback(string line, bool red = false)
    {
        if (_restoring != null) return;
        FeedbackLog.Add(line);
        // In TSL a combat line goes only to the combat log.
        if (!IsTsl) Messages.AddFeedback(line, red, 128u, true);
        Messages.AddCombat(line, red, 128u);
        Log("[feedback] " + line);
        FeedbackAdded?.Invoke(line);
    }

    public string FeedbackName(GameObject obj)
    {
        // Destroyed objects, objects outside the leader's area, and creatures the client doesn't
        // know get the fixed talk-table string instead. With no leader, the area test passes.
        bool known = !obj.Destroyed
            && (Leader == null || obj.AreaId == Leader.AreaId)
            && (obj is not CreatureObject c || ClientKnows(c));
        return known ? obj.Name : Data.Tlk.GetString(649u);
    }

    public static string DialogLogName(GameObject? speaker)
    {
        // A null speaker or any other kind gives an empty name.
        return speaker?.Kind is ObjectKind.Creature or ObjectKind.Placeable or ObjectKind.Door
            ? speaker.Name
            : "";
    }

    public event Action<string>? UiSound;

    /// <summary>Queue a UI sound resource ("i_menuselect").</summary>
    public void PlayUiSound(string resRef)
    {
        if (Trace) Log($"[trace] {Time:0.00}s ui sound {resRef}");
        UiSound?.Invoke(resRef);
    }

    internal int ModActionUses { get; set; }

    public ScriptMessageBox MessageBox => _messageBox ??= new ScriptMessageBox(this);

    public event Action<NotificationType, int>? Notified;

    public NotificationHearing NotificationHearing { get; internal set; }

    public void HoldNotificationsForArrival(bool saveLoad)
        => NotificationHearing = saveLoad ? NotificationHearing.None : NotificationHearing.JournalOnly;

    public void EndArrivalNotificationHold() => NotificationHearing = NotificationHearing.Live;

    public void Notify(NotificationType type, int amount = 0) => Notify(type, amount, false);

    private bool Notify(NotificationType type, int amount, bool journal)
    {
        bool heard = NotificationHearing == NotificationHearing.Live
            || (journal && NotificationHearing == NotificationHearing.JournalOnly);
        // A save-load hold drops everything. A journal-only hold lets only journal notifications
        // through. Notified is raised either way.
        bool queued = heard && StatusSummary.Add(type, amount, Data.Install.Game, TslRules.AlignmentFeedback(Data));
        if (Trace) Log($"[trace] {Time:0.00}s notification {type} {amount}{(!heard ? " (no panel: dropped)" : !queued ? " (suppressed)" : "")}");
        Notified?.Invoke(type, amount);
        return queued;
    }

    public void NotifyItemReceived(ItemObject item, int? count = null)
    {
        int amount = count ?? item.StackSize;
        bool puppetCheated = item.BaseInt(Data, "itemtype") is { } kind && kind == 23;
        if (IsTsl)
        {
            // In TSL the name is recorded whether or not the notification queued; otherwise only
            // when it queued.
            StatusSummary.AddReceivedName(item.Name, amount, puppetCheated);
            Notify(NotificationType.ItemReceived);
            return;
        }
        if (Notify(NotificationType.ItemReceived, 0, false)) StatusSummary.AddReceivedName(item.Name, amount, puppetCheated);
    }

    internal void NotifyJournal(NotificationType type) => Notify(type, 0, true);

    internal bool IsPartyCreature(GameObject obj) => obj is CreatureObject c && IsPartyMember(c);

    // Row count of the hint text file's two-dimensional array, the rows carrying the hint strings
    public static int TutorialRowCount(GameKind game) => game == GameKind.TSL ? TslTutorialRows : TutorialRows;

    // A tutorial opens while pop-ups are on and no dialog runs, for a row of the game's table not shown before
    public static bool TutorialAllowed(GameData data, bool popups, HashSet<int> shown, bool dialog, int row)
        => popups && !dialog && row >= 0 && row < TutorialRowCount(data.Install.Game) && !shown.Contains(row);

    public static int TutorialSeenBytes(GameKind game) => game == GameKind.TSL ? 33 : 6;

    public static string TutorialMessageColumn(GameKind game, int page)
        => game == GameKind.TSL ? $"message_pc{page}" : $"message{page}";

    // Windows the tutorial script call opens: a TSL window names its row
    // directly, the K1 shortcuts map to fixed rows
    public static int ScriptTutorialRow(GameKind game, int window) => game == GameKind.TSL
        ? window & 0xFF
        : window switch { 0 => 9, 1 => 40, 2 => 42, _ => -1 };

    public event Action<int>? TutorialRequested;
    public bool TutorialOpen { get; private set; }

    /// <summary>
    /// If the game is already paused, the window uses TutorialHold so it doesn't take over that pause.
    /// Close releases the same source, and repeated calls do nothing.
    /// </summary>
    public void TutorialWindowOpened() { if (TutorialOpen) return; TutorialOpen = true; _tutorialPause = IsPaused ? PauseSource.TutorialHold : PauseSource.Tutorial; Pause(_tutorialPause, PausedStrRef); }
    public void TutorialWindowClosed() { if (!TutorialOpen) return; TutorialOpen = false; Unpause(_tutorialPause); }

    // Every opener runs this test first, so a tutorial that would repeat is refused before any window opens
    public bool ShowTutorial(int row)
    {
        if (!TutorialAllowed(Data, TutorialPopups, Campaign.TutorialsShown, DialogState, row)) return false;
        // A tutorial posted while the engine loads is held through the arrival rather than
        // opening on the pre-arrival party
        if (Loading)
        {
            if (Trace) Log($"[trace] tutorial {row} held for the arrival{(_heldTutorial >= 0 ? $" (replacing {_heldTutorial})" : "")}");
            // Only the latest held row is kept.
            _heldTutorial = row;
            return true;
        }
        // true means accepted, not shown: the deferred hand-over can still refuse a row already
        // marked shown.
        Defer(() => HandOverTutorial(row));
        return true;
    }

    // The one tutorial a loading engine is holding, -1 while it has none
    public int HeldTutorial => _heldTutorial;

    // The arrival ending is what lets the held window open
    internal void DeliverHeldTutorial()
    {
        if (_heldTutorial < 0) return;
        int row = _heldTutorial;
        _heldTutorial = -1;
        HandOverTutorial(row);
    }

    private void HandOverTutorial(int row)
    {
        // HashSet.Add refuses a row already shown, so each row reaches TutorialRequested at most
        // once per campaign, even if it was deferred twice.
        if (!Campaign.TutorialsShown.Add(row)) return;
        TutorialRequested?.Invoke(row);
    }

    // The attack order's 3 s timer, running only in combat
    public bool AttackOrderTimerRunning => InCombatMode && Time < _attackOrderEnds;

    private void ClearAttackOrderTimerOutOfCombat()
    {
        // With negative infinity, Time is never below it, so the timer reads as stopped.
        if (!InCombatMode) _attackOrderEnds = double.NegativeInfinity;
    }

    public HudAttackGate TryHudAttack(CreatureObject leader)
    {
        // While the 3 s attack timer runs, an allowed tutorial 35 drops the attack order.
        if (AttackOrderTimerRunning && ShowTutorial(AttackButtonMashTutorial)) return HudAttackGate.Dropped;
        if (ShowTutorial(AttackTutorial)) return HudAttackGate.AfterTutorial;
        EnterCombatMode(leader);
        _attackOrderEnds = Time + AttackOrderSeconds;
        return HudAttackGate.Send;
    }

    public static bool LoadTutorialPopups(GameOptions options) => options.Game.TutorialPopups;

    public void SetLightsaberPowered(CreatureObject creature, bool overrides, bool powered, bool transition)
    {
        creature.LightsaberOverride = overrides;
        creature.ConversationOverride = overrides && Conversation != null;
        creature.ConversationOverrideBusyAt = Time;
        // The busy stamp is set even without an override; the blades are touched only with one.
        if (overrides) SetHandBladesPowered(creature, powered, true, transition, false);
    }

    public void AwardStealthXP()
    {
        if (!StealthXP.Enabled || StealthXP.Current == 0) return;
        // The cast truncates the fraction. Clearing and disabling afterwards gives one award per
        // enabling; a zero total returns early and leaves stealth XP enabled.
        int award = (int)StealthXP.Current;
        AddPartyXP(award, XpSource.Stealth, true);
        Notify(NotificationType.StealthXp, award);
        StealthXP.Current = 0;
        StealthXP.Enabled = false;
    }

    internal void ArmStealthXpLoss(CreatureObject perceiver, CreatureObject target, CreatureObject leader)
    {
        if (!target.IsPC && target != leader) return;
        // Each sighting resets the timer to the full delay.
        perceiver.StealthXpTimerMs = StealthXpLossDelayMs;
        if (Trace || TraceStealth) Log($"[trace] {Time:0.00}s stealth xp: {perceiver} saw {target}, loss timer armed");
    }

    private void UpdateStealthXpTimer(CreatureObject creature, float dt)
    {
        if (creature.StealthXpTimerMs == 0) return;
        // Disabled stealth XP clears the timer without a loss.
        if (!StealthXP.Enabled) { creature.StealthXpTimerMs = 0; return; }
        float elapsed = dt * 1000;
        // Example: with 50 ms left and 1/30 s steps, the first step leaves about 16.7 ms, and the
        // second takes the loss.
        if (creature.StealthXpTimerMs > elapsed) { creature.StealthXpTimerMs -= elapsed; return; }
        creature.StealthXpTimerMs = 0;
        StealthXP.TakeLoss();
        if (Trace || TraceStealth) Log($"[trace] {Time:0.00}s stealth xp: {creature}'s loss timer ran out, current {StealthXP.Current}");
    }

    private void UpdateHeartbeats()
    {
        // The pass walks a snapshot, so heartbeat scripts that create or destroy objects don't
        // disturb the loop.
        Snapshot(_heartbeatBuffer);
        foreach (GameObject obj in _heartbeatBuffer)
        {
            // An encounter's heartbeat runs only while the encounter is active
            if (obj is EncounterObject activeCheck && !activeCheck.Active) continue;
            bool registered = _nextHeartbeat.TryGetValue(obj.Id, out double nextBeat);
            if (registered && !ReferenceFrameGrid.Reached(Time, nextBeat)) continue;
            if (!registered && obj is PlaceableObject p && Data.IsTsl && TslEarlyDayHeartbeat(p))
                continue;
            // The timer is re-armed from the due time, not from now, so beats stay on their grid.
            // It is re-armed before the destroyed and dead checks, so a dead creature's timer
            // keeps running but its heartbeat doesn't fire.
            StartHeartbeatTimer(obj, registered ? nextBeat : Time);
            // An object's first pass only arms its timer, a trigger's fires at once
            if (!registered && obj.Kind != ObjectKind.Trigger) continue;
            if (obj.Destroyed) continue;
            if (obj is CreatureObject creature && creature.IsDead) continue;
            if (obj is SituatedObject situated) FillPcLevelAtSpawn(situated);
            FireHeartbeat(obj);
        }
    }

    private void FillPcLevelAtSpawn(SituatedObject obj)
    {
        if (!IsTsl || obj.PCLevelAtSpawn != 0 || obj.IsDead) return;
        obj.PCLevelAtSpawn = (byte)Globals.GetNumber("G_PC_LEVEL");
        if (Trace && obj.PCLevelAtSpawn != 0) Log($"[trace] {Time:0.000}s {obj} PCLevelAtSpawn {obj.PCLevelAtSpawn}");
    }

    // A placeable first met within the day's first 6 s beats at once and next at the 6 s mark
    private bool TslEarlyDayHeartbeat(PlaceableObject placeable)
    {
        long nowMs = ModuleClock.Now(ModuleClock.WorldMs(Time)).Item2;
        if (nowMs >= 6000 || placeable.Destroyed || placeable.IsDead) return false;
        _heartbeatInterval[placeable.Id] = 6;
        // For example, 2000 ms into the day gives at least 4001 ms of ticks, so the next beat
        // lands just past the 6 s mark. Returning true makes the caller skip its own arm.
        _nextHeartbeat[placeable.Id] = Time + ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksAtLeast(6001 - nowMs));
        if (Trace) Log($"[trace] {Time:0.000}s {placeable} first heartbeat at once ({nowMs} ms into the day)");
        FireHeartbeat(placeable);
        return true;
    }

    private void FireHeartbeat(GameObject obj)
    {
        if (obj is CreatureObject creature) StateScripts.BeforeHeartbeat(creature);
        FireEvent(obj, ScriptEvents.HeartbeatFor(obj.Kind));
        if (obj is CreatureObject again) StateScripts.AfterHeartbeat(again);
    }

    // The heartbeat timer is armed one interval on from its base
    private void StartHeartbeatTimer(GameObject obj, double from)
    {
        double intervalSeconds = HeartbeatIntervalOf(obj);
        _heartbeatInterval[obj.Id] = intervalSeconds;
        _nextHeartbeat[obj.Id] = NextTimerDue(from, intervalSeconds);
    }

    // Generic::ForceHeartbeat: one heartbeat now, the timer re-armed unless the run destroyed the creature
    public void ForceHeartbeat(GameObject obj)
    {
        if (obj is not CreatureObject creature || obj.Destroyed) return;
        if (Trace) Log($"[trace] {Time:0.000}s ForceHeartbeat {creature}");
        FireEvent(creature, ScriptEvents.HeartbeatFor(creature.Kind));
        // The interval is reused as stored rather than redrawn, and the timer is re-armed only if
        // one was armed before.
        if (!creature.Destroyed && _heartbeatInterval.TryGetValue(creature.Id, out double intervalSeconds))
            _nextHeartbeat[creature.Id] = NextTimerDue(Time, intervalSeconds);
    }

    // The heartbeat's armed reading: null while none is armed
    internal double? NextHeartbeatOf(GameObject obj) => _nextHeartbeat.TryGetValue(obj.Id, out double due) ? due : null;

    // One heartbeat pass for the console, optionally re-arming the timer afterwards
    public string? ConsoleHeartbeat(GameObject obj, bool reset = false)
    {
        if (obj.Destroyed) return "destroyed";
        if (obj is CreatureObject { IsDead: true }) return "dead (a dead creature's heartbeat is skipped)";
        if (obj is EncounterObject { Active: false }) return "inactive (an encounter's heartbeat runs only while it is active)";
        FireEvent(obj, ScriptEvents.HeartbeatFor(obj.Kind));
        if (reset && !obj.Destroyed && _heartbeatInterval.TryGetValue(obj.Id, out var interval)) _nextHeartbeat[obj.Id] = NextTimerDue(Time, interval);
        return null;
    }

    // The arm adds the interval in whole milliseconds, at least one frame tick; a due time
    // already passed re-arms from the current time
    internal double NextTimerDue(double due, double interval)
    {
        double step = ReferenceFrameGrid.Seconds(ReferenceFrameGrid.TicksAtLeast((long)Math.Round(interval * 1000)));
        double firstLater = due + step;
        // Example with a step of about 6 s: a due time of 10 at Time 12 gives 16, and at Time 17
        // gives 17 plus the step, so a late object doesn't fire several catch-up beats.
        return firstLater > Time ? firstLater : Time + step;
    }

    // The tick an effect's whole-millisecond duration reads against: a due time inside the
    // current pass (within a millisecond) stays, any other reads as the current time
    internal double CarriedTickTime(double due)
        => due >= Time - _stepDt - 1e-3 && due <= Time + 1e-3 ? due : Time;

    // A creature's interval is the combat script timer plus a random pick under 1.2 s, in seconds
    public float HeartbeatIntervalOf(GameObject obj) => obj is CreatureObject
        ? (CombatScriptTimerLengthMs + BasicFunctions.CrtRand(Random) % 1200) / 1000f
        : 6f;

    // The innermost rule frame being calculated, so a hook script can read its inputs
    internal RuleFrame? CurrentRule => _ruleFrames.Count > 0 ? _ruleFrames[^1] : null;

    // A hook point must be in the catalog and declare every input it gives
    private void CheckCatalog(RuleFrame frame)
    {
        HookPoint? point = HookCatalog.Find(frame.Rule);
        if (point == null) { Log($"script error: hook point {frame.Rule} isn't in HookCatalog (docs/mod-hooks-reference.md)"); return; }
        string? missing = frame.Inputs.Undeclared(point);
        // The catalog check only logs; the hook still runs.
        if (missing != null) Log($"script error: hook point {frame.Rule} gives the input {missing}, which its HookCatalog entry doesn't list");
    }

    public bool RuleHooked(string rule)
    {
        var patcher = Data.Resources.Patcher;
        // A rule already on the frame stack isn't hooked again, so a hook can't re-enter its own
        // rule. The caller's value then passes through unchanged. Simulation never runs hooks.
        if (patcher == null || !patcher.HooksRule(rule) || Simulating) return false;
        foreach (var frame in _ruleFrames) if (frame.Rule == rule) return false;
        return true;
    }

    public int RunRuleHook(string rule, RuleInputs inputs, int value)
    {
        if (!RuleHooked(rule)) return value;
        RuleFrame frame = new(rule, inputs, false) { IntValue = value };
        RunRuleHooks(frame);
        return frame.IntValue;
    }

    public float RunRuleHook(string rule, RuleInputs inputs, float value)
    {
        if (!RuleHooked(rule)) return value;
        RuleFrame frame = new(rule, inputs, true) { FloatValue = value };
        RunRuleHooks(frame);
        return frame.FloatValue;
    }

    // Event hooks run with the event's inputs and share the rule hooks' dispatch
    public bool EventHooked(string name) => RuleHooked(name);

    public void RaiseModEvent(string name, RuleInputs inputs)
    {
        if (!RuleHooked(name)) return;
        RunRuleHooks(new RuleFrame(name, inputs, false) { IsEvent = true });
    }

    private void RunRuleHooks(RuleFrame frame)
    {
        var patcher = Data.Resources.Patcher!;
        CheckCatalog(frame);
        using var calculation = BeginRuleCalculation();
        _ruleFrames.Add(frame);
        // There is one budget per frame depth, reused across calls. RunInContext resets it on each
        // run, so every hook script gets a full instruction cap.
        if (_hookBudgets.Count < _ruleFrames.Count) _hookBudgets.Add(new ScriptRunBudget { InstructionCap = RuleHookInstructionLimit });
        var budget = _hookBudgets[_ruleFrames.Count - 1];
        try
        {
            // Hooks run in the patcher's order, and each reads and writes frame.IntValue or
            // FloatValue through CurrentRule. The value is therefore chained from one script to
            // the next.
            foreach (var (script, mod, fix) in patcher.RuleHooksOf(frame.Rule))
            {
                if (patcher.IsBlocked(mod, fix)) continue;
                frame.ModId = mod; frame.FixId = fix;
                NcsProgram? program = LoadProgram(script);
                if (program == null) continue;
                // ModId and FixId are already set, but only this script is skipped; the later
                // hooks are still tried.
                if (_scriptDepth >= 8) { Log($"mod {mod}/{fix}: {(frame.IsEvent ? "event" : "rule")} {frame.Rule} hook '{script}' skipped: nesting too deep"); continue; }
                if (Trace) Log($"[trace] {(frame.IsEvent ? "event" : "rule")} {frame.Rule}: mod {mod}/{fix} runs '{script}' on {(frame.IsFloat ? frame.FloatValue : frame.IntValue)}");
                RunInContext(EventContext.None, Module.Id, program, ownBudget: budget);
            }
        }
        finally { _ruleFrames.RemoveAt(_ruleFrames.Count - 1); }
        if (Trace) Log($"[trace] rule {frame.Rule}: {(frame.IsFloat ? frame.FloatValue : frame.IntValue)}");
    }

    // Per-definition dispatch: one mod script run as an event on the given object
    internal bool RunModDispatch(string name, RuleInputs inputs, uint self, string script,
        string mod, string fix) => RunModScript(new RuleFrame(name, inputs, false) { IsEvent = true, ModId = mod, FixId = fix }, self, script);

    internal int? RunModValue(string name, RuleInputs inputs, uint self, string script,
        string mod, string fix, int value)
    {
        RuleFrame frame = new(name, inputs, false) { IntValue = value, ModId = mod, FixId = fix };
        return RunModScript(frame, self, script) ? frame.IntValue : null;
    }

    private bool RunModScript(RuleFrame frame, uint self, string script)
    {
        string name = frame.Rule, mod = frame.ModId, fix = frame.FixId;
        NcsProgram? program = Simulating ? null : LoadProgram(script);
        // false means the script didn't run, and RunModValue turns that into null rather than the
        // passed value. Under simulation nothing loads, so it is always false.
        if (program == null) return false;
        if (_scriptDepth >= 8) { Log($"mod {mod}/{fix}: {name} '{script}' skipped: nesting too deep"); return false; }
        CheckCatalog(frame);
        using var calculation = BeginRuleCalculation();
        _ruleFrames.Add(frame);
        if (_hookBudgets.Count < _ruleFrames.Count) _hookBudgets.Add(new ScriptRunBudget { InstructionCap = RuleHookInstructionLimit });
        try
        {
            if (Trace) Log($"[trace] dispatch {name}: mod {mod}/{fix} runs '{script}'");
            RunInContext(EventContext.None, self, program, ownBudget: _hookBudgets[_ruleFrames.Count - 1]);
        }
        finally { _ruleFrames.RemoveAt(_ruleFrames.Count - 1); }
        return true;
    }

    internal bool RuleFrameRunning(string name, string input, int value)
    {
        foreach (var frame in _ruleFrames)
            if (frame.Rule == name && frame.Inputs.GetInt(input) == value) return true;
        return false;
    }

    // Rule calculations hold the game-object table through their whole extent: a destroy
    // that lands under a held table defers to the calculation's end
    internal RuleCalculation BeginRuleCalculation()
    {
        _ruleCalculations++;
        return new RuleCalculation(this);
    }

    private void EndRuleCalculation()
    {
        // Only the outermost calculation releases held destroys. Inside a script they wait in
        // _deferred until RunInContext unwinds to depth 0.
        if (--_ruleCalculations > 0 || _ruleHeld.Count == 0) return;
        while (_ruleHeld.TryDequeue(out var destroy)) _deferred.Enqueue(destroy);
        if (_scriptDepth == 0) RunDeferred();
    }

    /// <summary>
    /// Run a script as an event: the caller is the listening object.
    /// Over max nesting (8 levels) the script doesn't run.
    /// </summary>
    public ScriptValue? RunScript(string resRef, uint caller, EventContext? context = null)
    {
        // Every runner path canonicalizes the script name first
        resRef = ResourceId.ResRefOf(resRef);
        ScriptValue? result = RunOneScript(resRef, caller, context);
        // Scripts a mod chains after this one run with the same caller and context
        if (resRef.Length > 0)
        {
            var patcher = Data.Resources.Patcher;
            // Chained scripts run even when the main one was skipped or failed. Their results are
            // discarded.
            if (patcher != null) foreach (var after in patcher.After(resRef)) RunOneScript(after, caller, context);
        }
        return result;
    }

    private ScriptValue? RunOneScript(string resRef, uint caller, EventContext? context)
    {
        if (resRef.Length == 0) return null;
        NcsProgram? program = LoadProgram(resRef);
        if (program == null) return null;
        // Over max nesting doesn't run rather than erroring, so deep event chains degrade quietly.
        if (_scriptDepth >= 8) { Log("script '" + resRef + "' skipped: nesting too deep"); return null; }
        if (Trace) Log($"[trace] run '{resRef}' as {Describe(caller)} at {Time:0.000}s");
        return RunInContext(context ?? EventContext.None, caller, program);
    }

    private ScriptValue? RunInContext(EventContext context, uint caller,
        NcsProgram program, ScriptClosure? closure = null, ScriptRunBudget? ownBudget = null)
    {
        using var scriptProfile = _scriptDepth == 0 ? Profiler.Scope("Scripts") : default;
        _contexts.Push(context);
        var outerBudget = _runBudget;
        // A run without its own budget draws on the enclosing one. Only a top-level run resets the
        // shared script budget.
        if (ownBudget != null) { ownBudget.Reset(); _runBudget = ownBudget; }
        else if (_scriptDepth == 0) { _scriptBudget.Reset(); _runBudget = _scriptBudget; }
        // The serial is assigned only at depth 0 when none is set, so nested runs and re-entries
        // share the outermost run's serial.
        bool outermost = _scriptDepth == 0 && CurrentScriptRun == 0;
        if (outermost) CurrentScriptRun = ++_scriptRunSerial;
        _scriptDepth++;   // before VirtualMachineAt, which indexes the stack interpreter pool
        try
        {
            if (closure != null)
            {
                VirtualMachineAt(_scriptDepth).Run(closure, _runBudget);
                return null;
            }
            using var runProfile = Profiler.Scope("Script", program.Name);
            return VirtualMachineAt(_scriptDepth).Run(program, caller, _runBudget);
        }
        catch (ScriptException ex) { LogScriptError(ex, caller); return null; }
        finally
        {
            _scriptDepth--;
            _contexts.Pop();
            _runBudget = outerBudget;
            // Deferred work runs only when the stack unwinds to depth 0, never in the middle of a
            // nested script.
            if (_scriptDepth == 0) RunDeferred();
            if (outermost) CurrentScriptRun = 0;
        }
    }

    // The serial of the outermost script run in progress, 0 while none runs
    internal long CurrentScriptRun { get; private set; }

    private void LogScriptError(ScriptException ex, uint caller)
    {
        if (ex.Expected) { if (Trace) Log("[trace] script stopped: " + ex.Message); return; }
        string hook = CurrentRule is { } r ? $"mod {r.ModId}/{r.FixId} (rule {r.Rule}): " : "";
        if (!ex.InstructionLimit) { Log("script error: " + hook + ex.Message); return; }
        string? capName = KnownScriptLimit(ex, caller);
        // Instruction-limit errors are logged once per hook and message; other errors are logged
        // every time.
        if (!_loggedInstructionLimits.Add(hook + ex.Message)) return;
        Log(capName == null ? "script error: " + hook + ex.Message : $"script limit ({capName}): {hook}{ex.Message}");
    }

    /// <summary>Re-enter a stored script closure with its caller.</summary>
    public void RunClosure(ScriptClosure closure, uint caller)
    {
        // A stored action whose caller is gone is dropped. The module IS a valid caller
        // (AssignCommand(GetModule())), and a mini-game scene presents ids with no GameObject
        if (Get(caller) == null && caller != Module.Id && !IsMiniGameObject(caller))
        {
            if (Trace) Log($"[trace] stored action from '{closure.Program.Name}' dropped: {Describe(caller)} is gone");
            return;
        }
        RunSpawnGate(caller);
        // RunSpawnGate can remove the caller, so the check is repeated before running.
        if (Get(caller) == null && caller != Module.Id && !IsMiniGameObject(caller)) return;
        if (Trace) Log($"[trace] stored action from '{closure.Program.Name}' @{closure.ResumeAddress:X4} as {Describe(caller)}");
        RunInContext(CurrentEvent, caller, closure.Program, closure);
    }

    // A VM per live nesting level, so a script run from inside an action — the running VM's
    // pool is grown as it executes, which would surprise it mid-step — gets one of its own
    private ScriptVirtualMachine VirtualMachineAt(int depth)
    {
        while (_vms.Count < depth) _vms.Add(new ScriptVirtualMachine(FunctionTable, Functions));
        // Depth is already incremented when this is called, so it starts at 1, and slot 0 serves
        // the outermost run.
        return _vms[depth - 1];
    }
}
