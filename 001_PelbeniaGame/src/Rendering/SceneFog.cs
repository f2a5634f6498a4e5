using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The scene's distance fog, driven by global shader parameters.
/// </summary>
/// <remarks>
/// Linear fog between the record's start and end distances towards the record's colour.
/// Draws on the unfogged layer, and everything while the fog is off, stay unfogged.
/// </remarks>
public static class SceneFog
{
    private static readonly StringName ParamsName = "pelbenia_fog";
    private static readonly StringName ColorName = "pelbenia_fog_color";

    /// <summary>Shader snippet with the fog globals and the fog helpers.</summary>
    public static readonly string Code = $$"""
        global uniform vec4 {{ParamsName}};
        global uniform vec4 {{ColorName}};
        float fog_factor(float d, uint layers) {
            if ({{ParamsName}}.z < 0.5 || (layers & {{UnfoggedViewLayer}}u) != 0u)
                return 1.0;
            if ({{ParamsName}}.y <= {{ParamsName}}.x)
                return d < {{ParamsName}}.y ? 1.0 : 0.0;
            return clamp(({{ParamsName}}.y - d) / ({{ParamsName}}.y - {{ParamsName}}.x), 0.0, 1.0);
        }
        vec3 fog_mix(vec3 rgb, float f) {
            return mix({{ColorName}}.rgb, rgb, f);
        }
        """;

    /// <summary>
    /// The layer whose draws are never fogged; the world camera does not render it.
    /// </summary>
    public const uint UnfoggedViewLayer = 1u << 17;

    /// <summary>
    /// Developer override: null follows the record; true forces the fog on, false forces it off.
    /// </summary>
    public static bool? Override { get; set; }

    /// <summary>
    /// The add is guarded because globals must be added once before they can be set.
    /// </summary>
    private static bool _globalsAdded;
    private static AreaFog? _applied;

    /// <summary>
    /// Adds the fog globals once.
    /// </summary>
    public static void EnsureGlobals()
    {
        if (_globalsAdded) return;
        _globalsAdded = true;
        RenderingServer.GlobalShaderParameterAdd(ParamsName,
            RenderingServer.GlobalShaderParameterType.Vec4,
            new Vector4(5.0f, 40.0f, 0.0f, 0.0f));
        RenderingServer.GlobalShaderParameterAdd(ColorName,
            RenderingServer.GlobalShaderParameterType.Vec4,
            new Vector4(1.0f, 1.0f, 1.0f, 0.0f));
    }

    /// <summary>
    /// Applies a record's fog globally; skips an unchanged record.
    /// </summary>
    public static void Apply(AreaFog fog)
    {
        // The override is applied before the comparison, so toggling it changes the record that is
        // compared.
        if (Override is { } forced) fog = fog with { On = forced };
        // Unchanged records skip the global writes every frame. Record equality covers on/off,
        // distances and colour.
        if (_applied is { } last && last == fog) return;
        EnsureGlobals();
        _applied = fog;
        RenderingServer.GlobalShaderParameterSet(ParamsName,
            new Vector4(fog.Start, fog.End, fog.On ? 1.0f : 0.0f, 0.0f));
        RenderingServer.GlobalShaderParameterSet(ColorName,
            new Vector4(fog.Color.X, fog.Color.Y, fog.Color.Z, 0.0f));
    }

    /// <summary>
    /// The background clear colour: the fog colour, sRGB-encoded on the forward path. On the
    /// compatibility path it stays linear, and is quartered when <paramref name="compatibilityGlow"/> is set.
    /// </summary>
    public static Godot.Color ClearColor(AreaFog fog, bool compatibilityGlow = false)
    {
        var c = new Godot.Color(fog.Color.X, fog.Color.Y, fog.Color.Z, 1.0f);
        if (!RenderPath.Compatibility) return c.LinearToSrgb();
        if (!compatibilityGlow) return c;
        return new Godot.Color(c.R * 0.25f, c.G * 0.25f, c.B * 0.25f, 1.0f);
    }

    /// <summary>
    /// Keeps the world camera off the unfogged layer and off layer 15.
    /// </summary>
    public static void MarkWorldCamera(Godot.Camera3D camera)
    {
        // 1u << 14 is the bit for layer 15, because layer numbers are 1-based.
        camera.CullMask &= ~(SceneFog.UnfoggedViewLayer | (1u << 14));
    }

    /// <summary>
    /// Gives every mesh below <paramref name="root"/> (shadow casters aside) an unfogged copy of
    /// its first surface material as its override.
    /// </summary>
    public static void DisableOn(Node root, MaterialFactory materials)
    {
        // Only the first surface's material is copied, and MaterialOverride applies it to every
        // surface.
        if (root is MeshInstance3D mi && mi.Mesh is { } mesh
            && !ShadowCasterMesh.Is(mi) && mesh.GetSurfaceCount() > 0
            && mesh.SurfaceGetMaterial(0) is { } original)
        {
            mi.MaterialOverride = materials.Unfogged(original);
            // This runs after the override is replaced, so instance uniforms are set against the
            // new material.
            InstanceUniforms.MaterialsChanged(mi);
        }
        for (int i = 0, n = root.GetChildCount(); i < n; i++) DisableOn(root.GetChild(i), materials);
    }
}
