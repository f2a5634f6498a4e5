using System.Numerics;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Lighting;

using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>Builds Godot materials from a parsed MDL model's textures.</summary>
public sealed partial class MaterialFactory
{
    private readonly TextureCache _textures;
    /// <summary>Elapsed seconds, advanced by ticks, driving texture scrolling.</summary>
    private double _uvSeconds;
    /// <summary>The game these materials are built for.</summary>
    private readonly GameKind _game;
    public const float UndersideShade = 0.6f;
    private ShaderMaterial? _plainStealthMask;
    private const string ClampSuffix = "_clamp";
    private const string WrapSuffix = "_wrap";
    private const int ClampUValue = 1;
    private const int ClampVValue = 2;
    private const int ClampValue = 3;
    private const string CompatibilityLodFunction =
        "vec2 pelbenia_query_lod(sampler2D s, vec2 uv) {\r\n" +
        "    vec2 size = vec2(textureSize(s, 0));\r\n" +
        "    vec2 dx = dFdx(uv * size);\r\n" +
        "    vec2 dy = dFdy(uv * size);\r\n" +
        "    float px = sqrt(max(dot(dx, dx), 1e-12));\r\n" +
        "    float py = sqrt(max(dot(dy, dy), 1e-12));\r\n" +
        "    float pmax = max(px, py);\r\n" +
        "    float n = min(ceil(pmax / min(px, py)), 16.0);\r\n" +
        "    float raw = log2(pmax / n);\r\n" +
        "    return vec2(clamp(raw, 0.0, floor(log2(max(size.x, size.y)))), raw);\r\n" +
        "}\r\n";
    private const string EnvSphereSampler = "env_sphere";
    /// <summary>Materials that draw through an atlas island.</summary>
    private readonly HashSet<Material> _islandHeld = [];
    /// <summary>Texture animations per material, driven by the tick for every tracked user.</summary>
    private readonly Dictionary<Material, TextureAnimation[]> _animated = [];
    /// <summary>Per-vertex UV scrolls the call tick advances.</summary>
    private readonly List<UvScroll> _scrolling = [];
    /// <summary>Materials drawn through the tangent-space parallax-mapped shader.</summary>
    private readonly HashSet<Material> _bumped = [];
    private readonly Dictionary<MaterialKey, Material> _materials = [];
    private readonly List<RoomMaterial> _roomMaterials = [];
    /// <summary>Every cockpit-canopy shader with its shader key, so a glass mode switch
    /// rebinds a built cockpit live (<see cref="CanopyGlass"/>).</summary>
    private readonly List<(ShaderMaterial Material, ShaderKey Key)> _canopy = [];
    /// <summary>The appearance canopy glass paints as (switches at runtime).</summary>
    private CanopyGlassMode _canopyGlass = CanopyGlassMode.Enhanced;
    /// <summary>Every factory-built body's shader keys, so the object shading mode
    /// switches live across loaded areas.</summary>
    private readonly List<ObjectMaterial> _objectMaterials = [];
    /// <summary>Every factory-built material that draws through the object light field.</summary>
    private readonly HashSet<Material> _objectFieldSet = [];
    /// <summary>The runtime shading mode, so a built object switches live.</summary>
    private ObjectShadingMode _objectShading = SessionObjectShading;
    /// <summary>Whether the lit object shading also takes the room-only parts.</summary>
    private bool _roomPartField = SessionRoomPartField;
    /// <summary>Every classified model's emissive rules by node.</summary>
    private readonly Dictionary<MdlNode, EmissiveRule> _fieldRules = [];
    /// <summary>Texture name to its measured median tone, measured once per texture.</summary>
    private readonly Dictionary<string, float?> _tones = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Every standard shader with its shader key, so the creature shading is
    /// rebound live across loaded areas.</summary>
    private readonly List<(ShaderMaterial Material, ShaderKey Key)> _creatureShaded = [];
    /// <summary>The runtime creature shading mode, so a built or spawned creature switches live.</summary>
    private CreatureShadingMode _creatureShading = SessionCreatureShading;
    /// <summary>The water rendering mode.</summary>
    public WaterMode Water { get; set; } = WaterMode.Enhanced;
    /// <summary>The round blade's shaders — one per (plane material, fog).</summary>
    private readonly Dictionary<(Material Plane, bool Fog), ShaderMaterial> _roundSabers = [];
    private readonly Dictionary<(MdlMesh, string), bool> _solidFootprints = [];
    /// <summary>Per-source-material underside twin.</summary>
    private readonly Dictionary<Material, Material> _undersides = [];
    /// <summary>Each material's fog-free twin (lazy, per material).</summary>
    private readonly Dictionary<Material, Material> _unfogged = [];
    /// <summary>Per-(material, look, per-part parameter) ForceSight shader materials.</summary>
    private readonly Dictionary<(Material Source, ForceSightLook Look, System.Numerics.Vector4 Params), Material> _forceSight = [];
    /// <summary>Per-cloakable-source stealth shader materials.</summary>
    private readonly Dictionary<Material, Material> _stealthMasks = [];

    public TextureCache Textures => _textures;

    public int TintedCount { get; private set; }

    /// <summary>True when the mesh draws through the atlasing island window.</summary>
    private static bool IslandHeld(MdlMesh mesh, bool room, bool scroll) =>
        !room && !scroll && !mesh.Saber && (mesh.Uv0?.Length > 0);

    /// <summary>True when the material draws through the atlasing island window.</summary>
    public bool HoldsIslands(Material material) => _islandHeld.Contains(material);

    /// <summary>The UV wrap for a normally sampled mesh.</summary>
    private static TextureWrap MeshUvWrap(MdlMesh mesh, bool room, bool scroll) =>
        !(room || scroll || mesh.Saber) && mesh.Uv0 is { } uv
            ? TextureWraps.ForUvRange(uv)
            : TextureWrap.Clamp;

    /// <summary>True when the mesh draws through the tangent-space parallax-mapped shader.</summary>
    public bool UsesTangentFrame(Material material) => _bumped.Contains(material);

    /// <summary>Registers a geometry instance as a user of the texture animations its
    /// material carries and with the water reflection — the material itself is shared
    /// across every instance that resolved the same texture.</summary>
    public void TrackUser(GeometryInstance3D instance, Material? material)
    {
        // The material is shared across instances, so animations are registered per user instance;
        // a null material registers nothing.
        if (material is not null && _animated.TryGetValue(material, out var animations))
            foreach (var animation in animations) animation.AddUser(instance);
        if (material is not null && material.HasMeta("region_water"))
            WaterReflection.RegisterSurface(instance);
        // Rich water registers the whole instance as a reflecting surface; otherwise only skinless
        // parts that are not underside, stealth or blade twins are registered as reflected parts.
        if (TryKey(material, out var key) && key.RichWater)
            WaterReflection.Register(instance);
        else if (TryKey(material, out key) && !key.Underside && !key.Stealth && !key.Saber
            && instance is MeshInstance3D skinless && skinless.Skin is null)
            WaterReflection.RegisterPart(skinless, material!, this);
    }

    /// <summary>The count of distinct shared shader resources built so far.</summary>
    internal static int SharedShaderCount => Shaders.Count;

    /// <summary>The shared shader cache's keys as strings.</summary>
    internal static IEnumerable<string> SharedShaderKeys() => Shaders.Keys.Select(key => key.ToString());

    /// <summary>The cockpit-canopy glass mode. Switching rebinds every built pane.</summary>
    public CanopyGlassMode CanopyGlass
    {
        get => _canopyGlass;
        set
        {
            // Setting the same mode again returns early, so no pane is rebound without a change.
            if (_canopyGlass == value) return;
            _canopyGlass = value;
            foreach (var (material, key) in _canopy)
            {
                var keyTerrain = key;
                // The stored key keeps its original glass look; only the copy is changed, so later
                // switches always start from the built key.
                keyTerrain.Glass = Pelbenia.Game.Rendering.CanopyGlass.Look(value);
                SetShader(material, keyTerrain);
            }
        }
    }

    /// <summary>Whether the room-only parts take the object light field, live.</summary>
    public bool RoomPartField
    {
        get => _roomPartField;
        set
        {
            if (_roomPartField == value) return;
            _roomPartField = value;
            ApplyObjectShading();
        }
    }

    /// <summary>
    /// Lit mode uses the field key only when one was built, and room-only parts take it only while
    /// RoomPartField is on; every other case falls back to the original key.
    /// </summary>
    private ShaderKey ObjectKey(in ObjectMaterial m) =>
        _objectShading == ObjectShadingMode.Pelbenia
        && m.Field is { } field && (!m.RoomPart || _roomPartField)
            ? field : m.Original;

    /// <summary>
    /// Rebinds every tracked body, so both the shading mode and the room-part switch take effect on
    /// already loaded areas.
    /// </summary>
    private void ApplyObjectShading()
    {
        foreach (var m in _objectMaterials) SetShader(m.Material, ObjectKey(m));
    }

    /// <summary>The object shading mode. Switching rebinds every built body.</summary>
    public ObjectShadingMode ObjectShading
    {
        get => _objectShading;
        set
        {
            if (_objectShading == value) return;
            _objectShading = value;
            ApplyObjectShading();
        }
    }

    /// <summary>How many distinct materials draw through the object light field.</summary>
    public int ObjectFieldCount => _objectFieldSet.Count;

    public bool IsObjectField(Material? material) =>
        material is not null && _objectFieldSet.Contains(material);

    /// <summary>Classifies a model's emissive rules by node, once per model.</summary>
    public void ClassifyForField(MdlModel model,
        IEnumerable<MdlAnimation> clips, bool placeable)
    {
        // A model already classified returns at once, so its rules are computed only once per
        // model instance.
        if (!_fieldModels.Add(model)) return;
        using var _ = Profiler.Scope("Mat.FieldClasses");
        // Later models overwrite any earlier rule for the same node.
        foreach (var (node, rule) in ObjectLighting.ClassifyModel(model, clips, placeable,
            name => _textures.PeekData(name.ToLowerInvariant())))
            _fieldRules[node] = rule;
    }

    /// <summary>Every classified model.</summary>
    private readonly HashSet<MdlModel> _fieldModels = [];

    /// <summary>A texture's measured median tone, <see langword="null"/> for an empty name
    /// or when nothing measurable is found. Memoized per texture name.</summary>
    public float? ToneOf(string texture, bool alphaIsTransparency = false)
    {
        // An empty name is not cached and always gives null.
        if (texture.Length == 0) return null;
        // A cached null is returned too, so a texture with nothing measurable is not measured
        // again.
        if (_tones.TryGetValue(texture, out var cached)) return cached;
        using var _ = Profiler.Scope("Mat.Tone");
        var data = _textures.Get(texture.ToLowerInvariant())?.Data;
        // Only a positive median counts; a zero or missing median is stored as null.
        return _tones[texture] = SelfIllumRules.Measure(data, alphaIsTransparency) is
            { Median: > 0f } tone ? tone.Median : null;
    }

    /// <summary>
    /// ShaderKey is copied by value here, so the tracked key stays unchanged and each switch
    /// derives from it.
    /// </summary>
    private static ShaderKey CreatureKey(ShaderKey key, CreatureShadingMode mode)
    {
        var creature = key;
        creature.CreatureField = mode == CreatureShadingMode.Pelbenia;
        return creature;
    }

    public static bool IsCreatureShaded(Material? material) =>
        material is not null && material.HasMeta(CreatureShadedMeta);

    /// <summary>The creature shading mode. Switching rebinds every built shader.</summary>
    public CreatureShadingMode CreatureShading
    {
        get => _creatureShading;
        set
        {
            // An unchanged mode returns early, so no shader is rebound.
            if (_creatureShading == value) return;
            _creatureShading = value;
            foreach (var (material, key) in _creatureShaded)
                SetShader(material, CreatureKey(key, value));
        }
    }

    public int CreatureShadedCount => _creatureShaded.Count;

    public MaterialFactory(TextureCache textures, GameKind game = default)
    {
        _textures = textures;
        _game = game;
        // Shader globals are set up before any material is built by this factory.
        EnsureGlobals();
    }

    internal static void EnsureGlobals()
    {
        SceneLighting.EnsureGlobals();
        SceneFog.EnsureGlobals();
        ForceSightDrawing.EnsureGlobals();
        WaterReflection.EnsureGlobals();
        RoomReflections.EnsureGlobals();
        Dot3View.EnsureGlobals();
        LightFieldView.EnsureGlobals();
        CreatureFieldShading.EnsureGlobals();
        ObjectFieldShading.EnsureGlobals();
    }

    public ShaderMaterial RoundSaber(Material plane, bool fog)
    {
        // One material is shared per plane material and fog flag, so repeated calls return the
        // same instance.
        if (_roundSabers.TryGetValue((plane, fog), out var cached)) return cached;
        var material = new ShaderMaterial { Shader = RoundSaberShader.Get(fog) };
        // Draws after the ordinary transparent layers, which lets the round blade sort on top of
        // them.
        material.RenderPriority = 20 + 100;
        // Every wedge carries its plane's blade texture.
        if (plane is ShaderMaterial planeMaterial
            && planeMaterial.GetShaderParameter("albedo_tex").AsGodotObject() is Texture2D albedo)
            material.SetShaderParameter("blade_tex", albedo);
        // A plane that is not a ShaderMaterial, or has no albedo texture, still caches a material
        // without a blade texture.
        return _roundSabers[(plane, fog)] = material;
    }

    /// <summary>The node's own alpha controller's first value; 1.0 when the controller
    /// is absent or empty.</summary>
    public static float PartAlpha(MdlNode node)
    {
        var alpha = node.GetController(MdlControllerType.MeshAlpha);
        // Only the first controller row is read; later keys of an animated alpha are ignored here.
        return alpha is not null && alpha.RowCount > 0 ? alpha.Values[0] : 1f;
    }

}
