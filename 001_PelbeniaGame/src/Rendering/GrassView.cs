using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Scene;
using Pelbenia.Core.World;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Godot;
using NVector2 = System.Numerics.Vector2;
using NVector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

// builds the grass around the player. One ArrayMesh per (room, lightmap) segment, each blade a quad of
// its own so it carries its own lightmap UVs. Building can allocate well over a megabyte of vertex data,
// so once the frame's budget is spent far patches wait for later frames; near ones are never deferred.
public partial class GrassView : Node3D {
    const int MinCapacity = 16;
    // Building a patch meshes hundreds of blades (>2 ms even pooled) and a new lightmap
    // material makes a shader (~5 ms, once per lightmap). Spending that the frame it comes into the area
    // is what made entering a room hitch; at later frames the patches further out fade in while they are
    // still past the near fade, so the delay is not visible.
    const long FarBuildBudgetMs = 3;
    internal static readonly StringName FadeParam = "pelbenia_grass_fade";

    // non-obvious: the shader is built per blade rule, not per lightmap, and every lightmap's material
    // instance shares it. Godot builds one shader variant per uniform-array length in a shader, so
    // keeping one Shader per lightmap would cost ~700 variants (~1.1 s of graphics setup on the
    // load screen, `diag` showing `mat_shader:90 wait=~1.0s`); one per rule is enough because the only
    // uniform that differs is a sampler.
    static readonly Dictionary<GrassBladeRule, Shader> Shaders = new();

    // distance per patch, the list is per area so ~800 iterations on edin01_wrln03
    PatchState[] _patches = Array.Empty<PatchState>();
    IReadOnlyList<Node3D> _roomNodes = Array.Empty<Node3D>();
    public float ReachSquared { get; set; } = 900;
    readonly Dictionary<int, Stack<Piece>> _pool = new();
    readonly List<Piece> _allPieces = new();
    readonly Dictionary<string, ShaderMaterial> _materials = new();
    bool[] _roomDrawn = Array.Empty<bool>();
    bool _enabled = true;
    bool _usable = true;
    GrassField _field = null!;
    GameWorld _world = null!;
    TextureCache _textures = null!;
    Texture2D? _grassTexture;
    bool _snap;

    // for tests/diag: the shader per blade rule, which lightmap-backed areas share after projection
    internal static int SharedShaderCount => Shaders.Count;
    public int BuiltPatches { get; private set; }
    public int BuiltBlades { get; private set; }
    // wind cost shows up as vertex uploads per swayed blade
    public int SwayedBlades { get; private set; }
    public bool Enabled { get => _enabled; set {
        if (_enabled == value) { return; }
        _enabled = value;
        // Turning grass off returns every piece to the pool. The meshes stay allocated, so turning
        // it on again rebuilds the patches from pooled pieces.
        if (!value) { FreeAll(); }
    } }

    // Snap blades onto the mesh under them within twenty metres. The authored heights hover above
    // ground that does not exist in the scene (edin01_wrln03 for one has no mesh under it), so without
    // this the still blades cover their shadows.
    public bool SnapToGround { get => _snap; set {
        if (_snap == value) { return; }
        _snap = value;
        // Snapping changes the positions baked into every built piece, so everything is freed and
        // the next pass rebuilds it with the new setting.
        FreeAll();
    } }

    public void Initialize(GrassField field, IReadOnlyList<Node3D> roomNodes, GameWorld world, TextureCache textures) {
        ProcessMode = ProcessModeEnum.Always;
        _field = field;
        _roomNodes = roomNodes;
        _world = world;
        _textures = textures;
        _roomDrawn = new bool[roomNodes.Count];
        _patches = new PatchState[field.Patches.Count];
        for (var i = 0; i < _patches.Length; i++) {
            var centre = field.Patches[i].Centre;
            _patches[i] = new PatchState {
                Patch = field.Patches[i],
                GodotCentre = GameSpace.RootRotation * new Vector3(centre.X, centre.Y, centre.Z),
            };
        }
        // Without the texture the material leaves albedo_tex at its default. Building does not
        // stop.
        _grassTexture = textures.Get(field.Settings.Texture)?.Texture;
    }
    public override void _ExitTree() {
        foreach (var piece in _allPieces) { piece.Mesh.Dispose(); }
        _allPieces.Clear();
        _pool.Clear();
        foreach (var material in _materials.Values) { material.Dispose(); }
        _materials.Clear();
        // Emptying _patches makes _Process, Prebuild and Sway return early if they are called
        // after the node has left the tree.
        _patches = Array.Empty<PatchState>();
    }
    public override void _Process(double delta) {
        if (!_enabled || !_usable || _patches.Length == 0) { return; }
        using var timing = Profiler.Scope("Grass");
        if (CameraPosition(out _) is { } camera) {
            BuildPass(camera);
        }
    }

    void BuildPass(NVector3 camera) {
        // built patches whose room is hidden keep their meshes and only stop drawing: a gate swing is a
        // near-origin toggle over and over in some areas and freeing there would rebuild the same grass.
        for (var i = 0; i < _roomNodes.Count; i++) {
            _roomDrawn[i] = _roomNodes[i] is { Visible: true };
        }
        var builtPatches = 0;
        var builtBlades = 0;
        // Ticks of Stopwatch.Frequency per second times 3 / 1000 gives the 3 ms deadline, e.g.
        // 10,000,000 * 3 / 1000 = 30,000 ticks. It is taken once per pass, so time spent on near
        // patches also counts against the budget for far ones.
        var deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * FarBuildBudgetMs / 1000;
        // past the budget only patches 30 m or more away wait, so the ones the player can reach this
        // second are always built.
        for (var i = 0; i < _patches.Length; i++) {
            var state = _patches[i];
            // Distance is stored on the state even for patches out of reach, because Sway uses it
            // to pick the patches within 15 m without measuring them again.
            var distance = state.DistanceSquared = state.Patch.DistanceSquared(camera);
            if (distance < ReachSquared) {
                if (state.Pieces is null) {
                    // Near patches (under 30 m, so distance under 900 squared) are built even
                    // after the deadline has passed. The budget only defers patches from 30 m out
                    // to reach, which with the default ReachSquared of 900 is none.
                    if (distance >= 30 * 30 && Stopwatch.GetTimestamp() > deadline) { continue; }
                    Build(state);
                }
                // Build may have turned the view off after a vertex format failure. In that case
                // state.Pieces is still null, so the pass stops here before it reads them.
                if (!_usable) { return; }
                builtPatches++;
                builtBlades += state.Patch.Blades;
                var shown = _roomDrawn[state.Patch.Room];
                var fade = GrassField.Fade(distance, ReachSquared);
                foreach (var piece in state.Pieces!) {
                    piece.Show(shown);
                    // only changes above 1/1024 reach the instance uniform, so a slowly moving camera
                    // does not re-upload it every frame.
                    if (MathF.Abs(piece.Fade - fade) > 1f / 1024) {
                        piece.Fade = fade;
                        InstanceUniforms.Set(piece.Instance, FadeParam, fade);
                    }
                }
                // Sway reads Shown, so blades in hidden rooms are never moved or uploaded.
                state.Shown = shown;
            } else if (state.Pieces is not null) {
                Free(state);
            }
        }
        BuiltPatches = builtPatches;
        BuiltBlades = builtBlades;
    }

    // Runs one build pass from the given point, e.g. on area arrival before the fade-in, and returns
    // the number of patches in reach.
    public int Prebuild(NVector3 from) {
        if (!_enabled || !_usable || _patches.Length == 0) { return 0; }
        BuildPass(from);
        return BuiltPatches;
    }

    // Every frame: test each built, shown patch within 15 m against the camera frustum and move and
    // re-upload the blades of the ones that pass; `active` tells the sway whether a wind source is near.
    public void Sway(float dt, Pelbenia.Core.Formats.Mdl.WindField? wind) {
        SwayedBlades = 0;
        if (!_enabled || !_usable || wind is null || _world.IsPaused || _patches.Length == 0) { return; }
        using var timing = Profiler.Scope("Grass.Sway");
        if (CameraPosition(out var camera) is null || camera is null) { return; }
        Span<Plane> frustum = stackalloc Plane[6];
        Frustum(camera, frustum);
        var quadSize = _field.Settings.QuadSize;
        var swayed = 0;
        for (var i = 0; i < _patches.Length; i++) {
            var state = _patches[i];
            if (state.Pieces is null || !state.Shown || state.DistanceSquared >= 15 * 15) { continue; }
            if (!InFrustum(frustum, state.GodotCentre, state.Patch.Radius)) { continue; }
            // The search radius is widened by two quads so wind sources just outside the patch
            // still reach the blade tips.
            var active = wind.SourcesNear(state.Patch.Centre, state.Patch.Radius + 2 * quadSize);
            foreach (var piece in state.Pieces) {
                GrassField.Sway(piece.Positions, piece.Blades, quadSize, dt, wind, active);
                using (Profiler.Scope("Grass.Upload")) {
                    // Only the position region is re-uploaded, because sway moves vertices but
                    // leaves normals and UVs alone. The 4 vertices per blade match the layout from
                    // Take.
                    RenderingServer.MeshSurfaceUpdateVertexRegion(piece.Mesh.GetRid(), 0, 0, MemoryMarshal.AsBytes<NVector3>(piece.Positions.AsSpan(0, piece.Blades * 4)));
                }
                swayed += piece.Blades;
            }
        }
        SwayedBlades = swayed;
    }

    // clip planes of projection * inverse view, once per frame
    // the viewport's active camera and where it stands in game space; null without one.
    NVector3? CameraPosition(out Camera3D? camera) {
        camera = GetViewport()?.GetCamera3D();
        return camera is null ? null : SceneLighting.ToGame(camera.GlobalPosition);
    }

    static void Frustum(Camera3D camera, Span<Plane> planes) {
        // Rows of projection * view give the clip planes in world space: w+x >= 0 is inside the
        // left plane, w-x >= 0 inside the right, and so on for y and z (Gribb-Hartmann
        // extraction). The order of the six planes is not used by InFrustum.
        var projection = camera.GetCameraProjection() * new Projection(camera.GlobalTransform.AffineInverse());
        Vector4 Row(int i) => new(projection.X[i], projection.Y[i], projection.Z[i], projection.W[i]);
        var x = Row(0); var y = Row(1); var z = Row(2); var w = Row(3);
        planes[0] = PlaneOf(w + x); // left
        planes[1] = PlaneOf(w - x); // right
        planes[2] = PlaneOf(w + y); // bottom
        planes[3] = PlaneOf(w - y); // top
        planes[4] = PlaneOf(w + z); // near
        planes[5] = PlaneOf(w - z); // far
    }
    static Plane PlaneOf(Vector4 p) {
        var n = new Vector3(p.X, p.Y, p.Z);
        var length = n.Length();
        // A degenerate row with a zero normal gets a plane whose D is float.MinValue, so every
        // point tests as inside and that plane never culls.
        return length > 0 ? new Plane(n / length, -p.W / length) : new Plane(Vector3.Up, float.MinValue);
    }
    static bool InFrustum(ReadOnlySpan<Plane> planes, Vector3 centre, float radius) {
        foreach (var plane in planes) {
            // Sphere test: the patch is culled only when its whole radius lies behind one plane. A
            // patch that straddles a plane is kept, so a few off-screen patches may still sway.
            if (plane.Normal.Dot(centre) - plane.D < -radius) { return false; }
        }
        return true;
    }

    void Build(PatchState state) {
        var patch = state.Patch;
        var pieces = new Piece[patch.Segments.Count];
        for (var i = 0; i < pieces.Length; i++) {
            var segment = patch.Segments[i];
            var piece = Take(segment.Blades);
            if (piece is null) {
                // the vertex format check failed: stop drawing grass for the rest of the session
                // instead of retrying every frame.
                _usable = false;
                // Pieces taken earlier for this patch go back to the pool so they are not left
                // drawn-less and unreachable. The patch keeps Pieces null.
                for (var j = 0; j < i; j++) { Return(pieces[j]); }
                return;
            }
            Fill(piece, segment);
            piece.Instance.MaterialOverride = MaterialFor(segment.Lightmap);
            // box around the patch plus a quad of margin, the snap range and the blade height
            var quadSize = _field.Settings.QuadSize;
            var height = _snap ? 20f : 0;
            // The custom AABB replaces the bounds taken from the buffers. Sway moves vertices
            // every frame and snapping may lower them by up to 20 m, so culling needs room for
            // both. The margin is quadSize + 2 sideways, and from 0.1 + snap below to 1.2 *
            // quadSize + 0.1 + snap above.
            var min = patch.BoxMin - new NVector3(quadSize + 2, quadSize + 2, 0.1f + height);
            var max = patch.BoxMax + new NVector3(quadSize + 2, quadSize + 2, 1.2f * quadSize + 0.1f + height);
            piece.Instance.CustomAabb = new Aabb(new Vector3(min.X, min.Y, min.Z), new Vector3(max.X - min.X, max.Y - min.Y, max.Z - min.Z));
            // Forces BuildPass to send the first fade for a fresh or reused piece, since a pooled
            // piece still holds the last fade it sent.
            piece.Fade = -1;
            pieces[i] = piece;
        }
        state.Pieces = pieces;
        state.Shown = false;
    }

    void Free(PatchState state) {
        foreach (var piece in state.Pieces!) { Return(piece); }
        state.Pieces = null;
        state.Shown = false;
    }

    // returns every built patch to the pool; the next pass rebuilds what is in reach
    void FreeAll() {
        foreach (var state in _patches) {
            if (state.Pieces is not null) { Free(state); }
        }
        BuiltBlades = SwayedBlades = BuiltPatches = 0;
    }

    void Return(Piece piece) {
        // Pooled pieces stay children of this node and are only hidden. They are disposed only in
        // _ExitTree through _allPieces.
        piece.Show(false);
        if (!_pool.TryGetValue(piece.Capacity, out var pool)) { _pool[piece.Capacity] = pool = new(); }
        pool.Push(piece);
    }

    // Reuse instead of allocating: vertex and index buffers of ~40 (room, lightmap) segments are hundreds
    // of kilobytes per build and the player builds them many times per session as they walk between areas.
    void Fill(Piece piece, GrassSegment segment) {
        var settings = _field.Settings;
        var firstBlade = 0;
        foreach (var face in segment.Faces) {
            var index = firstBlade * 4;
            var count = face.Blades * 4;
            GrassField.Generate(face, settings,
                piece.Positions.AsSpan(index, count), piece.Uvs.AsSpan(index, count), piece.LightmapUvs.AsSpan(index, count));
            // lift each blade onto the ground under it
            if (_snap) { _field.Ground?.Snap(piece.Positions.AsSpan(index, count), face.Blades); }
            var normal = face.Normal;
            // Maps -1..1 to 0..255, e.g. 0 becomes round(127.5) = 128 and 1 becomes 255. The clamp
            // keeps out-of-range components from wrapping. Alpha is 0xFF. The shader undoes this
            // with COLOR.rgb * 2 - 1.
            static uint Pack(float component) => (uint)Math.Clamp((int)MathF.Round((component * 0.5f + 0.5f) * 255), 0, 255);
            var normalWord = Pack(normal.X) | Pack(normal.Y) << 8 | Pack(normal.Z) << 16 | 0xFFu << 24;
            for (var v = index; v < index + count; v++) {
                piece.Attributes[v] = new Attribute { Normal = normalWord, U = piece.Uvs[v].X, V = piece.Uvs[v].Y, U2 = piece.LightmapUvs[v].X, V2 = piece.LightmapUvs[v].Y };
            }
            firstBlade += face.Blades;
        }
        // positions go up as 12-byte vertices, the rest as 20-byte attributes (both checked in Take)
        var vertices = firstBlade * 4;
        var prepared = piece.Capacity * 4;
        // Zeroing runs to the full capacity, not just to the previous fill. It covers everything
        // past the new end, whatever the piece held before.
        if (vertices < prepared) {
            // a pooled piece may hold more quads than this segment: collapse the unused ones so they
            // draw nothing instead of changing the index buffer.
            Array.Clear(piece.Positions, vertices, prepared - vertices);
        }
        // the quads a previous fill used past the new end are collapsed too, so upload over them as well.
        var uploaded = Math.Max(vertices, piece.Blades * 4);
        piece.Blades = firstBlade;
        var rid = piece.Mesh.GetRid();
        if (uploaded > 0) {
            RenderingServer.MeshSurfaceUpdateVertexRegion(rid, 0, 0, MemoryMarshal.AsBytes<NVector3>(piece.Positions.AsSpan(0, uploaded)));
            if (vertices > 0) { RenderingServer.MeshSurfaceUpdateAttributeRegion(rid, 0, 0, MemoryMarshal.AsBytes<Attribute>(piece.Attributes.AsSpan(0, vertices))); }
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct Attribute {
        public uint Normal; // goes to COLOR; the immediate-light rule reads it as the normal
        public float U, V, U2, V2;
    }

    sealed class Piece {
        public required MeshInstance3D Instance;
        public required ArrayMesh Mesh;
        public required int Capacity;
        public required NVector3[] Positions;
        public required NVector2[] Uvs, LightmapUvs;
        public required Attribute[] Attributes;
        public int Blades;
        public bool Shown;
        // last fade sent to the instance uniform; -1 forces the first upload
        public float Fade = -1;
        public void Show(bool shown) { if (Shown != shown) { Shown = shown; Instance.Visible = shown; } }
    }

    sealed class PatchState {
        public required GrassPatch Patch;
        public required Vector3 GodotCentre;
        public Piece[]? Pieces;
        public bool Shown;
        public float DistanceSquared = float.MaxValue;
    }

    // Pieces come in power-of-two capacities from MinCapacity up, so a freed one can serve any segment
    // that fits it.
    Piece? Take(int blades) {
        var capacity = MinCapacity;
        // Capacity is the smallest power of two from 16 up that holds the blades, e.g. 100 blades
        // need a 128-blade piece. A segment with 0 blades still takes a 16-blade piece.
        while (capacity < blades) { capacity *= 2; }
        if (_pool.TryGetValue(capacity, out var free) && free.Count > 0) { return free.Pop(); }
        using var _ = Profiler.Scope("Grass.NewPiece");
        var vertices = capacity * 4;
        var triangles = new int[capacity * 6];
        for (var blade = 0; blade < capacity; blade++) {
            var first = blade * 4;
            var i = blade * 6;
            // Each blade is the quad first..first+3 split into the triangles (0,1,2) and (0,2,3).
            // The index buffer never changes after this, which is why Fill collapses unused quads
            // rather than shortening it.
            triangles[i + 0] = first; triangles[i + 1] = first + 1; triangles[i + 2] = first + 2;
            triangles[i + 3] = first; triangles[i + 4] = first + 2; triangles[i + 5] = first + 3;
        }
        // VERTEX, COLOR, UV, UV2 and the index: the normal travels packed in COLOR (see Fill). Dynamic
        // update so the vertex and attribute regions can be rewritten when the piece is refilled or swayed.
        var mesh = new ArrayMesh();
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = new Vector3[vertices];
        arrays[(int)Mesh.ArrayType.Color] = new Color[vertices];
        arrays[(int)Mesh.ArrayType.TexUV] = new Vector2[vertices];
        arrays[(int)Mesh.ArrayType.TexUV2] = new Vector2[vertices];
        arrays[(int)Mesh.ArrayType.Index] = triangles;
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, flags: Mesh.ArrayFormat.FlagUseDynamicUpdate);
        arrays.Dispose();
        // the arrays grow with capacity, not with the number of areas entered
        var format = mesh.SurfaceGetFormat(0);
        var stride = (int)RenderingServer.MeshSurfaceGetFormatVertexStride((RenderingServer.ArrayFormat)format, vertices);
        var attributeStride = (int)RenderingServer.MeshSurfaceGetFormatAttributeStride((RenderingServer.ArrayFormat)format, vertices);
        var colorOffset = (int)RenderingServer.MeshSurfaceGetFormatOffset((RenderingServer.ArrayFormat)format, vertices, (int)Mesh.ArrayType.Color);
        var tex0 = (int)RenderingServer.MeshSurfaceGetFormatOffset((RenderingServer.ArrayFormat)format, vertices, (int)Mesh.ArrayType.TexUV);
        var tex1 = (int)RenderingServer.MeshSurfaceGetFormatOffset((RenderingServer.ArrayFormat)format, vertices, (int)Mesh.ArrayType.TexUV2);
        // Fill and Sway upload raw NVector3 and Attribute bytes straight into the buffers. So the
        // layout must be 12-byte positions, plus a 20-byte attribute block with the colour at 0,
        // UV at 4 and UV2 at 12. This matches the Attribute struct packed to 1 byte. Anything else
        // returns null, and Build then turns grass off for the session.
        if (stride != 12 || attributeStride != 20 || colorOffset != 0 || tex0 != 4 || tex1 != 12) {
            GD.PushError($"GrassView: unexpected vertex format (vertex stride {stride}, attribute stride {attributeStride}, colour {colorOffset}, uv {tex0}, uv2 {tex1}): no grass drawn");
            mesh.Dispose();
            return null;
        }
        var instance = new MeshInstance3D {
            Name = $"GrassPiece{_allPieces.Count}", Mesh = mesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
        };
        // visual layer 20
        instance.Layers |= 1u << 19;
        AddChild(instance);
        var piece = new Piece { Instance = instance, Mesh = mesh, Capacity = capacity, Positions = new NVector3[vertices],
            Uvs = new NVector2[vertices], LightmapUvs = new NVector2[vertices], Attributes = new Attribute[vertices] };
        _allPieces.Add(piece);
        return piece;
    }

    // lightmapped areas share one shader per blade rule; each lightmap gets its own ShaderMaterial only
    // for its sampler.
    ShaderMaterial MaterialFor(string? lightmap) {
        // Areas without a lightmap share the material under an empty key. A lightmap name is never
        // null, so the two cannot collide through null.
        var key = lightmap ?? "";
        if (_materials.TryGetValue(key, out var material)) { return material; }
        var lightmapped = lightmap is not null;
        var settings = _field.Settings;
        var rule = settings.BladeRule(lightmapped);
        var shader = ShaderFor(rule);
        material = new ShaderMaterial {
            Shader = shader,
            RenderPriority = -2,
        };
        if (_grassTexture is not null) {
            material.SetShaderParameter("albedo_tex", _grassTexture);
        }
        if (lightmapped) {
            var texture = _textures.Get(lightmap!);
            if (texture?.Texture is { } image) { material.SetShaderParameter("lightmap_tex", image); }
        }
        // the lit rule lights the blades itself from the room lights with the authored ambient and diffuse
        if (rule == GrassBladeRule.Lit) {
            material.SetShaderParameter("mat_ambient", new Vector3(settings.Ambient.X, settings.Ambient.Y, settings.Ambient.Z));
            material.SetShaderParameter("mat_diffuse", new Vector3(settings.Diffuse.X, settings.Diffuse.Y, settings.Diffuse.Z));
        }
        if (settings.Emissive is { } e) { material.SetShaderParameter("grass_emissive", new Vector3(e.X, e.Y, e.Z)); }
        // Materials are cached per lightmap name for the node's lifetime and disposed only in
        // _ExitTree.
        return _materials[key] = material;
    }

    internal static Shader ShaderNamed(string rule) => ShaderFor(Enum.Parse<GrassBladeRule>(rule));

    // one shader per blade rule, cached for the session; the rule-specific fragment lines come from GrassShading.
    static Shader ShaderFor(GrassBladeRule rule) {
        if (Shaders.TryGetValue(rule, out var shader)) { return shader; }
        using var _ = Profiler.Scope("Mat.Shader");
        if (GrassShading.UsesEmissive(rule)) { ForceSightDrawing.EnsureGlobals(); }
        return Shaders[rule] = PipelineShaders.Register(new Shader { Code = ShaderCode(rule) }, $"grass:{rule}");
    }

    static string ShaderCode(GrassBladeRule rule) {
        var lightmapped = GrassShading.Lightmapped(rule);
        var immediate = rule == GrassBladeRule.Lit;
        var code = new StringBuilder();
        code.AppendLine("shader_type spatial;");
        // ambient_light_disabled: the colour goes out through EMISSION, with ALBEDO set to white,
        // so engine ambient would only add on top of it.
        code.AppendLine("render_mode ambient_light_disabled, cull_disabled, depth_draw_always, blend_mix;");
        // cull_disabled: the quads are double sided.
        code.AppendLine(MaterialFactory.Sampler2D("albedo_tex", TextureWrap.Clamp));
        if (lightmapped) { code.AppendLine(MaterialFactory.Sampler2D("lightmap_tex", TextureWrap.Clamp)); }
        // Each MeshInstance3D sets this through InstanceUniforms, so pieces that share one
        // material can still fade apart.
        code.AppendLine($"instance uniform float {FadeParam} = 1.0;");
        if (GrassShading.UsesEmissive(rule)) {
            code.AppendLine("uniform vec3 grass_emissive = vec3(0.0);");
            code.AppendLine(ForceSightDrawing.Uniform);
        }
        // the immediate fallback multiplies its own receive terms (mat_ambient/mat_diffuse)
        if (immediate) {
            code.AppendLine("uniform vec3 mat_ambient = vec3(0.0);");
            code.AppendLine("uniform vec3 mat_diffuse = vec3(0.0);");
            for (var i = 0; i < 3; i++) {
                code.AppendLine($"global uniform vec4 {SceneLighting.RoomPositionParams[i]};\nglobal uniform vec4 {SceneLighting.RoomColorParams[i]};");
            }
            code.AppendLine("varying vec3 lit;");
        }
        // the shared single-light shadow globals
        foreach (var global in new[] { SceneShadows.ShadowParam, SceneShadows.LightParam, SceneShadows.DiscParam }) {
            code.AppendLine($"global uniform vec4 {global};");
        }
        code.AppendLine("varying vec3 world_pos;");
        code.AppendLine("varying vec3 frag_rgb;");
        code.AppendLine("varying float frag_fog;");
        code.AppendLine(SceneFog.Code);
        if (immediate) {
            // per-light term: ambient lights (alpha > 0.5) add colour * mat_ambient, the others
            // colour * mat_diffuse * max(N.L, 0), both scaled by 1 / (1 + w * d^2).
            code.AppendLine("vec3 light_term(vec3 P, vec3 N, vec4 lp, vec4 lc) {\r\n" +
                "    vec3 d = lp.xyz - P;\r\n    float d2 = dot(d, d);\r\n    float att = 1.0 / (1.0 + lp.w * d2);\r\n    if (lc.a > 0.5)\r\n" +
                "        return att * lc.rgb * mat_ambient;\r\n    return att * lc.rgb * mat_diffuse * max(dot(N, d * inversesqrt(max(d2, 1e-8))), 0.0);\r\n}");
        }
        code.AppendLine("void vertex() {");
        code.AppendLine("    vec3 P = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;");
        code.AppendLine("    world_pos = P;");
        // the normal comes packed in COLOR (component * 0.5 + 0.5, see Fill)
        if (immediate) {
            // The normal is decoded from COLOR and lit per vertex from the three room lights, then
            // passed to the fragment stage through `lit`.
            code.AppendLine("    vec3 N = normalize(MODEL_NORMAL_MATRIX * (COLOR.rgb * 2.0 - 1.0));");
            code.AppendLine("    vec3 sum = vec3(0.0);");
            for (var i = 0; i < 3; i++) {
                code.AppendLine($"    sum += light_term(P, N, {SceneLighting.RoomPositionParams[i]}, {SceneLighting.RoomColorParams[i]});");
            }
            code.AppendLine("    lit = clamp(sum, 0.0, 1.0);");
        }
        code.AppendLine("}");
        code.AppendLine("void fragment() {");
        code.AppendLine("    vec4 tex = texture(albedo_tex, UV);");
        foreach (var line in GrassShading.FragmentLines(rule, FadeParam, ForceSightDrawing.OnExpression)) { code.AppendLine(line); }
        // The invariant culture keeps the cut-off written as 0.4 in shader code even where the
        // locale writes decimal commas.
        code.AppendLine($"    if (a <= {0.4f.ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture)}) discard;");
        code.AppendLine("    float fog_f = fog_factor(-VERTEX.z, CAMERA_VISIBLE_LAYERS);");
        code.AppendLine("    frag_rgb = rgb;");
        code.AppendLine("    frag_fog = fog_f;");
        code.AppendLine("    ALBEDO = vec3(1.0);");
        code.AppendLine("    METALLIC = 0.0;");
        code.AppendLine("    SPECULAR = 0.0;");
        code.AppendLine("    ROUGHNESS = 1.0;");
        code.AppendLine("    EMISSION = fog_mix(rgb, fog_f);");
        code.AppendLine("    ALPHA = a;");
        code.AppendLine("}");
        code.AppendLine(MaterialFactory.ShadowLightCode("true"));
        return code.ToString();
    }

    public string Describe() =>
        $"grass {(_enabled ? "on" : "off")} to {MathF.Sqrt(ReachSquared):0} m: {_field.Patches.Count} patches ({_field.Blades} blades) in the area, {BuiltPatches} built ({BuiltBlades} blades), {SwayedBlades} blades swaying, {_allPieces.Count} pooled pieces";
}
