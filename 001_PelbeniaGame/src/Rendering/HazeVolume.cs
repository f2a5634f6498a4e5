using System.Globalization;
using System.Text;
using Pelbenia.Core.Scene;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The enhanced haze ([Pelbenia] Haze): the rooms' upright mist and smoke particles each drawn as a soft ellipsoid
/// whose density is integrated along the view ray up to the scene's depth, lifted onto the floor under it and broken
/// up by a drifting 3D noise. The look's parameters (<see cref="HazeLook.Parameters"/>) are shader globals, tuned live
/// by view.haze.
/// </summary>
public static class HazeVolume
{
    private static readonly StringName ShapeParam = "pelbenia_haze_shape";
    private static readonly StringName DensityParam = "pelbenia_haze_density";
    private static readonly StringName DriftParam = "pelbenia_haze_drift";

    private static readonly float[] Values = HazeLook.Parameters.Select(p => p.Default).ToArray();
    private static bool _globalsAdded;
    private static bool _reference;

    /// <summary>Whether the haze draws enhanced; the original's flat sprites otherwise.</summary>
    public static bool Enabled { get; set; }

    /// <summary>The haze emitters in the scene.</summary>
    public static int Members { get; set; }

    /// <summary>The particles drawn as volumes last frame.</summary>
    public static int Drawn { get; set; }

    /// <summary>The particles clipped at a water plane last frame.</summary>
    public static int OverWater { get; set; }

    /// <summary>How much wider than its particle an emitter's culling box grows: the ellipsoid's reach past the quad.</summary>
    public static double CullMargin => Math.Max(Get("radius") - 0.5f, 0f) * Math.Max(1f, Flat);

    /// <summary>The ellipsoid's vertical radius over its horizontal one.</summary>
    public static float Flat => Get("flat");

    /// <summary>A parameter of the look, by name.</summary>
    public static float Get(string name) => Values[IndexOf(name)];

    /// <summary>Declares the globals, once.</summary>
    public static void EnsureGlobals()
    {
        if (_globalsAdded)
            return;
        _globalsAdded = true;
        RenderingServer.GlobalShaderParameterAdd(ShapeParam, RenderingServer.GlobalShaderParameterType.Vec4, Shape());
        RenderingServer.GlobalShaderParameterAdd(DensityParam, RenderingServer.GlobalShaderParameterType.Vec4, Density());
        RenderingServer.GlobalShaderParameterAdd(DriftParam, RenderingServer.GlobalShaderParameterType.Vec4, Drift());
    }

    /// <summary>
    /// view.haze: original|enhanced (also told to <paramref name="setMode"/>, which keeps the option), NAME=VALUE,
    /// reset, reference on|off; answers with <see cref="Describe"/>.
    /// </summary>
    public static string Command(IReadOnlyList<string> args, Action<bool> setMode)
    {
        for (int i = 0; i < args.Count; i++)
        {
            string word = args[i].ToLowerInvariant();
            if (word is "original" or "enhanced")
            {
                Enabled = word == "enhanced";
                setMode(Enabled);
            }
            else if (word == "reset")
                for (int p = 0; p < Values.Length; p++)
                    Values[p] = HazeLook.Parameters[p].Default;
            else if (word == "reference" && i + 1 < args.Count && args[i + 1].ToLowerInvariant() is "on" or "off")
                _reference = args[++i].Equals("on", StringComparison.OrdinalIgnoreCase);
            else if (word.Split('=') is [var name, var value] && value.Length > 0)
            {
                int index = IndexOf(name);
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) || !float.IsFinite(parsed))
                    throw new ArgumentException($"haze: {name} takes a number, not {value}");
                Values[index] = parsed;
            }
            else
                throw new ArgumentException($"haze: {args[i]}? ({HazeLook.Help()})");
        }
        Write();
        return Describe();
    }

    /// <summary>The mode, the members, those drawn and clipped at water last frame, and every parameter.</summary>
    public static string Describe()
    {
        var text = new StringBuilder(Enabled ? "haze: enhanced" : "haze: original");
        text.Append(CultureInfo.InvariantCulture, $" members={Members} drawn={Drawn} water={OverWater}");
        for (int p = 0; p < Values.Length; p++)
            text.Append(CultureInfo.InvariantCulture, $" {HazeLook.Parameters[p].Name}={Values[p]:0.###}");
        if (_reference)
            text.Append(" reference");
        return text.ToString();
    }

    /// <summary>
    /// The haze particle shader: each instance an ellipsoid round its origin (the quad's axes give its size; for a
    /// particle over water the third column carries the water plane), its custom data the texture cell, the floor it
    /// stands on (game height) and its seeded age (negative over water).
    /// </summary>
    public static string ShaderCode(string fogCode, string lightCode, bool lit, string lightFragment) => $$"""
        shader_type spatial;
        render_mode unshaded, cull_disabled, depth_draw_never, depth_test_disabled, blend_mix;
        uniform sampler2D tex : filter_linear_mipmap;
        uniform vec2 grid;
        uniform sampler3D haze_noise : filter_linear, repeat_enable;
        uniform sampler2D depth_tex : hint_depth_texture, filter_nearest;
        global uniform vec4 {{ShapeParam}};
        global uniform vec4 {{DensityParam}};
        global uniform vec4 {{DriftParam}};
        varying vec4 rect;
        varying vec3 centre;
        varying vec3 axis_x;
        varying vec3 axis_y;
        varying vec3 plane;
        {{fogCode}}
        {{lightCode}}
        void vertex() {
            rect = INSTANCE_CUSTOM;
            centre = (MODEL_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz;
            axis_x = (MODEL_MATRIX * vec4(1.0, 0.0, 0.0, 0.0)).xyz;
            axis_y = (MODEL_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz;
            plane = (MODEL_MATRIX * vec4(0.0, 0.0, 1.0, 0.0)).xyz;
            // The quad grows to hold the ellipsoid.
            VERTEX.xy *= 2.0 * {{ShapeParam}}.x * max(1.0, {{ShapeParam}}.y);{{(lit ? "\n    particle_lit = particle_light(centre);" : "")}}
        }
        void fragment() {
            float half_size = 0.5 * max(length(axis_x), length(axis_y));
            float r = max(half_size * {{ShapeParam}}.x, 1e-3);
            float rv = r * {{ShapeParam}}.y;
            vec3 c = centre;
            // Lifted so the centre is no lower than lift vertical radii over the floor (lift < 0: down onto it).
            if (rect.z > -1e5) {
                float lowest = rect.z + ({{ShapeParam}}.z < 0.0 ? -rv : {{ShapeParam}}.z * rv);
                c.y = max(c.y, lowest);
            }
            vec3 eye = (INV_VIEW_MATRIX * vec4(0.0, 0.0, 0.0, 1.0)).xyz;
            vec3 dir = normalize((INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xyz - eye);
            // The ray in the unit sphere's space.
            vec3 scale = vec3(r, rv, r);
            vec3 o = (eye - c) / scale;
            vec3 d = dir / scale;
            float a = dot(d, d), b = dot(o, d), k = dot(o, o) - 1.0;
            float disc = b * b - a * k;
            if (disc <= 0.0) discard;
            float root = sqrt(disc);
            float t0 = max((-b - root) / a, 0.0);
            float t1 = (-b + root) / a;
            // Up to the scene's depth.
            float z = texture(depth_tex, SCREEN_UV).r;
            vec4 view = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, z, 1.0);
            float scene = length(view.xyz / view.w);
            t1 = min(t1, scene);
            if (t1 <= t0) discard;
            // The Gaussian's density at the segment's middle, over its length.
            float tm = 0.5 * (t0 + t1);
            vec3 pm = eye + dir * tm;
            float q = length((pm - c) / scale);
            float soft = max({{ShapeParam}}.w, 1e-3);
            float density = exp(-q * q / (2.0 * soft * soft)) * (t1 - t0) / (2.0 * r);
            // Over water: nothing under the plane (slope x, height at the centre, slope z).
            if (rect.w < 0.0) {
                float water = plane.y + plane.x * (pm.x - centre.x) + plane.z * (pm.z - centre.z);
                if (pm.y < water) discard;
            }
            float age = mod(abs(rect.w) - (rect.w < 0.0 ? 1.0 : 0.0), 1024.0);
            float seed = floor((abs(rect.w) - (rect.w < 0.0 ? 1.0 : 0.0)) / 1024.0);
            vec3 drift = vec3(seed * 0.37, age * {{DriftParam}}.x, seed * 0.61);
            float n = texture(haze_noise, pm / max({{DensityParam}}.w, 1e-3) + drift).r;
            density *= mix(1.0, 2.0 * n, {{DensityParam}}.z);
            // The cell's alpha shapes the silhouette, sampled where the point falls on the quad.
            vec2 at = vec2(dot(pm - c, axis_x) / dot(axis_x, axis_x), dot(pm - c, axis_y) / dot(axis_y, axis_y)) + 0.5;
            vec4 t = texture(tex, vec2(rect.x + clamp(at.x, 0.0, 1.0) / grid.x, rect.y + (1.0 - clamp(at.y, 0.0, 1.0)) / grid.y));
            float shape = mix(1.0, t.a, {{DensityParam}}.y);
            ALBEDO = t.rgb * COLOR.rgb;{{lightFragment}}
            ALBEDO = fog_mix(ALBEDO, fog_factor(-VERTEX.z, CAMERA_VISIBLE_LAYERS));
            ALPHA = clamp(1.0 - exp(-density * {{DensityParam}}.x * COLOR.a * shape), 0.0, 1.0);
            if (ALPHA < {{DriftParam}}.y) discard;
        }
        """;

    private static int IndexOf(string name)
    {
        for (int p = 0; p < HazeLook.Parameters.Count; p++)
            if (HazeLook.Parameters[p].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return p;
        throw new ArgumentException($"haze: no parameter {name} ({HazeLook.Help()})");
    }

    private static void Write()
    {
        EnsureGlobals();
        RenderingServer.GlobalShaderParameterSet(ShapeParam, Shape());
        RenderingServer.GlobalShaderParameterSet(DensityParam, Density());
        RenderingServer.GlobalShaderParameterSet(DriftParam, Drift());
    }

    private static Vector4 Shape() => new(Get("radius"), Get("flat"), Get("lift"), Get("softness"));

    private static Vector4 Density() => new(Get("density"), Get("character"), Get("noise"), Get("scale"));

    /// <summary>The drift, and the least alpha a pixel draws (none under the reference draw).</summary>
    private static Vector4 Drift() => new(Get("drift"), _reference ? 0f : 1f / 255f, 0f, 0f);
}
