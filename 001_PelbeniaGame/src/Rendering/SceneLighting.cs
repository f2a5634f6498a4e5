using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.World;
using Godot;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Runs one viewport's scene-node lighting.
///
/// Lights are attached individually as they enter the tree. Each model
/// finds nearby lights and its selection picks from them; the selected
/// lights are written as per-instance shader values, and the room slots
/// as shader globals.
/// </summary>
public partial class SceneLighting : Node
{
    // Marks the root node of a lit model; its value is the model's radius.
    public const string ModelRootMeta = "pelbenia_lit_model";

    // Marks a room's node; its value is the room's name.
    public static readonly StringName RoomLightsMeta = "pelbenia_room_lights";

    // Lights under a node carrying this are static, like a room's.
    public static readonly StringName StaticLightsMeta = "pelbenia_static_lights";

    // Lights under a model root carrying this belong to a placed object.
    public static readonly StringName ObjectLightsMeta = "pelbenia_object_lights";

    // Lights under a node carrying this are an effect's own illumination.
    public static readonly StringName EffectLightsMeta = "pelbenia_effect_lights";

    internal static void MarkEffect(Node3D root)
    {
        root.SetMeta(EffectLightsMeta, true);
    }

    internal static StaticModel MarkEffect(StaticModel model)
    {
        MarkEffect(model.Root);
        return model;
    }

    static bool IsEffect(Node node)
    {
        for (Node owner = node.GetParent(); owner is not null; owner = owner.GetParent())
            if (owner.HasMeta(EffectLightsMeta))
                return true;
        return false;
    }

    // The per-instance shader parameters each model's own values are
    // written under.
    internal static readonly StringName AmbientParam = "light_ambient";
    internal static readonly StringName[] LightRowsParams = ["light_rows_a", "light_rows_b"];
    internal static readonly StringName[] LightWeightsParams = ["light_weights_a", "light_weights_b"];
    internal static readonly StringName AnimIllumParam = "anim_illum";
    internal static readonly StringName BumpLightPosParam = "bump_light_pos";
    internal static readonly StringName BumpLightColorParam = "bump_light_col";

    // The global shader parameters of the three room-light slots.
    internal static readonly StringName[] RoomPositionParams = ["pelbenia_room_light0_pos", "pelbenia_room_light1_pos", "pelbenia_room_light2_pos"];
    internal static readonly StringName[] RoomColorParams = ["pelbenia_room_light0_col", "pelbenia_room_light1_col", "pelbenia_room_light2_col"];

    // The object shader's own uniform block.
    internal static string ObjectLightUniforms =>
        $"instance uniform vec4 {LightRowsParams[0]} = vec4(0.0);\n" +
        $"instance uniform vec4 {LightRowsParams[1]} = vec4(0.0);\n" +
        $"instance uniform vec4 {LightWeightsParams[0]} = vec4(0.0);\n" +
        $"instance uniform vec4 {LightWeightsParams[1]} = vec4(0.0);";

    // What reading a candidate means in a lit shader: its world position,
    // its weighted color, and its class. table_col clears the class bit
    // table_class reads.
    internal static string LightTableFunctions =>
        $"global uniform sampler2D {LightTable.Param};\r\n" +
        $"vec4 table_pos(float row) {{ return texelFetch({LightTable.Param}, ivec2(0, int(row)), 0); }}\r\n" +
        $"vec4 table_col(float row, float w) {{ vec4 c = texelFetch({LightTable.Param}, ivec2(1, int(row)), 0); return vec4(c.rgb * w, mod(c.a, 2.0)); }}\r\n" +
        $"float table_class(float row) {{ return floor(texelFetch({LightTable.Param}, ivec2(1, int(row)), 0).a * 0.5 + 0.25); }}\r\n" +
        LightTable.SurfaceCapCode;

    // The object shader's per-slot values: one element of a row vector
    // and of a weight vector.
    internal static (string Row, string Weight) ObjectLightSlot(int slot)
    {
        // Slot 5, for example, maps to light_rows_b.y and light_weights_b.y: slot/4 picks the
        // vector and slot%4 picks the element.
        string element = "xyzw"[slot % 4].ToString();
        return ($"{LightRowsParams[slot / 4]}.{element}",
                $"{LightWeightsParams[slot / 4]}.{element}");
    }

    // How many lights a model takes at once, 1..8.
    static int _objectLightCap = 8;

    public static int ObjectLightCap
    {
        get => _objectLightCap;
        set
        {
            // The cap is kept within 1..8, the eight packed slots. Setting the current value again
            // does nothing.
            value = Math.Clamp(value, 1, 8);
            if (value == _objectLightCap)
                return;
            _objectLightCap = value;
            // Every model on every viewport, not one viewport's lighting.
            foreach (SceneLighting lighting in _byViewport.Values)
            foreach (LitModel model in lighting._models.Values)
            {
                // Each model's capacity changes right away, and the model is flagged so its packed
                // slots are rebuilt on its next visible frame.
                model.Selection.Capacity = value;
                model.Dirty = true;
            }
        }
    }

    // How many visible models hold each number of lights, on every
    // viewport, at indexes 0..8.
    public static int[] HeldCounts()
    {
        int[] counts = new int[9];
        foreach (SceneLighting lighting in _byViewport.Values)
        foreach (LitModel model in lighting._models.Values)
        {
            if (model.Root.IsVisibleInTree())
                counts[Math.Min(model.Selection.Active.Count, 8)]++;
        }
        return counts;
    }

    public Vector3 Ambient { get; set; }
    public Func<bool>? Paused { get; set; }

    // Lights under a model root, whose position is checked every frame.
    readonly List<ModelLight> _movingLights = [];

    // Lights added, removed or whose color or radius changed this frame.
    readonly List<SceneLight> _changedLights = [];
    readonly Dictionary<SceneLight, (Vector3 Color, float Radius)> _lightState = [];
    readonly HashSet<SceneLight> _moving = [];

    // The moving lights whose position changed this frame.
    readonly List<SceneLight> _moved = [];

    // In attachment order, so the candidates stay deterministic across runs.
    readonly List<SceneLight> _lights = [];
    readonly Dictionary<Node3D, LitModel> _models = [];
    readonly LightSelection _rooms = LightSelection.ForRooms();
    readonly Vector4[] _roomValues = new Vector4[6];

    static readonly Dictionary<Viewport, SceneLighting> _byViewport = [];
    static readonly List<(Node Node, Action<SceneLighting> Register)> _pending = [];

    // The room colors last written to the globals.
    static readonly Vector4[] _roomGlobals = new Vector4[3];

    int _membership;

    const float NearbyMargin = 2f;

    Viewport? _viewport;
    SceneShadows? _shadows;

    // Only an instance that updates rooms writes the room globals, and it
    // clears them when it stops owning its viewport.
    public bool UpdatesRooms { get; init; }
    public Func<Vector3?>? Focus { get; set; }

    public IReadOnlyList<SceneLight> Lights => _lights;
    public RoomVisibility? Rooms
    {
        get => _roomVisibility;
        set
        {
            _roomVisibility = value;
            _pool = value is null ? null : new(value);
        }
    }
    RoomVisibility? _roomVisibility;

    // The scene's lights limited by room visibility, and the flare subset.
    public IReadOnlyList<SceneLight> Pool => _pool?.Lights ?? _lights;
    public IReadOnlyList<SceneLight> FlareLights => _pool?.Flares ?? [];

    public string? ShadowStatus => _shadows?.Describe();

    public SceneShadows? Shadows => _shadows;
    LightPool? _pool;

    public int RoomLampVersion { get; private set; }

    public static void EnsureGlobals()
    {
        if (_globalsAdded)
            return;

        _globalsAdded = true;

        // Registered once, at zero.
        foreach (StringName name in RoomPositionParams.Concat(RoomColorParams))
            RenderingServer.GlobalShaderParameterAdd(name,
                RenderingServer.GlobalShaderParameterType.Vec4, new Vector4());

        LightTable.AddGlobal();

        SceneShadows.AddGlobals();

        RoomLampView.AddGlobal();
    }

    static bool _globalsAdded;

    public SceneLighting()
    {
        ProcessMode = ProcessModeEnum.Always;
    }

    // Registers a node with its viewport's lighting at once, or parks it
    // until that lighting enters the tree.
    internal static void Attach(Node node, Action<SceneLighting> register)
    {
        if (node.GetViewport() is { } viewport && _byViewport.TryGetValue(viewport, out SceneLighting? lighting))
            register(lighting);
        else
            _pending.Add((node, register));
    }

    internal static Node3D? ModelRootOf(Node node)
    {
        for (Node? owner = node; owner is not null; owner = owner.GetParent())
            if (owner is Node3D root && owner.HasMeta(ModelRootMeta))
                return root;
        return null;
    }

    internal static void Detach(Node node)
    {
        _pending.RemoveAll(pending => pending.Node == node);
    }

    public override void _EnterTree()
    {
        EnsureGlobals();
        _viewport = GetViewport();
        // The newest lighting to enter for a viewport replaces any earlier one. _ExitTree only
        // removes the entry if it still points to this instance.
        _byViewport[_viewport] = this;
        if (UpdatesRooms)
        {
            _shadows ??= new(this);
            // Clearing on entry means stale room colors left by an earlier owner are never shown.
            ClearRoomGlobals();
        }
        for (int i = 0; i < _pending.Count; i++)
        {
            (Node pending, Action<SceneLighting> register) = _pending[i];
            // An entry whose node was freed or has left the tree is dropped without being
            // registered. The index is stepped back after each removal so the next entry is not
            // skipped.
            if (!GodotObject.IsInstanceValid(pending) || !pending.IsInsideTree())
                _pending.RemoveAt(i--);
            else if (pending.GetViewport() == _viewport)
            {
                _pending.RemoveAt(i--);
                register(this);
            }
        }
    }

    public override void _ExitTree()
    {
        if (_viewport is null
            || !_byViewport.TryGetValue(_viewport, out SceneLighting? current)
            || current != this)
            return;
        _byViewport.Remove(_viewport);
        if (UpdatesRooms)
            ClearRoomGlobals();
    }

    void ClearRoomGlobals()
    {
        Array.Clear(_roomValues);
        for (int slot = 0; slot < 3; slot++)
            SetRoomColor(slot, Vector4.Zero);
        _shadows?.ForgetGlobals();
    }

    bool OwnsViewport =>
        _viewport is not null && _byViewport.TryGetValue(_viewport, out SceneLighting? current) && current == this;

    internal void AddLight(ModelLight node)
    {
        // A light under a model root may move, so its position is checked
        // every frame.
        if (ModelRootOf(node) is not null)
        {
            _movingLights.Add(node);
            _moving.Add(node.Light);
        }
        _lights.Add(node.Light);
        node.Light.Position = ToGame(node.GlobalPosition);
        // A light that names no room takes its enclosing room node's.
        node.Light.Room ??= RoomOf(node);
        if (!node.Light.CreaturesOnly && !node.Light.RoomLamp)
        {
            node.Light.Static = IsStatic(node);
            node.Light.PlacedObject = IsPlacedObject(node);
            // An effect light is never also static. The static check wins.
            node.Light.EffectLight = !node.Light.Static && IsEffect(node);
            if (node.Light.EffectLight && UpdatesRooms)
                EmitterLighting.Add(node.Light);
        }
        if (node.Light.RoomLamp || RoomLamps.IsLampCandidate(node.Light))
            RoomLampVersion++;
        _lightState[node.Light] = (node.Light.Color, node.Light.Radius);
        _changedLights.Add(node.Light);
        LightTable.Add(node.Light);

        // A model whose nearby set is current gets the new light added to
        // it when the light is near.
        foreach (LitModel model in _models.Values)
        {
            // Only sets that are current get the new light. A stale set is regathered anyway and
            // will find the light then.
            if (model.NearbyVersion == _membership && IsNearby(node.Light, model.NearbyCenter, model.Radius))
                model.Nearby.Add(node.Light);
        }
    }

    // What a model's current selection holds, named and weighted: null
    // when the root has no model attached.
    public string? DescribeLights(Node3D root)
    {
        LitModel? model = _models.GetValueOrDefault(root);
        if (model is null)
            return null;
        IReadOnlyList<ActiveLight> active = model.Selection.Active;
        System.Text.StringBuilder text = new();
        if (active.Count == 0)
            text.Append("none");
        for (int i = 0; i < active.Count; i++)
            text.Append(i > 0 ? "," : "").Append(FormattableString.Invariant($"{active[i].Light.Name}@{active[i].Weight:0.00}"));
        // A bump-mapped model also names the light of its bump pass.
        if (model.Dot3Meshes.Count > 0)
            text.Append(" bump=").Append(model.Selection.BumpLight?.ToString() ?? "none");
        return text.ToString();
    }

    // The lights a model's selection holds: null when the root has no
    // model attached.
    public IReadOnlyList<ActiveLight>? HeldLights(Node3D root)
    {
        LitModel? model = _models.GetValueOrDefault(root);
        return model?.Selection.Active;
    }

    // How many creatures-only lights a model's selection holds, sabers
    // excepted: null when the root has no model attached.
    public int? HeldCreaturesOnly(Node3D root)
    {
        LitModel? model = _models.GetValueOrDefault(root);
        if (model is null)
            return null;
        int count = 0;
        foreach (ActiveLight light in model.Selection.Active)
            if (light.Light.CreaturesOnly && !SaberLightView.IsSaberLight(light.Light))
                count++;
        return count;
    }

    // Which light the bump pass lights with — "none" when there is none,
    // null for a model without bump-mapped meshes.
    public string? BumpLightName(Node3D root)
    {
        LitModel? model = _models.GetValueOrDefault(root);
        if (model is null || model.Dot3Meshes.Count <= 0)
            return null;
        return model.Selection.BumpLight?.Name ?? "none";
    }

    // What the room slots hold, named and weighted like DescribeLights,
    // all on one line.
    public string DescribeRoomLights()
    {
        System.Text.StringBuilder text = new();
        text.Append("room=").Append(_roomVisibility?.CurrentRoom ?? "none").Append(" held=");
        IReadOnlyList<ActiveLight> held = _rooms.Active;
        if (held.Count == 0)
            text.Append("none");
        for (int i = 0; i < held.Count; i++)
            text.Append(i > 0 ? "," : "").Append(FormattableString.Invariant($"{held[i].Light.Name}@{held[i].Weight:0.00}"));
        return text.ToString();
    }

    // The largest channel of every held room slot's color, summed.
    public float RoomLightStrength()
    {
        float total = 0;
        IReadOnlyList<ActiveLight> held = _rooms.Active;
        for (int i = 0; i < held.Count; i++)
        {
            Vector3 color = _rooms.ColorOf(held[i]);
            total += MathF.Max(MathF.Abs(color.X), MathF.Max(MathF.Abs(color.Y), MathF.Abs(color.Z)));
        }
        return total;
    }

    static void SetRoomColor(int slot, Vector4 color)
    {
        _roomGlobals[slot] = color;
        RenderingServer.GlobalShaderParameterSet(RoomColorParams[slot], color);
    }

    // The largest channel of every room color global, summed.
    public static float RoomGlobalStrength()
    {
        float total = 0;
        foreach (Vector4 value in _roomGlobals)
            total += MathF.Max(MathF.Abs(value.X), MathF.Max(MathF.Abs(value.Y), MathF.Abs(value.Z)));
        return total;
    }

    static string RoomOf(Node node)
    {
        // The nearest room name the walk passes, none past a model root.
        for (Node? owner = node.GetParent(); owner is not null; owner = owner.GetParent())
        {
            // The walk stops at a model root, so a light inside a model never takes a room from
            // outside the model.
            if (owner.HasMeta(ModelRootMeta))
                return null!;
            if (owner.HasMeta(RoomLightsMeta))
                return owner.GetMeta(RoomLightsMeta).AsString();
        }
        return null!;
    }

    static bool IsStatic(Node node)
    {
        for (Node? owner = node.GetParent(); owner is not null; owner = owner.GetParent())
        {
            // A room marker counts as static as well. A model root reached first makes the light
            // non-static, even if a marker lies farther up.
            if (owner.HasMeta(StaticLightsMeta) || owner.HasMeta(RoomLightsMeta))
                return true;
            if (owner.HasMeta(ModelRootMeta))
                return false;
        }
        return false;
    }

    static bool IsPlacedObject(Node node)
    {
        for (Node? owner = node.GetParent(); owner is not null; owner = owner.GetParent())
            if (owner.HasMeta(ModelRootMeta))
                return owner.HasMeta(ObjectLightsMeta);
        return false;
    }

    internal void RemoveLight(ModelLight node)
    {
        _movingLights.Remove(node);
        _moving.Remove(node.Light);
        // A light that was never added, or was already removed, stops here after its moving
        // entries are dropped, so removing it twice is harmless.
        if (!_lights.Remove(node.Light))
            return;
        if (node.Light.RoomLamp || RoomLamps.IsLampCandidate(node.Light))
            RoomLampVersion++;
        _lightState.Remove(node.Light);
        _changedLights.Add(node.Light);
        LightTable.Remove(node.Light);
        if (node.Light.EffectLight)
            EmitterLighting.Remove(node.Light);

        // A gone light drops out of every nearby set, and a model whose
        // selection still holds it is redone.
        foreach (LitModel model in _models.Values)
        {
            model.Nearby.Remove(node.Light);
            // Only a model whose selection holds the gone light needs to be redone. Its nearby set
            // is trimmed in place.
            if (!model.Dirty && Holds(model.Selection, node.Light))
                model.Dirty = true;
        }
    }

    static bool Holds(LightSelection selection, SceneLight light)
    {
        IReadOnlyList<ActiveLight> active = selection.Active;
        for (int i = 0; i < active.Count; i++)
            if (ReferenceEquals(active[i].Light, light))
                return true;
        return false;
    }

    internal void AddMesh(Node3D root, MeshInstance3D mesh)
    {
        if (!_models.TryGetValue(root, out LitModel? model))
            _models[root] = model = new(root, root.GetMeta(ModelRootMeta).AsSingle());
        model.Meshes.Add(mesh);
        // Once set, creature lighting stays on for the model, even if the creature-shaded mesh is
        // removed later.
        if (!model.Selection.TakesCreatureLights
            && MaterialFactory.IsCreatureShaded(mesh.Mesh?.SurfaceGetMaterial(0)))
            model.Selection.TakesCreatureLights = true;
        // A bump-mapped mesh also gets the bump pass's light.
        if (MaterialFactory.IsDot3(mesh.Mesh?.SurfaceGetMaterial(0)))
            model.Dot3Meshes.Add(mesh);
        model.Dirty = true;
    }

    internal void AddCaster(Node3D root, MeshInstance3D mesh, ShadowCaster caster) =>
        _shadows?.AddCaster(root, mesh, caster);

    internal void RemoveCaster(Node3D root, MeshInstance3D mesh) =>
        _shadows?.RemoveCaster(root, mesh);

    internal void RemoveMesh(Node3D root, MeshInstance3D mesh)
    {
        if (!_models.TryGetValue(root, out LitModel? model))
            return;
        model.Meshes.Remove(mesh);
        model.Dot3Meshes.Remove(mesh);
        // The model is dropped together with its last mesh, so its selection and cached values go
        // with it.
        if (model.Meshes.Count == 0)
            _models.Remove(root);
    }

    /// <summary>
    /// Game space uses Z up. For example, Godot (1, 2, 3) becomes game (1, -3, 2).
    /// </summary>
    public static Vector3 ToGame(Godot.Vector3 position) => new(position.X, -position.Z, position.Y);

    sealed class LitModel(Node3D root, float radius)
    {
        public Node3D Root { get; } = root;
        public float Radius { get; } = radius;
        public List<MeshInstance3D> Meshes { get; } = [];

        // The bump-mapped meshes, which also take the bump pass's light.
        public List<MeshInstance3D> Dot3Meshes { get; } = [];

        public LightSelection Selection { get; } = LightSelection.ForObject(ObjectLightCap);

        // ambient, rows A, rows B, weights A, weights B, bump position, bump color
        public Vector4[] Values { get; } = new Vector4[7];

        // The lights this model's selection is searched from, and the
        // center they were gathered around: valid while the membership
        // version has not changed and the model has not moved out of the
        // margin. NearbyCenter starts at NaN and NearbyVersion at -1, so a
        // fresh model's first frame always gathers.
        public List<SceneLight> Nearby { get; } = [];
        public Vector3 NearbyCenter = new(float.NaN);
        public int NearbyVersion = -1;
        public bool Dirty = true;

        public int CutsceneBone = -2;
        /// <summary>
        /// The position starts as NaN so that it never equals a real position on the first
        /// comparison.
        /// </summary>
        public Vector3 Position = new(float.NaN);
    }

    public override void _Process(double delta)
    {
        using Profiler.ScopeHandle __profile = Profiler.Scope("SceneLighting");
        // While paused, the selections and room slots update with a zero step.
        float frameDelta = Paused?.Invoke() == true ? 0 : (float)delta;

        // The moving lights' positions.
        _moved.Clear();
        foreach (ModelLight node in _movingLights)
        {
            Vector3 position = ToGame(node.GlobalPosition);
            // Only a light whose position actually changed is rewritten to the table and reported
            // as moved.
            if (position == node.Light.Position)
                continue;
            node.Light.Position = position;
            _moved.Add(node.Light);
            LightTable.Write(node.Light);
        }

        // A light's color or radius changed; a radius change invalidates
        // every nearby set.
        foreach (SceneLight light in _lights)
        {
            (Vector3 color, float radius) = _lightState[light];
            if (color == light.Color && radius == light.Radius)
                continue;
            if (radius != light.Radius)
                _membership++;
            _lightState[light] = (light.Color, light.Radius);
            // A room lamp's color change only counts when it turns the
            // lamp on or off.
            if (!light.RoomLamp || radius != light.Radius || color != Vector3.Zero != light.HasColor)
                _changedLights.Add(light);
            LightTable.Write(light);
        }

        // A change of the pool's set re-flags every model.
        if (_pool?.Build(_lights) == true)
            foreach (LitModel model in _models.Values)
                model.Dirty = true;

        Vector4 ambient = new(Ambient.X, Ambient.Y, Ambient.Z, 1);
        foreach (LitModel entry in _models.Values)
        {
            if (!entry.Root.Visible)
            {
                // Light changes seen while hidden are not kept, so the model is redone when shown.
                if (_moved.Count > 0 || _changedLights.Count > 0)
                    entry.Dirty = true;
                continue;
            }
            Vector3 position = ModelPosition(entry);

            if (!entry.Dirty && position == entry.Position && entry.Selection.Settled
                && entry.Values[0] == ambient && !MovedLightConcerns(entry) && !ChangedLightConcerns(entry))
                continue;

            entry.Position = position;
            // The nearby set is regathered when a light's radius has changed since it was built,
            // or when the model has left the margin around its center. The negated less-than is
            // true for a NaN center, so a fresh model always gathers on its first frame.
            if (entry.NearbyVersion != _membership
                || !(Vector2.Distance(new(position.X, position.Y), new(entry.NearbyCenter.X, entry.NearbyCenter.Y)) < NearbyMargin))
                FindNearby(entry, position);
            entry.Selection.Update(entry.Nearby, position, entry.Radius, frameDelta);

            // The ambient is compared and stored every frame, so an ambient change alone is enough
            // to rewrite the model's values.
            bool changed = entry.Dirty | Set(entry.Values, 0, ambient);
            PackSlots(entry.Selection, entry.Values, 1, ref changed);

            // The bump pass's light, only on a model with bump-mapped meshes.
            bool bumpChanged = entry.Dot3Meshes.Count > 0 && PackBumpLight(entry.Selection, entry.Values, 5);

            if (!changed && !bumpChanged && !entry.Dirty)
                continue;

            // The dirty flag is read before it is cleared so that both uniform groups are
            // rewritten for a dirty model, even when the packed values happen to match what was
            // stored.
            bool dirty = entry.Dirty;
            entry.Dirty = false;

            if (changed | dirty)
            {
                foreach (MeshInstance3D mesh in entry.Meshes)
                {
                    InstanceUniforms.Set(mesh, AmbientParam, entry.Values[0]);
                    InstanceUniforms.Set(mesh, LightRowsParams[0], entry.Values[1]);
                    InstanceUniforms.Set(mesh, LightRowsParams[1], entry.Values[2]);
                    InstanceUniforms.Set(mesh, LightWeightsParams[0], entry.Values[3]);
                    InstanceUniforms.Set(mesh, LightWeightsParams[1], entry.Values[4]);
                }
            }
            if (bumpChanged | dirty)
            {
                // The per-instance uniforms a bump-mapped mesh reads.
                foreach (MeshInstance3D mesh in entry.Dot3Meshes)
                {
                    InstanceUniforms.Set(mesh, BumpLightPosParam, entry.Values[5]);
                    InstanceUniforms.Set(mesh, BumpLightColorParam, entry.Values[6]);
                }
            }
        }

        _changedLights.Clear();
        LightTable.Flush();

        // The room globals are shared by every viewport, so only the instance that is still
        // registered for its viewport writes them. This stops a replaced instance from overwriting
        // the globals.
        if (UpdatesRooms && OwnsViewport)
        {
            // Without a focus the room slots hold nothing.
            Vector3? focus = Focus?.Invoke();
            if (focus is { } center)
                _rooms.UpdateRooms(_lights, Pool, center, frameDelta);
            else
                _rooms.UpdateRooms(Array.Empty<SceneLight>(), Array.Empty<SceneLight>(), default, frameDelta);
            bool roomChanged = false;
            Pack(_rooms, _roomValues, 0, ref roomChanged);
            if (roomChanged)
                for (int slot = 0; slot < 3; slot++)
                {
                    RenderingServer.GlobalShaderParameterSet(RoomPositionParams[slot], _roomValues[slot * 2]);
                    SetRoomColor(slot, _roomValues[slot * 2 + 1]);
                }
            _shadows?.Update(Pool, focus, frameDelta);
        }
    }

    // A light that moved this frame and is held by the model's selection,
    // or now qualifies for it.
    bool MovedLightConcerns(LitModel model)
    {
        foreach (SceneLight light in _moved)
        {
            if (Holds(model.Selection, light))
                return true;
            if (LightSelection.Qualifies(light, model.Position, model.Radius))
                return true;
        }
        return false;
    }

    bool ChangedLightConcerns(LitModel model)
    {
        foreach (SceneLight light in _changedLights)
            if (model.Selection.ConcernedBy(light, model.Position, model.Radius))
                return true;
        return false;
    }

    void FindNearby(LitModel model, Vector3 position)
    {
        model.Nearby.Clear();
        model.NearbyCenter = position;
        model.NearbyVersion = _membership;
        foreach (SceneLight light in _lights)
            if (IsNearby(light, position, model.Radius))
                model.Nearby.Add(light);
    }

    // Moving lights are always nearby; the rest when their reach comes
    // within the model's size plus the margin on both axes.
    bool IsNearby(SceneLight light, Vector3 center, float modelRadius)
    {
        float margin = 2 * modelRadius + NearbyMargin;
        float reach = LightSelection.ReachRadius(light);
        // A moving light is always counted as nearby, because a nearby set built earlier would not
        // notice the light moving toward the model.
        return _moving.Contains(light)
            || (MathF.Abs(center.X - light.Position.X) - reach < margin
                && MathF.Abs(center.Y - light.Position.Y) - reach < margin);
    }

    static Vector3 ModelPosition(LitModel model) => ModelPosition(model.Root, ref model.CutsceneBone);

    // An animated model's cutscene bone, while it animates, stands for
    // the model's position.
    internal static Vector3 ModelPosition(Node3D root, ref int cutsceneBone)
    {
        if (root is AnimatedModel animated)
        {
            // -2 means the bone has not been looked up yet. A failed lookup stores a negative
            // index, so the lookup runs only once.
            if (cutsceneBone == -2)
                cutsceneBone = animated.FindBone("cutscenedummy");
            if (cutsceneBone >= 0 && animated.Animates(cutsceneBone))
                return ToGame(animated.Skeleton.GlobalTransform * animated.Skeleton.GetBoneGlobalPose(cutsceneBone).Origin);
        }
        return ToGame(root.GlobalPosition);
    }

    // The selection's table rows and weights, eight slots in two rows of
    // four each; a slot without a tabled light is zero.
    static void PackSlots(LightSelection selection, Vector4[] values, int offset, ref bool changed)
    {
        IReadOnlyList<ActiveLight> active = selection.Active;
        Span<float> rows = stackalloc float[8];
        Span<float> weights = stackalloc float[8];
        for (int slot = 0; slot < 8; slot++)
        {
            // A held light that has no table row gets row 0 with weight 0, so the shader adds
            // nothing for that slot. The packing always fills all eight slots, whatever the cap.
            int row = slot < active.Count ? LightTable.RowOf(active[slot].Light) : -1;
            rows[slot] = row >= 0 ? row : 0;
            weights[slot] = row >= 0 ? active[slot].Weight : 0;
        }
        changed |= Set(values, offset, new Vector4(rows[0], rows[1], rows[2], rows[3]));
        changed |= Set(values, offset + 1, new Vector4(rows[4], rows[5], rows[6], rows[7]));
        changed |= Set(values, offset + 2, new Vector4(weights[0], weights[1], weights[2], weights[3]));
        changed |= Set(values, offset + 3, new Vector4(weights[4], weights[5], weights[6], weights[7]));
    }

    // The three room slots, each a position with its attenuation and a
    // weighted color with its ambient-only flag.
    static void Pack(LightSelection selection, Vector4[] values, int offset, ref bool changed)
    {
        IReadOnlyList<ActiveLight> active = selection.Active;
        for (int slot = 0; slot < 3; slot++)
        {
            Vector4 position = default;
            Vector4 color = default;
            if (slot < active.Count)
            {
                SceneLight light = active[slot].Light;
                Godot.Vector3 place = GameSpace.ToGodot(light.Position);
                Vector3 weighted = selection.ColorOf(active[slot]);
                position = new(place.X, place.Y, place.Z, light.QuadraticAttenuation);
                // The alpha is 1 for an ambient-only light and 0 otherwise. An empty slot is all
                // zeros, including its color.
                color = new(weighted.X, weighted.Y, weighted.Z, light.AmbientOnly ? 1 : 0);
            }
            changed |= Set(values, offset + slot * 2, position);
            changed |= Set(values, offset + slot * 2 + 1, color);
        }
    }

    // The bump pass's light: its position with its attenuation, and its
    // color with its slot in the selection (1 when it holds none).
    static bool PackBumpLight(LightSelection selection, Vector4[] values, int offset)
    {
        Vector4 position = default;
        Vector4 color = default;
        if (selection.BumpLight is { } light)
        {
            Godot.Vector3 place = GameSpace.ToGodot(light.Position);
            position = new(place.X, place.Y, place.Z, light.QuadraticAttenuation);
            int slot = selection.BumpLightSlot;
            // The alpha of the bump color carries 2+slot when the bump light is also one of the
            // selection's slots, and 1 when it is not. A model with no bump light gets zero for
            // both vectors.
            color = new(light.Color.X, light.Color.Y, light.Color.Z, slot >= 0 ? 2 + slot : 1);
        }
        bool changed = Set(values, offset, position);
        return Set(values, offset + 1, color) | changed;
    }

    /// <summary>
    /// This returns true only when the stored value actually changed, which is what lets the
    /// uniform writes be skipped.
    /// </summary>
    static bool Set(Vector4[] values, int index, Vector4 value)
    {
        if (values[index] == value)
            return false;
        values[index] = value;
        return true;
    }
}
