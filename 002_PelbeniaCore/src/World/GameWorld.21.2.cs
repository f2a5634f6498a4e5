using System.Collections.Immutable;
using System.Numerics;
using System.Security.Cryptography;
using Pelbenia.Core.Black;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Npc;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.GameMath;
using Pelbenia.Core.Package;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.Game;
using Pelbenia.Core.Game.Animations;
using Pelbenia.Core.Game.Objects;
using Pelbenia.Core.Game.Serialization;
using Pelbenia.Core.Game.Serialization.Objects;
using Pelbenia.Core.Game.Serialization.Saves;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Paths;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting.Values;
using GffField = Pelbenia.Core.Formats.Gff.Field;
using GffFieldKind = Pelbenia.Core.Formats.Gff.FieldKind;
using GffStruct = Pelbenia.Core.Formats.Gff.GffStruct;
using static Pelbenia.Core.World.GameObject;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    private void StartHeartbeatTimer(GameObject obj, double from)
    {
        var interval = HeartbeatIntervalOf(obj);
        _heartbeatInterval[obj.Id] = interval;
        _nextHeartbeat[obj.Id] = NextTimerDue(from, interval);
    }

    // ForceHeartbeat runs one creature's heartbeat script now and restarts that
    // creature's script timer from now.
    public void ForceHeartbeat(GameObject obj)
    {
        if (obj is not CreatureObject { Destroyed: false } creature) { return; }
        if (Trace) { Log($"[trace] {Time:0.000}s ForceHeartbeat {creature}"); }
        FireEvent(creature, ScriptEvents.HeartbeatFor(creature.Kind));
        // The heartbeat script may destroy the creature, so the timer is restarted only if it
        // survived and had a timer running.
        if (!creature.Destroyed
            && _heartbeatInterval.TryGetValue(creature.Id, out var interval))
        {
            _nextHeartbeat[creature.Id] = NextTimerDue(Time, interval);
        }
    }

    // NextHeartbeatOf is when an object's heartbeat timer next fires, or null if
    // it has none running (dead, destroyed, or just never had one).
    internal double? NextHeartbeatOf(GameObject obj)
        => _nextHeartbeat.TryGetValue(obj.Id, out var due) ? due : (double?)null;

    // One object's heartbeat, run at once. It says, instead of heartbeating, why
    // it can't -- a destroyed object, a dead creature, or an encounter that
    // isn't active.
    public string? ConsoleHeartbeat(GameObject obj, bool reset = false)
    {
        if (obj.Destroyed) { return "destroyed"; }
        if (obj is CreatureObject { IsDead: true }) { return "dead (a dead creature's heartbeat is skipped)"; }
        if (obj is EncounterObject { Active: false }) { return "inactive (an encounter's heartbeat runs only while it is active)"; }
        FireEvent(obj, ScriptEvents.HeartbeatFor(obj.Kind));
        // With `reset`, the object's timer restarts from this moment and waits
        // a fresh interval.
        if (reset && !obj.Destroyed
            && _heartbeatInterval.TryGetValue(obj.Id, out var interval))
        {
            _nextHeartbeat[obj.Id] = NextTimerDue(Time, interval);
        }
        return null;
    }

    // The next moment a script timer fires after `due`, with its interval
    // rounded up to whole ticks of the engine's script clock; a timer already
    // overdue fires one interval from now.
    internal double NextTimerDue(double due, double interval)
    {
        // The interval is rounded to milliseconds and then up to whole ticks, so a timer never
        // fires earlier than its interval asks.
        double firesAfter = ReferenceFrameGrid.Seconds(
            ReferenceFrameGrid.TicksAtLeast((long)Math.Round(interval * 1000d)));
        double next = due + firesAfter;
        // An overdue timer doesn't fire repeatedly to catch up; it skips ahead to one interval
        // after now.
        if (next <= Time) { next = Time + firesAfter; }
        return next;
    }

    // The moment carried things' timers tick at: a due moment within the
    // current step stands; any other reads as now.
    internal double CarriedTickTime(double due)
        => due >= Time - _stepDt - 0.001 && due <= Time + 0.001 ? due : Time;

    // A creature's heartbeat interval is the base script timer length plus up
    // to 1.2 seconds more, rolled each time; everything else (doors, triggers,
    // encounters, placeables) uses 6 seconds flat.
    public float HeartbeatIntervalOf(GameObject obj)
        => obj is CreatureObject
            ? (CombatScriptTimerLengthMs + BasicFunctions.CrtRand(Random) % 1200) / 1000f
            : 6f;

    /// <summary>
    /// The innermost hook frame, or null when no hook is running.
    /// </summary>
    internal RuleFrame? CurrentRule => _ruleFrames.Count > 0 ? _ruleFrames[^1] : null;

    /// <summary>
    /// Whether this world runs any mod hook for a point — never while
    /// simulating, nor while that point's own hook is running.
    /// </summary>
    public bool RuleHooked(string rule)
    {
        var patcher = Data.Resources.Patcher;
        return patcher != null
            && patcher.HooksRule(rule)
            && !Simulating
            && !_ruleFrames.Exists(f => f.Rule == rule);
    }

    /// <summary>
    /// A calculation's hook: the value the mods' hooks leave, or the
    /// calculation's own value when no hook runs.
    /// </summary>
    public int RunRuleHook(string rule, RuleInputs inputs, int value)
    {
        if (!RuleHooked(rule)) { return value; }
        var frame = new RuleFrame(rule, inputs, floatValue: false) { IntValue = value };
        RunRuleHooks(frame);
        return frame.IntValue;
    }

    public float RunRuleHook(string rule, RuleInputs inputs, float value)
    {
        if (!RuleHooked(rule)) { return value; }
        var frame = new RuleFrame(rule, inputs, floatValue: true) { FloatValue = value };
        RunRuleHooks(frame);
        return frame.FloatValue;
    }

    /// <summary>
    /// Whether a mod hooks an event point.
    /// </summary>
    public bool EventHooked(string name) => RuleHooked(name);

    /// <summary>
    /// One fire of such a point: the mods' scripts run to completion.
    /// </summary>
    public void RaiseModEvent(string name, RuleInputs inputs)
    {
        if (!RuleHooked(name)) { return; }
        RunRuleHooks(new RuleFrame(name, inputs, floatValue: false) { IsEvent = true });
    }

    // A point and the inputs it gives must be listed in the hook catalog.
    private void CheckCatalog(RuleFrame frame)
    {
        // A point missing from the catalog is only logged; its hooks still run.
        var point = Pelbenia.Core.Scripting.HookCatalog.Find(frame.Rule);
        if (point is null)
        {
            Log($"script error: hook point {frame.Rule} isn't in HookCatalog (docs/mod-hooks-reference.md)");
            return;
        }
        var undeclared = frame.Inputs.Undeclared(point);
        if (undeclared != null)
        {
            Log($"script error: hook point {frame.Rule} gives the input {undeclared}, which its HookCatalog entry doesn't list");
        }
    }

    private void RunRuleHooks(RuleFrame frame)
    {
        var patcher = Data.Resources.Patcher;
        CheckCatalog(frame);
        // Actions the hooks defer are held until this rule calculation closes.
        using var _ = BeginRuleCalculation();
        // The frame is pushed before any hook runs so RuleHooked sees it and a hook that
        // re-triggers the same point doesn't recurse into itself.
        _ruleFrames.Add(frame);
        // One budget per frame depth, grown on demand and reused afterwards; the budget at a depth
        // is reset each time a hook runs with it.
        if (_hookBudgets.Count < _ruleFrames.Count)
        {
            _hookBudgets.Add(new ScriptRunBudget { InstructionCap = RuleHookInstructionLimit });
        }
        var budget = _hookBudgets[_ruleFrames.Count - 1];
        try
        {
            foreach (var (script, modId, fixId) in patcher.RuleHooksOf(frame.Rule))
            {
                // Blocked mod fixes are skipped without loading their script.
                if (patcher.IsBlocked(modId, fixId)) { continue; }
                frame.ModId = modId;
                frame.FixId = fixId;
                var hook = LoadProgram(script);
                if (hook is null) { continue; }
                // The depth cap of 8 matches the cap in RunOneScript and RunModScript.
                if (_scriptDepth >= 8)
                {
                    Log($"mod {modId}/{fixId}: {(frame.IsEvent ? "event" : "rule")} {frame.Rule} hook '{script}' skipped: nesting too deep");
                    continue;
                }
                if (Trace)
                {
                    Log($"[trace] {(frame.IsEvent ? "event" : "rule")} {frame.Rule}: mod {modId}/{fixId} runs '{script}' on {(frame.IsFloat ? frame.FloatValue : frame.IntValue)}");
                }
                RunInContext(EventContext.None, Module.Id, hook, own: budget);
            }
        }
        finally { _ruleFrames.RemoveAt(_ruleFrames.Count - 1); }
        if (Trace)
        {
            Log($"[trace] rule {frame.Rule}: {(frame.IsFloat ? frame.FloatValue : frame.IntValue)}");
        }
    }

    /// <summary>
    /// One mod event handler, dispatched on the object <paramref name="self"/>.
    /// </summary>
    /// <returns>Whether the handler ran.</returns>
    internal bool RunModDispatch(string name, RuleInputs inputs, uint self, string script,
        string mod, string fix)
        => RunModScript(new RuleFrame(name, inputs, floatValue: false)
            { IsEvent = true, ModId = mod, FixId = fix }, self, script);

    /// <summary>
    /// One mod value helper, dispatched the way <see cref="RunModDispatch"/>
    /// is, reporting the value the handler leaves, or null when it didn't run.
    /// </summary>
    internal int? RunModValue(string name, RuleInputs inputs, uint self, string script,
        string mod, string fix, int value)
    {
        var frame = new RuleFrame(name, inputs, floatValue: false)
            { IntValue = value, ModId = mod, FixId = fix };
        return RunModScript(frame, self, script) ? frame.IntValue : null;
    }

    private bool RunModScript(RuleFrame frame, uint self, string script)
    {
        var name = frame.Rule;
        var mod = frame.ModId;
        var fix = frame.FixId;
        // A handler that can't run reports false, so RunModValue returns null rather than an
        // unchanged value.
        if (Simulating || LoadProgram(script) is not { } program) { return false; }
        // A mod script nested past the depth cap is skipped.
        if (_scriptDepth >= 8)
        {
            Log($"mod {mod}/{fix}: {name} '{script}' skipped: nesting too deep");
            return false;
        }
        CheckCatalog(frame);
        // Actions the handler defers are held until this rule calculation closes.
        using var _ = BeginRuleCalculation();
        _ruleFrames.Add(frame);
        if (_hookBudgets.Count < _ruleFrames.Count)
        {
            _hookBudgets.Add(new ScriptRunBudget { InstructionCap = RuleHookInstructionLimit });
        }
        try
        {
            if (Trace) { Log($"[trace] dispatch {name}: mod {mod}/{fix} runs '{script}'"); }
            RunInContext(EventContext.None, self, program, own: _hookBudgets[_ruleFrames.Count - 1]);
        }
        finally { _ruleFrames.RemoveAt(_ruleFrames.Count - 1); }
        return true;
    }

    /// <summary>
    /// Whether a frame of the named rule is already open with the given input
    /// value.
    /// </summary>
    internal bool RuleFrameRunning(string name, string input, int value)
    {
        foreach (var frame in _ruleFrames)
        {
            // Lets a caller detect that the same rule with the same input is already being
            // calculated.
            if (frame.Rule == name && frame.Inputs.GetInt(input) == value) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Opens a rule calculation. Actions held while rule frames run are
    /// released to the deferred queue when the last calculation closes.
    /// </summary>
    internal RuleCalculation BeginRuleCalculation()
    {
        _ruleCalculations++;
        return new RuleCalculation(this);
    }

    private void EndRuleCalculation()
    {
        // Only the last closing calculation releases held actions; nested calculations keep
        // holding them. With nothing held, the queue isn't touched.
        if ((--_ruleCalculations) > 0 || _ruleHeld.Count == 0) { return; }
        while (_ruleHeld.TryDequeue(out var held)) { _deferred.Enqueue(held); }
        // Released actions run now only outside any script; inside one, they drain when the
        // outermost run finishes.
        if (_scriptDepth == 0) { RunDeferred(); }
    }

    /// <summary>
    /// Runs another in-game script by resource name (case-insensitive), e.g. <c>k_pch_server</c>.
    /// Returns the value it returned, or null if the resource wasn't found.
    /// Mod scripts registered to run after it follow with the same caller and context.
    /// </summary>
    public ScriptValue? RunScript(string resRef, uint caller, EventContext? context = null)
    {
        resRef = ResourceId.ResRefOf(resRef);
        var result = RunOneScript(resRef, caller, context);
        // An empty resref runs nothing and has no after-scripts.
        if (resRef.Length > 0)
        {
            if (Data.Resources.Patcher is { } patcher)
            {
                foreach (var after in patcher.After(resRef)) { RunOneScript(after, caller, context); }
            }
        }
        return result;
    }

    // One script run by resource name, skipped past the nesting cap.
    private ScriptValue? RunOneScript(string resRef, uint caller, EventContext? context)
    {
        if (resRef.Length == 0) { return null; }
        var child = LoadProgram(resRef);
        if (child is null) { return null; }
        if (_scriptDepth >= 8)
        {
            Log($"script '{resRef}' skipped: nesting too deep");
            return null;
        }
        if (Trace) { Log($"[trace] run '{resRef}' as {Describe(caller)} at {Time:0.000}s"); }
        return RunInContext(context ?? EventContext.None, caller, child);
    }

    // One nesting level of script execution with its own context. The whole
    // nested run counts against the top-level run's shared budget, or against
    // its own when one is given.
    private ScriptValue? RunInContext(EventContext context, uint caller, NcsProgram program,
        ScriptClosure? closure = null, ScriptRunBudget? own = null)
    {
        using var scope = _scriptDepth == 0 ? Profiler.Scope("Scripts") : default(Profiler.ScopeHandle);
        _contexts.Push(context);
        var outerBudget = _runBudget;
        if (own != null)
        {
            own.Reset();
            _runBudget = own;
        }
        else if (_scriptDepth == 0)
        {
            _scriptBudget.Reset();
            _runBudget = _scriptBudget;
        }
        _scriptDepth++;
        try
        {
            if (closure != null)
            {
                // Each nesting level gets its own virtual machine, so a nested run never disturbs
                // the stack of the run that called it.
                VirtualMachineAt(_scriptDepth).Run(closure.WithCaller(caller), _runBudget);
                return null;
            }
            using var run = Profiler.Scope("Script", program.Name);
            return VirtualMachineAt(_scriptDepth).Run(program, caller, _runBudget);
        }
        catch (ScriptException ex)
        {
            LogScriptError(ex, caller);
            return null;
        }
        finally
        {
            // Depth, context and budget are restored before the deferred queue drains, so deferred
            // actions run at depth 0 against the outer budget, not the finished run's.
            _scriptDepth--;
            _contexts.Pop();
            _runBudget = outerBudget;
            if (_scriptDepth == 0) { RunDeferred(); }
        }
    }

    private void LogScriptError(ScriptException ex, uint caller)
    {
        // Expected stops are not errors and show only under trace.
        if (ex.Expected)
        {
            if (Trace) { Log($"[trace] script stopped: {ex.Message}"); }
            return;
        }
        var rule = CurrentRule;
        string origin = rule != null ? $"mod {rule.ModId}/{rule.FixId} (rule {rule.Rule}): " : "";
        if (!ex.InstructionLimit)
        {
            Log($"script error: {origin}{ex.Message}");
            return;
        }
        string? known = KnownScriptLimit(ex, caller);
        // Each distinct instruction-limit message is logged only once per origin.
        if (_loggedInstructionLimits.Add(origin + ex.Message))
        {
            Log(known == null ? $"script error: {origin}{ex.Message}" : $"script limit ({known}): {origin}{ex.Message}");
        }
    }

    public void RunClosure(ScriptClosure closure, uint caller)
    {
        // The caller is checked twice: the spawn gate below can run scripts that destroy it.
        if (Get(caller) == null && caller != Module.Id && !IsMiniGameObject(caller))
        {
            if (Trace) { Log($"[trace] stored action from '{closure.Program.Name}' dropped: {Describe(caller)} is gone"); }
            return;
        }
        RunSpawnGate(caller);
        if (Get(caller) == null && caller != Module.Id && !IsMiniGameObject(caller)) { return; }
        if (Trace) { Log($"[trace] stored action from '{closure.Program.Name}' @{closure.ResumeAddress:X4} as {Describe(caller)}"); }
        RunInContext(CurrentEvent, caller, closure.Program, closure);
    }

    private ScriptVirtualMachine VirtualMachineAt(int depth)
    {
        // Machines are created lazily and kept; depth is 1-based here, so depth 1 uses the first
        // machine.
        while (_vms.Count < depth) { _vms.Add(new ScriptVirtualMachine(FunctionTable, Functions)); }
        return _vms[depth - 1];
    }

    // Fires a GFF-declared script field on a creature, door, trigger, encounter
    // or placeable (no-op if unset). Context says what fired it — see <see cref="EventContext"/>.
    public void FireEvent(GameObject obj, string scriptField, EventContext? context = null)
    {
        if (obj is CreatureObject spawned && scriptField == "ScriptSpawn") { spawned.SpawnScriptFired = true; }
        if (obj is CreatureObject styled && TslPartyStyles.Active(Data)
            && PartyStyles.BeforeEvent(styled, scriptField, context))
        {
            var taken = obj.Script(scriptField);
            if (taken != null) { PartyStyles.RunTaken(styled, () => RunScript(taken, obj.Id, context)); }
            Stalls.EventFired(styled, scriptField);
            return;
        }
        var script = obj.Script(scriptField);
        if (script != null) { RunScript(script, obj.Id, context); }
        if (obj is CreatureObject creature) { Stalls.EventFired(creature, scriptField); }
    }

    /// <summary>
    /// Queues an action on the world's deferred queue. Inside a rule frame it
    /// is held until the rule calculation closes; outside any script the queue
    /// runs at once, or in the drain already under way.
    /// </summary>
    public void Defer(Action action)
    {
        // Inside a rule frame the action is held rather than queued, so mod hooks can't run game
        // actions in the middle of a calculation.
        if (_ruleFrames.Count > 0) { _ruleHeld.Enqueue(action); return; }
        _deferred.Enqueue(action);
        if (_scriptDepth == 0) { RunDeferred(); }
    }

    // `delay` is truncated to whole milliseconds; a delay that truncates to
    // nothing runs the closure through the deferred queue.
    public void Schedule(float delay, ScriptClosure closure, uint caller)
    {
        if (Trace) { Log($"[trace] DelayCommand {delay}s from '{closure.Program.Name}' as {Describe(caller)}"); }
        float alignedDelay = TruncateToMilliseconds(delay);
        // A delay under one millisecond, e.g. 0.0009s, truncates to 0 and goes through the
        // deferred queue instead of the timer list.
        if (alignedDelay <= 0f) { Defer(() => RunClosure(closure, caller)); return; }
        _delayed.Add((Time + alignedDelay, closure, caller, NextEventSeq()));
    }

    /// <summary>
    /// A time in seconds truncated to whole milliseconds.
    /// </summary>
    public static float TruncateToMilliseconds(float seconds)
        => (int)(seconds * 1000f) / 1000f;

    private string Describe(uint id) => Get(id)?.ToString() ?? $"#{id:X}";

    public void After(float delay, Action action)
    {
        // No delay: the action goes to the deferred queue.
        if (delay <= 0f) { Defer(action); return; }
        _timers.Add((Time + delay, action));
    }

    /// <summary>
    /// Runs a signalled EVENT_USER_DEFINED_EVENT on an object's user-defined
    /// script, carrying the signalled number into the script — it's read back
    /// through ScriptGetUserDefinedEventNumber.
    /// </summary>
    public void SignalUserDefined(GameObject target, int number)
    {
        Defer(() => { RunSpawnGate(target.Id); FireEvent(target, ScriptEvents.UserDefinedFor(target.Kind), new EventContext { UserDefinedEventNumber = number }); });
    }

    /// <summary>
    /// Drains the deferred queue, unless a dialogue holds it.
    /// </summary>
    private void RunDeferred()
    {
        // While a dialogue holds the queue, actions only accumulate; a drain already under way
        // takes any actions posted while it runs.
        if (_holdDeferred || _drainingDeferred) { return; }
        _drainingDeferred = true;
        int guard = 0;
        try
        {
            while (_deferred.TryDequeue(out var action))
            {
                // Bounded drain: a deferred step that keeps re-enqueueing itself
                // stops the drain instead of hanging.
                if (guard++ >= 10000) { break; }
                action();
            }
        }
        finally { _drainingDeferred = false; }
    }

    internal DialogueEventHold HoldEventsForDialogue()
    {
        bool wasHeld = _holdDeferred;
        _holdDeferred = true;
        return new(this, wasHeld, _equipQueueSerial, JumpQueueSerial);
    }

    internal NcsProgram? Program(string resRef) => LoadProgram(resRef);

    internal NcsProgram? LoadProgram(string resRef)
    {
        // Programs are cached by their normalized resref.
        resRef = ResourceId.ResRefOf(resRef);
        // A failed load caches null too, so a missing or broken script is looked up and reported
        // only once.
        if (_programs.TryGetValue(resRef, out var cached)) { return cached; }
        NcsProgram? program = null;
        try
        {
            if (Data.Resources.TryRead(new ResourceId(resRef, ResourceType.Ncs)) is { } bytes)
            {
                // Mod edits to the code land before the decode.
                if (Data.Resources.Patcher is { } patcher && patcher.EditsCode(resRef))
                {
                    bytes = patcher.ApplyCode(resRef, bytes, out int codeEdited);
                    if (codeEdited > 0 && Trace)
                    {
                        Log($"[trace] '{resRef}': {codeEdited} code edit{(codeEdited == 1 ? "" : "s")} by mods");
                    }
                }
                program = NcsProgram.Read(bytes, resRef, ScriptFunctionsOf(resRef),
                    Data.TextPage);
            }
            else { LogOnce($"script '{resRef}' not found"); }
        }
        catch (InvalidDataException ex) { Log($"script '{resRef}' failed to load: {ex.Message}"); }
        // Calls the mods drop are applied as the program loads.
        if (Data.Resources.Patcher is { } mods && mods.Drops(resRef))
        {
            int dropped = mods.ApplyDrops(resRef, program, program?.Functions ?? FunctionTable);
            if (dropped > 0 && Trace)
            {
                Log($"[trace] '{resRef}': {dropped} call{(dropped == 1 ? "" : "s")} dropped by mods");
            }
        }
        return _programs[resRef] = program;
    }

    /// <summary>
    /// The function table a foreign script source gives a script, or null for
    /// a stock script.
    /// </summary>
    internal EngineFunctionTable? ScriptFunctionsOf(string resRef)
        => Data.Resources.Locate(new ResourceId(resRef, ResourceType.Ncs))
            is IForeignScriptSource { Functions: { } functions }
            ? functions : null;

    /// <summary>
    /// A script name resolved through the calling script's own game: a foreign
    /// script's names resolve through its source; a stock script's stand as
    /// they are.
    /// </summary>
    internal string ScriptNameFrom(NcsProgram caller, string resRef)
    {
        resRef = ResourceId.ResRefOf(resRef);
        var functions = caller.Functions;
        if (functions is null || resRef.Length == 0
            || Data.Resources.ForeignScriptSourceOf(functions)?.ScriptNameFor(resRef) is not { } named)
        {
            return resRef;
        }
        if (Trace) { Log($"[trace] '{caller.Name}' names '{resRef}': its own game's, '{named}'"); }
        return named;
    }

    /// <summary>
    /// A saved closure runs the loaded program with the mods' dropped calls
    /// instead, as long as its saved code is the same as the loaded program's.
    /// </summary>
    internal ScriptClosure WithModDrops(ScriptClosure closure)
    {
        var program = closure.Program;
        if (program.FromSave
            && Data.Resources.Patcher is { } patcher && patcher.Drops(program.Name)
            && LoadProgram(program.Name) is { DroppedCalls: > 0 } dropped
            && dropped.CodeBytes.SequenceEqual(program.CodeBytes))
        {
            return closure.WithProgram(dropped);
        }
        return closure;
    }

    // An instruction limit hit inside the commoner loop of k_ai_master, while
    // that loop spins, is a known one; so is any limit hit later in the same run.
    internal string? KnownScriptLimit(ScriptException ex, uint caller)
    {
        var program = ex.Program;
        if (program != null && program.Name.Equals("k_ai_master", StringComparison.OrdinalIgnoreCase))
        {
            int loopAt = CommonerLoopAt(program);
            if (loopAt >= 0 && ex.Address >= loopAt && ex.Address < loopAt + CommonerLoopLength
                && Get(caller) is CreatureObject creature && CommonerLoopSpins(creature))
            {
                // Marks the budget so later limits in the same run are attributed to this loop.
                _runBudget.SpentByKnownLoop = true;
                return "known: k_ai_master commoner loop";
            }
        }
        return _runBudget.SpentByKnownLoop ? "after the commoner loop" : null;
    }

    // Where the commoner loop starts in a program's code, or -1; found by its
    // hash and cached per program.
    internal int CommonerLoopAt(NcsProgram program)
    {
        if (_commonerLoopAt.TryGetValue(program, out int at)) { return at; }
        byte[] bytes = program.Bytes;
        // The usual offset is checked first; only on a miss is the code scanned, with cheap byte
        // checks before hashing.
        at = LoopMatches(bytes, CommonerLoopStart) ? CommonerLoopStart : -1;
        for (int i = WatchmanClass; at < 0 && i + CommonerLoopLength <= bytes.Length; i++)
        {
            if (bytes[i] == 3 && bytes[i + 1] == 1 && bytes[i + CommonerLoopLength - 6] == 29
                && LoopMatches(bytes, i))
            {
                at = i;
            }
        }
        // The result, including -1, is cached per program object.
        _commonerLoopAt[program] = at;
        return at;

        bool LoopMatches(byte[] code, int start)
            => start + CommonerLoopLength <= code.Length
                && Convert.ToHexString(SHA256.HashData(code.AsSpan(start, CommonerLoopLength))) == CommonerLoopSha256;
    }

    // Whether the commoner loop spins for a creature: the nearest creature of
    // faction 1, 3 or 6 is more than 20 metres away.
    internal bool CommonerLoopSpins(CreatureObject self)
    {
        ReadOnlySpan<(int, int)> criteria = [(3, 2), (-1, -1), (-1, -1)];
        for (int nth = 1; nth <= WeaponSwapCooldownMs; nth++)
        {
            var nearest = CombatFunctions.NearestCreature(this, self, self.Position, nth, criteria, true);
            // No nth nearest creature means the loop has no target and doesn't spin.
            if (nearest is null) { return false; }
            if (nearest.Faction is 1 or 3 or 6)
            {
                return Vector3.Distance(nearest.Position, self.Position) > 20f;
            }
        }
        return false;
    }

    // Script animations: placeables and creatures queue them as actions; other
    // objects queue a wait carrying the animation.
    internal void ScriptPlayAnimation(GameObject self, int constant, float speed, float duration, bool now)
    {
        if (self is PlaceableObject placeable)
        {
            // A negative duration does nothing on placeables, unlike creatures.
            if (duration < 0 || !placeable.Commandable) { return; }
            var anim = new PlaceableAnimationAction(AnimationIds.PlaceableScriptAnimation(constant), speed, duration);
            if (now) { ClearAllActions(placeable); placeable.Actions.AddFirst(anim); }
            else { placeable.Actions.AddLast(anim); }
            return;
        }
        if (self is not CreatureObject creature)
        {
            if (!now && self.Commandable)
            {
                // The animation rides on the wait action.
                self.Actions.AddLast(new WaitAction(MathF.Max(0, duration)) { Animation = (constant, speed, duration) });
            }
            return;
        }
        // A scripted animation drops the creature's dialogue loop.
        Conversation?.DropDialogLoop(creature);
        // A negative duration bypasses the Commandable check and the action queue.
        if (duration < 0)
        {
            // A negative duration sets the animation at once, where the
            // constant allows that.
            if (AnimationIds.SetsAtOnce(constant, Data.Install.Game))
            {
                SetScriptAnimation(creature, AnimationIds.CreatureScriptAnimation(constant, Data.Install.Game));
            }
            return;
        }
        if (!creature.Commandable) { return; }
        var action = new PlayAnimationAction(constant, speed, duration);
        if (now) { ClearAllActions(creature); creature.Actions.AddFirst(action); }
        else { creature.Actions.AddLast(action); }
    }

    /// <summary>
    /// Whether a creature animation is fire-and-forget: the scripted ranges
    /// are; any other reads the animations 2DA's fireforget column.
    /// </summary>
    public bool IsCreatureFireForget(CreatureObject creature, int id)
    {
        bool scripted = (id >= 1200 && id <= 1327) || (id >= WeaponSwapCooldownMs && id <= 1127);
        if (!scripted)
        {
            return CombatRules.AnimationRow(this, creature, id) is { } animationRow
                && Data.TryGet2DA("animations")?.GetInt(animationRow, "fireforget") == 1;
        }
        return true;
    }

    internal void SetScriptAnimation(CreatureObject creature, int id, bool restored = false)
    {
        // The unset constant falls back to idle unless it resolves to itself.
        if (id == 10001 && !restored
            && ResolvedAnimation(creature, id) != 10001) { id = 10000; }
        if (id == 10000)
        {
            SetServerIdle(creature, false);
            if (creature.Animation is not null)
            {
                creature.PlayAnimation(null, true);
            }
            LoopRequested(creature, IdleRules.IdleAnimationId(this, creature));
            return;
        }
        var clip = CombatRules.Clip(this, creature, id);
        // A clip the creature's model doesn't carry leaves the shown clip as it is.
        if (clip is null || !CreatureHasAnimation(creature, clip))
        {
            HoldClipless(creature, id);
            return;
        }
        creature.PlayAnimation(clip, CombatRules.IsLoopingClip(this, clip, playerOverride: true),
            overlay: AnimationIds.IsOverlay(id), speed: 1, serverAnimation: id);
        creature.RecordScriptAnimation();
        if (Trace) { Log($"[trace] {creature}: script animation {id} set at once: {clip}"); }
    }

    // An animation the model doesn't carry: the shown clip never changes and
    // the constant is still what reads back.
    internal void HoldClipless(CreatureObject creature, int id)
    {
        if (creature.IsDead || creature.DeathApplied) { return; }
        creature.ServerAnimation = id;
        // The requested animation stays the idle state's request.
        creature.IdleState.Request(id);
        if (Trace) { Log($"[trace] {creature}: animation {id} has no clip; the shown clip holds"); }
    }

    public static int ObjectTypeBit(GameObject obj) => obj.Kind switch
    {
        ObjectKind.Creature => 1, ObjectKind.Item => 2,
        ObjectKind.Trigger => 4, ObjectKind.Door => 8,
        ObjectKind.Sound => 512, ObjectKind.Waypoint => 32,
        ObjectKind.Placeable => ForfeitNoLightsaber, ObjectKind.Store => 128,
        ObjectKind.Encounter => TslTutorialRows, _ => 0,
    };

    public GameObject? ObjectInShape(
        bool first, int shape, float size, Vector3 target, int filter, Vector3 origin, uint self)
    {
        if (Leader is null || Area is not { } area) { return null; }
        var selfObj = Get(self);
        // Shapes 0 and 3 are measured from the caller's position when the caller exists.
        if ((shape == 0 || shape == 3) && selfObj != null) { origin = selfObj.Position; }
        var selfCreature = selfObj as CreatureObject;
        if (shape == 1)
        {
            // Cones aren't implemented; nothing matches them.
            LogOnce("GetFirstObjectInShape: SHAPE_CONE isn't implemented (nothing matches)");
        }
        List<GameObject> list;
        int index;
        // Without a stored iterator for the area, a next call restarts like a first call.
        if (first || !_shapeIterators.TryGetValue(area.Id, out var state))
        {
            list = SortedAreaObjects(area.Id);
            // The area's objects are sorted by x; the scan starts at the first
            // one within reach of the target.
            index = list.FindIndex(o => o.Position.X >= target.X - size);
            // No object at or past the left edge of reach means nothing can be in range.
            if (index < 0) { return null; }
        }
        else
        {
            (list, index) = state;
            index++;
        }
        for (; index < list.Count; index++)
        {
            var candidate = list[index];
            // The list is sorted by x, so once past the right edge of reach no later object can
            // match.
            if (candidate.Position.X > target.X + size) { break; }
            if (!candidate.Destroyed && (ObjectTypeBit(candidate) & filter) != 0
                && Shapes.Contains(shape, size, target, origin, candidate.Position) is true
                // A downed enemy of the caller isn't a hit; the scan goes on past it.
                && !(selfCreature != null && candidate is CreatureObject { } hitTested && IsDowned(hitTested) && Factions.IsEnemy(this, hitTested, selfCreature)))
            {
                // The position is stored per area so the next call resumes after this hit; a new
                // first call discards it.
                _shapeIterators[area.Id] = (list, index);
                return candidate;
            }
        }
        return null;
    }
}
