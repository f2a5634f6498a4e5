using System;
using Godot;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Scene;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The weather's drawing: the snow and rain particles (WeatherParticles), the haze around them
/// (WeatherHaze, Enhanced only), the layers' placement, and their materials.
///
/// Every flake, and every pixel's haze, is placed and shaded on the GPU: a flake by its instance id (its
/// speed and a launch direction in the data's cone, a place in the box, wrapped into the box round the
/// camera and the column over the feet), and a pixel's haze by its depth.
/// </summary>
public static class WeatherDrawing
{
    /// <summary>The camera and feet and the drift, registered once by <see cref="EnsureGlobals"/>.</summary>
    private static bool _globalsAdded;

    /// <summary>The camera's (x, z) and the feet's height (m, Godot), and the drift and the moment (written by
    /// <see cref="SetFrame"/>).</summary>
    private static readonly StringName CentreName = "pelbenia_weather_centre";
    private static readonly StringName DriftName = "pelbenia_weather_drift";

    /// <summary>Every instance gets the same visible region — the instancing is transformed entirely in the
    /// vertex shader — so the square is the bounding volume for it all.</summary>
    private static readonly Aabb Everywhere = new(new Vector3(-1e5f, -1e5f, -1e5f), new Vector3(2e5f, 2e5f, 2e5f));

    /// <summary>The time (s) to which the moment is wrapped.</summary>
    public const double TimeWrap = 16384.0;

    /// <summary>The global shader uniforms for the weather are added once per run.</summary>
    public static void EnsureGlobals()
    {
        // The flag is set before the adds, so every later call, including the one SetFrame makes
        // each frame, returns at once without adding the names again.
        if (_globalsAdded) return;
        _globalsAdded = true;
        // Until SetFrame runs, both globals read as zero. The box then sits round the world origin
        // and the moment is 0.
        RenderingServer.GlobalShaderParameterAdd(CentreName, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        RenderingServer.GlobalShaderParameterAdd(DriftName, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
    }

    /// <summary>The call's frame: the camera, the feet's height, the drift (Godot x / y-up z) and the
    /// moment.</summary>
    public static void SetFrame(Vector3 camera, float feetY, Vector3 drift, float time)
    {
        EnsureGlobals();
        // The packing is (camera x, camera z, feet y, unused), and the flake shader unpacks it as
        // vec3(x, z + the column's middle, y), so the two orders change together. For example, a
        // camera at (3, 1.7, -8) with the feet at 0 gives (3, -8, 0, 0).
        RenderingServer.GlobalShaderParameterSet(CentreName, new Vector4(camera.X, camera.Z, feetY, 0));
        // The w slot carries the moment for both the flakes' fall and the haze's drift and noise.
        // The xyz slots are the drift added to every flake's place.
        RenderingServer.GlobalShaderParameterSet(DriftName, new Vector4(drift.X, drift.Y, drift.Z, time));
    }

    /// <summary>The flake shader: Lighten blended (premultiplied alpha, the frame's alpha untouched) or normal
    /// (mix, fogged).</summary>
    public static Shader FlakeShader(bool lighten)
    {
        // The shader code declares the global uniforms, so they are registered before it is
        // compiled.
        EnsureGlobals();
        // Each variant is built and registered once, then shared by every material.
        if (lighten)
            return _lighten ?? (_lighten = PipelineShaders.Register(new Shader { Code = FlakeCode(true) }, "weather:lighten"));
        // Only the normal variant includes SceneFog's code. The lighten variant is fog_disabled
        // and needs no fog globals.
        SceneFog.EnsureGlobals();
        return _normal ?? (_normal = PipelineShaders.Register(new Shader { Code = FlakeCode(false) }, "weather:normal"));
    }
    private static Shader _lighten, _normal;

    /// <summary>
    /// A worked placement: with a column from 0 to 20 m above the feet, half_height is 10 and the
    /// column's middle is the feet plus 10, so fall_y wraps over 20 m. The 1048576 added to the
    /// floor keeps the cycle positive before the uint cast for any fall of fewer than 1048576
    /// columns. Instances take ids 8 apart, so one instance's hash inputs (id to id + 3) never meet
    /// the next one's. The seed times 2654435761 sets each layer's sequence apart. With an inner
    /// half-size of 10, a flake within 8 m of the centre horizontally is hidden, and one between 8
    /// and 10 m fades in.
    /// </summary>
    private static string FlakeCode(bool lighten) => $$"""
        shader_type spatial;
        render_mode unshaded, cull_disabled, depth_draw_never, skip_vertex_transform, shadows_disabled, {{(lighten ? "blend_premul_alpha, fog_disabled" : "blend_mix")}};
        // Pelbenia's weather flakes (WeatherDrawing; research/weather.md "The weather renderer"). Every flake is placed here from its
        // instance id: a speed and a launch direction in the data's cone, a place in the box, falling and drifting with the wind,
        // wrapped into the box round the camera (x, z) and the column over the feet (y). Godot world space (y up).
        uniform sampler2D tex : filter_linear_mipmap_anisotropic;
        uniform vec4 cell;   // the sprite cell: u, v, width, height
        uniform vec4 tint;   // the particle colour, alpha
        uniform vec2 size;   // the quad (m)
        uniform vec4 motion; // speed min, speed max, largest tilt (rad), streak seconds (0: camera-facing squares)
        uniform vec4 box;    // half-size, inner half-size, column bottom, column top (m above the feet)
        uniform vec4 layer;  // world-anchored, 0, edge fades, seed
        uniform float ramp;  // the column's ends fade over 2 x ramp (m): adjacent slices cross-fade
        uniform vec2 dim;    // Enhanced: the haze's start (m) and density (/m): a flake far off is seen through the snow before it
        uniform float fade;
        global uniform vec4 {{CentreName}};
        global uniform vec4 {{DriftName}};
        varying float v_alpha;
        {{(lighten ? "" : SceneFog.Code)}}
        uint weather_hash(uint v) {
            uint s = v * 747796405u + 2891336453u;
            uint w = ((s >> ((s >> 28u) + 4u)) ^ s) * 277803737u;
            return (w >> 22u) ^ w;
        }
        float weather_rand(uint v) { return float(weather_hash(v)) * (1.0 / 4294967295.0); }
        void vertex() {
            uint id = uint(INSTANCE_ID) * 8u + uint(layer.w) * 2654435761u;
            float t = {{DriftName}}.w;
            float speed = mix(motion.x, motion.y, weather_rand(id + 1u));
            float tilt = motion.z * weather_rand(id + 2u);
            float turn = 6.2831853 * weather_rand(id + 3u);
            vec3 velocity = vec3(sin(tilt) * cos(turn), -cos(tilt), sin(tilt) * sin(turn)) * speed;
            float half_size = box.x;
            float half_height = 0.5 * (box.w - box.z);
            vec3 centre = vec3({{CentreName}}.x, {{CentreName}}.z + 0.5 * (box.z + box.w), {{CentreName}}.y);
            vec3 halves = vec3(half_size, half_height, half_size);
            vec3 drift = {{DriftName}}.xyz;
            // The fall, unwrapped: each pass down the column is a cycle, and each cycle a new place across the box.
            float fall_y = weather_rand(id) * 2.0 * half_height + velocity.y * t + drift.y - layer.x * centre.y + half_height;
            uint cycle = uint(int(floor(fall_y / (2.0 * half_height))) + 1048576);
            uint place = weather_hash(id ^ (cycle * 2246822519u));
            vec3 base = vec3(weather_rand(place), 0.0, weather_rand(place + 7u)) * 2.0 * half_size;
            vec3 p = base + velocity * t + drift - layer.x * centre + halves;
            p.y = fall_y;
            vec3 rel = mod(p, 2.0 * halves) - halves;
            float d = max(abs(rel.x), abs(rel.z));
            float alpha = tint.a * fade;
            if (box.y > 0.0) {
                if (d < 0.8 * box.y)
                    alpha = 0.0; // the box within holds these
                else
                    alpha *= smoothstep(0.8 * box.y, box.y, d);
            }
            if (layer.z > 0.5)
                alpha *= 1.0 - smoothstep(0.8 * half_size, half_size, d);
            if (ramp > 0.0)
                alpha *= clamp((rel.y + half_height) / (2.0 * ramp), 0.0, 1.0) * clamp((half_height - rel.y) / (2.0 * ramp), 0.0, 1.0);
            vec4 view = VIEW_MATRIX * vec4(centre + rel, 1.0);
            vec2 quad = size;
            if (dim.y > 0.0)
                alpha *= exp(-dim.y * max(length(view.xyz) - dim.x, 0.0));
            vec2 across = vec2(quad.x, 0.0), along = vec2(0.0, quad.y);
            if (motion.w > 0.0) {
                // A streak along the drop's fall on screen, as long as its fall in motion.w seconds (at least the data's size).
                vec2 v = (VIEW_MATRIX * vec4(velocity, 0.0)).xy * motion.w;
                float l = length(v);
                vec2 dir = l > 1e-5 ? v / l : vec2(0.0, 1.0);
                along = dir * max(l, quad.y);
                across = vec2(dir.y, -dir.x) * quad.x;
            }
            v_alpha = alpha;
            // A flake not drawn collapses to a point.
            vec2 corner = alpha > 0.0 ? VERTEX.x * across + VERTEX.y * along : vec2(0.0);
            VERTEX = view.xyz + vec3(corner, 0.0);
        }
        void fragment() {
            // Texture rows are stored bottom-up, as for model UVs.
            vec4 t = texture(tex, vec2(cell.x + UV.x * cell.z, cell.y + (1.0 - UV.y) * cell.w));
            ALBEDO = t.rgb * tint.rgb;
            ALPHA = t.a * v_alpha;
            // The sprite's clear texels add nothing: no blend for them (below a sixteenth of a display level).
            if (ALPHA < 1.0 / 4096.0)
                discard;
            {{(lighten ? """
                ALBEDO *= ALPHA;
                            ALPHA = 0.0; // Lighten: added, the frame's alpha untouched (as EmitterNode's)
                """ : "ALBEDO = fog_mix(ALBEDO, fog_factor(-VERTEX.z, CAMERA_VISIBLE_LAYERS));")}}
        }
        """;

    /// <summary>The unit quad shared by the flakes and the haze, made on first use.</summary>
    private static QuadMesh Quad => _quad ??= new QuadMesh { Size = Vector2.One };
    private static QuadMesh _quad;

    /// <summary>The flakes' material: the shader, the sprite cell, the tint, the quad's size (times the layer's
    /// share, narrowed for a streak), the fall and tilt and streak seconds, the box, the column's ramp, the layer
    /// numbers (world-anchored, edge fades, seed), and the flakes' dimming with distance (Enhanced).</summary>
    public static ShaderMaterial Material(WeatherParticles particles, WeatherLayer layer, Texture2D texture,
        int seed, bool enhanced, bool streak)
    {
        var material = new ShaderMaterial
        {
            Shader = FlakeShader(particles.Lighten),
            // Drawn in the emitters' pass.
            RenderPriority = ScenePassPriority.Emitter(0),
        };
        // XGrid must be nonzero, because the integer % and / throw on zero. Frames count across,
        // then down: Frame 5 on a 4-wide grid is column 1, row 1.
        int column = particles.Frame % particles.XGrid, row = particles.Frame / particles.XGrid;
        float u = 1f / particles.XGrid, v = 1f / particles.YGrid;
        material.SetShaderParameter("tex", texture);
        // The cell's v is counted from the other end because the fragment flips UV.y for bottom-up
        // rows. With YGrid 2, row 0 spans v 0.5 to 1 and row 1 spans 0 to 0.5.
        material.SetShaderParameter("cell", new Vector4(column * u, 1f - (row + 1) * v, u, v));
        material.SetShaderParameter("tint", new Vector4(particles.Color.X, particles.Color.Y, particles.Color.Z, particles.Alpha));
        float width = particles.SizeX * layer.SizeScale;
        // A streak is narrowed to 0.35 of the particle's width. Its length comes from the fall, in
        // the shader.
        if (streak) width *= WeatherDrawing.RainStreakWidth;
        material.SetShaderParameter("size", new Vector2(width, particles.SizeY * layer.SizeScale));
        // The fall: the speed range and the largest tilt from straight down, and a rain drop's streak seconds.
        material.SetShaderParameter("motion", new Vector4(particles.SpeedMin, particles.SpeedMax, particles.TiltMax,
            streak ? WeatherDrawing.RainStreakSeconds : 0));
        // The placement: the box (half-size, inner half-size, the column's bottom and top above the feet), the
        // column's ramp, and the layer numbers.
        material.SetShaderParameter("box", new Vector4(layer.Half, layer.Inner, layer.Bottom, layer.Top));
        // A ramp of 0 turns off the fade at the column's ends.
        material.SetShaderParameter("ramp", layer.Ramp);
        // The y slot is unused. The edge fade rides on enhanced, and the seed is passed as a float
        // and truncated to uint in the shader.
        material.SetShaderParameter("layer", new Vector4(layer.WorldAnchored ? 1 : 0, 0, enhanced ? 1 : 0, seed));
        // The dimming pair is picked by the Lighten flag, and it is applied only when enhanced.
        var fall = FlakeDim(particles.Lighten);
        // A zero density makes the shader skip the distance dimming.
        material.SetShaderParameter("dim", enhanced ? new Vector2(fall.start, fall.density) : Vector2.Zero);
        // The flakes start invisible: alpha is the tint's alpha times fade, and a flake at zero
        // alpha collapses to a point.
        material.SetShaderParameter("fade", 0f);
        return material;
    }

    /// <summary>The start (m) and density (/m) by which snow flakes far off are drawn dimmer.</summary>
    private const float SnowFlakeDimStart = 15f, SnowFlakeDimDensity = 0.006f;

    /// <summary>The start (m) and density (/m) by which rain streaks far off are drawn dimmer.</summary>
    private const float RainFlakeDimStart = 10f, RainFlakeDimDensity = 0.008f;

    /// <summary>A flake's dimming with distance.</summary>
    private static (float start, float density) FlakeDim(bool snow) =>
        snow ? (SnowFlakeDimStart, SnowFlakeDimDensity) : (RainFlakeDimStart, RainFlakeDimDensity);

    /// <summary>The haze shader: a full-screen pass, unlit, premultiplied alpha and fogged, reading the scene's
    /// depth (no depth test).</summary>
    public static Shader HazeShader
    {
        get
        {
            // Both the weather's and the fog's globals are needed, because the haze code declares
            // the weather globals and includes SceneFog's code.
            EnsureGlobals();
            SceneFog.EnsureGlobals();
            return _haze ??= PipelineShaders.Register(new Shader { Code = HazeCode }, "weather:haze");
        }
    }

    /// <summary>The weather's shaders by name.</summary>
    internal static Shader ShaderNamed(string body) => body switch
    {
        "lighten" => FlakeShader(true),
        "normal" => FlakeShader(false),
        "haze" => HazeShader,
        _ => null,
    };
    private static Shader _haze;

    /// <summary>
    /// A worked optical depth: looking level (up 0), k is 0 and share is 1, so tau is density ×
    /// exp(-above/height) × (dist - start). With a density of 0.01 /m, the eye at the feet, a start
    /// of 20 m and ground at 120 m, tau is 1 and the cover is 1 - exp(-1) ≈ 0.63 of haze_color.a.
    /// Doubling the unit quad's ±0.5 corners covers clip space, and with depth_test_disabled the
    /// 0.5 depth hides nothing. The noise n lies in 0..1, so the density varies by ±haze_noise
    /// around its value.
    /// </summary>
    private static string HazeCode => $$"""
        shader_type spatial;
        render_mode unshaded, cull_disabled, depth_draw_never, depth_test_disabled, skip_vertex_transform, blend_premul_alpha, fog_disabled, shadows_disabled;
        // Pelbenia's weather haze (WeatherDrawing; research/weather.md "The weather renderer", "The haze"; Enhanced only): the air
        // full of snow or rain beyond the flakes. The scene behind is mixed toward the haze colour by cover x (1 - exp(-tau)), tau
        // the optical depth past the start along the view ray to the scene's depth (geometry at most 150 m; the sky: the far distance, a few km), the density
        // falling off as exp(-h / height) above the leader's feet (Core's WeatherHaze.OpticalDepth), varied by a slow noise
        // drifting on the wind, brightened by a lightning flash, and covering only what the area's own fog leaves (WithFog).
        uniform sampler2D depth_tex : hint_depth_texture, filter_nearest;
        uniform vec4 haze_color; // gamma rgb, the most it covers
        uniform vec3 haze_sky;   // gamma rgb of the sky's long line of sight (snow's whiteout; rain's the same grey)
        uniform vec4 haze;       // start (m), density at the feet (/m), the height it falls off over (m), the far distance (m)
        uniform float haze_noise; // the variation's share of the density (±)
        uniform vec4 haze_move;  // the calm drift's direction (Godot x, z), its speed (m/s), the noise's cell (m)
        uniform float flash;     // the lightning flash's light now (0-1)
        uniform float fade;
        global uniform vec4 {{CentreName}};
        global uniform vec4 {{DriftName}};
        {{SceneFog.Code}}
        // The value noise's lattice hash at a corner p: q = fract(p * 0.3183099 + 0.1) * 17 per axis, then this.
        float haze_corner(float a, float b, float c) { return fract(a * b * c * (a + b + c)); }
        float haze_value(vec3 x) {
            vec3 i = floor(x);
            vec3 f = fract(x);
            f = f * f * (3.0 - 2.0 * f);
            // The hash at the cell's eight corners, its per-axis part done once per axis (the same values as hashing each corner whole).
            vec2 hx = fract(vec2(i.x, i.x + 1.0) * 0.3183099 + 0.1) * 17.0;
            vec2 hy = fract(vec2(i.y, i.y + 1.0) * 0.3183099 + 0.1) * 17.0;
            vec2 hz = fract(vec2(i.z, i.z + 1.0) * 0.3183099 + 0.1) * 17.0;
            return mix(mix(mix(haze_corner(hx.x, hy.x, hz.x), haze_corner(hx.y, hy.x, hz.x), f.x),
                           mix(haze_corner(hx.x, hy.y, hz.x), haze_corner(hx.y, hy.y, hz.x), f.x), f.y),
                       mix(mix(haze_corner(hx.x, hy.x, hz.y), haze_corner(hx.y, hy.x, hz.y), f.x),
                           mix(haze_corner(hx.x, hy.y, hz.y), haze_corner(hx.y, hy.y, hz.y), f.x), f.y), f.z);
        }
        // WeatherHaze.Tau: the optical depth from the start to dist through a layer of the given height, the eye `above` the
        // feet. Stable through level (x -> 0: density x length) and finite looking down (x held above -MaxGrowth, the 2x cap).
        float haze_tau(float start, float height, float dist, float up, float above) {
            float k = up / height;
            float x = max((dist - start) * k, -40.0);
            float share = abs(x) < 1e-3 ? 1.0 - 0.5 * x : (1.0 - exp(-x)) / x;
            float tau = haze.y * exp(-above / height) * exp(-start * k) * (dist - start) * share;
            return min(tau, 2.0 * haze.y * (dist - start));
        }
        void vertex() {
            POSITION = vec4(VERTEX.xy * 2.0, 0.5, 1.0);
        }
        // The distance to a depth sample (empty sky, d <= 0, as far as anything).
        float haze_distance(vec2 uv, float d, mat4 inv_projection) {
            if (d <= 0.0)
                return 1e9;
            vec4 v = inv_projection * vec4(uv * 2.0 - 1.0, d, 1.0);
            return length(v.xyz / v.w);
        }
        // One part of a pixel's haze, premultiplied (rgb x cover, cover), before the flash: the near layer to the distance
        // capped at WeatherHaze.GeometryFar, and for the backdrop the sky's long line of sight too, its colour toward the
        // sky's by that term's share (WeatherHaze.PixelOpticalDepth, SkyShare); scaled by the noise, only what the area's
        // own fog leaves (WeatherHaze.WithFog).
        vec4 haze_part(float dist, bool backdrop, float up, float above, float noise, uint layers) {
            float start = haze.x;
            if (dist <= start || haze.y <= 0.0)
                return vec4(0.0);
            float tau = haze_tau(start, haze.z, dist, up, above);
            float sky_share = 0.0;
            if (backdrop) {
                float sky_tau = haze_tau(start, 5.0, haze.w, up, above);
                float n2 = tau * tau, f2 = sky_tau * sky_tau;
                sky_share = n2 + f2 > 0.0 ? f2 / (n2 + f2) : 0.0;
                tau = max(tau, sky_tau);
            }
            float a = haze_color.a * (1.0 - exp(-tau * noise)) * fog_factor(dist, layers);
            return vec4(mix(haze_color.rgb, haze_sky, sky_share) * a, a);
        }
        void fragment() {
            float d = texture(depth_tex, SCREEN_UV).r;
            vec4 v = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, d, 1.0);
            vec3 view = v.xyz / v.w;
            const float far = 150.0;
            const float backdrop_near = 300.0;
            // Geometry in the area: its depth capped at WeatherHaze.GeometryFar; the backdrop (geometry past
            // WeatherHaze.BackdropNear) and empty sky also get the sky's long line of sight. A pixel on the edge between the
            // two (the plateau's crest) is hazed as its two parts mixed by the backdrop's share of it: the share from where its
            // depth lies between the nearest and farthest of it and its neighbours 1 and 2 pixels off on each axis (reversed
            // Z: larger d is nearer). Anti-aliased, the edge is two pixels deep, each one's depth its samples' mean and its
            // colour part backdrop, so the reach is 2. As one or the other it showed a line: a dark one as ground (the
            // backdrop's share of its colour left unhazed), a bright one as backdrop (the ground under the backdrop's
            // whiteout cover, brighter than both sides; the user's playtest, 2026-11-28). The share is weighted up by 1.5: one
            // cover over the mixed colour falls short of its two parts each hazed (the backdrop's dark share keeps the ground's
            // light cover), measured at 2560x1440 with 4x MSAA a 4-level dark line at 1, within 2 levels either way at 1.5.
            vec2 px = 1.0 / VIEWPORT_SIZE;
            float d_far = d, d_near = d;
            for (int i = 1; i <= 2; i++) {
                vec2 o = px * float(i);
                float d1 = texture(depth_tex, SCREEN_UV + vec2(o.x, 0.0)).r, d2 = texture(depth_tex, SCREEN_UV - vec2(o.x, 0.0)).r;
                float d3 = texture(depth_tex, SCREEN_UV + vec2(0.0, o.y)).r, d4 = texture(depth_tex, SCREEN_UV - vec2(0.0, o.y)).r;
                d_far = min(d_far, min(min(d1, d2), min(d3, d4)));
                d_near = max(d_near, max(max(d1, d2), max(d3, d4)));
            }
            float depth = haze_distance(SCREEN_UV, d, INV_PROJECTION_MATRIX);
            float near_depth = haze_distance(SCREEN_UV, d_near, INV_PROJECTION_MATRIX);
            bool far_backdrop = haze_distance(SCREEN_UV, d_far, INV_PROJECTION_MATRIX) > backdrop_near;
            float share = near_depth > backdrop_near ? 1.0
                : !far_backdrop ? 0.0
                : clamp(1.5 * (d_near - d) / max(d_near - d_far, 1e-12), 0.0, 1.0);
            // The ground part: the pixel's own depth, or the nearest's where the pixel's is the edge's mix.
            float ground = min(depth > backdrop_near ? near_depth : depth, far);
            // Ground nearer than the start and no backdrop in the pixel: no haze here (haze_part is 0, so the premultiplied
            // output is 0, 0), before the noise.
            if (share <= 0.0 && ground <= haze.x)
                discard;
            vec3 dir = normalize((INV_VIEW_MATRIX * vec4(view, 0.0)).xyz);
            vec3 eye = CAMERA_POSITION_WORLD;
            float above = eye.y - {{CentreName}}.z;
            // The slow variation: low-frequency noise at two places along the ray, drifting with the wind (and slowly in a
            // calm), evolving on world time.
            float dist = share > 0.5 ? far : ground;
            float t = {{DriftName}}.w;
            vec3 drift = {{DriftName}}.xyz + vec3(haze_move.x, 0.0, haze_move.y) * haze_move.z * t;
            vec3 near = eye + dir * min(dist, 40.0) - drift;
            vec3 far_point = eye + dir * min(dist, 100.0) - drift;
            float evolve = t * 0.02;
            float n = 0.5 * (haze_value(near / haze_move.w + vec3(0.0, evolve, 0.0)) + haze_value(far_point / haze_move.w + vec3(evolve, 0.0, 0.0)));
            float noise = 1.0 + haze_noise * (2.0 * n - 1.0);
            vec4 part = vec4(0.0);
            if (share < 1.0)
                part += (1.0 - share) * haze_part(ground, false, dir.y, above, noise, CAMERA_VISIBLE_LAYERS);
            if (share > 0.0)
                part += share * haze_part(far, true, dir.y, above, noise, CAMERA_VISIBLE_LAYERS);
            float a = part.a;
            // A lightning flash lights the air: brighter and a little more of it, for the flash's light.
            vec3 rgb = mix(a > 0.0 ? part.rgb / a : haze_color.rgb, vec3(0.9, 0.92, 1.0), 0.6 * flash);
            a = min(a * (1.0 + 0.5 * flash), 0.95) * fade;
            ALBEDO = rgb * a;
            ALPHA = a;
        }
        """;

    /// <summary>The haze's material: the haze shader at priority <c>-128</c>, its providers through
    /// <see cref="SetHaze"/>, a calm drift and noise cell, and the flash and the fade at none until a period
    /// sets them.</summary>
    public static ShaderMaterial HazeMaterial(WeatherHaze haze)
    {
        // -128 is Godot's lowest render priority. Together with the sorting offset in
        // HazeInstance, it puts the haze before the other transparent objects, so the flakes are
        // drawn over it.
        var material = new ShaderMaterial { Shader = HazeShader, RenderPriority = -128 };
        SetHaze(material, haze);
        // (0.70710677, -0.70710677) is a unit direction toward +x and -z. The 0.8 m/s speed and
        // the 35 m cell are the values of HazeDriftSpeed and HazeNoiseScale.
        material.SetShaderParameter("haze_move", new Vector4(0.70710677f, -0.70710677f, 0.8f, 35f));
        // With fade at 0 the haze's alpha is 0, so nothing is hazed until a period raises it.
        material.SetShaderParameter("flash", 0f);
        material.SetShaderParameter("fade", 0f);
        return material;
    }

    /// <summary>The haze material's providers this period (<see cref="WeatherHaze"/>; Enhanced only).</summary>
    public static void SetHaze(ShaderMaterial material, WeatherHaze haze)
    {
        // The alpha slot carries Cover, the most the haze covers. The colours are in gamma.
        material.SetShaderParameter("haze_color", new Vector4(haze.Colour.X, haze.Colour.Y, haze.Colour.Z, haze.Cover));
        material.SetShaderParameter("haze_sky", new Vector3(haze.SkyColour.X, haze.SkyColour.Y, haze.SkyColour.Z));
        // 3000 m is the far distance of the sky's long line of sight, beyond the 150 m cap on
        // geometry.
        material.SetShaderParameter("haze", new Vector4(haze.Start, haze.Density, haze.Height, 3000f));
        material.SetShaderParameter("haze_noise", haze.Variation);
    }

    /// <summary>The haze's plane: the shared quad with the everywhere-visible region, no shadow, sorted
    /// behind the rest of the transparent pass.</summary>
    public static MeshInstance3D HazeInstance(ShaderMaterial material)
    {
        // The vertex shader places the quad over the whole screen whatever the node's transform
        // is, so the huge region keeps it from being culled.
        return new MeshInstance3D
        {
            Name = "WeatherHaze",
            Mesh = Quad,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = Everywhere,
            SortingOffset = -100000f,
        };
    }

    /// <summary>The flakes, one instance per layer: the quad per flake and the layer's count.</summary>
    public static MultiMeshInstance3D Instance(WeatherLayer layer, ShaderMaterial material)
    {
        // The instances' transforms are never set, because the shader places each flake from
        // INSTANCE_ID alone. VisibleInstanceCount -1 draws all of Count, and a Count of 0 draws
        // nothing. Sorting uses the node's origin rather than the centre of the huge region.
        return new MultiMeshInstance3D
        {
            Name = "WeatherLayer",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = Quad,
                InstanceCount = layer.Count,
                VisibleInstanceCount = -1,
            },
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = Everywhere,
            SortingUseAabbCenter = false,
        };
    }

    /// <summary>A rain streak's length: the drop's fall in this many seconds.</summary>
    public const float RainStreakSeconds = 0.08f;

    /// <summary>A rain streak's width as a share of the particle's width.</summary>
    public const float RainStreakWidth = 0.35f;

    /// <summary>The haze noise's cell (m).</summary>
    public const float HazeNoiseScale = 35f;

    /// <summary>The haze noise's calm drift speed (m/s).</summary>
    public const float HazeDriftSpeed = 0.8f;
}
