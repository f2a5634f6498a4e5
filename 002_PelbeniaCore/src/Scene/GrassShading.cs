using System.Numerics;
using Pelbenia.Core.Lighting;

namespace Pelbenia.Core.Scene;

/// <summary>Grass colouring in code, so the parity tests can hold it: the renderer's fragment shader runs these same
/// orderings.
///
/// A blade's colour is its rule picking the branch, then that branch's own multiplications: the texel times the
/// lightmap (capped at one), the lit colour, the emissive colour, or the lightmap plus emissive (capped at one).
/// Alpha is the texel's, times the fade.
///
/// <b>Force-sight:</b> the emissive rules grey to the luma of the coloured texel times 0.65, clamped to [0, 1]; the
/// lightmapped emissive rule keeps the texel's own alpha, the plain emissive rule the faded one. The other rules are
/// drawn unchanged.</summary>
public static class GrassShading
{
    /// <summary>The shader uniform that carries the emissive colour.</summary>
    public const string EmissiveParam = "grass_emissive";

    public static bool Lightmapped(GrassBladeRule rule) => rule is GrassBladeRule.Lightmap or GrassBladeRule.EmissiveLightmap;

    public static bool UsesEmissive(GrassBladeRule rule) => rule is GrassBladeRule.Emissive or GrassBladeRule.EmissiveLightmap;

    /// <summary>Alpha follows the texel, damped by the fade.</summary>
    public static Vector4 Colour(GrassBladeRule rule, Vector4 texel, Vector3 lightmap, Vector3 lit, Vector3 emissive, float fade)
    {
        var t = new Vector3(texel.X, texel.Y, texel.Z);
        return rule switch
        {
            GrassBladeRule.Lightmap => new(t * Vector3.Min(lightmap, Vector3.One), texel.W * fade),
            GrassBladeRule.Lit => new(t * lit, texel.W * fade),
            GrassBladeRule.Emissive => new(t * emissive, texel.W * fade),
            GrassBladeRule.EmissiveLightmap => new(t * Vector3.Min(lightmap + emissive, Vector3.One), texel.W * fade),
            _ => throw new ArgumentOutOfRangeException(nameof(rule)),
        };
    }

    /// <summary>Everything under force-sight: the emissive rules grey to the dimmed luma of their colour; the rest are
    /// <see cref="Colour"/> unchanged.</summary>
    public static Vector4 ForceSight(GrassBladeRule rule, Vector4 texel, Vector3 lightmap, Vector3 lit, Vector3 emissive, float fade)
    {
        var plain = Colour(rule, texel, lightmap, lit, emissive, fade);
        if (!UsesEmissive(rule)) return plain;
        const float dim = 0.65f;
        // Example: a colour of (1, 1, 1) has luma 1 and greys to 0.65.
        var luma = Math.Clamp(Vector3.Dot(new(plain.X, plain.Y, plain.Z), ForceSightScene.LuminanceWeights) * dim, 0f, 1f);
        // Must match the GLSL below: only the lightmapped emissive rule resets alpha to the
        // unfaded texel's.
        return new Vector4(luma, luma, luma, rule == GrassBladeRule.EmissiveLightmap ? texel.W : plain.W);
    }

    /// <summary>The fragment shader's lines for one rule, as GLSL.</summary>
    /// <param name="fade">The GLSL expression of the fade.</param>
    /// <param name="forceSightOn">The GLSL condition, parenthesised, that force-sight is on.</param>
    public static string[] FragmentLines(GrassBladeRule rule, string fade, string forceSightOn)
    {
        // These weights must match ForceSightScene.LuminanceWeights for the parity tests to hold.
        const string grey = "rgb = vec3(clamp(dot(rgb, vec3(0.3, 0.59, 0.11)) * 0.65, 0.0, 1.0));";
        return rule switch
        {
            GrassBladeRule.Lightmap =>
            [
                "    vec3 rgb = tex.rgb * min(texture(lightmap_tex, UV2).rgb, vec3(1.0));",
                "    float a = tex.a * " + fade + ";",
            ],
            GrassBladeRule.Lit =>
            [
                "    vec3 rgb = tex.rgb * lit;",
                "    float a = tex.a * " + fade + ";",
            ],
            GrassBladeRule.Emissive =>
            [
                "    vec3 rgb = tex.rgb * grass_emissive;",
                "    float a = tex.a * " + fade + ";",
                "    if " + forceSightOn + " " + grey,
            ],
            GrassBladeRule.EmissiveLightmap =>
            [
                "    vec3 rgb = tex.rgb * min(texture(lightmap_tex, UV2).rgb + grass_emissive, vec3(1.0));",
                "    float a = tex.a * " + fade + ";",
                "    if " + forceSightOn + " { " + grey + " a = tex.a; }",
            ],
            _ => throw new ArgumentOutOfRangeException(nameof(rule)),
        };
    }
}
