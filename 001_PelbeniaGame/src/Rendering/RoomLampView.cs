using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.World;
using Godot;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = Godot.Vector4;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The room's own lamps on the surfaces around them. Once per level load, off the game thread, the estimates
/// decide for each candidate light whether its light on the room surfaces is already in the baked lighting
/// (full, hue only or none). Each lit room mesh then takes up to eight of the lamps whose reach touches its box;
/// a mesh reached by more picks the ones nearest the focus. Moving lamps (doors, swept bolts) are tested against
/// the meshes' boxes as they move and take slots of their own.
/// </summary>
public partial class RoomLampView : Node
{
    sealed record Estimates(
        List<SceneLight> Lamps,
        RoomLampVerdict[] LampVerdicts,
        bool[] PulsesBaked,
        double SceneMs,
        double EstimateMs,
        int Triangles);

    sealed class Mover
    {
        public Mover(SceneLight light, int targets)
        {
            Light = light;
            Reaches = new bool[targets];
            // NaN makes the first distance test fail, so the first update always moves the mover.
            At = new Vector3(float.NaN);
            SweepVersion = -1;
        }

        public SceneLight Light { get; }

        public Vector3 At;

        public bool[] Reaches { get; }

        public bool Lit;

        public int SweepVersion;
    }

    static bool _globalAdded;
    static int _settingsVersion;

    readonly SceneLighting _lighting;
    readonly EmissiveLightDriver? _pulse;
    readonly List<GeometryInstance3D>[] _roomMeshes;
    List<(int Room, Vector3 Min, Vector3 Max)>? _targets;
    readonly List<GeometryInstance3D> _targetMeshes = new();
    readonly RoomVisibility _rooms;
    RoomLampInputs? _inputs;
    int _builtVersion = -1, _builtSettings = -1, _pulseLamps, _lamps, _litMeshes, _overflow, _slots, _moverMeshes;
    readonly int[] _histogram = new int[10];
    readonly List<SceneLight> _assigned = new();
    readonly List<Vector3> _positions = new();
    readonly List<(int Target, List<int> Among)> _crowded = new();
    Vector3 _pickFocus = new(float.NaN);
    readonly int[] _picked = new int[8];
    readonly List<Mover> _movers = new();
    float[] _staticCodes = Array.Empty<float>();
    bool[] _moverHome = Array.Empty<bool>();
    bool[] _moverAllowed = Array.Empty<bool>();
    bool[] _moverScratch = Array.Empty<bool>();
    float[] _writtenCodes = Array.Empty<float>();
    Task<Estimates>? _estimate;
    readonly CancellationTokenSource _cancel = new();
    bool _verdictsIn;
    readonly Dictionary<SceneLight, RoomLampVerdict> _verdicts = new();
    string _verdictSummary = "pending";

    public static bool IgnoreVerdict { get; private set; }

    /// <summary>
    /// Caches <paramref name="ignore"/>: while it is on, every classified lamp is drawn in full whatever its
    /// verdict, so an inspection run can show what the verdicts change. Rebuilds the lamps.
    /// </summary>
    public static void SetIgnoreVerdict(bool ignore)
    {
        // The version is bumped only on a real change, so setting the same value does not force a
        // rebuild.
        if (ignore != IgnoreVerdict)
            _settingsVersion++;

        IgnoreVerdict = ignore;
    }

    /// <summary>Whether the current mode draws the pulse lamps.</summary>
    public static bool PulseOn => RoomLamps.HasPulse(Mode);

    public static RoomLampMode Mode { get; private set; } = RoomLampMode.Off;
    public static RoomLampEvaluation Evaluation { get; private set; } = RoomLampEvaluation.Fragment;
    public static RoomLampParameters Parameters { get; private set; } = RoomLampParameters.Default;

    internal static readonly StringName[] RowsParams = { "room_lamps_a", "room_lamps_b" };
    internal static readonly StringName MixParam = "pelbenia_room_lamp_mix";

    /// <summary>
    /// The settings write into one vector:
    /// <c>x</c> pulse lamps on, <c>y</c> lamps on, <c>z</c> is the evaluation (1 per vertex, 2 per fragment,
    /// 3 per fragment under the headroom cap), <c>w</c> is disk reach. A mode change rebuilds the lamps.
    /// </summary>
    public static void Set(RoomLampMode mode, RoomLampEvaluation evaluation)
    {
        // Only a mode change rebuilds. A change of evaluation alone only rewrites the mix vector.
        if (mode != Mode)
            _settingsVersion++;

        Mode = mode;
        Evaluation = evaluation;
        WriteGlobal();
    }

    public static void Set(RoomLampParameters parameters)
    {
        if (parameters != Parameters)
            _settingsVersion++;

        Parameters = parameters;
        WriteGlobal();
    }

    /// <summary>Register the global shader parameter; call once after opening the save, before the viewport exists.</summary>
    public static void AddGlobal()
    {
        // The parameter is registered only once per process. Later calls only set its value.
        if (_globalAdded)
            return;

        _globalAdded = true;
        RenderingServer.GlobalShaderParameterAdd(MixParam, RenderingServer.GlobalShaderParameterType.Vec4, MixValue());
    }

    /// <summary>
    /// With the mode off, all four components are zero, so neither the vertex nor the fragment path
    /// adds lamps.
    /// </summary>
    static Vector4 MixValue() => Mode == RoomLampMode.Off
        ? Vector4.Zero
        : new(
            RoomLamps.HasPulse(Mode) ? 1f : 0f,
            RoomLamps.HasLamps(Mode) ? 1f : 0f,
            (int)Evaluation,
            Parameters.Reach);

    static void WriteGlobal()
    {
        AddGlobal();
        RenderingServer.GlobalShaderParameterSet(MixParam, MixValue());
    }

    /// <summary>Shader declarations: the per-instance slot rows, the mix vector and the light table.</summary>
    internal static string Declarations => $"""
        instance uniform vec4 {RowsParams[0]} = vec4(0.0);
        instance uniform vec4 {RowsParams[1]} = vec4(0.0);
        global uniform vec4 {MixParam};
        global uniform sampler2D {LightTable.Param};
        {LightTable.SurfaceCapCode}
        """;

    /// <summary>
    /// Codes carry a 1-based table row in their magnitude, and their sign picks the mix gate:
    /// positive uses x, the pulse flag, and negative uses y. With the row's w = 4.5/r², q is
    /// (d/R)², so at d = R/2 the window is (1 − 0.0625)² ≈ 0.88. In room_lamps_on, mode 3 scales
    /// the sum so that no channel pushes base light past 1. For example, base 0.8 plus 0.5 is
    /// scaled by 0.4.
    /// </summary>
    internal static string Functions => $$"""
        // A surface-capped light's term (a lit blade's: LightTable.SurfaceCapCode) goes into sc, eased under the cap once summed.
        vec3 room_lamp(vec3 P, vec3 N, float code, inout vec3 sc) {
            int row = int(abs(code) + 0.5) - 1;
            vec4 lp = texelFetch({{LightTable.Param}}, ivec2(0, row), 0);
            vec4 lr = texelFetch({{LightTable.Param}}, ivec2(2, row), 0);
            vec3 lc = lr.rgb * (code > 0.0 ? {{MixParam}}.x : {{MixParam}}.y);
            vec3 d = lp.xyz - P;
            float d2 = dot(d, d);
            // The reach R = w × r with r² = 4.5 / q (the row's q = 4.5/r²); the window (1 − (d/R)⁴)², 0 from R.
            float q = d2 * lp.w / (4.5 * {{MixParam}}.w * {{MixParam}}.w);
            float win = clamp(1.0 - q * q, 0.0, 1.0);
            // Better shadows would multiply this lamp's term by its shadow factor here (docs/research/shadows.md "Pelbenia's Better shadows attempt").
            vec3 t = win * win / (1.0 + lp.w * d2) * lc * mat_diffuse * max(dot(N, d * inversesqrt(max(d2, 1e-8))), 0.0);
            if (lr.a > 0.5) { sc += t; return vec3(0.0); }
            return t;
        }
        vec3 room_lamps(vec3 P, vec3 N) {
            vec3 s = vec3(0.0), sc = vec3(0.0);
            if ({{RowsParams[0]}}.x == 0.0) return s;
            s += room_lamp(P, N, {{RowsParams[0]}}.x, sc);
            if ({{RowsParams[0]}}.y == 0.0) return s + surface_cap(sc);
            s += room_lamp(P, N, {{RowsParams[0]}}.y, sc);
            if ({{RowsParams[0]}}.z == 0.0) return s + surface_cap(sc);
            s += room_lamp(P, N, {{RowsParams[0]}}.z, sc);
            if ({{RowsParams[0]}}.w == 0.0) return s + surface_cap(sc);
            s += room_lamp(P, N, {{RowsParams[0]}}.w, sc);
            if ({{RowsParams[1]}}.x == 0.0) return s + surface_cap(sc);
            s += room_lamp(P, N, {{RowsParams[1]}}.x, sc);
            if ({{RowsParams[1]}}.y == 0.0) return s + surface_cap(sc);
            s += room_lamp(P, N, {{RowsParams[1]}}.y, sc);
            if ({{RowsParams[1]}}.z == 0.0) return s + surface_cap(sc);
            s += room_lamp(P, N, {{RowsParams[1]}}.z, sc);
            if ({{RowsParams[1]}}.w == 0.0) return s + surface_cap(sc);
            s += room_lamp(P, N, {{RowsParams[1]}}.w, sc);
            return s + surface_cap(sc);
        }
        vec3 room_lamps_on(vec3 base_light, vec3 add) {
            if ({{MixParam}}.z < 2.5) return add;
            float s = 1.0;
            if (add.r > 1e-6) s = min(s, max(1.0 - base_light.r, 0.0) / add.r);
            if (add.g > 1e-6) s = min(s, max(1.0 - base_light.g, 0.0) / add.g);
            if (add.b > 1e-6) s = min(s, max(1.0 - base_light.b, 0.0) / add.b);
            return add * s;
        }
        """;

    internal static string VertexLine =>
        $"    if ({MixParam}.z > 0.5 && {MixParam}.z < 1.5) sum += room_lamps(P, N);";

    /// <summary>
    /// Per-fragment lamps are evaluated only when z is 2 or 3 and the mesh has at least one slot.
    /// Position and normal go to world space to match the table.
    /// </summary>
    internal static string FragmentLine =>
        $"    vec3 lamps_f = ({MixParam}.z > 1.5 && {RowsParams[0]}.x != 0.0) ? room_lamps((INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xyz, normalize((INV_VIEW_MATRIX * vec4(NORMAL, 0.0)).xyz)) : vec3(0.0);";

    public RoomLampView(SceneLighting lighting, EmissiveLightDriver? pulse, List<GeometryInstance3D>[] roomMeshes, RoomVisibility rooms, RoomLampInputs inputs)
    {
        Name = "RoomLamps";
        _lighting = lighting;
        _pulse = pulse;
        _roomMeshes = roomMeshes;
        _rooms = rooms;
        _inputs = inputs;
        ProcessMode = ProcessModeEnum.Always;
    }

    /// <summary>
    /// The inputs the estimates will run on, while they have not started yet; <c>null</c> once they have
    /// started or their verdicts are in.
    /// </summary>
    public RoomLampInputs? PendingInputs => _estimate == null && !_verdictsIn ? _inputs : null;

    /// <summary>Whether the verdicts landed, for the settings toggle to rebuild behind while they do not.</summary>
    public bool VerdictsIn => _verdictsIn;

    public override void _ExitTree()
    {
        _cancel.Cancel();
        // Cancelling only requests a stop. The task holds the inputs through its own captured
        // local.
        _inputs = null; // a running estimate keeps its own reference
    }

    public override void _Process(double delta)
    {
        if (Mode == RoomLampMode.Off)
            return;

        if (!_verdictsIn)
        {
            // The estimates run off the game thread; the lamps are applied once they land.
            if (_estimate == null)
                StartEstimates();

            if (_estimate is { IsCompleted: true })
                ApplyEstimates();

            if (!_verdictsIn)
                return;
        }

        // A build is needed when the lighting's lamp version or any setting has changed since the
        // last one. Without either change, only crowded meshes and movers need per-frame work, and
        // with none of those the frame returns early.
        var rebuild = _builtVersion != _lighting.RoomLampVersion || _builtSettings != _settingsVersion;

        if (!rebuild && _crowded.Count == 0 && _movers.Count == 0)
            return;

        using var _ = Profiler.Scope("RoomLamps");

        if (rebuild)
            Build();

        if (_crowded.Count > 0)
        {
            var focus = _lighting.Focus?.Invoke();

            // The player moves every frame; the lamps a crowded mesh keeps are picked again only once the
            // focus has moved a metre.
            if (focus is { } here && (rebuild || !(Vector2.Distance(new Vector2(here.X, here.Y), new Vector2(_pickFocus.X, _pickFocus.Y)) < 1f)))
            {
                _pickFocus = here;

                foreach (var (target, among) in _crowded)
                {
                    var (_, min, max) = _targets![target];
                    var count = RoomLamps.Pick(among, _positions, min, max, here, _picked);
                    Write(target, _picked.AsSpan(0, count));
                }
            }
        }

        if (_movers.Count > 0)
            UpdateMovers(force: false);
    }

    /// <summary>
    /// Tests the moving lamps against every target's box whenever they change: a door lamp once it has moved a
    /// metre, a swept lamp (<see cref="SceneLight.SweptLamp"/>) whenever its <see cref="SceneLight.SweepVersion"/>
    /// advances. The rooms a mover may light are those visible from where it is (or along its sweep); a target
    /// whose reach changes gets its slots composed again.
    /// </summary>
    void UpdateMovers(bool force)
    {
        if (_targets == null)
            return;

        var reach = Parameters.Reach;
        var pulse = RoomLamps.HasPulse(Mode);
        var changed = force;

        foreach (var mover in _movers)
        {
            var light = mover.Light;
            var bolt = light.SweptLamp;
            // A mover is lit only while the pulse lamps are on and it has a table row: a swept lamp once it has
            // swept, a door lamp while it has a colour to echo.
            var lit = pulse && LightTable.RowOf(light) >= 0 && (bolt ? light.SweepVersion > 0 : light.PulseRoomColour != Vector3.Zero);

            // A mover is skipped only while its lit state is unchanged and, if lit, a swept lamp's
            // version is unchanged or a door lamp is within a metre of where it was last tested.
            // Mover starts with At as NaN and SweepVersion as -1, so the first pass always tests
            // it.
            if (!force && lit == mover.Lit && (lit ? bolt ? mover.SweepVersion == light.SweepVersion : Vector3.Distance(light.Position, mover.At) < 1f : true))
                continue;

            using var _ = Profiler.Scope(bolt ? "RoomLamps.Bolts" : "RoomLamps.Movers");

            mover.Lit = lit;
            mover.At = light.Position;
            mover.SweepVersion = light.SweepVersion;

            if (lit)
            {
                // The room bitsets are resized only when the room count differs from their length,
                // then reused across movers.
                if (_moverHome.Length != _rooms.Rooms.Count)
                {
                    _moverHome = new bool[_rooms.Rooms.Count];
                    _moverAllowed = new bool[_rooms.Rooms.Count];
                    _moverScratch = new bool[_rooms.Rooms.Count];
                }

                if (bolt)
                    RoomLamps.AllowedRoomsAlong(_rooms, light.SweepFrom, light.SweepTo, _moverHome, _moverScratch, _moverAllowed);
                else
                    RoomLamps.AllowedRooms(_rooms, light.Position, _moverHome, _moverAllowed);
            }

            // The radius is held to at least 0.1 before scaling. For example, radius 0 with reach
            // 2 gives 0.2.
            var diameter = MathF.Max(light.Radius, 0.1f) * reach;

            for (var target = 0; target < _targets.Count; target++)
            {
                var (room, min, max) = _targets[target];
                var reaches = lit && (bolt
                    ? RoomLamps.SweptLampReaches(light.SweepFrom, light.SweepTo, diameter, room, min, max, _moverAllowed)
                    : RoomLamps.MovingLampReaches(light.Position, diameter, 1f, room, min, max, _moverAllowed));

                if (reaches != mover.Reaches[target])
                {
                    mover.Reaches[target] = reaches;
                    Compose(target);
                    changed = true;
                }
            }
        }

        // The door-lamp mesh count is recounted only when a reach changed or the test was forced.
        if (!changed)
            return;

        // Only the door lamps count toward the meshes reached here; the swept lamps have their own count.
        _moverMeshes = 0;

        for (var target = 0; target < _targets.Count; target++)
            foreach (var mover in _movers)
                if (mover.Reaches[target] && !mover.Light.SweptLamp)
                {
                    _moverMeshes++;
                    break;
                }
    }

    /// <summary>The lamps carrying their own disks as they move (doors), and the meshes they reach (for the builds line).</summary>
    public (int Lit, int MeshReaches) MovingLamps
    {
        get
        {
            var lit = 0;

            foreach (var mover in _movers)
                if (mover.Lit && !mover.Light.SweptLamp)
                    lit++;

            return (lit, _moverMeshes);
        }
    }

    /// <summary>The swept lamps carrying <see cref="SceneLight.PulseRoomColour"/>, and the meshes those reach, for the builds line.</summary>
    public (int Lit, int MeshReaches) BoltLamps
    {
        get
        {
            var lit = 0;

            foreach (var mover in _movers)
                if (mover.Lit && mover.Light.SweptLamp && mover.Light.PulseRoomColour != Vector3.Zero)
                    lit++;

            if (_targets == null)
                return (lit, 0);

            var meshes = 0;

            for (var target = 0; target < _targets.Count; target++)
                foreach (var mover in _movers)
                    if (mover.Reaches[target] && mover.Light.SweptLamp && mover.Light.PulseRoomColour != Vector3.Zero)
                    {
                        meshes++;
                        break;
                    }

            return (lit, meshes);
        }
    }

    void StartEstimates()
    {
        var paired = _pulse?.PairedOriginals ?? new HashSet<SceneLight>();
        var lamps = new List<SceneLight>();
        var lampQueries = new List<BakedLightQuery>();
        var roomOwn = new List<bool>();
        var others = new List<BakedLightQuery>();

        // Every coloured light with a radius that is not a creature light or a pulse lamp: those in a room,
        // placed or static feed the other lights' estimate, and the lamp candidates not paired with a pulse
        // are the lamps proper.
        foreach (var light in _lighting.Lights)
            if (!light.CreaturesOnly && !light.RoomLamp && light.HasColor && !(light.Radius <= 0))
            {
                if (light.Room != null || light.PlacedObject || light.Static)
                    others.Add(RoomLampEstimates.Query(light));

                if (RoomLamps.IsLampCandidate(light) && !paired.Contains(light))
                {
                    lamps.Add(light);
                    lampQueries.Add(RoomLampEstimates.Query(light));
                    roomOwn.Add(!light.PlacedObject);
                }
            }

        var pulseQueries = _pulse?.RoomLightQueries() ?? new List<BakedLightQuery>();
        var inputs = _inputs;
        // The glows are copied into an array here on the game thread. The worker then never reads
        // the inputs' list while the game may change it.
        var glows = inputs?.ObjectGlows.ToArray() ?? Array.Empty<(Vector3, Vector3, Vector3)>();
        var cap = Parameters.Cap;
        var token = _cancel.Token;

        _estimate = Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();

            // Without inputs, the verdicts are default values, and every pulse light is reported
            // as not baked.
            if (inputs == null)
                return new Estimates(lamps, new RoomLampVerdict[lamps.Count], new bool[pulseQueries.Count], 0, 0, 0);

            var scene = BakedLightScene.Collect(inputs.Rooms, name => inputs.Lightmaps.GetValueOrDefault(name.ToLowerInvariant()), inputs.Glowing);
            var surfaces = new GlowSurfaces();

            foreach (var (model, offset) in inputs.Rooms)
                if (model != null)
                    surfaces.Add(model, Matrix4x4.CreateTranslation(offset), inputs.Glowing);

            foreach (var (a, b, c) in glows)
                surfaces.AddTriangle(a, b, c);

            var sceneMs = stopwatch.Elapsed.TotalMilliseconds;
            stopwatch.Restart();

            var (verdicts, bakedFlags) = RoomLampEstimates.Run(scene, surfaces, lampQueries, roomOwn, pulseQueries, others, cap, token);

            return new Estimates(lamps, verdicts, bakedFlags, sceneMs, stopwatch.Elapsed.TotalMilliseconds, scene.Lit.Count);
        }, token);
    }

    /// <summary>The verdicts the workers finished with: into the dictionary the builds consult, the pulse scene's set, and the report the harness reads back.</summary>
    void ApplyEstimates()
    {
        var estimates = _estimate!;
        // This is set before the failure check, so a failed or cancelled estimate is not retried.
        // The view then runs with no verdicts, and only lights with verdicts get static slots.
        _verdictsIn = true;
        _inputs = null;

        if (estimates.IsFaulted || estimates.IsCanceled)
        {
            _verdictSummary = "failed (" + (estimates.Exception?.GetBaseException().Message ?? "cancelled") + ")";
            ConsoleLog.Print("room lamps: verdicts " + _verdictSummary + "; no lamps on room surfaces");
            // On failure the pulse scene is handed an empty set rather than the result's flags.
            _pulse?.SetPulsesBaked(Array.Empty<bool>());
            return;
        }

        var result = estimates.Result;
        var full = 0;
        var hue = 0;
        var none = 0;
        var nearGlow = 0;

        for (var i = 0; i < result.Lamps.Count; i++)
        {
            var verdict = result.LampVerdicts[i];
            _verdicts[result.Lamps[i]] = verdict;

            if (verdict.NearGlow)
                nearGlow++;

            switch (verdict.Use)
            {
                case RoomLampUse.Full:
                    full++;
                    break;
                case RoomLampUse.HueOnly:
                    hue++;
                    break;
                default:
                    none++;
                    break;
            }
        }

        _pulse?.SetPulsesBaked(result.PulsesBaked);

        var pulsesBaked = result.PulsesBaked.Count(b => b);
        _verdictSummary = FormattableString.Invariant($"{result.Lamps.Count} candidates ({nearGlow} by a glowing mesh): {full} full, {hue} hue only, {none} none; {result.PulsesBaked.Length} pulse lights ({pulsesBaked} baked: swing); scene {result.SceneMs:0} ms ({result.Triangles} triangles), estimates {result.EstimateMs:0} ms on workers");
        ConsoleLog.Print("room lamps: verdicts " + _verdictSummary);
        // A Build that ran before the verdicts landed used an empty verdict set. Bumping the
        // version makes the next frame rebuild with the new verdicts.
        _settingsVersion++; // a rebuild begun while the worker ran is already stale
    }

    /// <summary>Writes the use and scale of every light the estimates classified into the light table.</summary>
    void ApplyVerdicts()
    {
        var parameters = Parameters;

        foreach (var (light, verdict) in _verdicts)
        {
            var use = IgnoreVerdict ? RoomLampUse.Full : verdict.Use;
            // An Off use scales to zero. Otherwise the strength is multiplied by the cap scale
            // when the estimate left a result, or by 1 when it did not.
            var scale = use == RoomLampUse.None ? 0f : parameters.LampStrength * (verdict.Result is { } result ? RoomLamps.CapScale(result, light.Color * light.Multiplier, light.Radius, parameters.Cap) : 1f);

            // The table is written only for lights whose use or scale actually changed.
            if (use != light.RoomLampUse || scale != light.RoomLampScale)
            {
                light.RoomLampUse = use;
                light.RoomLampScale = scale;
                LightTable.Write(light);
            }
        }
    }

    void Build()
    {
        _builtVersion = _lighting.RoomLampVersion;
        _builtSettings = _settingsVersion;
        ApplyVerdicts();
        var parameters = Parameters;

        _assigned.Clear();
        _positions.Clear();
        _crowded.Clear();
        var spheres = new List<(Vector3 Centre, float Radius)>();
        _pulseLamps = _lamps = 0;
        var pulse = RoomLamps.HasPulse(Mode);
        var lamps = RoomLamps.HasLamps(Mode);
        var movers = new List<SceneLight>();

        // One ordering for all: pulse lamps and lamps compete for the same slots.
        foreach (var light in _lighting.Lights)
            if (light.MovingLamp)
                movers.Add(light);
            else if (light.RoomLamp ? !pulse : !lamps || light.RoomLampUse == RoomLampUse.None || light.RoomLampScale <= 0 || !_verdicts.ContainsKey(light))
                continue;
            else
            {
                // A pulse lamp reaches the pulse radius, a lamp its own radius, each times the reach.
                var diameter = light.RoomLamp ? parameters.PulseRadius : light.Radius;

                if (light.RoomLamp)
                    _pulseLamps++;
                else
                    _lamps++;

                _assigned.Add(light);
                _positions.Add(light.Position);
                spheres.Add((light.Position, MathF.Max(diameter, 0.1f) * parameters.Reach));
            }

        // The targets and _targetMeshes are filled together once, so a target index is also an
        // index into _targetMeshes. Meshes added to the tree later are not picked up.
        _targets ??= Targets();

        // Each target owns eight consecutive floats, so target t's slots are at [t*8, t*8+8).
        if (_staticCodes.Length != _targets.Count * 8)
            _staticCodes = new float[_targets.Count * 8];

        _movers.Clear();

        foreach (var light in movers)
            _movers.Add(new Mover(light, _targets.Count));

        // int.MaxValue puts no limit on lamps per target. Any target with more than eight is
        // handled below as crowded.
        var assigned = RoomLamps.Assign(spheres, _targets, _rooms, int.MaxValue, out _);
        _litMeshes = _slots = _overflow = 0;
        Array.Clear(_histogram);

        for (var t = 0; t < _targets.Count; t++)
        {
            var among = assigned[t];
            // The last bucket collects every count of nine or more, and Describe prints it as
            // "8+".
            _histogram[Math.Min(among.Count, _histogram.Length - 1)]++;

            // A crowded mesh gets no static slots here. Its eight are chosen each time the focus
            // moves, and it is counted as eight slots below.
            if (among.Count > 8)
            {
                _crowded.Add((t, among));
                _overflow += among.Count - 8;
                continue;
            }

            var count = Write(t, CollectionsMarshal.AsSpan(among));

            if (count > 0)
                _litMeshes++;

            _slots += count;
        }

        foreach (var _ in _crowded)
        {
            _litMeshes++;
            _slots += 8;
        }

        // Clearing the focus makes the next frame re-pick every crowded mesh.
        _pickFocus = new Vector3(float.NaN);

        if (_movers.Count > 0)
            UpdateMovers(force: true);
    }

    /// <summary>Fills the target's static slots from its lamps and writes static + movers; returns the count.</summary>
    int Write(int target, ReadOnlySpan<int> lamps)
    {
        var codes = _staticCodes.AsSpan(target * 8, 8);
        codes.Clear();
        var count = 0;

        foreach (var lamp in lamps)
        {
            var light = _assigned[lamp];
            var row = LightTable.RowOf(light);

            // Lights without a table row take no slot, so the returned count can be less than the
            // lamps given.
            if (row >= 0 && count < codes.Length)
                codes[count++] = RoomLamps.SlotCode(row, light.RoomLamp);
        }

        Compose(target);
        return count;
    }

    /// <summary>The full slot list for one target, eight slots: the door lamps the target reaches, then the static lamps, then the swept lamps.</summary>
    void Compose(int target)
    {
        // stackalloc zeroes the span, so any slot left unused reads as 0, which means empty.
        Span<float> slots = stackalloc float[8];
        var count = 0;

        foreach (var mover in _movers)
            if (count < slots.Length && !mover.Light.SweptLamp && mover.Lit && mover.Reaches[target])
            {
                var row = LightTable.RowOf(mover.Light);

                if (row >= 0)
                    slots[count++] = RoomLamps.SlotCode(row, pulse: true);
            }

        var static_ = _staticCodes.AsSpan(target * 8, 8);

        // A zero code marks the end of the filled slots. The shader also stops at the first zero,
        // so no gap may be left before a filled slot.
        for (var i = 0; i < static_.Length && count < slots.Length && static_[i] != 0f; i++)
            slots[count++] = static_[i];

        // The swept lamps take whatever slots remain.
        foreach (var mover in _movers)
            if (count < slots.Length && mover.Light.SweptLamp && mover.Lit && mover.Reaches[target])
            {
                var row = LightTable.RowOf(mover.Light);

                if (row >= 0)
                    slots[count++] = RoomLamps.SlotCode(row, pulse: true);
            }

        var mesh = _targetMeshes[target];

        if (!GodotObject.IsInstanceValid(mesh))
            return;

        // The written copy starts all zero, matching the shader's default vec4(0.0). A target
        // whose first composition is empty is therefore never sent.
        if (_writtenCodes.Length != _staticCodes.Length)
            _writtenCodes = new float[_staticCodes.Length];

        var written = _writtenCodes.AsSpan(target * 8, 8);

        // This skips writing the instance uniforms when the eight codes are unchanged.
        if (slots.SequenceEqual(written))
            return;

        slots.CopyTo(written);
        var a = new Vector4(slots[0], slots[1], slots[2], slots[3]);
        var b = new Vector4(slots[4], slots[5], slots[6], slots[7]);
        InstanceUniforms.Set(mesh, RowsParams[0], a);
        InstanceUniforms.Set(mesh, RowsParams[1], b);
    }

    /// <summary>
    /// The room meshes in the tree with their rooms and world-space boxes, in game coordinates.
    /// </summary>
    List<(int Room, Vector3 Min, Vector3 Max)> Targets()
    {
        var targets = new List<(int Room, Vector3 Min, Vector3 Max)>();

        for (var room = 0; room < _roomMeshes.Length; room++)
            foreach (var mesh in _roomMeshes[room])
            {
                if (!GodotObject.IsInstanceValid(mesh) || !mesh.IsInsideTree())
                    continue;

                var local = mesh.GetAabb();
                var transform = mesh.GlobalTransform;
                var min = new Vector3(float.MaxValue);
                var max = new Vector3(float.MinValue);

                for (var i = 0; i < 8; i++)
                {
                    // All eight corners are transformed because a rotated box's world bounds are
                    // not given by its min and max corners alone.
                    var corner = SceneLighting.ToGame(transform * local.GetEndpoint(i));
                    min = Vector3.Min(min, corner);
                    max = Vector3.Max(max, corner);
                }

                targets.Add((room, min, max));
                _targetMeshes.Add(mesh);
            }

        return targets;
    }

    public string Describe()
    {
        var reach = new StringBuilder();

        for (var i = 0; i < _histogram.Length; i++)
            reach.Append(i > 0 ? "," : "").Append(i <= 8 ? i.ToString() : "8+").Append(':').Append(_histogram[i]);

        return $"room lamps {Mode.ToString().ToLowerInvariant()} {Evaluation.ToString().ToLowerInvariant()} ready={(_verdictsIn ? 1 : 0)} pulse={_pulseLamps} lamps={_lamps} " +
               $"meshes={_litMeshes}/{_targetMeshes.Count} slots={_slots} overflow={_overflow} reach={reach}";
    }

    /// <summary>Every considered light: size, use, and the patch it displaced (harness sizing and verdicts).</summary>
    public string List()
    {
        var text = new StringBuilder(_verdictSummary);

        foreach (var (light, verdict) in _verdicts)
        {
            var use = verdict.NearGlow ? verdict.Use switch { RoomLampUse.Full => "full", RoomLampUse.HueOnly => "hue", _ => "none" } : "away";
            text.Append(FormattableString.Invariant($"; {light.Name}:{use}:r{light.Radius:0.##}:c{MathF.Max(light.Color.X, MathF.Max(light.Color.Y, light.Color.Z)) * light.Multiplier:0.##}:s{light.RoomLampScale:0.##}@{light.Position.X:0.#},{light.Position.Y:0.#},{light.Position.Z:0.#}"));

            if (verdict.Result is { } result)
                text.Append(FormattableString.Invariant($" (share {result.Share:0.##} hue {result.HueShare:0.##} {result.Verdict})"));
        }

        return text.ToString();
    }

    /// <summary>
    /// The assigned lights within the radius of a point as name:use@distance pairs in distance order.
    /// </summary>
    public string Near(Vector3 point, float radius)
    {
        var nearest = new List<(float Distance, SceneLight Light)>();

        foreach (var light in _assigned)
        {
            var distance = Vector3.Distance(light.Position, point);

            if (distance <= radius)
                nearest.Add((distance, light));
        }

        nearest.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        return nearest.Count == 0
            ? "none"
            : string.Join(",", nearest.Select(n => FormattableString.Invariant($"{n.Light.Name}:{(n.Light.RoomLamp ? "pulse" : n.Light.RoomLampUse == RoomLampUse.HueOnly ? "hue" : "full")}@{n.Distance:0.0}")));
    }

    public float PulsePhaseNear(Vector3 point) => _pulse?.PhaseNear(point) ?? -1f;
}
