/*
 * Simulates and draws one MDL particle emitter as a Godot MultiMesh node. Create picks the mesh
 * from the emitter's data: a quad MultiMesh with up to 512 instances (one for Single), or a
 * single-instance ribbon mesh for linked and lightning emitters. It also fetches shader materials
 * from a dictionary held per texture cache, keyed by texture, shader source, render order and
 * atlas grid. Shaders are shared through a static dictionary keyed by their generated source. Each
 * frame, GroupProcess (run by the node's group or by its own _Process) either enrols the node with
 * EmitterPass or calls PassUpdate. PassUpdate advances the animation clock, steps the simulation
 * through Update (age, tail, spin, move, spawn) and then draws or hides. Particles are recycled
 * through a free stack, and chunk models are handed back when particles die, are cleared or the
 * node leaves the tree.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Scene;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>One MDL emitter drawn as a MultiMesh of unshaded textured quads, or as a ribbon strip for
/// linked and lightning emitters.</summary>
public partial class EmitterNode : MultiMeshInstance3D
{
    /// <summary>
    /// Instance capacity of the quad MultiMesh for every non-Single emitter; Single emitters get
    /// exactly one instance.
    /// </summary>
    const int MaxParticles = 512;
    public const float SizeScale = 1.0f; // metres per engine sprite unit

    MdlEmitter _emitter = null!;
    EmitterRender _render;
    /// <summary>
    /// Mode flags set once in Create, from the Update name prefix and from bits of the emitter's
    /// Flags.
    /// </summary>
    bool _explosion, _fountain, _single, _p2p, _bezier, _inherit, _bounce, _splat, _wind;
    bool _inheritVelocity, _chunk, _collides;
    Godot.Node3D? _owner;
    EmitterAnchor _anchor;
    Vector3 _anchorModel;  // where the anchored node stands in the model's own frame
    Vector3 _anchorEmitter; // …and the emitter's world position then
    bool _thresholdReturn;
    EmitterAxes _lastAxes;
    bool _hasLastAxes;
    Vector3 _shift;         // this step's inherited displacement
    bool _detonateLatch;
    DistanceSpawn _distance;
    LifeCurves _curves;
    bool _curvesValid;
    bool _driven;           // sampled at the times Drive gives rather than by its own clock
    float _animationLoop;   // seconds after which the animation time wraps; 0 for none
    FountainBirth _birth;
    double _frameClock;     // EmitterClock's accumulator for the frame rate
    int _frameTicks;        // ticks passed this frame
    bool _motionBlur;
    bool _detonated;

    /// <summary>
    /// Appended to soft variants: rebuilds the scene's view-space depth from the depth texture and
    /// fades alpha linearly over 0.5 units in front of it, so a fragment 0.25 in front of the scene
    /// gets (0.25 / 0.5) = 0.5 of its alpha.
    /// </summary>
    const string SoftCode = "uniform sampler2D depth_tex : hint_depth_texture, filter_nearest;\r\n" +
        "float soft_fade(vec2 screen_uv, float frag_depth, mat4 inv_projection) {\r\n" +
        "    float d = texture(depth_tex, screen_uv).r;\r\n" +
        "    vec4 view = inv_projection * vec4(screen_uv * 2.0 - 1.0, d, 1.0);\r\n" +
        "    float scene_depth = -view.z / view.w;\r\n" +
        "    return clamp((scene_depth - frag_depth) / 0.5, 0.0, 1.0);\r\n" +
        "}";

    /// <summary>
    /// Lazily built and shared by every emitter through MissingTexture, under MissingTextureLock.
    /// </summary>
    static Texture2D? _missingTexture;

    /// <summary>This node's shader materials, shared with every other emitter drawn from the same
    /// texture cache: the cache's own dictionary.</summary>
    Dictionary<(Texture2D texture, string code, int order, Godot.Vector2 grid), ShaderMaterial>? _materials;
    GroupUpdater? _group;
    bool _hiddenByConsole;
    /// <summary>
    /// _lastDrawFrame and _lastParticles are written by NoteDrawn and read by DrawingNow and
    /// LastParticles.
    /// </summary>
    ulong _lastDrawFrame;
    int _lastParticles;
    ChunkModels? _chunkOwner;

    static Viewport? _cameraViewport;
    static ulong _cameraFrame;
    static EmitterAxes _cameraAxes;

    ShaderMaterial? _ownMaterial;
    ShaderMaterial? _twoSidedMaterial;
    ShaderMaterial? _appliedMaterial;
    bool _lighten;
    ulong _sceneId;
    ulong _instanceId;
    ulong _ownerId;
    static bool _resolverHooked;
    const float OrderStep = 0.001f;
    float _sortingOffset;
    bool _groundMark;

    bool _hazeRule;
    bool _hazeEligible;
    bool _hazeCounted;
    bool _hazeDrawn;
    ShaderMaterial? _hazePlain;
    ShaderMaterial? _hazeLit;
    int _hazeSeedNext;
    int _hazeWaterParticles;
    const float HazeFloorReach = 2.5f;
    const float HazeWaterOver = 10f;
    const float HazeNoFloor = -1e6f;

    public const string ReferenceMeta = "mdl_reference";

    const int MaxBoltPoints = 256;
    bool _lightning;
    bool _linked;
    Godot.Node3D? _target;
    Bolt? _bolt;
    double _shapeClock;
    int _shapeFrames;
    bool _hasShape;
    Godot.Vector3 _lastFrom;
    Godot.Vector3 _lastDirection;

    RibbonMesh? _ribbon;
    Transform3D _stripInverse;
    Vector3 _stripCameraX;
    Vector3 _stripCameraY;
    Vector3 _startPlus;
    Vector3 _startMinus;
    float _stripScale;
    int _stripXGrid;
    int _stripYGrid;
    Godot.Vector3 _localStartPlus;
    Godot.Vector3 _localStartMinus;
    float _stripCellU;
    float _stripCellV;
    Aabb _stripBounds;
    bool _hasStripBounds;
    const float StripBoundsMargin = 0.5f;
    MultiMesh? _stripMultiMesh;
    bool _stripShown;

    ShaderMaterial? _plainOwn;
    ShaderMaterial? _plainTwoSided;
    ShaderMaterial? _litOwn;
    ShaderMaterial? _litTwoSided;
    bool _litEligible;
    bool _litApplied;
    static Vector3 _mainCamera;

    ShaderMaterial? _colorOwn;
    ShaderMaterial? _colorTwoSided;
    ShaderMaterial? _maskOwn;
    ShaderMaterial? _maskTwoSided;
    Texture2D? _texture;
    bool _oneSided;
    bool _strip;
    bool _tileMask;
    bool _stealthMask;
    bool _maskOnly;

    public static IParticleCollider? Collision { get; set; }

    public static WindField? Wind { get; set; }

    public static ChunkModels? Chunks { get; set; }

    public static EmitterNode? Create(MdlNode node, TextureCache textures)
    {
        // Nodes without emitter data get no EmitterNode at all.
        MdlEmitter? emitter = node.Emitter;
        if (emitter == null)
            return null;
        bool chunk = emitter.ChunkName.Length > 0;
        // A non-chunk emitter whose texture the cache cannot supply falls back to the white
        // texture, so texture is null only for chunk emitters, and those get no materials below.
        Texture2D? texture = chunk ? null : textures.Get(emitter.Texture)?.Texture ?? MissingTexture;
        var emitterNode = new EmitterNode { Name = node.Name, _emitter = emitter, _chunk = chunk };
        emitterNode._keys = new EmitterKeys(node.Controllers);
        emitterNode._groundMark = GroundMark.Applies(node);
        emitterNode._render = EmitterQuad.Parse(emitter.Render);
        emitterNode._motionBlur = emitterNode._render == EmitterRender.MotionBlur;
        emitterNode._linked = emitterNode._render == EmitterRender.Linked;
        // Update names are matched by prefix, ignoring case, so at most one of these four mode
        // flags can be set.
        emitterNode._lightning = emitter.Update.StartsWith("Lightning", System.StringComparison.OrdinalIgnoreCase);
        emitterNode._explosion = emitter.Update.StartsWith("Explosion", System.StringComparison.OrdinalIgnoreCase);
        emitterNode._fountain = emitter.Update.StartsWith("Fountain", System.StringComparison.OrdinalIgnoreCase);
        emitterNode._single = emitter.Update.StartsWith("Single", System.StringComparison.OrdinalIgnoreCase);
        // Each flag bit maps to one mode field; bits not tested here have no effect on this node.
        emitterNode._p2p = (emitter.Flags & 0x1u) != 0;
        emitterNode._bezier = (emitter.Flags & 0x2u) != 0;
        emitterNode._inherit = (emitter.Flags & 0x40u) != 0;
        emitterNode._bounce = (emitter.Flags & 0x10u) != 0;
        emitterNode._splat = (emitter.Flags & 0x200u) != 0;
        emitterNode._wind = (emitter.Flags & 0x4u) != 0;
        emitterNode._inheritVelocity = (emitter.Flags & 0x80u) != 0;
        // This runs after _linked was read from the parsed render, so a lightning emitter keeps
        // _linked false and is still drawn as a strip through the strip flag below.
        if (emitterNode._lightning)
            emitterNode._render = EmitterRender.Linked;

        bool strip = emitterNode._linked || emitterNode._lightning;
        if (strip)
        {
            // Strip emitters draw one instance with an identity transform, so the ribbon mesh's
            // own vertices carry the geometry; nothing shows until VisibleInstanceCount is raised.
            emitterNode._ribbon = new RibbonMesh();
            emitterNode.Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = emitterNode._ribbon.Mesh,
                InstanceCount = 1,
                VisibleInstanceCount = 0,
            };
            emitterNode.Multimesh.SetInstanceTransform(0, Transform3D.Identity);
        }
        else
        {
            // Quad emitters carry per-instance colour and custom data; the shader reads the custom
            // data as rect (atlas cell origin in x and y, tail fade in z).
            emitterNode.Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
                Mesh = new QuadMesh { Size = Godot.Vector2.One },
                InstanceCount = emitterNode._single ? 1 : MaxParticles,
                VisibleInstanceCount = 0,
            };
        }

        if (texture != null)
        {
            // A one-sided emitter gets a culled material plus a separate two-sided one; a
            // two-sided emitter uses the same material for both slots.
            bool oneSided = EmitterCulling.OneSided(emitterNode._render, emitter.TwoSided);
            var materials = emitterNode._materials = Materials.GetOrCreateValue(textures);
            emitterNode._ownMaterial = emitterNode._colorOwn = Material(materials, texture, emitter, !oneSided, strip);
            emitterNode._twoSidedMaterial = emitterNode._colorTwoSided =
                oneSided ? Material(materials, texture, emitter, true, strip) : emitterNode._ownMaterial;
            emitterNode.MaterialOverride = emitterNode._appliedMaterial = emitterNode._ownMaterial;
            emitterNode._texture = texture;
            emitterNode._oneSided = oneSided;
            emitterNode._strip = strip;
            emitterNode._lighten = emitter.Blend.StartsWith("Lighten", System.StringComparison.OrdinalIgnoreCase);
            // The colour pair is also kept as the plain pair beside the lit pair, which is built
            // only when lighting applies.
            emitterNode._plainOwn = emitterNode._colorOwn;
            emitterNode._plainTwoSided = emitterNode._colorTwoSided;
            emitterNode._litEligible = ParticleLights.Takes(emitter.Blend, strip, chunk);
            // Haze applies only to quad emitters, never to strips.
            emitterNode._hazeRule = !strip && HazeEmitters.Standing(node);
        }
        if (emitterNode._lightning)
            emitterNode.CreateBolts();
        // With SortingUseAabbCenter off, Godot sorts this transparent node by its origin rather
        // than by its bounding-box centre.
        emitterNode.CastShadow = ShadowCastingSetting.Off;
        emitterNode.SortingUseAabbCenter = false;
        return emitterNode;
    }

    internal static int SharedShaderCount => Shaders.Count;

    /// <summary>
    /// Walks every texture-cache entry in Materials and returns (number of caches, total materials
    /// across them).
    /// </summary>
    internal static (int, int) SharedMaterialCount()
    {
        int caches = 0;
        int materials = 0;
        foreach (KeyValuePair<TextureCache, Dictionary<(Texture2D texture, string code, int order, Godot.Vector2 grid), ShaderMaterial>> entry in
            (IEnumerable<KeyValuePair<TextureCache, Dictionary<(Texture2D texture, string code, int order, Godot.Vector2 grid), ShaderMaterial>>>)Materials)
        {
            caches++;
            materials += entry.Value.Count;
        }
        return (caches, materials);
    }

    /// <summary>
    /// A 1x1 white RGBA8 texture leaves the particle colour unchanged, since the shader multiplies
    /// the texel by COLOR; the lock makes concurrent first callers share one instance.
    /// </summary>
    static Texture2D MissingTexture
    {
        get
        {
            lock (MissingTextureLock)
            {
                if (_missingTexture == null)
                {
                    Image image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
                    image.Fill(Godot.Colors.White);
                    _missingTexture = ImageTexture.CreateFromImage(image);
                }
                return _missingTexture;
            }
        }
    }

    /// <summary>
    /// Builds the variant, its source and its shared shader, then looks up a material by (texture,
    /// code, order, grid). Emitters that match on all four share one material, so a parameter set
    /// on it changes every one of them.
    /// </summary>
    static ShaderMaterial Material(Dictionary<(Texture2D texture, string code, int order, Godot.Vector2 grid), ShaderMaterial> materials,
        Texture2D texture, MdlEmitter emitter, bool twoSided, bool strip, bool mask = false, bool lit = false, bool haze = false)
    {
        EmitterShaderVariant variant = EmitterShaderVariant.For(emitter, twoSided, strip, mask, lit, haze);
        string code = Code(variant);
        Shader shader = ShaderFor(variant, code);
        // Grid parts are clamped to at least 1 so the shader's division by grid never divides by
        // zero: XGrid 0, YGrid 4 gives (1, 4).
        var grid = new Godot.Vector2(System.Math.Max(1, emitter.XGrid), System.Math.Max(1, emitter.YGrid));
        // Mask materials always use priority 127; every other material takes its priority from the
        // emitter's render order.
        int order = mask ? 127 : ScenePassPriority.Emitter(emitter.RenderOrder);
        var key = (texture, code, order, grid);
        if (materials.TryGetValue(key, out ShaderMaterial? cached))
            return cached;
        var material = new ShaderMaterial { Shader = shader, RenderPriority = order };
        material.SetShaderParameter("tex", texture);
        material.SetShaderParameter("grid", grid);
        // Only haze variants sample the noise texture.
        if (variant.Haze)
            material.SetShaderParameter("haze_noise", FireVolume.Noise);
        materials[key] = material;
        return material;
    }

    internal static Shader ShaderFor(EmitterShaderVariant variant) => ShaderFor(variant, Code(variant));

    /// <summary>
    /// Keying by source text makes identical variants share one Shader; only the first registration
    /// sets its "emitter:" label from the compact variant record.
    /// </summary>
    static Shader ShaderFor(EmitterShaderVariant variant, string code)
    {
        if (!Shaders.TryGetValue(code, out Shader? shader))
        {
            shader = PipelineShaders.Register(new Shader { Code = code }, "emitter:" + CompactRecord.Write(variant));
            Shaders[code] = shader;
        }
        return shader;
    }

    /// <summary>
    /// Builds spatial shader source from the variant flags. Haze variants return HazeVolume's code
    /// early, mask variants return MaskCode, and the rest use the quad or strip template below. The
    /// lit term adds min(ALBEDO × light, 1 − ALBEDO), which caps the result at 1: albedo 0.6 with
    /// light 1.0 gives 0.6 + min(0.6, 0.4) = 1.0.
    /// </summary>
    static string Code(EmitterShaderVariant variant)
    {
        bool lit = variant.Lit;
        bool lighten = variant.Lighten;
        bool punch = variant.Punch;
        bool mask = variant.Mask;
        bool strip = variant.Strip;
        bool twoSided = variant.TwoSided;
        bool soft = variant.Soft;
        if (lit)
            EmitterLighting.EnsureGlobals();
        string lightCode = lit ? "\n" + EmitterLighting.Code : "";
        string lightVertex = lit ? "\n    particle_lit = particle_light((MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz);" : "";
        string lightFragment = lit ? "\n    ALBEDO += min(ALBEDO * particle_lit, max(vec3(1.0) - ALBEDO, vec3(0.0)));" : "";
        if (variant.Haze)
        {
            SceneFog.EnsureGlobals();
            HazeVolume.EnsureGlobals();
            return HazeVolume.ShaderCode(SceneFog.Code, lightCode, lit, lightFragment);
        }

        // Lighten uses premultiplied blending: colour scaled by alpha and alpha then zeroed turns
        // the blend into pure addition over the destination. Lighten also skips fog.
        string blend = lighten ? "blend_premul_alpha" : "blend_mix";
        string premultiply = lighten ? "ALBEDO *= ALPHA;\n                    ALPHA = 0.0;" : "";
        string fogCode = lighten ? "" : SceneFog.Code;
        string fogApply = lighten ? "" : "ALBEDO = fog_mix(ALBEDO, fog_factor(-VERTEX.z, CAMERA_VISIBLE_LAYERS));";
        // Fog globals are registered only when fog code will actually be emitted.
        if (!lighten && !mask)
            SceneFog.EnsureGlobals();
        string softCode = soft ? SoftCode : "";
        string softApply = soft ? "ALPHA *= soft_fade(SCREEN_UV, -VERTEX.z, INV_PROJECTION_MATRIX);" : "";
        string cull = twoSided ? "cull_disabled" : "cull_back";
        // Punch variants discard fragments whose alpha falls below 0.5.
        string scissor = punch ? "ALPHA_SCISSOR_THRESHOLD = 0.5;" : "";

        if (mask)
            return MaskCode(twoSided, strip, punch);

        // The quad shader copies INSTANCE_CUSTOM into rect and maps quad UV into one atlas cell
        // with v flipped: grid (4, 2), rect.x 0.25 and UV.x 0.5 give u = 0.25 + 0.5 / 4 = 0.375.
        // With rect.z 0.4, alpha at the tail edge (UV.y 1) is scaled by 0.6.
        if (!strip)
            return "shader_type spatial;\r\n" +
                $"render_mode unshaded, {cull}, depth_draw_never, {blend};\r\n" +
                "// Sampled raw: the texel modulates the particle colour on gamma values, as the original's combine does,\r\n" +
                "// and is written as it is (the 3D buffer holds gamma values: GammaDecodePass).\r\n" +
                "// Anisotropic like every texture bind (the ini Anisotropy, capped by the viewport's level; lighting.md\r\n" +
                "// \"Anisotropy\"): a thin Motion_Blur streak (v_con_dark's zots) samples a fine mip across its width.\r\n" +
                "uniform sampler2D tex : filter_linear_mipmap_anisotropic;\r\n" +
                "uniform vec2 grid;\r\n" +
                "varying vec4 rect;\r\n" +
                $"{fogCode}\r\n" +
                $"{softCode}{lightCode}\r\n" +
                "void vertex() {\r\n" +
                $"    rect = INSTANCE_CUSTOM;{lightVertex}\r\n" +
                "}\r\n" +
                "void fragment() {\r\n" +
                "    // Texture rows are stored bottom-up, as for model UVs.\r\n" +
                "    vec2 uv = vec2(rect.x + UV.x / grid.x, rect.y + (1.0 - UV.y) / grid.y);\r\n" +
                "    vec4 t = texture(tex, uv);\r\n" +
                $"    ALBEDO = t.rgb * COLOR.rgb;{lightFragment}\r\n" +
                $"    {fogApply}\r\n" +
                "    // A Motion_Blur tail fades: alpha × (1 − z) at the tail edge (UV.y = 1), linear along the streak (0 elsewhere).\r\n" +
                "    ALPHA = t.a * COLOR.a * (1.0 - rect.z * UV.y);\r\n" +
                $"    {softApply}\r\n" +
                $"    {premultiply}\r\n" +
                $"    {scissor}\r\n" +
                "}";

        // The strip shader has no vertex stage and takes UV and COLOR straight from the ribbon
        // vertices; it gets no soft or lit code even when the variant asks for them.
        return "shader_type spatial;\r\n" +
            $"render_mode unshaded, {cull}, depth_draw_never, {blend};\r\n" +
            "// A Linked strip (emitters.md 28): each vertex carries its quad's colour and its atlas UV (u across, v along).\r\n" +
            "uniform sampler2D tex : filter_linear_mipmap_anisotropic;\r\n" +
            "uniform vec2 grid;\r\n" +
            $"{fogCode}\r\n" +
            "void fragment() {\r\n" +
            "    vec4 t = texture(tex, UV);\r\n" +
            "    ALBEDO = t.rgb * COLOR.rgb;\r\n" +
            $"    {fogApply}\r\n" +
            "    ALPHA = t.a * COLOR.a;\r\n" +
            $"    {premultiply}\r\n" +
            $"    {scissor}\r\n" +
            "}";
    }

    internal MdlEmitter Data => _emitter;

    /// <summary>
    /// Rechecks EmitterVisibility.Hides only when the visibility version has changed, so repeated
    /// reads within one version cost a comparison.
    /// </summary>
    internal bool HiddenByConsole
    {
        get
        {
            if (_visibilityVersion != EmitterVisibility.Version)
            {
                _visibilityVersion = EmitterVisibility.Version;
                _hiddenByConsole = EmitterVisibility.Hides(Name);
            }
            return _hiddenByConsole;
        }
    }

    /// <summary>
    /// True if particles were noted this process frame or the one before and the node is visible: a
    /// NoteDrawn at frame 100 keeps this true through frame 101.
    /// </summary>
    internal bool DrawingNow =>
        _lastParticles > 0 && Engine.GetProcessFrames() - _lastDrawFrame <= 1 && IsVisibleInTree();

    internal int LastParticles => _lastParticles;

    void NoteDrawn(int particles)
    {
        _lastDrawFrame = Engine.GetProcessFrames();
        _lastParticles = particles;
    }

    public override void _EnterTree()
    {
        // Joining visibility and haze here, and leaving both in _ExitTree, pairs registration with
        // tree membership.
        EmitterVisibility.Join(this);
        if (_hazeEligible)
            JoinHaze();
        _group = GroupUpdater.For(this);
        _group?.Join(this);
        // The group drives this node once a frame (GroupProcess), so its own _Process is switched off;
        // with no group the node's own _Process drives it.
        SetProcess(_group == null);
    }

    public override void _Ready()
    {
        // Repeats the switch-off made in _EnterTree for nodes that joined a group.
        if (_group != null)
            SetProcess(false);
        FindTarget();
        // Chunk models are placed only in a window's own scene.
        _collides = GetViewport() is Window;
        if (WantsLit)
            ApplyLit(true);
        // The viewport, node and owner ids are cached once here; _ownerId is 0 when no owner is
        // found.
        _sceneId = GetViewport().GetInstanceId();
        _instanceId = GetInstanceId();
        // The owner is the nearest ancestor carrying the lit-model meta. It must be found before
        // Restart, which reads its scale.
        for (Node? up = GetParent(); up != null; up = up.GetParent())
            if (up is Godot.Node3D above && above.HasMeta("pelbenia_lit_model"))
            {
                _owner = above;
                break;
            }
        _ownerId = _owner?.GetInstanceId() ?? 0;
        ReadyHaze();
        Restart();
    }

    /// <summary>Sets a static pose from the given controllers and restarts the system from it when the
    /// node is in the tree.</summary>
    public void Pose(IReadOnlyList<MdlController>? controllers)
    {
        // Time -1 marks a static pose rather than a playing clock.
        _keys.Set(controllers, -1f);
        _curvesValid = false;
        _animationLoop = 0f;
        _driven = false;
        if (IsInsideTree()) Restart();
    }

    /// <summary>Marks the emitter as detonated.</summary>
    public void Detonate()
    {
        _detonated = true;
    }

    /// <summary>Plays the given controllers, wrapping their time after <paramref name="loopLength"/>
    /// seconds (0 = never), and clears the particles and spawn state.</summary>
    public void Animate(IReadOnlyList<MdlController>? controllers, float loopLength = 0f)
    {
        // Unlike Pose, this resets spawn state without calling Restart, so there is no prewarm and
        // the previous particles vanish at once.
        _keys.Set(controllers, 0f);
        _curvesValid = false;
        _animationLoop = loopLength;
        _driven = false;
        ClearParticles();
        _birth.Reset();
        _frameClock = 0d;
        _frameTicks = 0;
        _distance.Reset();
        _detonateLatch = false;
        _anchor.Reset();
        _hasLastAxes = false;
        // Lightning and chunk emitters keep their drawing as it is.
        if (!_lightning && !_chunk && Multimesh != null)
            HideDrawing();
    }

    /// <summary>Stops the running animation's own clock, so it is sampled only where it is driven from
    /// here on.</summary>
    public void Hold(IReadOnlyList<MdlController>? controllers)
    {
        // Acts only on an animation running on its own clock with the very same controller list,
        // compared by reference.
        if (!_keys.Animating || _driven || !ReferenceEquals(controllers, _keys.Pose))
            return;
        _driven = true;
        _animationLoop = 0f;
        _curvesValid = false;
    }

    /// <summary>Samples the given controllers at <paramref name="time"/> seconds.</summary>
    public void Drive(IReadOnlyList<MdlController>? controllers, float time)
    {
        // Entering driven mode, or driving a different list, invalidates the curves and drops the
        // loop length; repeated drives with one list skip this.
        if (!_driven || !ReferenceEquals(controllers, _keys.Pose))
        {
            _curvesValid = false;
            _animationLoop = 0f;
            _driven = true;
        }
        _keys.Drive(controllers, time);
    }

    /// <summary>Removes every particle, returning its chunk model and putting it back in the free
    /// pool.</summary>
    void ClearParticles()
    {
        // Every live particle goes back to the free stack, so later spawns can reuse it.
        foreach (Particle particle in _particles)
        {
            ReturnChunk(particle);
            _free.Push(particle);
        }
        _particles.Clear();
    }

    /// <summary>Gives a particle's chunk model back to the models it was taken from.</summary>
    void ReturnChunk(Particle particle)
    {
        // Clearing WantsChunk also drops a take that is still pending for the next PlaceChunks.
        particle.WantsChunk = false;
        ChunkModel? chunk = particle.Chunk;
        if (chunk == null)
            return;
        particle.Chunk = null;
        // _chunkOwner is the ChunkModels the last chunk was taken from.
        _chunkOwner?.Return(chunk);
    }

    public override void _ExitTree()
    {
        EmitterVisibility.Leave(this);
        _group?.Leave(this);
        _group = null;
        LeaveHaze();
        // Non-chunk emitters, and chunk emitters with no particles, stop here; the particle list
        // itself is left in place.
        if (!_chunk || _particles.Count == 0)
            return;
        // The chunk models are returned deferred, once the tree has finished removing this node.
        ChunkModels? owner = _chunkOwner;
        foreach (Particle particle in _particles)
        {
            ChunkModel? spawner = particle.Chunk;
            if (spawner != null && owner != null)
                Callable.From(() => owner.Return(spawner)).CallDeferred();
            particle.Chunk = null;
            particle.WantsChunk = false;
        }
    }

    void PlaceChunks(float dt)
    {
        // Models are taken only in a window's own scene (_collides); elsewhere flagged particles
        // just drop their request.
        ChunkModels? models = _collides ? Chunks : null;
        float spin = Value(136u);
        System.Numerics.Quaternion orientation = default;
        for (int i = 0; i < _particles.Count; i++)
        {
            Particle particle = _particles[i];
            if (particle.WantsChunk)
            {
                particle.WantsChunk = false;
                if (models != null)
                {
                    ChunkModel? taken = models.Take(_emitter.ChunkName, particle.ChunkScale);
                    if (taken != null)
                    {
                        particle.Chunk = taken;
                        _chunkOwner = models;
                    }
                }
            }
            else
                particle.Chunk?.Advance(dt);

            ChunkModel? chunk = particle.Chunk;
            if (chunk != null)
            {
                // Orientation is replaced only when EmitterChunks yields one; otherwise the model
                // keeps its last orientation.
                if (EmitterChunks.Orientation(spin, particle.Stuck, particle.Direction, particle.Rotation, out orientation))
                    chunk.Orientation = orientation;
                chunk.Place(particle.Position);
            }
        }
    }

    public void Rewind()
    {
        // An empty controller list with time -1 returns the emitter to its unposed state before
        // the restart.
        _keys.Set(System.Array.Empty<MdlController>(), -1f);
        _curvesValid = false;
        _animationLoop = 0f;
        _driven = false;
        _detonated = false;
        Restart();
    }

    void Restart()
    {
        // Lightning emitters only reset their bolts; the particle state below is left untouched.
        if (_lightning)
        {
            ResetBolts();
            return;
        }
        if (IsInsideTree())
        {
            _global = GlobalTransform;
            // Owner scale is the length of the owner's basis X column, so an owner scaled by 2
            // gives 2; it is 1 with no live owner.
            _ownerScale = _owner != null && IsInstanceValid(_owner) ? _owner.GlobalBasis.Column0.Length() : 1f;
        }
        ClearParticles();
        _birth.Reset();
        _frameClock = 0d;
        _frameTicks = 0;
        _distance.Reset();
        _detonateLatch = false;
        _anchor.Reset();
        _hasLastAxes = false;

        // Prewarm: run the system ahead at the engine's 30 Hz tick.
        float prewarm = _explosion ? 0f : Value(120u);
        for (float elapsed = 0f; elapsed < prewarm; elapsed += 1f / 30f)
            Update(1f / 30f);

        if (_chunk)
            return;
        // Nothing is drawn when EmitterP2P rules it out for this p2p setting and target state.
        if (!EmitterP2P.IsDrawn(_p2p, Target != null))
        {
            HideDrawing();
            return;
        }
        if (_linked)
        {
            DrawLinkedParticles(false);
            return;
        }
        Draw(false);
    }

    internal void GroupProcess(double delta)
    {
        // When EmitterPass does not take the node for this frame, it updates at once.
        if (!EmitterPass.Enrol(this, delta))
            PassUpdate(delta);
    }

    public override void _Process(double delta)
    {
        GroupProcess(delta);
    }

    internal void PassUpdate(double delta)
    {
        float dt = (float)delta;
        // The animation clock advances even while the node is hidden, so its time keeps moving.
        // With a 2 s loop, a time of 2.3 wraps to 0.3.
        if (_keys.Animating && !_driven)
        {
            float time = _keys.Time + dt;
            if (_animationLoop > 0f && time >= _animationLoop)
                time %= _animationLoop;
            _keys.Time = time;
        }
        // Simulation and drawing stop while the node is invisible, so particles freeze until it
        // shows again.
        if (!IsVisibleInTree())
            return;

        using (Profiler.Scope("EmitterNode"))
        {
            if (_lightning)
            {
                _global = GlobalTransform;
                UpdateLightning(dt);
                if (HiddenByConsole)
                {
                    HideDrawing();
                    NoteDrawn(0);
                    return;
                }
                NoteDrawn(1);
                using (Profiler.Scope("EmitterNode.Linked"))
                    DrawBolts();
                ReportDrawn(0);
                return;
            }

            _global = GlobalTransform;
            bool drawn = EmitterP2P.IsDrawn(_p2p, Target != null);
            // Chunks are placed before Update, so models follow positions from the previous step
            // and new requests from the last spawn.
            if (_chunk & drawn)
                PlaceChunks(dt);
            using (Profiler.Scope("EmitterNode.Update"))
                Update(EmitterMotion.Step(dt));
            // The same stepped dt feeds both the simulation and the frame tick count.
            _frameTicks = EmitterClock.Ticks(ref _frameClock, EmitterMotion.Step(dt));
            // Chunk emitters report their particle count but draw no quads; their models are
            // placed separately.
            if (_chunk)
            {
                NoteDrawn(_particles.Count);
                return;
            }
            if (!drawn || HiddenByConsole)
            {
                HideDrawing();
                NoteDrawn(0);
                return;
            }
            NoteDrawn(_particles.Count);
            if (_linked)
            {
                using (Profiler.Scope("EmitterNode.Linked"))
                    DrawLinkedParticles(true);
            }
            else
                Draw(true);
            ReportDrawn(_particles.Count);
        }
    }

    Frame CurrentFrame()
    {
        // Outside the tree the frame falls back to identity axes and unit scale, because
        // GlobalTransform is unavailable there.
        if (!IsInsideTree())
            return new Frame(EmitterAxes.Identity, 1f);
        return new Frame(Axes(in _global), _ownerScale);
    }

    /// <summary>
    /// Basis columns are normalised, so scale is removed from the axes and carried separately in
    /// Frame.Scale.
    /// </summary>
    static EmitterAxes Axes(in Transform3D global)
    {
        Basis basis = global.Basis;
        return new EmitterAxes(Game(global.Origin),
            Game(basis.Column0.Normalized()), Game(basis.Column1.Normalized()), Game(basis.Column2.Normalized()));
    }

    /// <summary>
    /// Converts Godot's Y-up space to the emitter's Z-up space: (1, 2, 3) becomes (1, −3, 2), and
    /// GodotVector maps that back to (1, 2, 3).
    /// </summary>
    static Vector3 Game(Godot.Vector3 v) => new(v.X, -v.Z, v.Y);

    static Godot.Vector3 GodotVector(Vector3 v) => new(v.X, v.Z, -v.Y);

    void Update(float dt)
    {
        // Steps run in a fixed order: age and expire, trail heads, spin, move, spawn, then
        // remember the axes for the next step.
        Frame frame = CurrentFrame();
        _shift = InheritShift();
        if (_single)
        {
            // When the Single particle was cleared or just spawned, move and spawn are skipped for
            // this step.
            if (!UpdateSingle(dt, in frame))
            {
                Remember(in frame);
                return;
            }
        }
        else
            Age(dt);

        float spin = Value(136u);
        if (_motionBlur)
            TrailHeads(dt);
        if (spin != 0f)
            for (int i = 0; i < _particles.Count; i++)
                _particles[i].Rotation = EmitterMotion.Spin(_particles[i].Rotation, spin, dt);
        Move(dt, in frame);
        Spawn(dt, in frame);
        Remember(in frame);
    }

    void Remember(in Frame frame)
    {
        // The stored axes give the next step the previous frame's orientation.
        _lastAxes = frame.Axes;
        _hasLastAxes = true;
        RefreshAnchor();
    }

    bool UpdateSingle(float dt, in Frame frame)
    {
        // The value is truncated to an int, so any value below 1 counts as off and clears the
        // particle.
        if ((int)Value(88u) == 0)
        {
            ClearParticles();
            return false;
        }
        if (_particles.Count == 0)
        {
            // The single particle is spawned with unit scale, whatever the owner's scale is.
            Frame unscaled = frame with { Scale = 1f };
            SpawnParticles(1, in unscaled, dt);
            return false;
        }
        Particle particle = _particles[0];
        particle.Age += dt;
        if (particle.Life > 0f && _emitter.Loop)
        {
            // Looping age wraps by the life rounded to whole 30 Hz frames: if FramesToPass gives
            // 15, the period is 0.5 s, and an age of 0.52 becomes 0.02.
            float period = EmitterClock.FramesToPass(particle.Life) * (1f / 30f);
            while (particle.Age >= period - 1e-6f)
                particle.Age = System.Math.Max(0f, particle.Age - period);
        }
        return true;
    }

    void Age(float dt)
    {
        // Iterating backwards keeps RemoveAt from skipping the next particle. A negative Life
        // never expires, and an expiring particle is removed instead of being aged.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            Particle particle = _particles[i];
            if (particle.Life >= 0f && particle.Age >= particle.Life)
            {
                ReturnChunk(particle);
                _particles.RemoveAt(i);
                _free.Push(particle);
            }
            else
                particle.Age += dt;
        }
    }

    void TrailHeads(float dt)
    {
        // Tails move toward their heads by a fraction from EmitterStreak, and only particles that
        // have a tail are touched; the head is converted back to Godot space first.
        float step = EmitterStreak.TailStep(dt, Value(180u));
        for (int i = 0; i < _particles.Count; i++)
        {
            Particle particle = _particles[i];
            if (particle.HasTail)
                particle.Tail = particle.Tail.Lerp(GodotVector(particle.Position), step);
        }
    }
}
