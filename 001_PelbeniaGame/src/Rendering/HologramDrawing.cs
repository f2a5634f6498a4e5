using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The hologram creatures: each one's body, head and carried items draw as one translucent whole in a tinted,
/// scan-lined look (a ghost's hazed and flat), in a draw slot of its own among the hologram buckets. With the depth
/// pre-pass on, each pixel shows only the creature's nearest hologram surface. Every change is a surface override
/// material, never an edit to a shared material.
/// </summary>
public static class HologramDrawing
{
    /// <summary>One creature's hologram set.</summary>
    public sealed class Group
    {
        private readonly List<Node3D> _roots = [];

        internal Group(AnimatedModel owner, bool ghost, float haze, int slot)
        {
            Owner = owner;
            Ghost = ghost;
            Haze = haze;
            Slot = slot;
        }

        internal AnimatedModel Owner { get; }

        /// <summary>The set's draw slot among the hologram buckets, 0 drawn first.</summary>
        internal int Slot { get; }

        /// <summary>Whether the set is a ghost's: hazed, without the surfaces' turn to the light.</summary>
        public bool Ghost { get; }

        /// <summary>A ghost's haze, the share of its pixels the dithered screen leaves out.</summary>
        public float Haze { get; }

        /// <summary>Puts a model in the set; it takes the look again when its materials change.</summary>
        public void AddModel(AnimatedModel model)
        {
            model.Hologram = this;
            AddTree(model);
        }

        /// <summary>Puts a node's tree in the set: its meshes take the look, its shadow casters stop casting.</summary>
        public void AddTree(Node3D root)
        {
            if (!_roots.Contains(root))
                _roots.Add(root);
            Apply(root);
        }

        /// <summary>Lays the look over every tree again (the depth pre-pass changed).</summary>
        internal void Reapply()
        {
            _roots.RemoveAll(root => !GodotObject.IsInstanceValid(root));
            foreach (var root in _roots)
                Apply(root);
        }

        private void Apply(Node node)
        {
            if (!GodotObject.IsInstanceValid(node))
                return;
            if (node is MeshInstance3D caster && ShadowCasterMesh.Is(caster))
                StealthDrawing.SetCaster(caster, true);
            else if (node is MeshInstance3D mesh && mesh.Mesh is { } source)
            {
                for (int surface = 0, count = source.GetSurfaceCount(); surface < count; surface++)
                    mesh.SetSurfaceOverrideMaterial(surface, Variant(source.SurfaceGetMaterial(surface), this));
                InstanceUniforms.MaterialsChanged(mesh);
            }
            foreach (var child in node.GetChildren())
                Apply(child);
        }
    }

    /// <summary>The shader global: x the hologram clock, y whether Force Sight is on.</summary>
    private static readonly StringName Param = "pelbenia_hologram";

    private const float FramesPerSecond = 15f;

    private static readonly List<Group> Groups = [];
    private static readonly Dictionary<(Material? Source, bool Ghost, float Haze, int Slot, bool Depth), ShaderMaterial> Variants = [];
    private static readonly Dictionary<bool, Shader> Shaders = [];
    private static bool _globalAdded;
    private static float _clock;
    private static bool _forceSight;

    /// <summary>Whether the hologram creatures draw a depth pre-pass.</summary>
    public static bool DepthPrepass { get; private set; } = true;

    /// <summary>The hologram texture's frame, on the hologram clock.</summary>
    public static int Frame { get; private set; }

    /// <summary>The hologram sets whose creature is still there.</summary>
    public static int Count => Groups.Count(group => GodotObject.IsInstanceValid(group.Owner));

    /// <summary>While Force Sight is on the holograms draw grey, like the world around them.</summary>
    public static bool ForceSight
    {
        get => _forceSight;
        set
        {
            if (_forceSight == value)
                return;
            _forceSight = value;
            Write();
        }
    }

    /// <summary>The hologram shader drawn now (with or without the depth pre-pass).</summary>
    internal static Shader Shader => ShaderFor(DepthPrepass);

    /// <summary>
    /// Puts a creature in a hologram set of its own, in the next free draw slot. The look is laid over the materials
    /// <paramref name="materials"/> built, whose textures it keeps.
    /// </summary>
    public static Group Register(AnimatedModel owner, MaterialFactory materials, bool ghost, float haze)
    {
        Groups.RemoveAll(group => !GodotObject.IsInstanceValid(group.Owner));
        int slot = 0;
        while (Groups.Exists(group => group.Slot == slot) && slot < ScenePassPriority.HologramLast - ScenePassPriority.HologramFirst)
            slot++;
        var created = new Group(owner, ghost, haze, slot);
        Groups.Add(created);
        return created;
    }

    /// <summary>Makes the hologram shader and its global ahead of the first hologram creature.</summary>
    public static void Prepare()
    {
        Write();
        ShaderFor(DepthPrepass);
    }

    /// <summary>Makes the ghost look ahead of the first ghost: ghosts draw in the hologram shader, hazed.</summary>
    public static void PrepareGhost() => Prepare();

    /// <summary>Turns the depth pre-pass on or off, every set taking the change at once.</summary>
    public static void SetDepthPrepass(bool on)
    {
        if (DepthPrepass == on)
            return;
        DepthPrepass = on;
        Groups.RemoveAll(group => !GodotObject.IsInstanceValid(group.Owner));
        foreach (var group in Groups)
            group.Reapply();
    }

    /// <summary>Each set's creature and its draw slot, as NODE:SLOT pairs.</summary>
    public static string Describe() => string.Join(",", Groups
        .Where(group => GodotObject.IsInstanceValid(group.Owner))
        .Select(group => $"{group.Owner.Name}:{group.Slot}"));

    /// <summary>Advances the hologram clock by a frame.</summary>
    public static void Advance(double dt)
    {
        if (Groups.Count == 0)
            return;
        _clock = (float)((_clock + dt) % 1024.0);
        Frame = (int)(_clock * FramesPerSecond);
        Write();
    }

    private static void Write()
    {
        if (!_globalAdded)
        {
            _globalAdded = true;
            RenderingServer.GlobalShaderParameterAdd(Param, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        }
        RenderingServer.GlobalShaderParameterSet(Param, new Vector4(_clock, _forceSight ? 1f : 0f, 0f, 0f));
    }

    /// <summary>The hologram copy of a surface material, made once per material, set look and slot.</summary>
    private static ShaderMaterial Variant(Material? source, Group group)
    {
        var key = (source, group.Ghost, group.Haze, group.Slot, DepthPrepass);
        if (Variants.TryGetValue(key, out var cached))
            return cached;
        Write();
        var material = new ShaderMaterial
        {
            Shader = ShaderFor(DepthPrepass),
            RenderPriority = ScenePassPriority.HologramFirst + group.Slot,
        };
        if (source is ShaderMaterial shader && shader.GetShaderParameter("albedo_tex").Obj is Texture2D albedo)
            material.SetShaderParameter("albedo_tex", albedo);
        if (source is ShaderMaterial alpha && alpha.GetShaderParameter("part_alpha").VariantType == Godot.Variant.Type.Float)
            material.SetShaderParameter("part_alpha", alpha.GetShaderParameter("part_alpha"));
        material.SetShaderParameter("ghost", group.Ghost);
        material.SetShaderParameter("haze", group.Haze);
        return Variants[key] = material;
    }

    private static Shader ShaderFor(bool depth)
    {
        if (Shaders.TryGetValue(depth, out var shader))
            return shader;
        shader = new Shader
        {
            Code = $$"""
                shader_type spatial;
                render_mode unshaded, blend_mix, cull_back, shadows_disabled, fog_disabled, {{(depth ? "depth_prepass_alpha" : "depth_draw_never")}};
                global uniform vec4 {{Param}};
                uniform sampler2D albedo_tex : source_color, hint_default_white, filter_linear_mipmap;
                uniform float part_alpha = 1.0;
                uniform bool ghost = false;
                uniform float haze = 0.0;
                void fragment() {
                    vec4 tex = texture(albedo_tex, UV);
                    float grey = dot(tex.rgb, vec3(0.299, 0.587, 0.114));
                    // Scan lines drift up the screen on the hologram clock.
                    float scan = 0.8 + 0.2 * sin((SCREEN_UV.y * 180.0 - {{Param}}.x * 6.0) * 6.2831853);
                    float turn = ghost ? 1.0 : 0.55 + 0.45 * abs(dot(NORMAL, VIEW));
                    vec3 tint = {{Param}}.y > 0.5 ? vec3(grey) : vec3(0.45, 0.75, 1.0) * (0.35 + 1.3 * grey);
                    ALBEDO = tint * scan * turn;
                    float a = 0.6 * tex.a * part_alpha;
                    // A ghost's haze leaves out that share of its pixels in a screen that drifts with the clock.
                    if (ghost && haze > 0.0 && fract(dot(floor(FRAGCOORD.xy), vec2(0.375, 0.6875)) + {{Param}}.x) < haze)
                        discard;
                    ALPHA = a;
                }
                """,
        };
        return Shaders[depth] = PipelineShaders.Register(shader, "hologram");
    }
}
