using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Lighting;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Makes emissive parts of room models light the room (<see cref="EmissiveLights"/>). A part paired with a scene light gets a creature-only twin of
/// that light, coloured along the part's pulse. A part with no pair carries its own creature-only light. Originals of dynamic type 1 also take a
/// room-pass colour along the pulse while pulses are on. Per part, room lamps stand for clusters of its lights. Their colour comes from the pulse and
/// from whether a bake covers them. Levels come from the part's frame levels, its animated illumination, or its colour controller's rest value.
/// </summary>
public partial class EmissiveLightDriver : Node3D
{
    /// <summary>
    /// The session toggle that new drivers start from. Static, so new rooms and the model viewer start in the same state.
    /// </summary>
    public static bool SessionEnabled { get; set; } = true;

    private readonly SceneLighting _lighting;
    private readonly List<Source> _sources;
    private readonly IReadOnlySet<string> _keyedLights;
    private bool _built;

    public EmissiveLightDriver(SceneLighting lighting, List<(EmissiveSource Plan, GeometryInstance3D Mesh, TextureAnimation Cycle)> sources,
        IReadOnlySet<string> keyedLights)
    {
        Name = "EmissiveLights";
        _lighting = lighting;
        _keyedLights = keyedLights;
        _sources = sources.Select(s => new Source(s.Plan, s.Mesh, s.Cycle)).ToList();
    }

    private sealed class Source
    {
        public Source(EmissiveSource plan, GeometryInstance3D mesh, TextureAnimation cycle)
        {
            Plan = plan;
            Mesh = mesh;
            Cycle = cycle;
            // NaN marks a level that has not been taken yet. Shown is seeded from the live level
            // on first use.
            Shown = float.NaN;
            ShownMin = float.NaN;
            ShownMax = float.NaN;
            // Infinite start values make the first sample set both ends of the loop's range.
            CycleMin = float.PositiveInfinity;
            CycleMax = float.NegativeInfinity;
            var controller = plan.Node.GetController(MdlControllerType.MeshSelfIllumColor);
            // The rest level is the brightest of the first row's three channels. It is 0 when
            // there is no colour controller or it has fewer than three columns.
            RestLevel = controller is not null && controller.RowCount > 0 && controller.Columns >= 3
                ? MathF.Max(controller.Values[0], MathF.Max(controller.Values[1], controller.Values[2])) : 0f;
        }
        public EmissiveSource Plan { get; }
        public GeometryInstance3D Mesh { get; }
        public TextureAnimation Cycle { get; }
        public float RestLevel { get; }
        /// <summary>The level shown, eased towards the part's current level so that a jump arrives as an ease.</summary>
        public float Shown;
        /// <summary>The loop's excursion, sampled from Shown. ShownMin and ShownMax are the minimum and maximum banked from the latest complete loop.
        /// CycleMin and CycleMax are the running ones of the loop in progress.</summary>
        public float ShownMin;
        public float ShownMax;
        public float CycleMin;
        public float CycleMax;
        public float CycleTime;
    }

    private sealed class Entry
    {
        public Entry(Source source, SceneLight light, SceneLight original)
        {
            Source = source;
            Light = light;
            Original = original;
            OriginalRest = original?.Color ?? default;
        }
        public Source Source { get; }
        /// <summary>The driven light: the paired scene light's twin, or a part's own source.</summary>
        public SceneLight Light { get; }
        /// <summary>The paired scene light the twin copies. Null for a creature-only own source.</summary>
        public SceneLight Original { get; }
        /// <summary>The paired original's colour when the model loaded. Once the original's colour leaves it, the original counts as
        /// animating.</summary>
        public Vector3 OriginalRest;
        public bool OriginalAnimates;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            // Re-take the levels, so the lights start again from the current level instead of easing from a stale one.
            foreach (var s in _sources) s.Shown = float.NaN;
            Apply();
        }
    }
    private bool _enabled = SessionEnabled;

    private readonly List<Entry> _entries = new();
    private readonly List<RoomLight> _roomLights = new();

    /// <summary>
    /// A room lamp standing for one cluster of a part's lights and pulsing with that part. <see cref="Baked"/> says whether a bake covers it.
    /// Null means no bake result yet, and the lamp stays dark.
    /// </summary>
    private sealed class RoomLight(Source source, SceneLight light, BakedLightQuery query)
    {
        public Source Source { get; } = source;
        public SceneLight Light { get; } = light;
        public BakedLightQuery Query { get; } = query;
        public bool? Baked;
    }

    private readonly HashSet<SceneLight> _paired = new();

    public IReadOnlySet<SceneLight> PairedOriginals => _paired;

    /// <summary>
    /// The queries behind the room lamps, in the driver's order.
    /// </summary>
    public List<BakedLightQuery> RoomLightQueries() => _roomLights.Select(r => r.Query).ToList();

    /// <summary>Marks, by index, which room lamps a bake covers. Lamps beyond the list count as not covered.</summary>
    public void SetPulsesBaked(IReadOnlyList<bool> baked)
    {
        // Flags are matched by index, in the same order that RoomLightQueries returns the lamps.
        for (var i = 0; i < _roomLights.Count; i++)
            _roomLights[i].Baked = i < baked.Count && baked[i];
    }

    private bool _roomLit;

    /// <summary>
    /// A one-line status: on or off, and the counts of parts, twins, own lights and lights in the pool.
    /// </summary>
    public string Describe()
    {
        var paired = 0;
        var own = 0;
        var inPool = 0;
        foreach (var e in _entries)
        {
            if (e.Original is null) own++; else paired++;
            if (e.Light.HasColor && e.Light.PoolIndex >= 0) inPool++;
        }
        return $"emissive lights {(_enabled ? "on" : "off")} parts={_sources.Count} twins={paired} own={own} inpool={inPool}";
    }

    public override void _Process(double delta)
    {
        using var scope = Profiler.Scope("EmissiveLights");
        if (!_built) Build();
        var pulse = RoomLampView.PulseOn;
        // Goes on for one more frame after pulses turn off, because _roomLit still holds the
        // previous frame's state. That frame lets the room lamps and recoloured originals clear
        // their colours.
        if (!_enabled && !pulse && !_roomLit) return;
        // Exponential ease with a time constant of 0.12 s, so a frame's step does not depend on
        // frame rate. At delta = 0.016 the ease is about 0.125; at delta = 0.12 it is about 0.63.
        // It stays in 0..1 for any non-negative delta.
        var ease = 1f - MathF.Exp(-(float)delta / 0.12f);
        foreach (var source in _sources)
        {
            var level = Level(source);
            // NaN means no level yet, taken on the first frame or after a toggle. The level is
            // taken as is then, so the lights do not ease up from zero.
            source.Shown = float.IsNaN(source.Shown) ? level : source.Shown + (level - source.Shown) * ease;
            source.CycleMin = MathF.Min(source.CycleMin, source.Shown);
            source.CycleMax = MathF.Max(source.CycleMax, source.Shown);
            source.CycleTime += (float)delta;
            // Close the current loop at its period and bank its range.
            var pulseKeys = source.Plan.Pulse;
            if (source.CycleTime >= pulseKeys.Period)
            {
                // The range is banked only when a loop closes. Until the first loop completes,
                // ShownMin stays NaN and PhaseNear returns -1.
                source.ShownMin = source.CycleMin;
                source.ShownMax = source.CycleMax;
                source.CycleMin = float.PositiveInfinity;
                source.CycleMax = float.NegativeInfinity;
                // Set to zero, not to the overshoot, so each loop's timing drifts by up to one
                // frame. A Period of zero or less closes a loop every frame.
                source.CycleTime = 0f;
            }
        }
        if (_enabled)
            foreach (var entry in _entries) Update(entry);
        foreach (var room in _roomLights) UpdateRoomLight(room, pulse);
        // Originals of dynamic type 1 take a room-pass colour along the part's pulse while pulses are on.
        foreach (var entry in _entries)
            if (entry.Original is { DynamicType: 1 } original) Recolour(entry, original, pulse);
        _roomLit = pulse;
    }

    private void Build()
    {
        _built = true;
        // The scene's room lights, for pairing. A patch with no pair carries its own light.
        var roomLights = new List<SceneLight>();
        foreach (var light in _lighting.Lights)
            if (light.Room is not null && !light.CreaturesOnly) roomLights.Add(light);
        var claimed = new HashSet<SceneLight>();
        var takenOwn = new List<Vector3>();
        foreach (var source in _sources)
        {
            var pair = EmissiveLights.Pair(source.Plan.Patches, roomLights, source.Plan.Hue, _keyedLights);
            for (var p = 0; p < pair.Length; p++)
            {
                var patch = source.Plan.Patches[p];
                // Patches within 0.5 units of a spot that already holds a light are skipped, even
                // across parts. The first part in _sources wins the spot.
                if (takenOwn.Exists(c => Vector3.Distance(c, patch.Centre) <= 0.5f)) continue;  // a spot that already holds a light
                SceneLight? original = null;
                SceneLight light;
                if (pair[p] >= 0)
                {
                    original = roomLights[pair[p]];
                    // A twin exists for each original only once, so two parts never both write the
                    // same original's CreatureTwin or room-pass colour.
                    if (!claimed.Add(original)) continue;  // two sources share one light: the first claims it
                    _paired.Add(original);
                    light = new SceneLight
                    {
                        Name = original.Name + "~", Position = original.Position, Radius = original.Radius, Priority = original.Priority,
                        DynamicType = original.DynamicType, AffectDynamic = original.AffectDynamic, Fading = original.Fading, Room = original.Room,
                        CreaturesOnly = true, TwinOf = original,
                    };
                }
                else
                {
                    light = new SceneLight
                    {
                        Name = $"pulse:{source.Plan.Node.Name}#{p}", Position = EmissiveLights.LightPosition(patch), Radius = 4f, Priority = 9,
                        DynamicType = 2, Fading = true, Room = source.Plan.Room, CreaturesOnly = true,
                    };
                }
                // Only placed patches take a spot. Patches skipped because their original was
                // already claimed leave their centre free for a later part.
                takenOwn.Add(patch.Centre);
                _entries.Add(new Entry(source, light, original));
                AddChild(new ModelLight { Light = light, Name = light.Name.Replace(':', '_'), Position = GameSpace.V(light.Position) });
            }
            // Runs once for each source, right after that source's entries are added. It only
            // looks at that source's entries, so the order of parts in _sources does not matter
            // here.
            AddRoomLights(source);
        }
        ConsoleLog.Print("emissive lights: " + _sources.Count + " pulsing parts, " + _entries.Count(e => e.Original is not null) + " twins, "
            + _entries.Count(e => e.Original is null) + " own lights, " + _roomLights.Count + " room lights");
        Apply();
    }

    /// <summary>
    /// Per part, one room lamp for each cluster of its lights, placed at the cluster's centre. The lamp's query comes from the first light of its
    /// cluster.
    /// </summary>
    private void AddRoomLights(Source source)
    {
        var own = new List<Vector3>();      // the spot each of the part's lights holds
        var lights = new List<Entry>();     // and the entries behind them
        string? room = null;
        foreach (var entry in _entries)
        {
            if (entry.Source != source) continue;
            // Twins of dynamic-type-1 originals stay out; those originals are recoloured instead.
            if (entry.Original is { DynamicType: 1 }) continue;
            own.Add(entry.Light.Position);
            lights.Add(entry);
            // The room comes from the first kept light. When none was kept, the part's own room is
            // used.
            room ??= entry.Light.Room;
        }
        // When the part has no remaining lights, there are no centres and it gets no room lamp.
        var (clusters, centres) = RoomLamps.Cluster(own, 2f);
        for (int i = 0; i < centres.Count; i++)
        {
            // The first light whose cluster index is i stands for the cluster. This assumes each
            // cluster index from 0 to centres.Count-1 appears in clusters.
            var entry = lights[System.Array.IndexOf(clusters, i)];
            var query = entry.Original is not null ? RoomLampEstimates.Query(entry.Original) : RoomLampEstimates.OwnQuery(entry.Light.Position, source.Plan.Hue);
            var light = new SceneLight
            {
                Name = $"pulse:{source.Plan.Node.Name}^room{i}", Position = centres[i], Radius = RoomLampView.Parameters.PulseRadius,
                Priority = 9, DynamicType = 2, Fading = true, Room = room ?? source.Plan.Room, RoomLamp = true,
            };
            _roomLights.Add(new RoomLight(source, light, query));
            AddChild(new ModelLight { Light = light, Name = light.Name.Replace(':', '_'), Position = GameSpace.V(light.Position) });
        }
    }

    private void Apply()
    {
        foreach (var entry in _entries)
        {
            // The original points to its twin only while the driver is enabled. Clearing it on
            // disable detaches the twin from the original.
            if (entry.Original is not null) entry.Original.CreatureTwin = _enabled ? entry.Light : null;
            // force skips the pool check below, so the colour is written even for lights that are
            // not in the pool yet.
            if (_enabled) Update(entry, force: true);
            else entry.Light.Color = Vector3.Zero;
        }
    }

    private void Update(Entry entry, bool force = false)
    {
        var light = entry.Light;
        var original = entry.Original;
        // Work is skipped for lights outside the pool. For a twin, the test is the original's pool
        // slot. An own light with no colour yet still goes through, so it gets a first colour and
        // can enter the pool.
        if ((original is not null ? original.PoolIndex < 0 : light.PoolIndex < 0 && light.HasColor) && !force) return;
        var source = entry.Source;
        var keys = source.Plan.Pulse;
        var level = float.IsNaN(source.Shown) ? Level(source) : source.Shown;
        Vector3 colour;
        if (original is not null)
        {
            // Once the original's colour leaves its rest, it counts as animating.
            if (!entry.OriginalAnimates && original.Color != entry.OriginalRest) entry.OriginalAnimates = true;
            colour = EmissiveLights.PairedColour(original.Color, source.Plan.Hue, entry.OriginalAnimates, level, keys.Min, keys.Max);
        }
        else
        {
            colour = EmissiveLights.OwnColour(source.Plan.Hue, level, keys.Max);
        }
        // The colour is written only when it changes, so an unchanged light is not dirtied again.
        if (colour != light.Color) light.Color = colour;
    }

    private static void UpdateRoomLight(RoomLight room, bool on)
    {
        var light = room.Light;
        // Baked being null means no bake result yet. Such a lamp is treated like pulses being off.
        if (!on || room.Baked is not { } baked)
        {
            // Pulses off, or no bake result yet: the lamp goes dark.
            if (light.HasColor) light.Color = Vector3.Zero;
            // The table row is written only when the room colour actually changes, so a dark lamp
            // costs nothing each frame.
            if (light.PulseRoomColour != Vector3.Zero) { light.PulseRoomColour = Vector3.Zero; LightTable.Write(light); }
            return;
        }
        var tune = RoomLampView.Parameters;
        // The tuning radius is read each frame, so a change to the tuning parameters reaches
        // existing lamps.
        if (light.Radius != tune.PulseRadius) light.Radius = tune.PulseRadius;
        if (light.PoolIndex < 0 && light.HasColor) return;
        var source = room.Source;
        var keys = source.Plan.Pulse;
        var level = float.IsNaN(source.Shown) ? Level(source) : source.Shown;
        var colour = RoomLamps.PulseRoomColour(source.Plan.Hue, level, keys.Min, keys.Max, tune.PulseStrength, baked);
        // This check needs HasColor, so a lamp that has not been coloured yet is still written
        // once, even when its room colour matches.
        if (colour == light.PulseRoomColour && light.HasColor) return;
        light.PulseRoomColour = colour;
        var own = RoomLamps.PulseObjectColour(colour);
        // When the object colour is unchanged, the room colour change is pushed with an explicit
        // table write instead.
        if (own != light.Color) light.Color = own; else LightTable.Write(light);
    }

    /// <summary>
    /// Sets an original scene light's room-pass colour along the part's pulse while pulses are on, and clears it when they are off.
    /// </summary>
    private static void Recolour(Entry entry, SceneLight original, bool on)
    {
        // Setting the colour to null clears the room-pass override. This runs every frame while
        // pulses are off.
        if (!on) { original.RoomPassColour = null; return; }
        if (!entry.OriginalAnimates && original.Color != entry.OriginalRest) entry.OriginalAnimates = true;
        var source = entry.Source;
        var keys = source.Plan.Pulse;
        var level = float.IsNaN(source.Shown) ? Level(source) : source.Shown;
        original.RoomPassColour = EmissiveLights.PairedColour(original.Color, source.Plan.Hue, entry.OriginalAnimates, level, keys.Min, keys.Max);
    }

    /// <summary>
    /// Where a world point sits in the cycle of the nearest source: the nearest room lamp, or the nearest original of dynamic type 1. Returns -1
    /// when there is no such source, or when it has no level or no complete loop yet. The phase is ranged within that source only.
    /// </summary>
    public float PhaseNear(Vector3 point)
    {
        Source? nearest = null;
        var bestDistance = float.MaxValue;
        foreach (var room in _roomLights)
        {
            // Squared distances are compared, which picks the same nearest source without a square
            // root. Room lamps come first, so on a tie a room lamp wins over an original.
            var distance = Vector3.DistanceSquared(room.Light.Position, point);
            if (distance < bestDistance) { bestDistance = distance; nearest = room.Source; }
        }
        foreach (var entry in _entries)
        {
            if (entry.Original is not { DynamicType: 1 } original) continue;  // only originals of dynamic type 1 count
            var distance = Vector3.DistanceSquared(original.Position, point);
            if (distance < bestDistance) { bestDistance = distance; nearest = entry.Source; }
        }
        // -1 means no phase.
        if (nearest is null || float.IsNaN(nearest.Shown) || float.IsNaN(nearest.ShownMin)) return -1f;
        // The range banked from the latest complete loop.
        return RoomLamps.Phase(nearest.Shown, nearest.ShownMin, nearest.ShownMax);
    }

    /// <summary>The pulse level of a part. With frame levels, it is the level at the cycle's current frame, or frame 0 when there is no valid
    /// frame. Without them, it is the brightest channel of the mesh's animated illumination where that is switched on. Otherwise it is the rest level
    /// from the part's colour controller.</summary>
    private static float Level(Source source)
    {
        var frames = source.Plan.FrameLevels;
        if (frames is not null)
            return frames[source.Cycle?.CycleFrame is { } f && f < frames.Length ? f : 0];
        // The mesh may have been freed by the engine. IsInstanceValid keeps the uniform read off a
        // disposed object.
        if (source.Mesh is { } mesh && Godot.GodotObject.IsInstanceValid(mesh))
        {
            var anim = InstanceUniforms.Get(mesh, SceneLighting.AnimIllumParam).AsVector4();
            // W above 0.5 marks animated illumination as switched on. Without it, the RGB values
            // are not used.
            if (anim.W > 0.5f) return MathF.Max(anim.X, MathF.Max(anim.Y, anim.Z));
        }
        return source.RestLevel;
    }
}
