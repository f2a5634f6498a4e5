using System.Collections.Generic;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Draws an additive mark over the entities on the ranked layer, so the occlusion pass can tell them apart.
/// Only the <see cref="ShaderMaterial"/>s made here count as mark materials.
/// </summary>
public static class AmbientOcclusionRankedMark
{
    /// <summary>
    /// The fragment writes an alpha of 4, the square root of this value, so changing one means
    /// changing the other.
    /// </summary>
    public const float Mark = 16f;

    public static readonly StringName OnParam = "pelbenia_ao_ranked_mark";
    static readonly Dictionary<string, ShaderMaterial> Materials = new();
    static bool _globalAdded;

    /// <summary>Whether the mark is switched on.</summary>
    public static bool Enabled { get; private set; } = true;

    static bool _occlusionRuns;

    /// <summary>Registers the global shader parameter that switches the mark, once.</summary>
    public static void EnsureGlobals()
    {
        // Adding the same global parameter twice is avoided by this flag, so every caller can call
        // it freely.
        if (_globalAdded)
        {
            return;
        }

        _globalAdded = true;
        RenderingServer.GlobalShaderParameterAdd(OnParam, RenderingServer.GlobalShaderParameterType.Float, 0f);
    }

    /// <summary>Tells the mark whether the occlusion pass runs; the mark is only drawn while it does.</summary>
    public static void SetOcclusion(bool runs)
    {
        _occlusionRuns = runs;
        Apply();
    }

    /// <summary>Switches the mark on or off without rebuilding any shader.</summary>
    public static void Set(bool enabled)
    {
        Enabled = enabled;
        Apply();
    }

    static void Apply()
    {
        EnsureGlobals();
        // The mark shows only when both the user switch and the occlusion pass are on; flipping
        // one global float avoids recompiling any mark shader.
        RenderingServer.GlobalShaderParameterSet(OnParam, Enabled && _occlusionRuns ? 1f : 0f);
    }

    /// <summary>True for the mark materials made by <see cref="For"/>.</summary>
    public static bool Is(Material material) => material is ShaderMaterial shader && Materials.ContainsValue(shader);

    /// <summary>The mark shader for one face orientation.</summary>
    public static ShaderMaterial For(string cull)
    {
        // One material per cull mode is cached, so repeated calls share it and Is can recognise it
        // by identity.
        if (Materials.TryGetValue(cull, out ShaderMaterial material))
        {
            return material;
        }

        // The shader reads the global uniform, so it must be registered before the shader is
        // built.
        EnsureGlobals();
        var shader = PipelineShaders.Register(new Shader
        {
            Code =
                "shader_type spatial;\r\n" +
                $"render_mode unshaded, blend_add, depth_draw_never, fog_disabled, shadows_disabled, {cull};\r\n" +
                $"global uniform float {OnParam};\r\n" +
                "void vertex() {\r\n" +
                "    // Off, or not the world camera: every vertex at the model's origin, so no triangle has any area. VERTEX\r\n" +
                "    // and not POSITION: a shader that writes POSITION anywhere takes it for every vertex, and the part's own\r\n" +
                "    // pass projects VERTEX, which the mark must match exactly to pass the depth test where the part is frontmost.\r\n" +
                $"    if ({OnParam} < 0.5 || (CAMERA_VISIBLE_LAYERS & 32768u) == 0u)\r\n" +
                "        VERTEX = vec3(0.0);\r\n" +
                "}\r\n" +
                "void fragment() {\r\n" +
                "    ALBEDO = vec3(0.0);\r\n" +
                "    ALPHA = 4.0; // sqrt(Mark)\r\n" +
                "}",
        }, "ao-mark:" + cull);

        // A negative priority draws the mark ahead of materials with higher priority in the same
        // pass.
        material = new ShaderMaterial { Shader = shader, RenderPriority = -3 };
        Materials[cull] = material;
        return material;
    }
}
