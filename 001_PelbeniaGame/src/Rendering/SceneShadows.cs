using System.Globalization;
using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The dynamic shadow of one scene: the held shadow light near the focus (<see cref="ShadowLightState"/>), the
/// Godot light that draws it (an omni light, or a directional one for a source whose reach is capped like the sun's),
/// the shadow-only caster meshes switched on within reach, and the shader globals the receiving materials read.
/// The Shadows quality, its filter and the sun's map are global.
/// </summary>
public sealed class SceneShadows
{
    /// <summary>The shadow term: x strength, y range, z the light's table row + 1 (0: objects off), w the object
    /// flags (1 debug, 2 full term).</summary>
    public static readonly StringName ShadowParam = "pelbenia_shadow";

    /// <summary>The shadow light's place (Godot space).</summary>
    public static readonly StringName LightParam = "pelbenia_shadow_light";

    /// <summary>The lit disc at the focus height: centre (Godot space) and radius.</summary>
    public static readonly StringName DiscParam = "pelbenia_shadow_disc";

    /// <summary>The layer the caster meshes cast from (the stealth coat takes them off it).</summary>
    private const uint CasterLayer = 1u << 18;

    /// <summary>A caster mesh of a model, and what it casts under.</summary>
    private readonly record struct Caster(MeshInstance3D Mesh, ShadowCaster Kind);

    /// <summary>How many models cast now from each kind of caster, and the casters' triangles.</summary>
    public readonly record struct CasterCounts(int DrawnHead, int DrawnProxies, int DrawnFallback, int Held, int Triangles);

    private static ShadowsLevel _level = ShadowsLevel.Medium;
    private static bool _fineSunMap = true;
    private static bool _globalsAdded;
    private static int _mapVersion;

    private readonly SceneLighting _lighting;
    private readonly ShadowLightState _state = new();
    private readonly Dictionary<Node3D, List<Caster>> _casters = [];
    private readonly OmniLight3D _omni;
    private readonly DirectionalLight3D _sun;
    private ShadowFrame? _frame;
    private bool _directional;
    private int _appliedMap = -1;
    private Vector4 _shadow, _light, _disc;

    public SceneShadows(SceneLighting lighting)
    {
        _lighting = lighting;
        // Shadow-only lights: the receiving materials take nothing from them but their shadow term.
        _omni = new OmniLight3D
        {
            Name = "ShadowOmni",
            ShadowEnabled = true,
            OmniAttenuation = 0f,
            ShadowCasterMask = CasterLayer,
            Visible = false,
        };
        _sun = new DirectionalLight3D
        {
            Name = "ShadowSun",
            ShadowEnabled = true,
            ShadowCasterMask = CasterLayer,
            DirectionalShadowMaxDistance = ShadowCasting.FocusRange,
            Visible = false,
        };
        // Deferred: the lighting makes its shadows while it enters the tree.
        lighting.CallDeferred(Node.MethodName.AddChild, _omni);
        lighting.CallDeferred(Node.MethodName.AddChild, _sun);
    }

    /// <summary>The Shadows quality drawn now; a change applies its filter and sun map at once.</summary>
    public static ShadowsLevel Level
    {
        get => _level;
        set
        {
            if (_level == value)
                return;
            _level = value;
            ApplyFilter();
            _mapVersion++;
        }
    }

    /// <summary>The quality's filter: Soft (High and Medium), Hard (Low) or Off.</summary>
    public static string Quality => _level == ShadowsLevel.Off ? "Off" : ShadowsLevels.Soft(_level) ? "Soft" : "Hard";

    /// <summary>Whether High's large placeables cast from the sun.</summary>
    public static bool SunCasters { get; set; } = true;

    /// <summary>Whether High's held items cast.</summary>
    public static bool HeldCasters { get; set; } = true;

    /// <summary>Whether High takes the fine sun map.</summary>
    public static bool FineSunMap
    {
        get => _fineSunMap;
        set
        {
            _fineSunMap = value;
            _mapVersion++;
        }
    }

    /// <summary>The sun's map drawn now, as EDGExCASCADES.</summary>
    public static string SunMapDescription => SunShadowMap.For(_level, _fineSunMap).ToString();

    /// <summary>Whether the object models receive the shadow light's shadow on its term.</summary>
    public static bool ObjectsReceive { get; set; } = true;

    /// <summary>Whether the object models show their shadow term for checks.</summary>
    public static bool ObjectsDebug { get; set; }

    /// <summary>Whether the object models take the light's full term into the shadow, not only its share.</summary>
    public static bool ObjectsFullTerm { get; set; } = true;

    /// <summary>The soft shadow filter set last; null before any.</summary>
    public static RenderingServer.ShadowQuality? FilterSet { get; private set; }

    /// <summary>Raised when the soft shadow filter changed (its pipelines differ).</summary>
    public static event Action? FilterChanged;

    /// <summary>Sets the quality's soft shadow filter on both kinds of light.</summary>
    public static void ApplyFilter()
    {
        var filter = ShadowsLevels.Soft(_level) ? RenderingServer.ShadowQuality.SoftLow : RenderingServer.ShadowQuality.Hard;
        RenderingServer.DirectionalSoftShadowFilterSetQuality(filter);
        RenderingServer.PositionalSoftShadowFilterSetQuality(filter);
        if (FilterSet == filter)
            return;
        FilterSet = filter;
        FilterChanged?.Invoke();
    }

    /// <summary>Declares the shader globals, once.</summary>
    public static void AddGlobals()
    {
        if (_globalsAdded)
            return;
        _globalsAdded = true;
        foreach (var name in new[] { ShadowParam, LightParam, DiscParam })
            RenderingServer.GlobalShaderParameterAdd(name, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
    }

    /// <summary>Registers a caster mesh of a model.</summary>
    internal void AddCaster(Node3D root, MeshInstance3D mesh, ShadowCaster caster)
    {
        if (!_casters.TryGetValue(root, out var list))
            _casters[root] = list = [];
        list.Add(new Caster(mesh, caster));
        mesh.Visible = false;
    }

    /// <summary>Forgets a caster mesh; a model goes with its last one.</summary>
    internal void RemoveCaster(Node3D root, MeshInstance3D mesh)
    {
        if (!_casters.TryGetValue(root, out var list))
            return;
        list.RemoveAll(caster => caster.Mesh == mesh);
        if (list.Count == 0)
            _casters.Remove(root);
    }

    /// <summary>
    /// One frame: the held light fades toward the pool's first shadow light, the Godot light follows it, the casters
    /// within reach switch on, and the globals take the frame.
    /// </summary>
    internal void Update(IReadOnlyList<SceneLight> pool, Vector3? focus, float frameDelta)
    {
        bool on = _level != ShadowsLevel.Off && focus is not null;
        SceneLight? first = null;
        if (on)
            foreach (var light in pool)
                if (light.Shadow && light.ShadowRange > 0f)
                {
                    first = light;
                    break;
                }
        _state.Update(first!, frameDelta);
        _frame = on ? _state.Frame(focus!.Value) : null;
        _directional = _frame is { } held && held.Range > ShadowFrame.DiscCap;
        PlaceLights(focus);
        SwitchCasters(focus);
        WriteGlobals();
    }

    /// <summary>Sets the globals to nothing, so no stale shadow shows.</summary>
    internal void ForgetGlobals()
    {
        _frame = null;
        _state.Clear();
        _omni.Visible = _sun.Visible = false;
        WriteGlobals();
    }

    /// <summary>How many models have a sun caster switched on.</summary>
    public int SunCastersOn => _casters.Values.Count(list => list.Exists(c => c.Kind.SunOnly && c.Mesh.Visible));

    /// <summary>How many models cast from each kind of caster, and the triangles of the casters switched on.</summary>
    public CasterCounts CasterTriangles()
    {
        int drawn = 0, proxies = 0, fallback = 0, held = 0, triangles = 0;
        foreach (var list in _casters.Values)
        {
            bool anyDrawn = false, anyProxy = false, anyFallback = false, anyHeld = false;
            foreach (var caster in list)
            {
                if (!GodotObject.IsInstanceValid(caster.Mesh) || !caster.Mesh.Visible)
                    continue;
                string name = caster.Mesh.Name;
                anyDrawn |= name == "shadow_drawn";
                anyProxy |= name == "shadow";
                anyFallback |= name == ShadowCasterMesh.FallbackName;
                anyHeld |= caster.Kind.HeldItem;
                triangles += Triangles(caster.Mesh.Mesh);
            }
            drawn += anyDrawn ? 1 : 0;
            proxies += anyProxy ? 1 : 0;
            fallback += anyFallback ? 1 : 0;
            held += anyHeld ? 1 : 0;
        }
        return new CasterCounts(drawn, proxies, fallback, held, triangles);
    }

    /// <summary>Every model's casters, as MODEL: CASTER on|off, ...</summary>
    public string CasterList()
    {
        var text = new StringBuilder();
        foreach (var (root, list) in _casters)
        {
            if (!GodotObject.IsInstanceValid(root))
                continue;
            text.Append(text.Length > 0 ? "; " : "").Append(root.Name).Append(':');
            foreach (var caster in list)
                if (GodotObject.IsInstanceValid(caster.Mesh))
                    text.Append(' ').Append(caster.Mesh.Name).Append(caster.Mesh.Visible ? " on" : " off");
        }
        return text.Length > 0 ? text.ToString() : "none";
    }

    /// <summary>The held light, its frame, the Godot light drawing it and the casters on (the view.shadows reading).</summary>
    public string Describe()
    {
        if (_frame is not { } frame)
            return "none";
        var inv = CultureInfo.InvariantCulture;
        var light = frame.Light;
        int row = LightTable.RowOf(light);
        int models = _casters.Count, modelsOn = _casters.Values.Count(list => list.Exists(c => c.Mesh.Visible));
        int sunModels = _casters.Values.Count(list => list.Exists(c => c.Kind.SunOnly));
        return string.Format(inv, "{0} w{1:0.00} R{2:0.0} at ({3:0.0}, {4:0.0}, {5:0.0}); strength {6:0.00}, disc {7:0.0}; {8}; {9}; casters {10} of {11} models on; sun casters {12}: {13} of {14} on",
            light.Name, _state.Weight, frame.Range, light.Position.X, light.Position.Y, light.Position.Z, frame.Strength, frame.DiscRadius,
            ObjectsReceive && row >= 0 ? $"objects on its term (row {row})" : "objects off",
            _directional ? "directional" : "omni",
            modelsOn, models, SunCasters && _level == ShadowsLevel.High ? "on" : "off", SunCastersOn, sunModels);
    }

    private void PlaceLights(Vector3? focus)
    {
        if (_appliedMap != _mapVersion)
        {
            _appliedMap = _mapVersion;
            var map = SunShadowMap.For(_level, _fineSunMap);
            RenderingServer.DirectionalShadowAtlasSetSize(map.AtlasSize, true);
            _sun.DirectionalShadowMode = map.Splits.Length >= 3 ? DirectionalLight3D.ShadowMode.Parallel4Splits
                : map.Splits.Length >= 1 ? DirectionalLight3D.ShadowMode.Parallel2Splits : DirectionalLight3D.ShadowMode.Orthogonal;
            if (map.Splits.Length > 0) _sun.DirectionalShadowSplit1 = map.Splits[0];
            if (map.Splits.Length > 1) _sun.DirectionalShadowSplit2 = map.Splits[1];
            if (map.Splits.Length > 2) _sun.DirectionalShadowSplit3 = map.Splits[2];
        }
        if (_frame is not { } frame || focus is not { } at)
        {
            _omni.Visible = _sun.Visible = false;
            return;
        }
        var place = GameSpace.ToGodot(frame.Light.Position);
        if (_directional)
        {
            var along = GameSpace.ToGodot(at) - place;
            if (along.LengthSquared() > 1e-6f)
            {
                var direction = along.Normalized();
                var up = Mathf.Abs(direction.Dot(Godot.Vector3.Up)) > 0.999f ? Godot.Vector3.Forward : Godot.Vector3.Up;
                _sun.Transform = new Transform3D(Basis.LookingAt(direction, up), place);
            }
        }
        else
        {
            _omni.Position = place;
            _omni.OmniRange = frame.Range;
        }
        _omni.Visible = !_directional;
        _sun.Visible = _directional;
    }

    private void SwitchCasters(Vector3? focus)
    {
        bool high = _level == ShadowsLevel.High;
        foreach (var (root, list) in _casters)
        {
            bool valid = GodotObject.IsInstanceValid(root);
            bool reach = valid && _frame is { } frame && focus is { } at
                && ShadowCasting.InRange(SceneLighting.ToGame(root.GlobalPosition), at, frame);
            foreach (var caster in list)
            {
                if (!GodotObject.IsInstanceValid(caster.Mesh))
                    continue;
                var kind = caster.Kind;
                bool casts = reach && kind.CastsUnder(high)
                    && (!kind.HeldItem || high && HeldCasters)
                    && (!kind.SunOnly || high && SunCasters && _directional);
                if (caster.Mesh.Visible != casts)
                    caster.Mesh.Visible = casts;
            }
        }
    }

    private void WriteGlobals()
    {
        AddGlobals();
        Vector4 shadow = default, light = default, disc = default;
        if (_frame is { } frame)
        {
            int row = LightTable.RowOf(frame.Light);
            float flags = (ObjectsDebug ? 1f : 0f) + (ObjectsFullTerm ? 2f : 0f);
            shadow = new Vector4(frame.Strength, frame.Range, ObjectsReceive && row >= 0 ? row + 1 : 0f, flags);
            var place = GameSpace.ToGodot(frame.Light.Position);
            light = new Vector4(place.X, place.Y, place.Z, 1f);
            var centre = GameSpace.ToGodot(frame.DiscCenter);
            disc = new Vector4(centre.X, centre.Y, centre.Z, frame.DiscRadius);
        }
        Set(ShadowParam, ref _shadow, shadow);
        Set(LightParam, ref _light, light);
        Set(DiscParam, ref _disc, disc);
    }

    private static void Set(StringName name, ref Vector4 written, Vector4 value)
    {
        if (written == value)
            return;
        written = value;
        RenderingServer.GlobalShaderParameterSet(name, value);
    }

    private static int Triangles(Mesh? mesh)
    {
        if (mesh is not ArrayMesh arrays)
            return 0;
        int count = 0;
        for (int surface = 0; surface < arrays.GetSurfaceCount(); surface++)
        {
            int indices = arrays.SurfaceGetArrayIndexLen(surface);
            count += (indices > 0 ? indices : arrays.SurfaceGetArrayLen(surface)) / 3;
        }
        return count;
    }
}
