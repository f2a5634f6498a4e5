using Godot;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Scene;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The weather's drawing (research/weather.md "The weather renderer"). Every flake is placed and moved in a shader from
/// its instance id and wrapped into a box that follows the camera. The flakes of a layer are one fixed block of MultiMesh
/// instances. In Enhanced areas a haze is drawn as well: view rays through the depth texture decide how much air lies
/// between the eye and the scene.
/// </summary>
public static class WeatherDrawing
{
    /// <summary>
    /// Set once per process and never cleared; every shader getter calls EnsureGlobals, so the
    /// globals exist before any weather shader that declares them is compiled.
    /// </summary>
    private static bool _globalsAdded;

    public const double TimeWrap = 16384;

    /// <summary>The streak's length: the drop's fall over this many seconds.</summary>
    public const float RainStreakSeconds = 0.08f;

    /// <summary>The streak's width, as a share of the data's flake width.</summary>
    public const float RainStreakWidth = 0.35f;

    /// <summary>The haze noise's cell (m).</summary>
    public const float HazeNoiseScale = 35f;

    /// <summary>The haze's calm drift speed (m/s).</summary>
    public const float HazeDriftSpeed = 0.8f;

    private static Shader _lighten, _normal, _haze;

    /// <summary>
    /// Makes sure the per-frame globals - the weather box centre and the drift with the world time - are registered with
    /// the RenderingServer, once per run.
    /// </summary>
    public static void EnsureGlobals()
    {
        if (_globalsAdded)
            return;

        // The flag is raised before the two adds, so a second call while they run does not
        // register them again.
        _globalsAdded = true;
        // Both globals start at zero until SetFrame writes them. With a zero time in w, every
        // flake sits at its time-zero place.
        RenderingServer.GlobalShaderParameterAdd(CentreName, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
        RenderingServer.GlobalShaderParameterAdd(DriftName, RenderingServer.GlobalShaderParameterType.Vec4, Vector4.Zero);
    }

    /// <summary>
    /// Writes this frame's globals: the camera's x and z with the feet height, and the drift vector with the world time
    /// in seconds.
    /// </summary>
    public static void SetFrame(Vector3 camera, float feetY, Vector3 drift, float time)
    {
        // This may run before any weather shader is built, so it registers the globals itself.
        EnsureGlobals();
        // Packed as (x, z, feet height, 0), not as a position. The shaders read .x as world x, .y
        // as world z and .z as the feet height, so swapping these moves the box and the haze's
        // height reference.
        RenderingServer.GlobalShaderParameterSet(CentreName, new Vector4(camera.X, camera.Z, feetY, 0));
        // The world time goes in w and is the shaders' t. Flakes move by velocity times t plus
        // this drift, so drift is a displacement in metres, not a speed.
        RenderingServer.GlobalShaderParameterSet(DriftName, new Vector4(drift.X, drift.Y, drift.Z, time));
    }

    /// <summary>
    /// The shared flake shader: the lighten one adds premultiplied light without fog, the normal one mixes and takes the
    /// scene's fog.
    /// </summary>
    public static Shader FlakeShader(bool lighten)
    {
        // Both variants declare the weather globals, which must be registered before the shader
        // compiles.
        EnsureGlobals();

        // Lighten has fog_disabled and carries no fog code, so it does not need SceneFog's
        // globals.
        if (lighten)
            return _lighten ??= PipelineShaders.Register(new Shader { Code = FlakeCode(true) }, "weather:lighten");

        // The normal variant pastes SceneFog.Code and calls fog_mix. The fog globals must exist
        // first.
        SceneFog.EnsureGlobals();
        return _normal ??= PipelineShaders.Register(new Shader { Code = FlakeCode(false) }, "weather:normal");
    }

    /// <summary>
    /// The haze's shader: drawn over the whole screen without depth test, premultiplied, darkening or brightening what
    /// lies behind toward the haze colour by how much haze lies between.
    /// </summary>
    public static Shader HazeShader
    {
        get
        {
            EnsureGlobals();
            // The haze calls fog_factor to cover only what the area's fog leaves, so it needs the
            // fog globals too.
            SceneFog.EnsureGlobals();
            return _haze ??= PipelineShaders.Register(new Shader { Code = HazeCode }, "weather:haze");
        }
    }

    /// <summary>The shared mesh: a unit square.</summary>
    private static QuadMesh Quad => _quad ??= new QuadMesh { Size = Vector2.One };

    private static QuadMesh _quad;

    /// <summary>Everywhere, so the culling never drops a layer or the haze.</summary>
    private static readonly Aabb Everywhere = new(new Vector3(-100000, -100000, -100000), new Vector3(200000, 200000, 200000));

    /// <summary>A shader by its name: lighten, normal or haze; null for any other.</summary>
    internal static Shader ShaderNamed(string body) => body switch { "lighten" => FlakeShader(true), "normal" => FlakeShader(false), "haze" => HazeShader, _ => null };

    /// <summary>
    /// These names are written into the shader code as the global uniform names. A name here must
    /// match what RenderingServer registered.
    /// </summary>
    private static StringName CentreName { get; } = (StringName)"pelbenia_weather_centre";
    private static StringName DriftName { get; } = (StringName)"pelbenia_weather_drift";

    /// <summary>
    /// A layer's flake material over its atlas: cell (u, v, su, sv - Godot's rows from the top), tint (rgb + the particle
    /// alpha), size (m), motion (speed min, speed max (m/s), largest tilt off up (rad), the streak's seconds or 0), box,
    /// layer (a world-anchored flag, 0, an Enhanced flag, the seed), ramp, dim (Enhanced's flakes dim through the haze:
    /// its start and density; otherwise none) and fade.
    /// </summary>
    public static ShaderMaterial Material(WeatherParticles particles, WeatherLayer layer, Texture2D texture, int seed, bool enhanced, bool streak)
    {
        var material = new ShaderMaterial { Shader = FlakeShader(particles.Lighten) };
        material.RenderPriority = ScenePassPriority.Emitter(0);
        // Frames are counted row by row across XGrid columns. For example, frame 5 in a 4 x 2 grid
        // is column 1, row 1.
        var u = particles.Frame % particles.XGrid;
        var v = particles.Frame / particles.XGrid;
        var su = 1f / particles.XGrid;
        var sv = 1f / particles.YGrid;
        material.SetShaderParameter("tex", texture);
        // The rows are counted from the top, but the fragment shader samples cell.y + (1 - UV.y) *
        // height, so the cell's v is flipped to a bottom-up origin. In the 4 x 2 example, u =
        // 0.25, v = 1 - 2 * 0.5 = 0, size 0.25 x 0.5.
        material.SetShaderParameter("cell", new Vector4(u * su, 1 - (v + 1) * sv, su, sv));
        material.SetShaderParameter("tint", new Vector4(particles.Color.X, particles.Color.Y, particles.Color.Z, particles.Alpha));
        var sizeX = particles.SizeX * layer.SizeScale;
        var sizeY = particles.SizeY * layer.SizeScale;
        // Only the width is scaled. A streak's length comes from the fall in the shader, never
        // shorter than sizeY. For example, a width of 0.1 m becomes 0.035 m.
        if (streak)
            sizeX *= RainStreakWidth; // a streak is drawn thinner than the data's flake
        material.SetShaderParameter("size", new Vector2(sizeX, sizeY));
        // w above 0 switches the shader to screen-space streaks, and 0 gives camera-facing
        // squares. A drop at 8 m/s streaks about 8 * 0.08 = 0.64 m along its projected fall.
        material.SetShaderParameter("motion", new Vector4(particles.SpeedMin, particles.SpeedMax, particles.TiltMax, streak ? RainStreakSeconds : 0));
        // Half is the wrap box's half-size. Flakes closer than 0.8 x Inner to the centre are
        // hidden and fade in up to Inner, so a smaller inner layer can hold them. Inner 0 turns
        // this off. Bottom and Top are metres above the feet, and the column is centred between
        // them.
        material.SetShaderParameter("box", new Vector4(layer.Half, layer.Inner, layer.Bottom, layer.Top));
        // x is 1 for a world-anchored layer: the shader subtracts the centre from the place and
        // adds it back, so flakes stay put in the world instead of riding with the camera. The
        // seed is truncated to a uint in the shader, so keep it a non-negative whole number small
        // enough to be exact in a float.
        material.SetShaderParameter("layer", new Vector4(layer.WorldAnchored ? 1 : 0, 0, enhanced ? 1 : 0, seed));
        material.SetShaderParameter("ramp", layer.Ramp);
        // The lighten variant takes the snow pair and the normal variant takes the rain pair.
        var (dimStart, dimDensity) = FlakeDim(particles.Lighten);
        // The shader dims only when dim.y > 0, so zero leaves non-Enhanced flakes undimmed.
        material.SetShaderParameter("dim", enhanced ? new Vector2(dimStart, dimDensity) : Vector2.Zero);
        // Alpha is tint alpha times fade, so a new layer draws nothing until its fade is raised.
        material.SetShaderParameter("fade", 0f);
        return material;
    }

    /// <summary>The MMI for a layer: its flakes drawn as a fixed-size block of instances.</summary>
    public static MultiMeshInstance3D Instance(WeatherLayer layer, ShaderMaterial material)
    {
        // No transforms are ever written. The shader places each flake from INSTANCE_ID with
        // skip_vertex_transform, and -1 draws all of Count, so a Count of 0 draws none.
        var multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = Quad,
            InstanceCount = layer.Count,
            VisibleInstanceCount = -1,
        };
        // Every flake's real place is made in the shader. The mesh's own bounds, a unit square at
        // the node, would get the layer culled. Sorting is by the node's origin and not by the
        // centre of this huge box.
        return new MultiMeshInstance3D
        {
            Name = new StringName("WeatherLayer"),
            Multimesh = multimesh,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = Everywhere,
            SortingUseAabbCenter = false,
        };
    }

    /// <summary>The haze's material: its settings from the area's haze, a calm drift, no flash and faded out.</summary>
    public static ShaderMaterial HazeMaterial(WeatherHaze haze)
    {
        var material = new ShaderMaterial { Shader = HazeShader };
        // This is the lowest render priority, so among transparents in the same sort the haze is
        // drawn first, under the flakes.
        material.RenderPriority = -128;
        SetHaze(material, haze);
        // The calm drift runs along the unit diagonal (x, z) = (1, -1) / sqrt 2 at 0.8 m/s across
        // 35 m noise cells. After 100 s it has moved 80 m, about 2.3 cells.
        material.SetShaderParameter("haze_move", new Vector4(0.70710677f, -0.70710677f, HazeDriftSpeed, HazeNoiseScale));
        material.SetShaderParameter("flash", 0f);
        material.SetShaderParameter("fade", 0f);
        return material;
    }

    /// <summary>Writes a haze's colour, cover, sky colour, start, density, height and variation into its material.</summary>
    public static void SetHaze(ShaderMaterial material, WeatherHaze haze)
    {
        // Cover rides in alpha. It is the most the haze ever covers, before the flash and the 0.95
        // cap.
        material.SetShaderParameter("haze_color", new Vector4(haze.Colour.X, haze.Colour.Y, haze.Colour.Z, haze.Cover));
        material.SetShaderParameter("haze_sky", new Vector3(haze.SkyColour.X, haze.SkyColour.Y, haze.SkyColour.Z));
        // w is the far distance (m) for the sky's long line of sight: the ray length used for
        // backdrop and empty-sky pixels through a 5 m falloff layer.
        material.SetShaderParameter("haze", new Vector4(haze.Start, haze.Density, haze.Height, 3000f));
        material.SetShaderParameter("haze_noise", haze.Variation);
    }

    /// <summary>The haze's full-screen instance, sorted behind everything else transparent.</summary>
    public static MeshInstance3D HazeInstance(ShaderMaterial material)
    {
        // The quad's vertex shader writes clip-space POSITION directly, so it fills the screen
        // wherever the node is. The custom bounds keep it from being culled, and the large
        // negative sorting offset puts it behind the other transparents.
        return new MeshInstance3D
        {
            Name = new StringName("WeatherHaze"),
            Mesh = Quad,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = Everywhere,
            SortingOffset = -100000f,
        };
    }

    /// <summary>
    /// Per-flake haze dimming for Enhanced: where the dimming begins (m) and its density per m, one pair for snow and
    /// one for rain.
    /// </summary>
    private static (float, float) FlakeDim(bool snow) =>
        snow ? (SnowFlakeDimStart, SnowFlakeDimDensity) : (RainFlakeDimStart, RainFlakeDimDensity);

    /// <summary>
    /// Per-flake dimming is exp(-density x (distance from the eye - start)). A snow flake at 35 m
    /// keeps exp(-0.006 x 20), about 0.89, of its alpha.
    /// </summary>
    private const float SnowFlakeDimStart = 15;
    private const float SnowFlakeDimDensity = 0.006f;
    /// <summary>
    /// A rain drop at 60 m keeps exp(-0.008 x 50), about 0.67, of its alpha.
    /// </summary>
    private const float RainFlakeDimStart = 10;
    private const float RainFlakeDimDensity = 0.008f;

    /// <summary>
    /// The flake shader's code: unshaded, cull off, no depth writes; the lighten variant blends premultiplied and adds
    /// its light leaving the frame's alpha, the normal one mixes and takes the scene's fog.
    /// </summary>
    private static string FlakeCode(bool lighten) => $@"shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, skip_vertex_transform, shadows_disabled, {(lighten ? "blend_premul_alpha, fog_disabled" : "blend_mix")};
// Pelbenia's weather flakes (WeatherDrawing; research/weather.md ""The weather renderer""). Every flake is placed here from its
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
global uniform vec4 {CentreName};
global uniform vec4 {DriftName};
varying float v_alpha;
{(lighten ? "" : SceneFog.Code)}
uint weather_hash(uint v) {{
    uint s = v * 747796405u + 2891336453u;
    uint w = ((s >> ((s >> 28u) + 4u)) ^ s) * 277803737u;
    return (w >> 22u) ^ w;
}}
float weather_rand(uint v) {{ return float(weather_hash(v)) * (1.0 / 4294967295.0); }}
void vertex() {{
    uint id = uint(INSTANCE_ID) * 8u + uint(layer.w) * 2654435761u;
    float t = {DriftName}.w;
    float speed = mix(motion.x, motion.y, weather_rand(id + 1u));
    float tilt = motion.z * weather_rand(id + 2u);
    float turn = 6.2831853 * weather_rand(id + 3u);
    vec3 velocity = vec3(sin(tilt) * cos(turn), -cos(tilt), sin(tilt) * sin(turn)) * speed;
    float half_size = box.x;
    float half_height = 0.5 * (box.w - box.z);
    vec3 centre = vec3({CentreName}.x, {CentreName}.z + 0.5 * (box.z + box.w), {CentreName}.y);
    vec3 halves = vec3(half_size, half_height, half_size);
    vec3 drift = {DriftName}.xyz;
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
    if (box.y > 0.0) {{
        if (d < 0.8 * box.y)
            alpha = 0.0; // the box within holds these
        else
            alpha *= smoothstep(0.8 * box.y, box.y, d);
    }}
    if (layer.z > 0.5)
        alpha *= 1.0 - smoothstep(0.8 * half_size, half_size, d);
    if (ramp > 0.0)
        alpha *= clamp((rel.y + half_height) / (2.0 * ramp), 0.0, 1.0) * clamp((half_height - rel.y) / (2.0 * ramp), 0.0, 1.0);
    vec4 view = VIEW_MATRIX * vec4(centre + rel, 1.0);
    vec2 quad = size;
    if (dim.y > 0.0)
        alpha *= exp(-dim.y * max(length(view.xyz) - dim.x, 0.0));
    vec2 across = vec2(quad.x, 0.0), along = vec2(0.0, quad.y);
    if (motion.w > 0.0) {{
        // A streak along the drop's fall on screen, as long as its fall in motion.w seconds (at least the data's size).
        vec2 v = (VIEW_MATRIX * vec4(velocity, 0.0)).xy * motion.w;
        float l = length(v);
        vec2 dir = l > 1e-5 ? v / l : vec2(0.0, 1.0);
        along = dir * max(l, quad.y);
        across = vec2(dir.y, -dir.x) * quad.x;
    }}
    v_alpha = alpha;
    // A flake not drawn collapses to a point.
    vec2 corner = alpha > 0.0 ? VERTEX.x * across + VERTEX.y * along : vec2(0.0);
    VERTEX = view.xyz + vec3(corner, 0.0);
}}
void fragment() {{
    // Texture rows are stored bottom-up, as for model UVs.
    vec4 t = texture(tex, vec2(cell.x + UV.x * cell.z, cell.y + (1.0 - UV.y) * cell.w));
    ALBEDO = t.rgb * tint.rgb;
    ALPHA = t.a * v_alpha;
    // The sprite's clear texels add nothing: no blend for them (below a sixteenth of a display level).
    if (ALPHA < 1.0 / 4096.0)
        discard;
    {(lighten ? "ALBEDO *= ALPHA;\n            ALPHA = 0.0; // Lighten: added, the frame's alpha untouched (as EmitterNode's)" : "ALBEDO = fog_mix(ALBEDO, fog_factor(-VERTEX.z, CAMERA_VISIBLE_LAYERS));")}
}}";

    /// <summary>
    /// Empty sky (depth 0 or less) counts as 1e9 m, and larger depth values are nearer. Both rest
    /// on Godot's reversed Z. Geometry is capped at 150 m for the near layer, and pixels beyond 300
    /// m are treated as backdrop, which also gets the sky term.
    /// </summary>
    private static string HazeCode => $@"shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, depth_test_disabled, skip_vertex_transform, blend_premul_alpha, fog_disabled, shadows_disabled;
// Pelbenia's weather haze (WeatherDrawing; research/weather.md ""The weather renderer"", ""The haze""; Enhanced only): the air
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
global uniform vec4 {CentreName};
global uniform vec4 {DriftName};
{SceneFog.Code}
// The value noise's lattice hash at a corner p: q = fract(p * 0.3183099 + 0.1) * 17 per axis, then this.
float haze_corner(float a, float b, float c) {{ return fract(a * b * c * (a + b + c)); }}
float haze_value(vec3 x) {{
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
}}
// WeatherHaze.Tau: the optical depth from the start to dist through a layer of the given height, the eye `above` the
// feet. Stable through level (x -> 0: density x length) and finite looking down (x held above -MaxGrowth, the 2x cap).
float haze_tau(float start, float height, float dist, float up, float above) {{
    float k = up / height;
    float x = max((dist - start) * k, -40.0);
    float share = abs(x) < 1e-3 ? 1.0 - 0.5 * x : (1.0 - exp(-x)) / x;
    float tau = haze.y * exp(-above / height) * exp(-start * k) * (dist - start) * share;
    return min(tau, 2.0 * haze.y * (dist - start));
}}
void vertex() {{
    POSITION = vec4(VERTEX.xy * 2.0, 0.5, 1.0);
}}
// The distance to a depth sample (empty sky, d <= 0, as far as anything).
float haze_distance(vec2 uv, float d, mat4 inv_projection) {{
    if (d <= 0.0)
        return 1e9;
    vec4 v = inv_projection * vec4(uv * 2.0 - 1.0, d, 1.0);
    return length(v.xyz / v.w);
}}
// One part of a pixel's haze, premultiplied (rgb x cover, cover), before the flash: the near layer to the distance
// capped at WeatherHaze.GeometryFar, and for the backdrop the sky's long line of sight too, its colour toward the
// sky's by that term's share (WeatherHaze.PixelOpticalDepth, SkyShare); scaled by the noise, only what the area's
// own fog leaves (WeatherHaze.WithFog).
vec4 haze_part(float dist, bool backdrop, float up, float above, float noise, uint layers) {{
    float start = haze.x;
    if (dist <= start || haze.y <= 0.0)
        return vec4(0.0);
    float tau = haze_tau(start, haze.z, dist, up, above);
    float sky_share = 0.0;
    if (backdrop) {{
        float sky_tau = haze_tau(start, 5.0, haze.w, up, above);
        float n2 = tau * tau, f2 = sky_tau * sky_tau;
        sky_share = n2 + f2 > 0.0 ? f2 / (n2 + f2) : 0.0;
        tau = max(tau, sky_tau);
    }}
    float a = haze_color.a * (1.0 - exp(-tau * noise)) * fog_factor(dist, layers);
    return vec4(mix(haze_color.rgb, haze_sky, sky_share) * a, a);
}}
void fragment() {{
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
    for (int i = 1; i <= 2; i++) {{
        vec2 o = px * float(i);
        float d1 = texture(depth_tex, SCREEN_UV + vec2(o.x, 0.0)).r, d2 = texture(depth_tex, SCREEN_UV - vec2(o.x, 0.0)).r;
        float d3 = texture(depth_tex, SCREEN_UV + vec2(0.0, o.y)).r, d4 = texture(depth_tex, SCREEN_UV - vec2(0.0, o.y)).r;
        d_far = min(d_far, min(min(d1, d2), min(d3, d4)));
        d_near = max(d_near, max(max(d1, d2), max(d3, d4)));
    }}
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
    float above = eye.y - {CentreName}.z;
    // The slow variation: low-frequency noise at two places along the ray, drifting with the wind (and slowly in a
    // calm), evolving on world time.
    float dist = share > 0.5 ? far : ground;
    float t = {DriftName}.w;
    vec3 drift = {DriftName}.xyz + vec3(haze_move.x, 0.0, haze_move.y) * haze_move.z * t;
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
}}";
}
