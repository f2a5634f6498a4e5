using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// A non-bundled shadow proxy. The mesh still re-animates like the visible
/// object, but the stock phong shading is deleted so the fragment cannot
/// sample the directional shadow atlas.
/// </summary>
public static class ShadowCasterMesh
{
    public const string FallbackName = "shadow_fallback";
    public static readonly StringName CasterMeta = "pelbenia_shadow_caster";

    /// <summary>
    /// The empty fragment stage, together with unshaded, means no lighting or shadow sampling runs.
    /// Depth still comes from the vertex stage.
    /// </summary>
    private const string ShaderCode = """
        shader_type spatial;
        render_mode unshaded, cull_back, shadows_disabled, fog_disabled;
        void vertex() {
            VERTEX = VERTEX;
        }
        void fragment() {
        }
        """;

    private static Shader _shader;
    private static ShaderMaterial _material;

    public static MeshInstance3D Create(
        string name,
        Mesh mesh,
        ShadowCasterLevels levels = ShadowCasterLevels.All,
        bool sunOnly = false,
        bool heldItem = false,
        Skin skin = null)
    {
        var caster = new MeshInstance3D
        {
            Name = name,
            Mesh = mesh,
            // Shadow-only: the instance feeds the sun's shadow pass.
            CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
            Layers = 0xC0000u,
            // The main camera excludes the layer, but inactive viewports can
            // still render the parent even when that camera culls it.
            Visible = false,
            MaterialOverride = Material,
        };
        if (skin is not null)
            caster.Skin = skin;
        // This marker is what Is checks, so proxies can be told apart from visible meshes.
        caster.SetMeta(CasterMeta, true);
        LitMeshRegistration.Connect(
            caster,
            new ShadowCaster(sunOnly, levels, heldItem));
        return caster;
    }

    public static bool Is(Node node)
        => node is MeshInstance3D caster && caster.HasMeta(CasterMeta);

    /// <summary>
    /// The shader and material are created once and shared by every proxy; the material is also the
    /// override on every caster.
    /// </summary>
    internal static Shader Shader
        => _shader ??= PipelineShaders.Register(new Shader { Code = ShaderCode }, "shadow-proxy");

    internal static ShaderMaterial Material
        => _material ??= new ShaderMaterial { Shader = Shader };
}
