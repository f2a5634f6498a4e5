/*
 * Runs object scripts for events, queues deferred, delayed and timed actions, and loads and caches
 * compiled script programs, including mod code edits and dropped calls. Events reach scripts
 * through FireEvent. Defer, Schedule and After post follow-up work: zero delays go to the deferred
 * queue, which drains only outside script runs and while no hold is on, and longer delays go to
 * the _delayed and _timers lists. A known spinning loop in k_ai_master is found by hashing a
 * bytecode window, so that the script budget error it causes can be labelled. Script-requested
 * animations become queued actions or are set at once, and two iterators walk area objects sorted
 * by X, sharing one stored position per area.
 */
using System.Numerics;
using System.Security.Cryptography;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>The whole in-game state: the data tables, the live objects, the game-object engine
/// functions that scripts call through their function table, and the scripted messages
/// that connect events to scripts.</summary>
public sealed partial class GameWorld
{
    /// <summary>
    /// Stalls.EventFired is called for every creature event on both paths, even when the object has
    /// no script for that field. The early return keeps the party-style path from also running the
    /// script on the plain path.
    /// </summary>
    public void FireEvent(GameObject obj, string scriptField, EventContext? context = null)
    {
        // The flag is set before the spawn script runs, so code reached from that script already
        // sees it as true.
        if (obj is CreatureObject spawned && scriptField == "ScriptSpawn")
        {
            spawned.SpawnScriptFired = true;
        }
        if (obj is CreatureObject styled && TslPartyStyles.Active(Data) && PartyStyles.BeforeEvent(styled, scriptField, context))
        {
            var taken = obj.Script(scriptField);
            if (taken != null)
            {
                PartyStyles.RunTaken(styled, () => RunScript(taken, obj.Id, context));
            }
            Stalls.EventFired(styled, scriptField);
            return;
        }
        var script = obj.Script(scriptField);
        if (script != null)
        {
            RunScript(script, obj.Id, context);
        }
        if (obj is CreatureObject creature)
        {
            Stalls.EventFired(creature, scriptField);
        }
    }

    /// <summary>
    /// An action posted during a script run is wrapped so that it later runs with that run's id as
    /// CurrentScriptRun. While rule frames are open, actions go to _ruleHeld and are not drained
    /// here. Otherwise the queue drains at once only when no script is running; inside a script,
    /// the action waits for a later drain.
    /// </summary>
    public void Defer(Action action)
    {
        if (CurrentScriptRun != 0L)
        {
            // Both values are copied to locals because action is reassigned next; a lambda that
            // captured action itself would call the wrapper and recurse without end.
            var run = CurrentScriptRun;
            var posted = action;
            action = () => RunAsScriptRun(run, posted);
        }
        if (_ruleFrames.Count > 0)
        {
            _ruleHeld.Enqueue(action);
            return;
        }
        _deferred.Enqueue(action);
        if (_scriptDepth == 0)
        {
            RunDeferred();
        }
    }

    /// <summary>
    /// The delay is cut to whole milliseconds first, so 0.0004s counts as zero and goes to the
    /// deferred queue instead of the timed list. Timed entries carry a due time and a number from
    /// NextEventSeq.
    /// </summary>
    public void Schedule(float delay, ScriptClosure closure, uint caller)
    {
        if (Trace)
        {
            Log($"[trace] DelayCommand {delay}s from '{closure.Program.Name}' as {Describe(caller)}");
        }
        var truncated = TruncateToMilliseconds(delay);
        if (truncated <= 0f)
        {
            Defer(() => RunClosure(closure, caller));
            return;
        }
        _delayed.Add((Time + truncated, closure, caller, NextEventSeq()));
    }

    /// <summary>
    /// Truncates toward zero: 1.2347s gives 1234 ms and so 1.234s, and -0.0005s gives 0.
    /// </summary>
    public static float TruncateToMilliseconds(float seconds) => (int)(seconds * 1000f) / 1000f;

    /// <summary>
    /// Used for trace output; an id with no live object prints in hex, so 255 gives "#FF".
    /// </summary>
    private string Describe(uint id) => Get(id)?.ToString() ?? $"#{id:X}";

    /// <summary>
    /// Plain engine callbacks are neither truncated nor given a sequence number, and they go to
    /// _timers, not _delayed.
    /// </summary>
    public void After(float delay, Action action)
    {
        if (delay <= 0f)
        {
            Defer(action);
            return;
        }
        _timers.Add((Time + delay, action));
    }

    /// <summary>
    /// The signal is always deferred. When it runs, the spawn gate comes first, then the
    /// user-defined event for the target's kind fires with the number in its context.
    /// </summary>
    public void SignalUserDefined(GameObject target, int number)
    {
        Defer(() =>
        {
            RunSpawnGate(target.Id);
            FireEvent(target, ScriptEvents.UserDefinedFor(target.Kind), new EventContext { UserDefinedEventNumber = number });
        });
    }

    /// <summary>
    /// The finally block puts the outer run id back even when the action throws, so a failing
    /// deferred action cannot leave its run id in place.
    /// </summary>
    private void RunAsScriptRun(long run, Action action)
    {
        var outer = CurrentScriptRun;
        CurrentScriptRun = run;
        try
        {
            action();
        }
        finally
        {
            CurrentScriptRun = outer;
        }
    }

    /// <summary>
    /// The drain runs with CurrentScriptRun at 0, so unwrapped actions do not inherit the caller's
    /// run. Actions posted during the drain join the same queue and are taken by this loop. A
    /// single drain runs at most 10000 actions, which bounds actions that keep re-posting
    /// themselves.
    /// </summary>
    private void RunDeferred()
    {
        // While a hold is on, nothing drains and queued actions stay queued.
        // A drain already under way takes any actions posted while it runs.
        if (_holdDeferred || _drainingDeferred)
        {
            return;
        }
        var outer = CurrentScriptRun;
        CurrentScriptRun = 0L;
        _drainingDeferred = true;
        try
        {
            var ran = 0;
            while (_deferred.TryDequeue(out var next))
            {
                if (ran++ >= 10000)
                {
                    break;
                }
                next();
            }
        }
        finally
        {
            _drainingDeferred = false;
            CurrentScriptRun = outer;
        }
    }

    /// <summary>
    /// The previous hold state goes to the returned EventHold, so holds can nest.
    /// </summary>
    internal EventHold HoldEvents()
    {
        var wasHeld = _holdDeferred;
        _holdDeferred = true;
        return new EventHold(this, wasHeld);
    }

    /// <summary>
    /// Along with the previous hold state, this captures the equip and jump queue serials as they
    /// stand when the hold starts.
    /// </summary>
    internal DialogueEventHold HoldEventsForDialogue()
    {
        var wasHeld = _holdDeferred;
        _holdDeferred = true;
        return new DialogueEventHold(this, wasHeld, _equipQueueSerial, JumpQueueSerial);
    }

    internal NcsProgram? Program(string resRef) => LoadProgram(resRef);

    /// <summary>
    /// Names are reduced to a resref before the cache lookup. A failed load is cached as null, so a
    /// missing script is logged once and not read again. Code edits are applied to the raw bytes
    /// before parsing, and dropped calls are applied afterwards.
    /// </summary>
    internal NcsProgram? LoadProgram(string resRef)
    {
        resRef = ResourceId.ResRefOf(resRef);
        if (_programs.TryGetValue(resRef, out var cached))
        {
            return cached;
        }
        NcsProgram? program = null;
        try
        {
            // An InvalidDataException from reading or parsing is caught below and leaves program
            // null.
            var bytes = Data.Resources.TryRead(new ResourceId(resRef, ResourceType.Ncs));
            if (bytes != null)
            {
                var patcher = Data.Resources.Patcher;
                if (patcher != null && patcher.EditsCode(resRef))
                {
                    bytes = patcher.ApplyCode(resRef, bytes, out var edits);
                    if (edits > 0 && Trace)
                    {
                        Log($"[trace] '{resRef}': {edits} code edit{(edits == 1 ? "" : "s")} by mods");
                    }
                }
                program = NcsProgram.Read(bytes, resRef, ScriptFunctionsOf(resRef), Data.TextPage);
            }
            else
            {
                LogOnce($"script '{resRef}' not found");
            }
        }
        catch (InvalidDataException ex)
        {
            Log($"script '{resRef}' failed to load: {ex.Message}");
        }
        var dropPatcher = Data.Resources.Patcher;
        if (dropPatcher != null && dropPatcher.Drops(resRef))
        {
            // With no program, the drop patcher still runs, against the world's own FunctionTable.
            var dropped = dropPatcher.ApplyDrops(resRef, program, program?.Functions ?? FunctionTable);
            if (dropped > 0 && Trace)
            {
                Log($"[trace] '{resRef}': {dropped} call{(dropped == 1 ? "" : "s")} dropped by mods");
            }
        }
        return _programs[resRef] = program;
    }

    /// <summary>
    /// Returns null unless the resource that holds the script is a foreign script source, and
    /// NcsProgram.Read then receives null.
    /// </summary>
    internal EngineFunctionTable? ScriptFunctionsOf(string resRef) =>
        (Data.Resources.Locate(new ResourceId(resRef, ResourceType.Ncs)) as IForeignScriptSource)?.Functions;

    /// <summary>
    /// Maps a script name used by a program with a foreign function table to the name in that
    /// program's own game. The resref comes back unchanged when the caller has no table, the name
    /// is empty, or no mapping exists.
    /// </summary>
    internal string ScriptNameFrom(NcsProgram caller, string resRef)
    {
        resRef = ResourceId.ResRefOf(resRef);
        var functions = caller.Functions;
        if (functions == null || resRef.Length == 0)
        {
            return resRef;
        }
        var name = Data.Resources.ForeignScriptSourceOf(functions)?.ScriptNameFor(resRef);
        if (name == null)
        {
            return resRef;
        }
        if (Trace)
        {
            Log($"[trace] '{caller.Name}' names '{resRef}': its own game's, '{name}'");
        }
        return name;
    }

    /// <summary>
    /// Swaps in the freshly patched program only for programs restored from a save, and only when
    /// the reload drops calls and its code bytes equal the saved ones. A saved closure whose code
    /// differs keeps its own program.
    /// </summary>
    internal ScriptClosure WithModDrops(ScriptClosure closure)
    {
        var program = closure.Program;
        if (program.FromSave
            && Data.Resources.Patcher is { } patcher && patcher.Drops(program.Name)
            && LoadProgram(program.Name) is { DroppedCalls: > 0 } reloaded
            && reloaded.CodeBytes.AsSpan().SequenceEqual(program.CodeBytes))
        {
            return closure.WithProgram(reloaded);
        }
        return closure;
    }

    /// <summary>
    /// Needs _runBudget set. Once one error has been matched to the loop, every later error in the
    /// same budget gets the "after" label; unrelated errors before that get null.
    /// </summary>
    internal string? KnownScriptLimit(ScriptException ex, uint caller)
    {
        var program = ex.Program;
        if (program != null && program.Name.Equals("k_ai_master", StringComparison.OrdinalIgnoreCase))
        {
            var start = CommonerLoopAt(program);
            // The address range is half-open, from start up to but not including start plus
            // CommonerLoopLength.
            if (start >= 0 && ex.Address >= start && ex.Address < start + CommonerLoopLength
                && Get(caller) is CreatureObject creature && CommonerLoopSpins(creature))
            {
                _runBudget!.SpentByKnownLoop = true;
                return "known: k_ai_master commoner loop";
            }
        }
        return _runBudget!.SpentByKnownLoop ? "after the commoner loop" : null;
    }

    /// <summary>
    /// The result is cached per program, -1 included, so each program is scanned at most once. The
    /// fixed offset is tried first. The scan starts at 13, cheap byte comparisons filter positions
    /// before any hash is taken, and the first full match wins because the loop condition stops
    /// once at is set.
    /// </summary>
    internal int CommonerLoopAt(NcsProgram program)
    {
        if (_commonerLoopAt.TryGetValue(program, out var at))
        {
            return at;
        }
        var bytes = program.Bytes;
        at = LoopMatches(bytes, CommonerLoopStart) ? CommonerLoopStart : -1;
        for (var i = 13; at < 0 && i + CommonerLoopLength <= bytes.Length; i++)
        {
            if (bytes[i] == 3 && bytes[i + 1] == 1 && bytes[i + CommonerLoopLength - 6] == 29 && LoopMatches(bytes, i))
            {
                at = i;
            }
        }
        _commonerLoopAt[program] = at;
        return at;

        // The length check comes first so AsSpan never throws on a window that would run past the
        // end.
        static bool LoopMatches(byte[] bytes, int start) =>
            start + CommonerLoopLength <= bytes.Length
            && Convert.ToHexString(SHA256.HashData(bytes.AsSpan(start, CommonerLoopLength))) == CommonerLoopSha256;
    }

    /// <summary>
    /// Walks the 1st to 1000th nearest creatures matching the criteria and decides on the first
    /// whose faction is 1, 3 or 6. It returns true only if that creature is more than 20 units
    /// away, so 25 gives true and 10 gives false. Running out of creatures gives false.
    /// </summary>
    internal bool CommonerLoopSpins(CreatureObject self)
    {
        ReadOnlySpan<(int, int)> criteria = [(3, 2), (-1, -1), (-1, -1)];
        for (var nth = 1; nth <= 1000; nth++)
        {
            var nearest = CombatFunctions.NearestCreature(this, self, self.Position, nth, criteria, true);
            if (nearest == null)
            {
                return false;
            }
            if (nearest.Faction is 1 or 3 or 6)
            {
                return Vector3.Distance(nearest.Position, self.Position) > 20f;
            }
        }
        return false;
    }

    /// <summary>
    /// Non-commandable objects ignore the call. A placeable gets a mapped animation action. Other
    /// non-creatures can only queue a wait carrying the animation, and "now" is ignored for them.
    /// Creatures queue the raw constant, or with a negative duration have it set at once when the
    /// game allows.
    /// </summary>
    internal void ScriptPlayAnimation(GameObject self, int constant, float speed, float duration, bool now)
    {
        if (self is PlaceableObject placeable)
        {
            if (duration < 0f || !placeable.Commandable)
            {
                return;
            }
            var placeableAction = new PlaceableAnimationAction(AnimationIds.PlaceableScriptAnimation(constant), speed, duration);
            if (now)
            {
                // "now" clears the queue before the action goes to the front, so it plays next and
                // nothing queued before it survives.
                ClearAllActions(placeable);
                placeable.Actions.AddFirst(placeableAction);
                return;
            }
            placeable.Actions.AddLast(placeableAction);
            return;
        }
        if (self is not CreatureObject creature)
        {
            if (!now && self.Commandable)
            {
                // A negative duration waits 0s, while the Animation tuple keeps the original
                // duration.
                self.Actions.AddLast(new WaitAction(MathF.Max(0f, duration)) { Animation = (constant, speed, duration) });
            }
            return;
        }
        // The dialogue loop is dropped before the checks below, so it is dropped even when the
        // animation itself is then ignored.
        Conversation?.DropDialogLoop(creature);
        if (duration < 0f)
        {
            if (AnimationIds.SetsAtOnce(constant, Data.Install.Game))
            {
                SetScriptAnimation(creature, AnimationIds.CreatureScriptAnimation(constant, Data.Install.Game), false);
            }
            return;
        }
        if (!creature.Commandable)
        {
            return;
        }
        var play = new PlayAnimationAction(constant, speed, duration);
        if (now)
        {
            ClearAllActions(creature);
            creature.Actions.AddFirst(play);
            return;
        }
        creature.Actions.AddLast(play);
    }

    /// <summary>
    /// Ids 1000–1127 and 1200–1327 count as fire-and-forget without a lookup, so 1100 gives true
    /// while 1150 goes to the animations table. A missing row or table gives false.
    /// </summary>
    public bool IsCreatureFireForget(CreatureObject creature, int id)
    {
        if (id is >= 1000 and <= 1127 or >= 1200 and <= 1327)
        {
            return true;
        }
        if (CombatRules.AnimationRow(this, creature, id) is not int row)
        {
            return false;
        }
        var animations = Data.TryGet2DA("animations");
        if (animations == null)
        {
            return false;
        }
        return animations.GetInt(row, "fireforget") == 1;
    }

    internal void SetScriptAnimation(CreatureObject creature, int id, bool restored = false)
    {
        // Id 10001 falls back to 10000 unless the call restores saved state or 10001 resolves to
        // itself.
        if (id == 10001 && !restored && ResolvedAnimation(creature, id) != 10001)
        {
            id = 10000;
        }
        // This path clears the server idle flag, stops the current animation and asks for the
        // creature's idle loop.
        if (id == 10000)
        {
            SetServerIdle(creature, false);
            if (creature.Animation != null)
            {
                creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
            }
            LoopRequested(creature, IdleRules.IdleAnimationId(this, creature), false);
            return;
        }
        var clip = CombatRules.Clip(this, creature, id);
        // With no clip, or a clip the model lacks, the request is recorded without playing
        // anything.
        if (clip == null || !CreatureHasAnimation(creature, clip))
        {
            HoldClipless(creature, id);
            return;
        }
        creature.PlayAnimation(clip, CombatRules.IsLoopingClip(this, clip, true), AnimationIds.IsOverlay(id), 1f, null, id, true, false, false);
        creature.RecordScriptAnimation();
        if (Trace)
        {
            Log($"[trace] {creature}: script animation {id} set at once: {clip}");
        }
    }

    internal void HoldClipless(CreatureObject creature, int id)
    {
        // Dead creatures, or those with death applied, keep their current state.
        if (creature.IsDead || creature.DeathApplied)
        {
            return;
        }
        // Only the requested id is recorded, for the server and the idle state, so the clip
        // already on screen keeps playing.
        creature.ServerAnimation = id;
        creature.IdleState.Request(id);
        if (Trace)
        {
            Log($"[trace] {creature}: animation {id} has no clip; the shown clip holds");
        }
    }

    /// <summary>
    /// One bit per kind, tested against a script filter mask: 9 (1|8) matches creatures and doors.
    /// Kinds not listed give 0 and never match.
    /// </summary>
    public static int ObjectTypeBit(GameObject obj) => obj.Kind switch
    {
        ObjectKind.Creature => 1,
        ObjectKind.Item => 2,
        ObjectKind.Trigger => 4,
        ObjectKind.Door => 8,
        ObjectKind.Waypoint => 32,
        ObjectKind.Placeable => 64,
        ObjectKind.Store => 128,
        ObjectKind.Encounter => 256,
        ObjectKind.Sound => 512,
        _ => 0,
    };

    /// <summary>
    /// The walk uses the X-sorted area list between target.X - size and target.X + size. With
    /// target X 10 and size 5, it starts at the first object with X at least 5 and stops past 15.
    /// Its position is stored per area in _shapeIterators, the same store ObjectInArea uses, so the
    /// two share progress within an area.
    /// </summary>
    public GameObject? ObjectInShape(bool first, int shape, float size, Vector3 target, int filter, Vector3 origin, uint self)
    {
        if (Leader == null || Area is not { } area)
        {
            return null;
        }
        var selfObject = Get(self);
        // For shapes 0 and 3, the caller's position replaces the given origin.
        if (shape is 0 or 3 && selfObject != null)
        {
            origin = selfObject.Position;
        }
        var selfCreature = selfObject as CreatureObject;
        if (shape == 1)
        {
            LogOnce("GetFirstObjectInShape: SHAPE_CONE isn't implemented (nothing matches)");
        }
        List<GameObject> sorted;
        int index;
        if (first || !_shapeIterators.TryGetValue(area.Id, out var iterator))
        {
            sorted = SortedAreaObjects(area.Id);
            index = sorted.FindIndex(o => o.Position.X >= target.X - size);
            if (index < 0)
            {
                return null;
            }
        }
        else
        {
            (sorted, index) = iterator;
            index++;
        }
        for (; index < sorted.Count; index++)
        {
            var candidate = sorted[index];
            // The list is sorted by X, so once past the right edge no later object can be inside.
            if (candidate.Position.X > target.X + size)
            {
                break;
            }
            if (candidate.Destroyed || (ObjectTypeBit(candidate) & filter) == 0)
            {
                continue;
            }
            // A null answer from Shapes.Contains counts as outside, so shape 1 never matches.
            if (!Shapes.Contains(shape, size, target, origin, candidate.Position).GetValueOrDefault())
            {
                continue;
            }
            // A creature caller skips downed creatures that are its enemies.
            if (selfCreature != null && candidate is CreatureObject creature && IsDowned(creature) && Factions.IsEnemy(this, creature, selfCreature))
            {
                continue;
            }
            // The returned object's own index is stored, and the next call resumes one past it.
            _shapeIterators[area.Id] = (sorted, index);
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Leaves out module and area objects and items that have a possessor. OrderBy is stable, so
    /// objects with equal X keep their order in Objects.
    /// </summary>
    private List<GameObject> SortedAreaObjects(uint area) =>
        Objects
            .Where(o => o.AreaId == area
                && o.Kind is not (ObjectKind.Module or ObjectKind.Area)
                && (o is not ItemObject item || item.Possessor == Invalid))
            .OrderBy(o => o.Position.X)
            .ToList();

    /// <summary>
    /// Uses the given id only if it names an area; otherwise it uses the caller itself when that is
    /// an area, else the caller's area. No shape test is made, and each call returns the next
    /// matching object.
    /// </summary>
    public GameObject? ObjectInArea(bool first, uint area, int filter, uint self)
    {
        var given = Get(area);
        GameObject? areaObject;
        if (given == null || given.Kind != ObjectKind.Area)
        {
            var selfObject = Get(self);
            areaObject = selfObject == null ? null : selfObject.Kind == ObjectKind.Area ? selfObject : Get(selfObject.AreaId);
        }
        else
        {
            areaObject = given;
        }
        if (areaObject == null || areaObject.Kind != ObjectKind.Area)
        {
            return null;
        }
        var areaId = areaObject.Id;
        List<GameObject> sorted;
        int index;
        if (first || !_shapeIterators.TryGetValue(areaId, out var iterator))
        {
            sorted = SortedAreaObjects(areaId);
            index = 0;
        }
        else
        {
            (sorted, index) = iterator;
            index++;
        }
        for (; index < sorted.Count; index++)
        {
            var candidate = sorted[index];
            if (!candidate.Destroyed && (ObjectTypeBit(candidate) & filter) != 0)
            {
                _shapeIterators[areaId] = (sorted, index);
                return candidate;
            }
        }
        // At the end the position is set past the last object, so later non-first calls return
        // null until a first call starts over.
        _shapeIterators[areaId] = (sorted, sorted.Count);
        return null;
    }

    public event Action<CreatureObject, GameObject?>? CreatureKilled;
    public event Action<CreatureObject, GameObject, int, int>? Damaged;
    public event Action<CreatureObject, int>? Healed;
    public event Action<CreatureObject, GameObject, int>? AttackResolved;

    /// <summary>
    /// Set while RunDeferred drains, so a nested call returns and leaves new actions to the running
    /// loop.
    /// </summary>
    private bool _drainingDeferred;

    /// <summary>The engine's sort: X ascending, object ID breaking ties.</summary>
    private static readonly Comparison<GameObject> ByX = (a, b) =>
    {
        // Equal X falls back to the id, so two objects at X 3.0 with ids 7 and 5 sort 5 then 7.
        var cmp = a.Position.X.CompareTo(b.Position.X);
        return cmp == 0 ? a.Id.CompareTo(b.Id) : cmp;
    };

    /// <summary>
    /// Corners of a square from -1 to 1 on both axes, listed in order around its edge.
    /// </summary>
    private static readonly Vector2[] MineCorners =
    [
        new(-1f, 1f), new(-1f, -1f), new(1f, -1f), new(1f, 1f)
    ];

    private static readonly string[] NoShareXpTags = ["remote", "204_b4d4"];

    public static readonly string[] PartyHubModules = ["ebo_m12aa", "tar_m02af", "ebo_m40ad"];

    public static readonly string[] TslPartyHubModules = ["003ebo"];

    private static readonly uint[] DamageSlotWords =
    [
        1423, 1423, 1423,
        1422, 1440, 1441,
        1442, 1443, 1444,
        1445, 1446, 1447,
        1448, 41902
    ];

    private static readonly OnHitRow[] OnHitRows =
    [
        new(true, 3, 10),
        new(true, 3, 10),
        new(true, 1, 18),
        new(true, 3, 10),
        new(true, 3, 8),
        new(true, 3, 0),
        new(false, 2, 0),
        new(false, 0, 0),
        new(false, 1, 4),
        new(false, 1, 4),
        new(false, 0, 0),
        new(false, 1, 0),
    ];

    private static readonly string[] PoisonAbilityColumns = ["dam_str", "dam_dex", "dam_con", "dam_int", "dam_wis", "dam_chr"];

    /// <summary>How long each probe preparation slice may run.</summary>
    public static readonly TimeSpan ProbePrepareSlice = TimeSpan.FromMilliseconds(1);
    /// <summary>Total extra time probe preparation is allowed beyond the caller&#8217;s probe timeout.</summary>
    public static readonly TimeSpan LoadProbePrepareBudget = TimeSpan.FromSeconds(1);

    private static readonly int[] HandSlots = [4, 5];
    private static readonly int[] SecondSetSlots = [18, 19];

    public static readonly string[] RebuildPartyTableTags =
    [
        "atton", "baodur", "mand", "g0t0", "handmaiden", "hk47", "kreia", "mira", "t3m4", "visasmarr", "hanharr", "disciple"
    ];

    /// <summary>
    /// Runs the given action on Dispose, so a using block undoes its change on exit, even when an
    /// exception leaves the block.
    /// </summary>
    private sealed class Restore : IDisposable
    {
        private readonly Action _restore;

        public Restore(Action restore)
        {
            _restore = restore;
        }

        /// <summary>
        /// A second Dispose runs the action again.
        /// </summary>
        public void Dispose() => _restore();
    }

    internal readonly partial record struct AttackOutcome(
        int Result,
        int Damage,
        int[] Feedback,
        string Line,
        IReadOnlyList<Effect>? OnHit = null,
        IReadOnlyList<HitFeedbackLine>? DamageLines = null,
        bool OffHand = false,
        string? DeflectionLine = null,
        int[]? DamageList = null,
        CombatRules.AttackRoll? Roll = null,
        IReadOnlyList<string>? Breakdowns = null,
        int LandedState = 0,
        string? DamageTerms = null,
        bool CoupDeGrace = false,
        bool SneakAttack = false);
}
