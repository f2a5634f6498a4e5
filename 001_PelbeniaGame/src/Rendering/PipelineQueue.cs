using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Scene;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Makes the game's own shaders and pipelines before the player meets them. Stand-in meshes are drawn in a tiny hidden viewport, a few
/// every frame within a budget, one MSAA phase at a time over the sample counts the game draws at. The queue holds back while the player
/// gives input or a movie leaves no room. A stamp beside Godot's pipeline cache says whether the last pass still holds (a warm pass).
/// <c>PELBENIA_PIPELINE_QUEUE=0</c> turns it off.
/// </summary>
public sealed partial class PipelineQueue : Node
{
    /// <summary>
    /// Only the exact value "0" turns the queue off (see Off); any other value or no variable
    /// leaves it on.
    /// </summary>
    public const string OffVariable = "PELBENIA_PIPELINE_QUEUE";
    /// <summary>
    /// Parsed with the invariant culture; a value that fails to parse or is not above zero keeps
    /// DefaultBudgetMs.
    /// </summary>
    public const string BudgetVariable = "PELBENIA_PIPELINE_QUEUE_MS";
    /// <summary>
    /// Any integer that parses is taken as is; zero or a negative value turns the hold off, because
    /// _Process checks InputHoldMs &gt; 0.
    /// </summary>
    public const string InputHoldVariable = "PELBENIA_PIPELINE_QUEUE_HOLD_MS";
    public const int DefaultInputHoldMs = 750;
    /// <summary>
    /// Time.GetTicksMsec of the last input _Input counted; it starts at 0, so the hold also applies
    /// during the engine's first InputHoldMs milliseconds.
    /// </summary>
    ulong _lastInputMs;

    /// <summary>
    /// Rewritten by SetPhase for each MSAA phase and put back from _projectMsaa by Finish, Complete
    /// and _ExitTree.
    /// </summary>
    const string MsaaSetting = "rendering/anti_aliasing/quality/msaa_3d";
    static readonly Vector3 Behind = new(0, 0, 50);
    static readonly Vector3 InFront = new(0, 0, -2);
    /// <summary>
    /// How far past _next PrepareOne and PeekShader may look for a shader to prepare.
    /// </summary>
    const int PrepareAhead = 64;
    /// <summary>Stand-ins one worker cycle makes.</summary>
    const int StandInsPerCycle = 12;
    /// <summary>
    /// An empty task queued on the worker pool as low priority; its completion advances _cycle,
    /// which is the clock Ready uses to judge a prepared shader old enough.
    /// </summary>
    static readonly Callable Marker = Callable.From(() => { });
    /// <summary>
    /// Task id of the outstanding marker, or -1 when none is queued.
    /// </summary>
    long _marker = -1;
    /// <summary>
    /// Number of marker tasks seen completed; Prepare is passed this value, and Ready compares
    /// against it.
    /// </summary>
    long _cycle;
    int _cycleStandIns;
    /// <summary>
    /// Length of the previous frame; the prepare gate takes the larger of it and the current frame,
    /// so one fast frame after a slow one does not open the gate.
    /// </summary>
    double _lastFrameMs;
    /// <summary>
    /// Index of the next key PrepareOne will try; it never goes below _next when PrepareOne runs.
    /// </summary>
    int _prepare;
    readonly string _game;
    readonly PipelineStandIns _standIns;
    readonly List<Node3D> _batch = new();
    /// <summary>
    /// The dynamic seed keys only, unless QueueStaticVariable is "1", in which case it is the whole
    /// seed list.
    /// </summary>
    readonly IReadOnlyList<PipelineKey> _seed;
    /// <summary>
    /// Hashes the full seed list, not _seed, so toggling the static keys alone does not change the
    /// stamp.
    /// </summary>
    readonly string _seedHash;
    /// <summary>
    /// The plan being worked; entries before _next are already made, and Begin with append drops
    /// them.
    /// </summary>
    List<PipelineStandIn> _pending = new();
    int _next;
    /// <summary>
    /// Sample count of the current phase; 0 means no phase is set, and AddActive then counts
    /// nothing.
    /// </summary>
    int _phase;
    /// <summary>
    /// The project's own MSAA setting, read once in the first Begin, so later restores bring back
    /// that value and not a phase's.
    /// </summary>
    Variant _projectMsaa;
    bool _projectMsaaRead;
    /// <summary>
    /// Non-null exactly while the queue runs; Running reads it and Complete clears it.
    /// </summary>
    SubViewport? _view;
    internal const string ViewName = "PipelineQueueView";
    Camera3D? _camera;
    /// <summary>
    /// Stopwatch timestamp of the last fresh Begin, used for the total time in the summary.
    /// </summary>
    long _started;
    /// <summary>
    /// Surface pipeline compilations counted by Godot at Begin; Complete reports the difference as
    /// pipelines queued.
    /// </summary>
    long _surfaceAtStart;
    /// <summary>
    /// Journal key count at the fresh Begin, written into the stamp as "journal".
    /// </summary>
    int _journalLines;
    string _label = "";
    /// <summary>
    /// The shadow filter the current plan was built for; OnFilterChanged compares against it, and
    /// StampNow records it.
    /// </summary>
    RenderingServer.ShadowQuality? _filter;

    /// <summary>
    /// 1.5 ms when that environment variable is exactly "1", else 3.0 ms.
    /// </summary>
    public static double DefaultBudgetMs => System.Environment.GetEnvironmentVariable("SteamDeck") == "1" ? 1.5 : 3.0;

    public int InputHoldMs { get; }

    public override void _Input(InputEvent e)
    {
        // Keys, mouse buttons and motion, joypad buttons and touches always count; a joypad axis
        // counts only past half deflection, so small axis readings do not hold the queue.
        if (e is InputEventKey or InputEventMouseButton or InputEventMouseMotion or InputEventJoypadButton or InputEventScreenTouch
            || e is InputEventJoypadMotion { AxisValue: > 0.5f or < -0.5f })
            _lastInputMs = Time.GetTicksMsec();
    }

    /// <summary>Frames the queue sat out because the player had just given input.</summary>
    public int InputHeldFrames { get; private set; }

    /// <summary>The seed's keys left to the loads rather than made by the queue.</summary>
    public int StaticSeedKeys { get; }

    /// <summary>
    /// Set to "1" to keep the seed's static keys in the queue instead of leaving them to the loads.
    /// </summary>
    public const string QueueStaticVariable = "PELBENIA_PIPELINE_QUEUE_STATIC";
    /// <summary>The main-thread milliseconds a frame gives the queue.</summary>
    public double BudgetMs { get; } = DefaultBudgetMs;

    /// <summary>
    /// The queue of one game: its stamp, costs and shipped seed list go by the game's name. The seed's static keys are
    /// left to the loads unless <see cref="QueueStaticVariable"/> is 1; the budget and the input hold can be set by
    /// <see cref="BudgetVariable"/> and <see cref="InputHoldVariable"/>.
    /// </summary>
    public PipelineQueue(string game)
    {
        // The game name picks the seed list and names the stamp and cost files, so each game keeps
        // its own.
        _game = game;
        _standIns = new PipelineStandIns();
        var seed = PipelineSeedLists.For(game);
        // StartupKeys with no extra keys decides which seed keys stay; StaticSeedKeys below counts
        // the ones it drops, for example 100 seed keys with 70 kept gives 30.
        _seed = System.Environment.GetEnvironmentVariable(QueueStaticVariable) == "1"
            ? seed : PipelineQueuePlan.StartupKeys(seed, Array.Empty<PipelineKey>()).ToList();
        StaticSeedKeys = seed.Count - _seed.Count;
        // Keys are joined by newlines, hashed with SHA-256 and written as hex; any change to the
        // seed list changes the stamp's "seed" entry and makes the next start cold.
        _seedHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join('\n', seed))));
        if (double.TryParse(System.Environment.GetEnvironmentVariable(BudgetVariable), NumberStyles.Float, CultureInfo.InvariantCulture, out double budget) && budget > 0)
            BudgetMs = budget;
        InputHoldMs = int.TryParse(System.Environment.GetEnvironmentVariable(InputHoldVariable), NumberStyles.Integer, CultureInfo.InvariantCulture, out int hold)
            ? hold : DefaultInputHoldMs;
    }

    public int Made { get; private set; }
    /// <summary>
    /// Made plus the entries still pending; an appending Begin recomputes it from both.
    /// </summary>
    public int Total { get; private set; }
    public bool Running => _view != null;
    /// <summary>
    /// Set by Complete and cleared by a fresh Begin.
    /// </summary>
    public bool Done { get; private set; }
    /// <summary>
    /// Sum of the main-thread time _Process spent on each frame it ran to the end; early returns
    /// add nothing.
    /// </summary>
    public double MainMs { get; private set; }
    public int Frames { get; private set; }
    /// <summary>
    /// Largest single _Process main-thread cost, unlike LongestFrameMs, which is the whole frame's
    /// length.
    /// </summary>
    public double MaxFrameMs { get; private set; }
    /// <summary>
    /// Frames longer than 33.4 ms after the first one; the first frame of a pass is never counted.
    /// </summary>
    public int SlowFrames { get; private set; }
    public double LongestFrameMs { get; private set; }
    public string LastSummary { get; private set; } = "";

    /// <summary>
    /// Read on every use, so the environment is consulted each time Start or MaskStandIns runs.
    /// </summary>
    public static bool Off => System.Environment.GetEnvironmentVariable(OffVariable) == "0";
    string StampPath => Path.Combine(PipelineCacheFiles.Folder, $"pipeline-queue-{_game}.stamp");

    /// <summary>Whether a movie is playing, so the queue holds its shader compiles back (the service wires it).</summary>
    public Func<bool>? HoldShaders { get; set; }
    /// <summary>The milliseconds a movie frame leaves for the queue, or null when there is no measure.</summary>
    public Func<double?>? MovieFrameRoom { get; set; }
    /// <summary>Whether a still picture follows the movie next.</summary>
    public Func<bool>? MovieNextStill { get; set; }

    /// <summary>
    /// Both the least room a movie frame needs before the queue works under it and the cap on room
    /// used for a shader's budget.
    /// </summary>
    const double MovieRoomMs = 24;
    /// <summary>
    /// Per kind: total milliseconds and number of shaders measured, fed by NoteShaderMs during
    /// sampling and during passes.
    /// </summary>
    readonly Dictionary<string, (double Ms, int Count)> _kindMs = new(StringComparer.Ordinal);

    static string KindOf(string shader)
    {
        // The kind is the text before the first colon, so "emitter:a" gives "emitter"; a name with
        // no colon is its own kind.
        int at = shader.IndexOf(':');
        return at < 0 ? shader : shader[..at];
    }
    void NoteShaderMs(string shader, double ms)
    {
        string kind = KindOf(shader);
        (double total, int count) = _kindMs.GetValueOrDefault(kind);
        _kindMs[kind] = (total + ms, count + 1);
    }
    double CostOf(string shader)
    {
        // A shader's own cost from the last warm pass wins; otherwise the kind's mean, and 0 when
        // the kind has no samples yet, which fits any budget of zero or more.
        if (_lastCosts.TryGetValue(shader, out double own)) return own;
        return !_kindMs.TryGetValue(KindOf(shader), out var k) ? 0.0 : k.Ms / k.Count;
    }
    /// <summary>Each shader's own main-thread milliseconds, written at a warm complete beside the stamp and read at the next warm start.
    /// A file with no entry for a shader keeps the kind's mean.</summary>
    Dictionary<string, double> _lastCosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Lines of "milliseconds&lt;TAB&gt;shader", one decimal, sorted by shader name.
    /// </summary>
    string CostsPath => Path.Combine(PipelineCacheFiles.Folder, $"pipeline-queue-{_game}.costs");
    /// <summary>The milliseconds a movie picture takes, or null for a 29.97 fps frame.</summary>
    public Func<double?>? MoviePictureMs { get; set; }

    /// <summary>
    /// Subtracted from the room for a shader under a movie with no still picture next; with room 30
    /// ms the budget is min(30, 24) − 4 = 20 ms.
    /// </summary>
    const double MovieMarginMs = 4;
    /// <summary>
    /// Subtracted when a still picture follows: room 10 ms and a 33.4 ms picture give 10 + 33.4 − 8
    /// = 35.4 ms.
    /// </summary>
    const double StillMarginMs = 8;

    /// <summary>The budget for a shader under a movie: the room less a margin, and with a still picture next, a picture's time more.</summary>
    double MovieShaderBudget(double room, bool still)
        => still ? room + (MoviePictureMs?.Invoke() ?? 33.366700033366705) - StillMarginMs : Math.Min(room, MovieRoomMs) - MovieMarginMs;

    /// <summary>Prepares the first shader from the next key on whose cost fits the budget, and returns it.</summary>
    string? PrepareFitting(int end, double budget)
    {
        // Scans from the larger of _prepare and _next up to end, skipping prepared shaders and
        // those costed over budget; it leaves _prepare unchanged, so a costly key passed over here
        // is still tried on later frames.
        for (int i = Math.Max(_prepare, _next); i < _pending.Count && i < end; i++)
            if (!_standIns.Prepared(_pending[i].Shader) && CostOf(_pending[i].Shader) <= budget && _standIns.Prepare(_pending[i].Shader, _cycle))
                return _pending[i].Shader;
        // Nothing fitted, or every Prepare in range returned false.
        return null;
    }
    void ReadCosts()
    {
        // Starts empty, so a missing, unreadable or cold-pass file leaves CostOf on the kind
        // means.
        _lastCosts = new(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(CostsPath)) return;
            foreach (string line in File.ReadLines(CostsPath))
            {
                // Skips comment lines, lines with no tab or a tab at the start, and lines whose
                // number fails to parse; "12.5\tkind:x" sets kind:x to 12.5 ms.
                int tab = line.IndexOf('\t');
                if (line.StartsWith('#') || tab <= 0 || !double.TryParse(line.AsSpan(0, tab), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double ms)) continue;
                // A shader listed twice keeps the later line's value.
                _lastCosts[line[(tab + 1)..]] = ms;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _lastCosts.Clear(); }
    }
    void WriteCosts()
    {
        try
        {
            // After a cold pass the cost file is deleted, so the next warm start falls back to the
            // kind means.
            if (!Warm)
            {
                if (File.Exists(CostsPath)) File.Delete(CostsPath);
                return;
            }
            // Starts from the last file's costs so shaders not made in this pass keep their old
            // entries.
            var ownCosts = new Dictionary<string, double>(_lastCosts, StringComparer.Ordinal);
            // This pass's measured costs replace the old ones for the same shader.
            foreach ((string shader, double ms) in _standIns.Costs)
                ownCosts[shader] = ms;
            // The header starts with '#', which ReadCosts skips.
            var sb = new System.Text.StringBuilder("# Pelbenia's pipeline queue: each shader's main-thread milliseconds in the last warm pass (docs/research/ui.md 14.5).\n");
            // Ordinal order by shader and one decimal place, so 12.46 is written as 12.5.
            foreach ((string shader, double ms) in ownCosts.OrderBy(static c => c.Key, StringComparer.Ordinal))
                sb.Append(ms.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append('\t').Append(shader).Append('\n');
            Directory.CreateDirectory(PipelineCacheFiles.Folder);
            File.WriteAllText(CostsPath, sb.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { ConsoleLog.Print($"pipeline queue: can't write the shader costs: {e.Message}"); }
    }

    /// <summary>The next shader, within the prepare window, that is not prepared yet.</summary>
    string? PeekShader(int end)
    {
        // Same start as PrepareOne and bounded by the PrepareAhead window; within this class only
        // the trace line calls it.
        for (int i = Math.Max(_prepare, _next); i < _pending.Count && i < end && i < _next + PrepareAhead; i++)
            if (!_standIns.Prepared(_pending[i].Shader))
                return _pending[i].Shader;
        return null;
    }

    public const string TraceVariable = "PELBENIA_PIPELINE_QUEUE_TRACE";
    /// <summary>
    /// Read once when the type is first used; changing the variable later has no effect.
    /// </summary>
    static readonly bool Trace = System.Environment.GetEnvironmentVariable(TraceVariable) == "1";
    /// <summary>
    /// What the last frame did, printed by the next frame's trace if that frame ran long under a
    /// movie.
    /// </summary>
    string _traceWork = "";

    void TraceShader(string shader, double ms, string where)
    {
        // Prints only when tracing is on; Frames is the count at the moment of the call.
        if (Trace) ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"pipeline queue trace: frame {Frames} shader {ms:0.0} ms ({where}) {shader}"));
    }

    /// <summary>
    /// Upper bound on shaders SampleShaderCosts prepares at a warm start.
    /// </summary>
    const int SampleShaders = 12;

    /// <summary>Makes a few shaders of each kind at the start, at most two a kind, to measure what each kind costs.</summary>
    void SampleShaderCosts()
    {
        // Only used in the log: shaders still unprepared and costed over this are counted there.
        const double slowMs = 20;
        var perKind = new Dictionary<string, int>(StringComparer.Ordinal);
        // Walks the plan from its head: with kinds A, A, A, B the third A is skipped and B is
        // sampled; a Prepare that returns false does not count toward the twelve.
        for (int sampled = 0, i = 0; i < _pending.Count && sampled < SampleShaders; i++)
        {
            string shader = _pending[i].Shader;
            string kind = KindOf(shader);
            if (perKind.GetValueOrDefault(kind) >= 2 || _standIns.Prepared(shader)) continue;
            // ShaderMs is a running total, so the difference is this one shader's main-thread
            // cost.
            double before = _standIns.ShaderMs;
            if (!_standIns.Prepare(shader, _cycle)) continue;
            NoteShaderMs(shader, _standIns.ShaderMs - before);
            TraceShader(shader, _standIns.ShaderMs - before, "start");
            perKind[kind] = perKind.GetValueOrDefault(kind) + 1;
            sampled++;
        }
        // Logs each kind's mean cost, how many planned shaders have their own cost from the last
        // warm pass, and how many unprepared ones exceed slowMs.
        ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"pipeline queue: shader costs at the start: {string.Join(", ", _kindMs.Select(k => $"{k.Key} {k.Value.Ms / k.Value.Count:0.#} ms ({k.Value.Count})"))}; the last warm pass's own costs of {_pending.Select(s => s.Shader).Distinct().Count(_lastCosts.ContainsKey)} of the plan's shaders; over {slowMs:0} ms (made under movies before still pictures only): {_pending.Select(s => s.Shader).Distinct().Count(s => !_standIns.Prepared(s) && CostOf(s) > slowMs)}"));
    }

    /// <summary>
    /// One shader over this under a movie sets _movieShadersOff; Begin never clears that flag, so
    /// it lasts for this object's life.
    /// </summary>
    const double MovieShaderLimitMs = 100;
    bool _movieShadersOff;
    bool _movieStandInsOff;
    int _movieStandInFrame = -1;
    int _movieStandInCount;
    /// <summary>A frame after stand-ins under a movie that ends stand-ins under movies.</summary>
    const double MovieStandInLimitMs = 60.0;
    /// <summary>
    /// Shaders prepared under a movie, and below, how many of those came before a still picture and
    /// the longest one's milliseconds, all for the summary.
    /// </summary>
    int _movieShaders;
    int _movieStillShaders;
    double _movieShaderMs;

    /// <summary>
    /// True only when the stamp held at Start, the prefix check's message being the source of the
    /// flag.
    /// </summary>
    public bool Warm { get; private set; }

    /// <summary>
    /// Any value other than logos, newgame or movies falls back to movies; _Process only tests for
    /// movies.
    /// </summary>
    public const string MenuKeysVariable = "PELBENIA_PIPELINE_MENU_KEYS";
    /// <summary>Which keys come first, from <c>PELBENIA_PIPELINE_MENU_KEYS</c>: <c>logos</c>, <c>newgame</c>, or <c>movies</c> (the default).</summary>
    public static string MenuKeysMode { get; } = System.Environment.GetEnvironmentVariable(MenuKeysVariable) is "logos" or "newgame" or "movies"
        ? System.Environment.GetEnvironmentVariable(MenuKeysVariable)! : "movies";
    /// <summary>One past the last key at the head of the plan that the menu's views draw.</summary>
    int _menuEnd;
    /// <summary>How far past the next key the queue looks for a ready stand-in to bring forward.</summary>
    const int ReadyLookAhead = 128;
    int _movieStandIns;
    /// <summary>
    /// Per phase, the frame milliseconds counted as working time; EstimateSecondsLeft divides made
    /// counts by it.
    /// </summary>
    readonly Dictionary<int, double> _activeMs = new();
    readonly Dictionary<int, int> _phaseMade = new();
    const int RateSample = 8;
    static readonly HashSet<string> MaskViews = new(StringComparer.Ordinal) { "ao-object", "ao-light" };
    List<PipelineStandIn>? _maskPlan;
    PipelineStandIns? _maskStandIns;
    /// <summary>
    /// Static, so instance ids from every PipelineQueue share one set; ReleaseMaskStandIns clears
    /// it all.
    /// </summary>
    static readonly HashSet<ulong> MaskStandInIds = new();
    /// <summary>
    /// 120 s: the longest Complete and SettleLowPriority wait for a worker task.
    /// </summary>
    const double SettleLimitMs = 120000;
    /// <summary>
    /// Taken once when the type is first used; WriteStamp stores it and CacheHolds compares a later
    /// launch's value against it.
    /// </summary>
    static readonly long CacheBytesAtLaunch = PipelineCacheFiles.LargestBytes();

    /// <summary>
    /// True while menu-view keys at the head of the plan are still unmade.
    /// </summary>
    public bool MenuKeysLeft => Running && _next < _menuEnd;

    public PipelineJournal? Journal { get; set; }

    /// <summary>
    /// Never below 1, so a root without MSAA still plans at one sample.
    /// </summary>
    static int RootSamples => Math.Max(1, AntiAliasing.MsaaSamples(ViewportAntiAliasing.Current.Samples));

    /// <summary>
    /// Each entry must match the stamp (after trimming) for a warm pass; a change of build, engine,
    /// adapter, API, driver, root MSAA, shadow filter or seed makes the next start cold.
    /// </summary>
    Dictionary<string, string> StampNow()
    {
        using Godot.Collections.Dictionary version = Engine.GetVersionInfo();
        return new(StringComparer.Ordinal)
        {
            ["version"] = Pelbenia.Core.Updates.PelbeniaVersion.Full,
            ["godot"] = version["string"].AsString(),
            ["adapter"] = $"{RenderingServer.GetVideoAdapterVendor()} {RenderingServer.GetVideoAdapterName()}",
            ["api"] = RenderingServer.GetVideoAdapterApiVersion(),
            ["driver"] = string.Join(' ', Godot.OS.GetVideoAdapterDriverInfo()),
            ["msaa"] = RootSamples.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["shadows"] = (_filter ?? SceneShadows.FilterSet)?.ToString() ?? "default",
            ["seed"] = _seedHash
        };
    }

    public void Start()
    {
        // Returns before touching shadows, globals or the event, so an off queue leaves no
        // subscription to remove.
        if (Off) { ConsoleLog.Print("pipeline queue: off (PELBENIA_PIPELINE_QUEUE=0)"); return; }
        SceneShadows.ApplyFilter();
        // Recorded before subscribing, so OnFilterChanged reacts only to later changes.
        _filter = SceneShadows.FilterSet;
        MaterialFactory.EnsureGlobals();
        EmitterLighting.EnsureGlobals();
        // Removed again in _ExitTree.
        SceneShadows.FilterChanged += OnFilterChanged;
        // Keys recorded by the journal join the seed keys, so a pass covers what earlier runs
        // actually drew.
        var live = Journal?.Keys ?? Array.Empty<PipelineKey>();
        var stamp = ReadStamp();
        var now = StampNow();
        var keys = _seed.Concat(live);
        // Checked in order: no stamp, a differing stamp (naming the keys that differ or are
        // missing), a pipeline cache smaller than at the stamp, an empty or missing shader cache;
        // only when all pass is it warm.
        string prefixWhy = stamp == null ? "no stamp"
            : !PipelineQueuePlan.StampHolds(stamp, now)
            ? "the stamp differs: " + string.Join(", ", now.Where(n => !stamp.TryGetValue(n.Key, out string? was) || was.Trim() != n.Value.Trim()).Select(n => n.Key))
            : !CacheHolds(stamp) ? "Godot's pipeline cache is smaller than at the stamp (pruned or not saved)"
            : !ShaderCacheThere() ? "Godot's shader cache is gone"
            : "the stamp holds: a warm pass";
        // Warm is derived from the message itself, so the final message text and this prefix must
        // stay in step.
        Warm = prefixWhy.StartsWith("the stamp holds", StringComparison.Ordinal);
        Begin(PipelineQueuePlan.Plan(keys, RootSamples, CanMake), prefixWhy);
        // Costs are read and sampled only on a warm pass, after Begin has set _pending.
        if (Warm && Running) { ReadCosts(); SampleShaderCosts(); }
    }

    /// <summary>
    /// "code:" shaders are never made; of "godot:" shaders only "godot:default"; every other shader
    /// may be.
    /// </summary>
    static bool CanMake(string shader)
        => !shader.StartsWith("code:", StringComparison.Ordinal) && (!shader.StartsWith("godot:", StringComparison.Ordinal) || shader == "godot:default");

    public void RootSamplesChanged()
    {
        if (Off) return;
        int samples = RootSamples;
        // Only keys at the new sample count are planned, then appended to whatever is still
        // pending.
        var plan = PipelineQueuePlan.Plan(_seed.Concat(Journal?.Keys ?? Array.Empty<PipelineKey>()), samples, CanMake)
            .Where(s => s.Samples == samples).ToList();
        Begin(plan, $"the root's MSAA is now {samples}", true);
    }

    void OnFilterChanged()
    {
        // An event that leaves the filter unchanged is ignored, so no duplicate plan is appended.
        if (SceneShadows.FilterSet == _filter) return;
        _filter = SceneShadows.FilterSet;
        Begin(PipelineQueuePlan.Plan(_seed.Concat(Journal?.Keys ?? Array.Empty<PipelineKey>()), RootSamples, CanMake), $"the soft shadow filter is now {_filter}", true);
    }

    void Begin(List<PipelineStandIn> plan, string label, bool append = false)
    {
        // Appending while running keeps the remaining work and its counters; otherwise the plan
        // replaces everything.
        if (append && Running)
        {
            // Made entries are dropped, Distinct removes repeats, and a stable sort by sample rank
            // keeps each phase together; with Made 40, 10 left and 15 new of which 5 repeat, 20
            // remain and Total becomes 60.
            var merged = _pending.Skip(_next).Concat(plan).Distinct().ToList();
            _pending = merged.OrderBy(s => PipelineQueuePlan.SamplesRank(s.Samples, RootSamples)).ToList();
            Total = Made + _pending.Count;
            // Indices restart at 0 because the made entries were cut from the list.
            _next = 0;
            _prepare = 0;
            // The menu prefix is recomputed against the reordered list.
            _menuEnd = MenuPrefix(_pending);
            _label = _label + "; " + label;
            ConsoleLog.Print($"pipeline queue: {plan.Count} stand-ins added ({label}), {_pending.Count} to make");
            return;
        }
        _pending = plan;
        Total = plan.Count;
        _next = 0;
        _prepare = 0;
        _menuEnd = MenuPrefix(plan);
        _label = label;
        Made = 0;
        _standIns.ResetCounts();
        MainMs = MaxFrameMs = LongestFrameMs = 0;
        Frames = SlowFrames = InputHeldFrames = 0;
        _movieStandInFrame = -1;
        Done = false;
        _journalLines = Journal?.Keys.Count ?? 0;
        _started = Stopwatch.GetTimestamp();
        _surfaceAtStart = (long)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface);
        // Read only once per object, so later Begins, after SetPhase changed the setting, don't
        // record a phase's value as the project's own.
        if (!_projectMsaaRead)
        {
            _projectMsaa = ProjectSettings.GetSetting(MsaaSetting);
            _projectMsaaRead = true;
        }
        // The view is reused across Begins while running and freed only by Complete.
        if (_view == null)
        {
            _view = new SubViewport
            {
                Name = ViewName,
                Size = new Vector2I(2, 2),
                OwnWorld3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                GuiDisableInput = true,
                PositionalShadowAtlasSize = 0
            };
            // Far is 100, so Behind at z 50 stays within range behind the camera.
            _camera = new Camera3D { Name = "PipelineQueueCamera", Current = true, Far = 100 };
            _view.AddChild(_camera);
            _view.AddChild(new OmniLight3D { Name = "CubeShadows", OmniShadowMode = OmniLight3D.ShadowMode.Cube, Visible = false });
            AddChild(_view);
        }
        ConsoleLog.Print($"pipeline queue: {plan.Count} stand-ins to make ({label}; {string.Join(", ", plan.GroupBy(s => s.Samples).Select(g => $"{g.Count()} at {g.Key}x"))}; {_seed.Count} dynamic seed keys, {StaticSeedKeys} static ones left to the loads), {BudgetMs:0.#} ms a frame");
        // _Process only runs once Begin has a plan; Complete turns it off again.
        SetProcess(true);
    }

    /// <summary>
    /// Processing follows Running, so a node added before Start stays idle.
    /// </summary>
    public override void _Ready() => SetProcess(Running);

    public override void _Process(double delta)
    {
        if (!Running)
        {
            SetProcess(false);
            return;
        }
        long start = Stopwatch.GetTimestamp();
        // Converts delta back to real milliseconds: delta 0.008 at TimeScale 0.5 is 16 ms; the
        // floor avoids a divide by zero at TimeScale 0.
        double frameMs = delta * 1000 / Math.Max(Engine.TimeScale, 1e-6);
        // The first frame is left out of the slow-frame statistics.
        if (Frames > 0)
        {
            LongestFrameMs = Math.Max(LongestFrameMs, frameMs);
            if (frameMs > 33.4) SlowFrames++;
        }
        if (_movieStandInFrame == Frames && !_movieStandInsOff)
        {
            if (frameMs > MovieStandInLimitMs)
            {
                _movieStandInsOff = true;
                ConsoleLog.Print($"pipeline queue: a movie frame took {frameMs:0} ms after stand-ins: no more stand-ins under movies");
            }
            else if (frameMs > MovieRoomMs && _movieStandIns > 1)
            {
                _movieStandIns = 1;
                ConsoleLog.Print($"pipeline queue: a movie frame took {frameMs:0} ms after stand-ins: one a picture from now");
            }
        }
        // Under tracing, a long frame during a movie is reported with the work the previous frame
        // did, then that record is cleared.
        if (Trace)
        {
            if ((HoldShaders?.Invoke() ?? false) && frameMs > 30)
                ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"pipeline queue trace: frame {Frames} took {frameMs:0.0} ms under a movie after: {(_traceWork.Length == 0 ? "nothing" : _traceWork)}"));
            _traceWork = "";
        }
        Frames++;
        // A completed marker ends a cycle: it is waited on once, which Godot's worker pool expects
        // for each task, and the cycle's addition count resets.
        if (_marker >= 0 && WorkerThreadPool.IsTaskCompleted(_marker))
        {
            WorkerThreadPool.WaitForTaskCompletion(_marker);
            _marker = -1;
            _cycle++;
            _cycleStandIns = 0;
        }
        FreeBatch();
        if (_next >= _pending.Count)
        {
            Complete();
            return;
        }
        // With the default 750 ms, input at 10,000 ms holds frames until 10,750 ms; held frames
        // skip AddActive, so they don't dilute the rates.
        if (InputHoldMs > 0 && Time.GetTicksMsec() - _lastInputMs < (ulong)InputHoldMs)
        {
            InputHeldFrames++;
            _lastFrameMs = frameMs;
            return;
        }
        if (Paused)
        {
            _lastFrameMs = frameMs;
            return;
        }
        bool movie = HoldShaders?.Invoke() ?? false;
        // && binds tighter than ||: a warm pass always works under movies, a cold one only while
        // menu keys remain and the mode is movies.
        bool movieWork = Warm || MenuKeysMode == "movies" && _next < _menuEnd;
        // The room is only asked for when the queue may work under the movie; otherwise it stays
        // null.
        double? room = movie && movieWork ? MovieFrameRoom?.Invoke() : null;
        bool nextStill = room.HasValue && (MovieNextStill?.Invoke() ?? false);
        // A null room compares false, so roomy then rests on nextStill alone.
        bool roomy = room >= MovieRoomMs || nextStill;
        if (Trace && room.HasValue)
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture, $"pipeline queue trace: frame {Frames} picture room {room.Value:0.0} ms, next still {nextStill}, frame {frameMs:0.0}/{_lastFrameMs:0.0} ms, marker {(_marker >= 0 ? "pending" : "done")}, cycle {_cycle}, next {_next} ready {_next < _pending.Count && Ready(_pending[_next])}, shader next {PeekShader(int.MaxValue) ?? "-"}"));
        // Under a movie without room nothing is made, but the marker keeps cycling so prepared
        // shaders still age toward Ready.
        if (movie && movieWork && !roomy)
        {
            KeepCycling();
            _lastFrameMs = frameMs;
            return;
        }
        // Frames spent under a movie the queue does not work under are not counted as active time.
        if (!movie || movieWork) AddActive(frameMs);
        bool nextReady = _next < _pending.Count && Ready(_pending[_next]);
        // At most one shader is prepared per marker cycle, since this runs only after the last
        // marker completed.
        if (_marker < 0)
        {
            // A cold pass under a movie prepares only menu keys.
            int end = movie && !Warm ? _menuEnd : int.MaxValue;
            // Shaders are prepared only when both this and the last frame were under 40 ms, unless
            // a still picture follows.
            if (nextStill || Math.Max(frameMs, _lastFrameMs) < 40)
            {
                if (!movie || roomy && (nextStill || !nextReady || _movieStandInsOff) && !_movieShadersOff)
                {
                    double before = _standIns.ShaderMs;
                    // Warm passes under a movie pick the first shader whose expected cost fits
                    // MovieShaderBudget; otherwise PrepareOne takes the next in order, and its
                    // shader is the one just behind _prepare.
                    string? shader = !movie || !Warm
                        ? PrepareOne(end) ? _pending[_prepare - 1].Shader : null
                        : PrepareFitting(end, MovieShaderBudget(room!.Value, nextStill));
                    if (shader != null)
                    {
                        NoteShaderMs(shader, _standIns.ShaderMs - before);
                        if (Trace)
                        {
                            TraceShader(shader, _standIns.ShaderMs - before, !movie ? "no movie"
                                : nextStill ? $"movie, before a still picture, room {room:0.0} ms, expected {CostOf(shader):0.0}" : $"movie, room {room:0.0} ms");
                            _traceWork = string.Create(CultureInfo.InvariantCulture, $"shader {_standIns.ShaderMs - before:0.0} ms {shader}");
                        }
                    }
                    if (shader != null && movie)
                    {
                        double shaderMs = _standIns.ShaderMs - before;
                        _movieShaders++;
                        if (nextStill) _movieStillShaders++;
                        _movieShaderMs = Math.Max(_movieShaderMs, shaderMs);
                        roomy = nextStill;
                        if (shaderMs > MovieShaderLimitMs)
                        {
                            _movieShadersOff = true;
                            ConsoleLog.Print($"pipeline queue: a shader took {shaderMs:0} ms under a movie: no more made under movies");
                        }
                    }
                }
            }
            // A new marker is queued after any prepare, so the next cycle starts only once this
            // task has run on the worker pool.
            _marker = WorkerThreadPool.AddTask(Marker, false, "PipelineQueueMarker");
        }
        int added = 0;
        while (_next < _pending.Count && _cycleStandIns < StandInsPerCycle
               && (!(movie && movieWork) || roomy && !_movieStandInsOff && added < _movieStandIns && (Warm || _next < _menuEnd))
               && Stopwatch.GetElapsedTime(start).TotalMilliseconds < BudgetMs)
        {
            var standIn = _pending[_next];
            // An unready next key stops the loop, except on a warm pass under a movie, where
            // BringReadyForward may swap in a ready one.
            if (!Ready(standIn) && (!movie || !Warm || !BringReadyForward())) break;
            standIn = _pending[_next];
            // A phase change waits for an empty batch, which holds only when nothing was added yet
            // this frame, so one frame never mixes sample counts.
            if (standIn.Samples != _phase)
            {
                if (_batch.Count > 0) break;
                SetPhase(standIn.Samples);
            }
            _next++;
            _cycleStandIns++;
            added++;
            Add(standIn, Behind);
        }
        if (Trace && added > 0) _traceWork = _traceWork + (_traceWork.Length > 0 ? ", " : "") + $"{added} stand-ins";
        if (movie && added > 0)
        {
            _movieStandInFrame = Frames;
            _movieStandInCount += added;
        }
        _lastFrameMs = frameMs;
        // Main-thread time counts only frames that reached here; held frames return earlier.
        double mainMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        MainMs += mainMs;
        MaxFrameMs = Math.Max(MaxFrameMs, mainMs);
    }

    /// <summary>Swaps a ready stand-in of the same phase in front of the next one, or moves an unprepared next key to the back.</summary>
    bool BringReadyForward()
    {
        // Looks for a ready key of the same sample count: within the menu prefix up to _menuEnd,
        // else up to ReadyLookAhead keys past _next.
        int samples = _pending[_next].Samples;
        int end = Math.Min(_pending.Count, _next < _menuEnd ? _menuEnd : _next + ReadyLookAhead);
        for (int i = _next + 1; i < end && i <= _next + ReadyLookAhead; i++)
        {
            if (_pending[i].Samples != samples || !Ready(_pending[i])) continue;
            (_pending[_next], _pending[i]) = (_pending[i], _pending[_next]);
            // The swapped-out key may be unprepared, so _prepare is pulled back to its new index
            // for PrepareOne to reach it.
            _prepare = Math.Min(_prepare, i);
            return true;
        }
        // Past the menu prefix an unprepared next key moves to the back, unless it is the last
        // one; the method then reports whether the new next key is ready.
        if (_next >= _menuEnd && !_standIns.Prepared(_pending[_next].Shader) && _next < _pending.Count - 1)
        {
            var unprepared = _pending[_next];
            _pending.RemoveAt(_next);
            _pending.Add(unprepared);
            _prepare = _next;
            return Ready(_pending[_next]);
        }
        return false;
    }

    bool Ready(PipelineStandIn standIn)
    {
        long preparedIn = _standIns.PreparedIn(standIn.Shader);
        // Ready when PreparedIn reports long.MinValue, or a cycle at least two behind the current
        // one; long.MaxValue is never ready. Prepared at cycle 5, a key is ready from cycle 7.
        return preparedIn == long.MinValue || preparedIn != long.MaxValue && preparedIn <= _cycle - 2;
    }

    void KeepCycling()
    {
        // Queues a marker only when none is outstanding, so at most one is ever pending.
        if (_marker < 0) _marker = WorkerThreadPool.AddTask(Marker, false, "PipelineQueueMarker");
    }

    public bool Paused { get; set; }

    void AddActive(double frameMs)
    {
        // Before the first SetPhase the phase is 0 and frames are not counted.
        if (_phase == 0) return;
        _activeMs[_phase] = _activeMs.GetValueOrDefault(_phase) + frameMs;
    }

    /// <summary>The seconds the queue still needs at the rates each phase has made so far, or null before there is a rate.</summary>
    public double? EstimateSecondsLeft()
    {
        // Not running means no work left, so 0 rather than null.
        if (!Running) return 0;
        int made = _phaseMade.Values.Sum();
        double activeMs = _activeMs.Values.Sum();
        double? overall = made < RateSample || !(activeMs > 0) ? null : made / activeMs * 1000;
        double seconds = 0;
        foreach (var phase in _pending.Skip(_next).GroupBy(s => s.Samples))
        {
            // A phase with eight or more made uses its own rate, else the overall one; 50 left at
            // 10 a second adds 5 s.
            double? rate = _phaseMade.GetValueOrDefault(phase.Key) >= RateSample && _activeMs.GetValueOrDefault(phase.Key) > 0
                ? _phaseMade[phase.Key] / _activeMs[phase.Key] * 1000 : overall;
            // Any remaining phase without a usable rate makes the whole estimate null.
            if (!(rate > 0)) return null;
            seconds += phase.Count() / rate.Value;
        }
        return seconds;
    }

    bool PrepareOne(int end = int.MaxValue)
    {
        // Never prepares behind _next.
        _prepare = Math.Max(_prepare, _next);
        while (_prepare < _pending.Count && _prepare < end && _prepare < _next + PrepareAhead)
        {
            // A key whose Prepare returns false is stepped over too, so _prepare passes it for
            // good; on success _prepare ends one past the prepared key.
            if (_standIns.Prepare(_pending[_prepare].Shader, _cycle))
            {
                _prepare++;
                return true;
            }
            _prepare++;
        }
        return false;
    }

    static bool ShaderCacheThere()
    {
        try
        {
            string folder = ProjectSettings.GlobalizePath("user://shader_cache");
            return Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    int MenuPrefix(List<PipelineStandIn> plan)
    {
        // Plans only the keys of the menu views, then counts how many leading entries of the given
        // plan belong to that set; the first other entry ends the prefix.
        var menu = PipelineQueuePlan.Plan(_seed.Concat(Journal?.Keys ?? Array.Empty<PipelineKey>()).Where(k => PipelineQueuePlan.MenuViews.Contains(k.View)),
            RootSamples, CanMake).ToHashSet();
        int end = 0;
        while (end < plan.Count && menu.Contains(plan[end])) end++;
        return end;
    }

    static bool DrawnInView(PipelineKey key)
        => MaskViews.Contains(key.View) || key.View == "root" && (key.Transparent || key.Shader.Contains("State.Blend=", StringComparison.Ordinal)
            || key.Shader.StartsWith("emitter:", StringComparison.Ordinal));

    /// <summary>Builds the stand-ins the mask views draw under <paramref name="parent"/> on <paramref name="layers"/>, once.</summary>
    internal List<Node3D>? MaskStandIns(Node3D parent, uint layers)
    {
        // Builds at most once per object: after the first call, even after ReleaseMaskStandIns, it
        // returns null.
        if (Off || _maskStandIns != null) return null;
        // The plan is cached and kept to one sample and the root's sample count.
        _maskPlan ??= PipelineQueuePlan.Plan(_seed.Concat(Journal?.Keys ?? Array.Empty<PipelineKey>()).Where(DrawnInView), RootSamples, CanMake)
            .Where(s => s.Samples == 1 || s.Samples == RootSamples).ToList();
        _maskStandIns = new PipelineStandIns();
        var made = new List<Node3D>();
        foreach (var standIn in _maskPlan)
        {
            Node3D? node = _maskStandIns.Build(standIn);
            if (node == null) continue;
            parent.AddChild(node);
            foreach (Node child in node.FindChildren("*", "GeometryInstance3D", true, false))
            {
                if (child is not GeometryInstance3D geometry) continue;
                // Every geometry gets the caller's layers, a wide cull margin and no shadow
                // casting, and its instance id is recorded for IsMaskStandIn.
                geometry.Layers = layers;
                geometry.ExtraCullMargin = 16384;
                geometry.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                MaskStandInIds.Add(geometry.GetInstanceId());
            }
            made.Add(node);
        }
        return made;
    }

    internal void ReleaseMaskStandIns()
    {
        // Clears the static id set for every queue, not just this one.
        _maskStandIns?.Release();
        MaskStandInIds.Clear();
    }

    internal static bool IsMaskStandIn(GeometryInstance3D instance)
        => MaskStandInIds.Count > 0 && MaskStandInIds.Contains(instance.GetInstanceId());

    void Add(PipelineStandIn standIn, Vector3 at)
    {
        Node3D? node = _standIns.Build(standIn);
        // A failed build adds nothing and counts nothing, though the caller has already advanced
        // _next.
        if (node == null) return;
        node.Position = at;
        _view!.AddChild(node);
        _batch.Add(node);
        Made++;
        // Credits the current phase for EstimateSecondsLeft.
        _phaseMade[_phase] = _phaseMade.GetValueOrDefault(_phase) + 1;
    }

    void FreeBatch()
    {
        foreach (Node3D node in _batch)
            if (GodotObject.IsInstanceValid(node))
                node.Free();
        _batch.Clear();
    }

    void SetPhase(int samples)
    {
        _phase = samples;
        // Sets both the project setting and the view's own MSAA to the phase's sample count.
        ProjectSettings.SetSetting(MsaaSetting, (int)ViewportAntiAliasing.ToGodot(samples));
        if (_view != null) _view.Msaa3D = ViewportAntiAliasing.ToGodot(samples);
    }

    public double Finish(string why) => Finish(why, int.MaxValue);

    /// <summary>
    /// Returns 0 and does nothing when no menu keys remain.
    /// </summary>
    public double FinishMenuKeys(string why) => !MenuKeysLeft ? 0 : Finish(why, _menuEnd);

    /// <summary>Makes every key before <paramref name="end"/> at once, drawing each phase and waiting for the workers.</summary>
    double Finish(string why, int end)
    {
        if (!Running) return 0;
        long start = Stopwatch.GetTimestamp();
        int madeBefore = Made;
        // Only a finish through the end of the plan clears Paused.
        if (end >= _pending.Count) Paused = false;
        long drawBefore = (long)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw);
        // The journal is paused for the whole finish and unpaused in finally, even when a step
        // throws.
        if (Journal != null) Journal.Paused = true;
        try
        {
            FreeBatch();
            // Clamped so an end past the plan stops at its length.
            end = Math.Min(end, _pending.Count);
            while (_next < end)
            {
                // One phase at a time: add all its keys behind the camera, flush transforms, draw,
                // wait for the workers, then move them in front, draw again and free them.
                int samples = _pending[_next].Samples;
                if (samples != _phase) SetPhase(samples);
                while (_next < end && _pending[_next].Samples == samples)
                    Add(_pending[_next++], Behind);
                TransformFlush.Subtree(_view);
                RenderingServer.ForceDraw(false, 0);
                SettleLowPriority();
                foreach (Node3D node in _batch)
                    node.Position = InFront;
                TransformFlush.Subtree(_view);
                RenderingServer.ForceDraw(false, 0);
                FreeBatch();
            }
        }
        catch (Exception e)
        {
            // Any exception is logged and not rethrown, and the remaining keys stay pending.
            ConsoleLog.Print("pipeline queue: the finish failed: " + e.Message);
        }
        finally
        {
            if (Journal != null) Journal.Paused = false;
        }
        double ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        // Pipelines Godot built at draw time during the finish, for the log line.
        long atDraw = (long)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw) - drawBefore;
        ConsoleLog.Print($"pipeline queue: finished at {why}: {Made - madeBefore} stand-ins made now, {atDraw} pipelines built at draw, {ms:0} ms");
        // A partial finish restores the project MSAA and clears the phase, so the next _Process
        // sets the phase again.
        if (_next >= _pending.Count)
            Complete();
        else
        {
            if (_projectMsaaRead) ProjectSettings.SetSetting(MsaaSetting, _projectMsaa);
            _phase = 0;
        }
        return ms;
    }

    /// <summary>Waits until the worker pool has run a task queued behind the compiles.</summary>
    static double SettleLowPriority()
    {
        // Polls every 0.5 ms up to SettleLimitMs; on timeout it logs and returns without waiting
        // on the task.
        long start = Stopwatch.GetTimestamp();
        long task = WorkerThreadPool.AddTask(Marker, false, "PipelineQueueSettle");
        while (!WorkerThreadPool.IsTaskCompleted(task))
        {
            if (Stopwatch.GetElapsedTime(start).TotalMilliseconds > SettleLimitMs)
            {
                ConsoleLog.Print($"pipeline queue: the workers didn't take up the queued compiles in {SettleLimitMs / 1000} s (Godot's low-priority tasks stalled?)");
                return Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            }
            OS.DelayUsec(500);
        }
        WorkerThreadPool.WaitForTaskCompletion(task);
        return Stopwatch.GetElapsedTime(start).TotalMilliseconds;
    }

    /// <summary>Whether the worker pool runs a queued task within <paramref name="ms"/> milliseconds.</summary>
    public static bool LowPriorityRuns(int ms)
    {
        // Returns false on timeout, leaving the task unwaited; on success the task is waited on
        // and true returned.
        long start = Stopwatch.GetTimestamp();
        long task = WorkerThreadPool.AddTask(Marker, false, "PipelineQueueCheck");
        while (!WorkerThreadPool.IsTaskCompleted(task))
        {
            if (Stopwatch.GetElapsedTime(start).TotalMilliseconds > ms) return false;
            OS.DelayUsec(500);
        }
        WorkerThreadPool.WaitForTaskCompletion(task);
        return true;
    }

    void Complete()
    {
        FreeBatch();
        // Waits up to SettleLimitMs for an outstanding marker, and waits on it only once it has
        // completed.
        if (_marker >= 0)
        {
            long waitStart = Stopwatch.GetTimestamp();
            while (!WorkerThreadPool.IsTaskCompleted(_marker) && Stopwatch.GetElapsedTime(waitStart).TotalMilliseconds < SettleLimitMs)
                OS.DelayUsec(500);
            if (WorkerThreadPool.IsTaskCompleted(_marker)) WorkerThreadPool.WaitForTaskCompletion(_marker);
            _marker = -1;
        }
        // The project MSAA is restored before the view is freed.
        if (_projectMsaaRead) ProjectSettings.SetSetting(MsaaSetting, _projectMsaa);
        _phase = 0;
        if (_view != null && GodotObject.IsInstanceValid(_view)) _view.Free();
        _view = null;
        _camera = null;
        _standIns.Release();
        SetProcess(false);
        double ms = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
        // Surface pipeline compilations since Begin, reported as pipelines queued.
        long queued = (long)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface) - _surfaceAtStart;
        LastSummary = string.Create(CultureInfo.InvariantCulture, $"{Made} of {Total} stand-ins ({_label}) in {ms:0} ms over {Frames} frames, {queued} pipelines queued, main thread {MainMs:0} ms (at most {MaxFrameMs:0.0} ms a frame), frames over 33 ms {SlowFrames} (longest {LongestFrameMs:0}), {InputHeldFrames} frames held for input, {_standIns.ShadersMade} shaders made ({_standIns.ShaderMs:0} ms, the longest {_standIns.LongestShaderMs:0.0}; {_movieShaders} under movies, {_movieStillShaders} of them before still pictures, the longest {_movieShaderMs:0.0}), {_movieStandInCount} stand-ins under movies{(_movieStandInsOff ? " (then stopped)" : "")}, {_standIns.Unmade} unmade, {_standIns.FormatMismatches} formats unlike their keys");
        ConsoleLog.Print("pipeline queue: done, " + LastSummary);
        Done = true;
        // Pending work is dropped; Running is already false since _view was cleared above.
        _pending = new List<PipelineStandIn>();
        _next = 0;
        _prepare = 0;
        // The stamp is written after every completion, while WriteCosts keeps a cost file only
        // after a warm pass.
        WriteStamp();
        WriteCosts();
    }

    Dictionary<string, string>? ReadStamp()
    {
        try
        {
            // A missing or unreadable stamp gives null, which Start treats as no stamp.
            return File.Exists(StampPath) ? PipelineQueuePlan.ParseStamp(File.ReadAllText(StampPath)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    void WriteStamp()
    {
        try
        {
            var stamp = StampNow();
            // Adds the journal line count and the launch's cache size to the fields StampNow
            // gives.
            stamp["journal"] = _journalLines.ToString(CultureInfo.InvariantCulture);
            stamp["cachebytes"] = CacheBytesAtLaunch.ToString(CultureInfo.InvariantCulture);
            Directory.CreateDirectory(PipelineCacheFiles.Folder);
            File.WriteAllText(StampPath, PipelineQueuePlan.FormatStamp(stamp));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { ConsoleLog.Print("pipeline queue: can't write the stamp: " + e.Message); }
    }

    static bool CacheHolds(IReadOnlyDictionary<string, string>? stamp)
        => CacheBytesAtLaunch > 0 && stamp != null && stamp.TryGetValue("cachebytes", out string? bytes)
           && long.TryParse(bytes, NumberStyles.Integer, CultureInfo.InvariantCulture, out long was) && CacheBytesAtLaunch >= was;

    public string Status()
    {
        // Once idle or done it reports the last summary.
        if (!Running) return (Done ? "done" : "idle") + ": " + LastSummary;
        return string.Create(CultureInfo.InvariantCulture, $"running: {Made} of {Total} made ({_next} looked at), phase {_phase}x, {Frames} frames, main thread {MainMs:0} ms");
    }

    public override void _ExitTree()
    {
        SceneShadows.FilterChanged -= OnFilterChanged;
        if (_projectMsaaRead) ProjectSettings.SetSetting(MsaaSetting, _projectMsaa);
        FreeBatch();
    }
}
