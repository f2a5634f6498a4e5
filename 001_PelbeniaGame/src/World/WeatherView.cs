/*
 * Draws the weather that the core's AreaWeather reports, inside the Godot scene. Each frame,
 * _Process runs SyncSets, rebuilds the live set if the weather mode changed, then calls Fade,
 * Advance, SyncFlash and SyncHaze in that order. The live set is held in _live. Replaced sets sit
 * in _leaving until their fade-out ends. Fade and Apply drive the "fade" shader parameter and the
 * visibility of every material and node a set owns. A single lightning model is built on the first
 * flash and is reattached and replayed for each later flash.
 */
using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scene;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.World;

// ---------------------------------------------------------------
// The weather that has swept across the area, where it is.
//
// The core's AreaWeather says which emitter type is live and
// whether a lightning flash is wanted; this node draws it. Each
// set is one instance per flake layer, plus the haze in one of the
// modes, and fades in when it starts and out when it is replaced.
// A leaving set is freed once its fade has run out.
// ---------------------------------------------------------------
public partial class WeatherView : Node3D
{
    // The fade lengths: one for a change at a room's edge, one for
    // any other change.
    public const float RoomFadeSeconds = 1;
    public const float WeatherFadeSeconds = 3;

    /// <summary>
    /// Shader parameter names shared by all weather materials; cached as StringName so each
    /// SetShaderParameter call does not convert a string.
    /// </summary>
    static readonly StringName FadeParam = "fade";
    static readonly StringName FlashParam = "flash";

    readonly GameWorld _world;
    readonly AreaInfo _area;
    readonly Func<string, StaticModel> _build;
    readonly Func<string, Texture2D> _texture;

    /// <summary>
    /// Holds the nodes and materials drawn for one emitter type, with a fade clock: Time runs
    /// toward Duration, fading in while arriving and out once Leaving.
    /// </summary>
    private sealed class DrawnSet
    {
        public readonly int Type;
        public WeatherMode Mode;
        public readonly List<Node3D> Nodes;
        public readonly List<ShaderMaterial> Materials;
        public int Flakes;
        public float Duration;
        public float Time;
        public bool Leaving;
        /// <summary>
        /// The -1 sentinels never equal a real value (alpha is 0..1 and strength and flash are
        /// compared directly), so the first Apply or SyncHaze always writes.
        /// </summary>
        public float Applied = -1;
        // The haze's material and node, when the set draws one.
        public ShaderMaterial Haze;
        public Node3D HazeNode;
        public bool AppliedPassHidden;
        public float HazeStrength = -1;
        public float HazeFlash = -1;

        public DrawnSet(int type, float duration)
        {
            Type = type;
            Nodes = new();
            Materials = new();
            Duration = duration;
            Applied = -1;
            HazeStrength = -1;
            HazeFlash = -1;
        }

        /// <summary>
        /// Worked example: Duration 3 and Time 1.5 give fade 0.5, which is alpha 0.5 either way. A
        /// Duration of zero or less means alpha 1 arriving and 0 leaving.
        /// </summary>
        public float Alpha
        {
            get
            {
                float fade = Duration <= 0
                    ? 1
                    : Math.Clamp(Time / Duration, 0, 1);
                return Leaving ? 1 - fade : fade;
            }
        }

        public bool Done => Leaving && Time >= Duration;
    }

    private readonly List<DrawnSet> _leaving = new();
    private DrawnSet? _live;
    private bool _wasInRoom;
    private StaticModel? _lightning;
    private bool _lightningRead;
    private int _flashId;
    /// <summary>
    /// Shader clock in seconds, wrapped at 16384 in Advance.
    /// </summary>
    private double _time;
    /// <summary>
    /// Wind displacement accumulated in game coordinates, passed to the shaders as a drift.
    /// </summary>
    private Vector3 _drift;

    public WeatherView(GameWorld world, AreaInfo area, Func<string, StaticModel> build, Func<string, Texture2D> texture)
    {
        _world = world;
        _area = area;
        _build = build;
        _texture = texture;
        Name = "Weather";
        ProcessMode = ProcessModeEnum.Always;
    }

    /// <summary>
    /// Type 0 and 0 flakes when nothing is live.
    /// </summary>
    public (int Type, int Leaving, int Flakes) Drawn => (_live?.Type ?? 0, _leaving.Count, _live?.Flakes ?? 0);
    public bool Flashing => _flashId != 0;

    // The compatibility renderer always takes the compatibility
    // weather; otherwise the player's option decides.
    private WeatherMode Mode => RenderPath.Compatibility ? WeatherMode.Original : _world.Data.Options.Pelbenia.Weather;

    public override void _Process(double delta)
    {
        using var profile = Profiler.Scope("Weather");
        var weather = _world.Weather;
        // While the world is paused dt is zero, so fades, the clock and drift freeze, but sets,
        // flash and haze still sync.
        var dt = _world.IsPaused ? 0 : (float)delta;
        SyncSets(weather);
        // Recorded after SyncSets so that SyncSets compares against the previous frame's room
        // state.
        _wasInRoom = weather.InDisabledRoom;
        var set = _live;
        if (set != null && set.Mode != Mode)
        {
            // A change of mode rebuilds the live set rather than
            // leaving the old materials' nodes.
            Build(set, weather);
        }
        Fade(dt);
        Advance(dt);
        SyncFlash(weather);
        SyncHaze();
    }

    void SyncHaze()
    {
        var set = _live;
        var material = set?.Haze;
        if (set == null || material == null)
        {
            return;
        }
        var strength = WeatherHaze.Strength;
        // The haze material is rewritten only when the global strength changes, not every frame.
        if (strength != set.HazeStrength)
        {
            set.HazeStrength = strength;
            WeatherDrawing.SetHaze(material, HazeFor(set.Type));
        }
        var flash = 0f;
        // The flash value is the brightest colour channel among the playing lightning model's
        // lights, clamped to 0..1. It is zero when no flash is playing.
        if (_flashId != 0 && _lightning is { } working)
        {
            foreach (var light in working.Lights)
            {
                var color = light.Light.Color;
                flash = MathF.Max(flash, MathF.Max(color.X, MathF.Max(color.Y, color.Z)));
            }
            flash = Math.Clamp(flash, 0, 1);
        }
        if (flash != set.HazeFlash)
        {
            set.HazeFlash = flash;
            material.SetShaderParameter(FlashParam, flash);
        }
    }

    /// <summary>
    /// Only type 2, which the trace logs as snow, passes true.
    /// </summary>
    WeatherHaze HazeFor(int type) => WeatherHaze.For(type == 2, _area, WeatherHaze.Strength);

    public override void _ExitTree()
    {
        // A root SyncFlash removed is no longer a child, so it would not go away with this node
        // and is freed here. A root still in the tree is left alone.
        if (_lightning is { Root: { } working } && GodotObject.IsInstanceValid(working) && !working.IsInsideTree())
        {
            working.Free();
        }
        _lightning = null;
    }

    private void SyncSets(AreaWeather weather)
    {
        var type = weather.EmitterType;
        // The live type counts as 0 when nothing is live, so emitter type 0 with no live set is
        // also no change.
        if (type == (_live?.Type ?? 0))
        {
            return;
        }
        var outOfRoom = weather.InDisabledRoom;
        if (_live is { } live)
        {
            var now = live.Alpha;
            live.Leaving = true;
            live.Duration = outOfRoom ? RoomFadeSeconds : WeatherFadeSeconds;
            // Time is set so the fade-out starts at the current alpha. For example, alpha 0.4 with
            // Duration 3 gives Time 1.8, and Alpha becomes 1 - 0.6 = 0.4, so there is no jump.
            live.Time = (1 - now) * live.Duration;
            _leaving.Add(live);
            _live = null;
        }
        if (type == 0)
        {
            return;
        }
        // The short fade applies only when the previous frame was in a disabled room and this one
        // is not; every other start uses the weather fade.
        var set = new DrawnSet(type, _wasInRoom && !outOfRoom ? RoomFadeSeconds : WeatherFadeSeconds);
        Build(set, weather);
        _live = set;
    }

    void Build(DrawnSet set, AreaWeather weather)
    {
        // Clearing first lets a mode change reuse the set without leaking nodes. Applied reset to
        // -1 makes the next Apply push the fade to the new materials.
        Clear(set);
        set.Mode = Mode;
        set.Applied = -1;
        var effect = weather.Particles(set.Type);
        // Without an effect or texture the set stays live but empty. Its type then matches, so the
        // build is not retried each frame.
        if (effect == null || _texture(effect.Texture) is not { } texture)
        {
            return;
        }
        // Streak lengths and the haze are drawn only in the Enhanced mode.
        var lengths = set.Mode == WeatherMode.Enhanced;
        var streaks = lengths && effect.Streaks;
        var layers = effect.Layers(set.Mode);
        for (var i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            if (layer.Count <= 0)
            {
                continue;
            }
            // The fifth argument differs per layer and type; for example, layer 2 of type 1 passes
            // 35.
            var material = WeatherDrawing.Material(effect, layer, texture, 17 * i + set.Type, lengths, streaks);
            var node = WeatherDrawing.Instance(layer, material);
            set.Materials.Add(material);
            set.Nodes.Add(node);
            set.Flakes += layer.Count;
            AddChild(node);
        }

        if (lengths)
        {
            var haze = HazeFor(set.Type);
            var material = WeatherDrawing.HazeMaterial(haze);
            var node = WeatherDrawing.HazeInstance(material);
            // The haze joins Materials and Nodes so that Apply fades it with the flakes. Strength
            // and flash are recorded as current so that SyncHaze does not rewrite them at once.
            set.Materials.Add(material);
            set.Nodes.Add(node);
            set.Haze = material;
            set.HazeNode = node;
            set.HazeStrength = WeatherHaze.Strength;
            set.HazeFlash = 0;
            AddChild(node);
            _world.Log($"[trace] weather: haze colour ({haze.Colour.X:0.00}, {haze.Colour.Y:0.00}, {haze.Colour.Z:0.00}) sky ({haze.SkyColour.X:0.00}, {haze.SkyColour.Y:0.00}, {haze.SkyColour.Z:0.00}) cover {haze.Cover:0.00} density {haze.Density:0.0000}/m from {haze.Start:0} m, height {haze.Height:0} m (strength {WeatherHaze.Strength:0.##})");
        }
        _world.Log($"[trace] weather: drawn {(set.Type == 1 ? "rain" : "snow")} {set.Mode}: {set.Flakes} flakes in {layers.Count} boxes{(lengths ? " and the haze" : "")} (density {effect.Density:0.00}/m3)");
    }

    static void Clear(DrawnSet set)
    {
        foreach (var node in set.Nodes)
        {
            if (GodotObject.IsInstanceValid(node))
            {
                // Freed at once rather than queued, so Nodes can be cleared right after.
                node.Free();
            }
        }
        set.Nodes.Clear();
        set.Materials.Clear();
        set.Haze = null;
        set.HazeNode = null;
        set.Flakes = 0;
    }

    void Fade(float dt)
    {
        if (_live is { } set)
        {
            // A live set's clock stops at Duration. Leaving sets keep counting until Done.
            if (set.Time < set.Duration)
            {
                set.Time += dt;
            }
            Apply(set);
        }
        // Walks backwards so that RemoveAt does not skip the next set.
        for (var i = _leaving.Count - 1; i >= 0; i--)
        {
            var leaving = _leaving[i];
            leaving.Time += dt;
            if (leaving.Done)
            {
                Clear(leaving);
                _leaving.RemoveAt(i);
            }
            else
            {
                Apply(leaving);
            }
        }
    }

    static void Apply(DrawnSet set)
    {
        // Hidden forces alpha 0. The early return skips the shader writes unless alpha or
        // PassHidden changed since the last call.
        var alpha = WeatherParticles.Hidden ? 0 : set.Alpha;
        var passHidden = WeatherHaze.PassHidden;
        if (alpha == set.Applied && passHidden == set.AppliedPassHidden)
        {
            return;
        }
        set.Applied = alpha;
        set.AppliedPassHidden = passHidden;
        foreach (var material in set.Materials)
        {
            material.SetShaderParameter(FadeParam, alpha);
        }
        foreach (var node in set.Nodes)
        {
            // Every node hides at alpha 0. The haze node also hides while PassHidden is set.
            node.Visible = alpha > 0 && (!passHidden || node != set.HazeNode);
        }
    }

    private void Advance(float dt)
    {
        if (_live == null && _leaving.Count == 0)
        {
            return;
        }
        // Without a camera or a leader the frame values are not updated and the clock does not
        // advance.
        if (GetViewport()?.GetCamera3D() is not { } camera
            || _world.Leader is not { } leader)
        {
            return;
        }
        var eye = camera.GlobalPosition;
        if (dt > 0)
        {
            _time = (_time + dt) % 16384d;
            if (EmitterNode.Wind is { IsCalm: false } wind)
            {
                _drift += wind.Displacement(GameSpace.ToGame(eye), dt, Vector3.Zero);
            }
        }
        // Sets the per-frame values that all weather drawing reads: eye, the leader's height,
        // drift and the clock.
        WeatherDrawing.SetFrame(eye, leader.Position.Z, GameSpace.ToGodot(_drift), (float)_time);
    }

    private void SyncFlash(AreaWeather weather)
    {
        var flash = weather.Flash;
        // A flash counts only while its generation matches the current lightning generation and
        // lightning exists.
        var current = flash is { } value && value.Generation == weather.LightningGeneration && weather.LightningExists;
        if (current)
        {
            // The same id means this flash is already playing.
            if (flash.Value.Id == _flashId)
            {
                return;
            }
        }
        // For any other case, a playing flash is stopped and its root detached, and the model is
        // kept for reuse.
        if (_flashId != 0 && _lightning is { } saved)
        {
            saved.Stop();
            if (saved.Root.IsInsideTree())
            {
                RemoveChild(saved.Root);
            }
            _flashId = 0;
        }
        if (!current)
        {
            return;
        }
        // The model is read at most once, even when the build returns null.
        if (!_lightningRead)
        {
            _lightningRead = true;
            _lightning = _build("fx_lightning01");
            if (_lightning != null)
            {
                _lightning.Root.ProcessMode = ProcessModeEnum.Pausable;
            }
        }
        var model = _lightning;
        if (model == null)
        {
            return;
        }
        var wanted = flash.Value;
        // The model is placed at the flash position with no rotation or scale.
        model.Root.Transform = new Transform3D(Basis.Identity, GameSpace.V(wanted.Position));
        AddChild(model.Root);
        model.Play(wanted.Clip, false, false);
        _flashId = wanted.Id;
    }
}
