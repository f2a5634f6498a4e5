/*
 * Builds and caches the round saber's shell mesh and its spatial shader. Mesh turns a blade's
 * base, tip, caps and edge extents into a ten-sided capped shell measured along the axis in units
 * of the mean cap, and stores the blade's texture coordinates and ends in every vertex's
 * CUSTOM0..3. Frame places that shell on the blade, scaling the cross-section by the radius and
 * the axis by the mean cap. The shader, one per fog choice, follows the camera ray to the blade's
 * axis and sums three widths of the texture's glow at the closest point. Softness feeds a global
 * parameter that is registered once, on first use.
 */
namespace Pelbenia.Game.Rendering;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Mdl;
using Godot;
using Vector3 = System.Numerics.Vector3;

// The round blade: a capped ten-sided shell around each saber blade, whose shader follows the camera ray to the
// blade's axis and sums the three glow layers read from the blade's own texture.
public static class RoundSaberShader
{
	/// <summary>
	/// Keyed by fog on or off, so there are at most two shaders; each is built and registered on
	/// first request.
	/// </summary>
	static readonly Dictionary<bool, Shader> Shaders = new();

	/// <summary>
	/// Factory held weakly, then material, then blade by reference, since blades are matched by
	/// identity here.
	/// </summary>
	static readonly ConditionalWeakTable<MaterialFactory, Dictionary<Material, Dictionary<SaberBlade, ArrayMesh>>> Meshes = new();

	public static readonly StringName SoftnessParam = "pelbenia_saber_soft";

	static float _softness = GlowSoftness;

	static bool _globalAdded;

	/// <summary>
	/// The shell's unit along the axis. Example: caps 0.1 and 0.3 give 0.2, so a blade 2 long spans
	/// 10 units.
	/// </summary>
	static float Cap(SaberBlade blade) => (blade.BaseCap + blade.TipCap) * 0.5f;

	public static Shader Get(bool fog)
	{
		if (!Shaders.TryGetValue(fog, out Shader shader))
		{
			// The softness global is registered before the first shader that reads it is made.
			EnsureGlobals();
			Shaders[fog] = shader = PipelineShaders.Register(new Shader { Code = Code(fog) }, fog ? "saber-round:fog" : "saber-round:nofog");
		}

		return shader;
	}

	// The glow's softness, clamped to 0..0.25 and published as a global shader parameter.
	public static float Softness
	{
		get => _softness;
		set
		{
			// Example: 0.4 is stored as 0.25 and −1 as 0; the clamped value is what gets pushed.
			_softness = Mathf.Clamp(value, 0f, 0.25f);
			EnsureGlobals();
			RenderingServer.GlobalShaderParameterSet(SoftnessParam, Variant.From(_softness));
		}
	}

	static void EnsureGlobals()
	{
		if (_globalAdded)
			return;

		// Marked before the add, so it runs once; a softness set before the first use is the
		// registered value.
		_globalAdded = true;
		RenderingServer.GlobalShaderParameterAdd(SoftnessParam, RenderingServer.GlobalShaderParameterType.Float,
			Variant.From(_softness));
	}

	// The blade's own frame: its axis along local Z from the base, the cross-section scaled by the radius.
	public static Transform3D Frame(SaberBlade blade)
	{
		Godot.Vector3 axis = GameSpace.V(Vector3.Normalize(blade.Tip - blade.Base));
		// X as the helper unless the axis lies nearly along X, where the cross product would
		// collapse; then Y is used.
		Godot.Vector3 helper = Mathf.Abs(axis.X) < 0.9f ? Godot.Vector3.Right : Godot.Vector3.Up;
		Godot.Vector3 side = axis.Cross(helper).Normalized();
		// side and up are unit vectors perpendicular to the axis, so the basis maps the shell's
		// unit circle onto the blade radius.
		Godot.Vector3 up = axis.Cross(side);
		return new Transform3D(new Basis(side * blade.Radius, up * blade.Radius, axis * Cap(blade)), GameSpace.V(blade.Base));
	}

	// One shell per blade and material, cached per factory: three rings of Sides corners, capped at both ends, with the
	// blade's texture coordinates and ends passed to every vertex in CUSTOM0..3.
	public static ArrayMesh Mesh(MaterialFactory factory, SaberBlade blade, Material material)
	{
		Dictionary<Material, Dictionary<SaberBlade, ArrayMesh>> byMaterial = Meshes.GetOrCreateValue(factory);
		if (!byMaterial.TryGetValue(material, out Dictionary<SaberBlade, ArrayMesh> byBlade))
			byMaterial[material] = byBlade = new Dictionary<SaberBlade, ArrayMesh>(ReferenceEqualityComparer.Instance);

		if (byBlade.TryGetValue(blade, out ArrayMesh cached))
			return cached;

		float cap = Cap(blade);
		// Axial values are in cap units: the blade spans 0..length, and its caps and edge extents
		// reach past either end.
		float length = (blade.Tip - blade.Base).Length() / cap;
		float baseEnd = -blade.BaseCap / cap;
		float tipEnd = length + blade.TipCap / cap;
		float edgeBase = -blade.EdgeBase / cap;
		float edgeTip = length + blade.EdgeTip / cap;
		// Corners are pushed out by 1 / cos(π/Sides), so the flat sides still clear Reach plus
		// Margin: 1.62 / cos 18° ≈ 1.703.
		float radius = (Reach + Margin) / Mathf.Cos(Mathf.Pi / Sides);
		float bottom = Mathf.Min(baseEnd, edgeBase) - Margin;
		float shoulder = edgeTip + Margin;
		// top stays at least 0.001 above shoulder so the top ring never meets it; that ring
		// shrinks to 8 % of the radius, tapering the shell's tip.
		float top = Mathf.Max(Mathf.Max(tipEnd, edgeTip) + Margin, shoulder + 0.001f);
		(float Z, float Radius)[] rings = [(bottom, radius), (shoulder, radius), (top, 0.08f * radius)];

		var vertices = new List<Godot.Vector3>();
		foreach ((float z, float ringRadius) in rings)
			for (int i = 0; i < Sides; i++)
			{
				float angle = Mathf.Tau * i / Sides;
				vertices.Add(new Godot.Vector3(ringRadius * Mathf.Cos(angle), ringRadius * Mathf.Sin(angle), z));
			}

		// The centres follow the 3 × Sides ring corners, at indices 30 and 31.
		int bottomCentre = vertices.Count;
		int topCentre = bottomCentre + 1;
		vertices.Add(new Godot.Vector3(0f, 0f, bottom));
		vertices.Add(new Godot.Vector3(0f, 0f, top));

		var indices = new List<int>();
		for (int ring = 0; ring + 1 < rings.Length; ring++)
			for (int i = 0; i < Sides; i++)
			{
				// Corner i and its wrapping neighbour b on one ring, with c and d above them on
				// the next, make two triangles.
				int a = ring * Sides + i;
				int b = ring * Sides + (i + 1) % Sides;
				int c = a + Sides;
				int d = b + Sides;
				indices.AddRange([a, c, b, b, c, d]);
			}

		// last is the top ring's first corner (20); the top fan runs in reverse order to the
		// bottom fan.
		int last = (rings.Length - 1) * Sides;
		for (int i = 0; i < Sides; i++)
		{
			int next = (i + 1) % Sides;
			indices.AddRange([bottomCentre, i, next]);
			indices.AddRange([topCentre, last + next, last + i]);
		}

		System.Numerics.Vector4 centre = blade.CentreV;
		System.Numerics.Vector4 edge = blade.EdgeV;
		// CUSTOM0 holds the three u values and the length, CUSTOM1 and CUSTOM2 the centre's and
		// edge's four v rows, CUSTOM3 the centre ends then the edge ends; the shader reads them as
		// uh, cv, ev and ends.
		float[] custom =
		[
			blade.CentreU, blade.EdgeU, blade.EdgeU2, length,
			centre.X, centre.Y, centre.Z, centre.W,
			edge.X, edge.Y, edge.Z, edge.W,
			baseEnd, tipEnd, edgeBase, edgeTip,
		];

		var arrays = new Godot.Collections.Array();
		arrays.Resize((int)Godot.Mesh.ArrayType.Max);
		arrays[(int)Godot.Mesh.ArrayType.Vertex] = vertices.ToArray();
		arrays[(int)Godot.Mesh.ArrayType.Index] = indices.ToArray();
		// The same 16 floats go into every vertex, four per custom channel.
		for (int slot = 0; slot < 4; slot++)
		{
			float[] data = new float[vertices.Count * 4];
			for (int v = 0; v < vertices.Count; v++)
				System.Array.Copy(custom, 4 * slot, data, 4 * v, 4);
			arrays[(int)Godot.Mesh.ArrayType.Custom0 + slot] = data;
		}

		long rgbaFloat = (long)Godot.Mesh.ArrayCustomFormat.RgbaFloat;
		// Each custom channel's RgbaFloat code is shifted into its own bits of the format, so all
		// four are declared as four floats.
		var format = (Godot.Mesh.ArrayFormat)(rgbaFloat << (int)Godot.Mesh.ArrayFormat.FormatCustom0Shift
			| rgbaFloat << (int)Godot.Mesh.ArrayFormat.FormatCustom1Shift
			| rgbaFloat << (int)Godot.Mesh.ArrayFormat.FormatCustom2Shift
			| rgbaFloat << (int)Godot.Mesh.ArrayFormat.FormatCustom3Shift);

		var mesh = new ArrayMesh();
		mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, arrays, null, null, format);
		arrays.Dispose();
		mesh.SurfaceSetMaterial(0, material);
		// Later calls with the same factory, material and blade get this mesh back.
		return byBlade[blade] = mesh;
	}

	/// <summary>
	/// In shell space x is distance from the axis in blade radii and z is height in cap units;
	/// culling front faces keeps the far side drawn with the camera inside. Example of the ray
	/// step: camera (2, 0, 1) looking along −x gives b = 0, d = −2, s = 1, t = 2 and q = (0, 0, 1),
	/// so x = 0. plane_v interpolates v over three quads per row, blade averages two u samples, and
	/// the output at alpha 0 adds.
	/// </summary>
	static string Code(bool fog) => /* language=glsl */ $$"""
shader_type spatial;
render_mode unshaded, blend_premul_alpha, depth_draw_never, cull_front, shadows_disabled, fog_disabled;
uniform sampler2D blade_tex : hint_default_black, filter_linear_mipmap, repeat_disable;
global uniform float pelbenia_saber_soft;
varying vec3 obj_pos;
varying vec3 cam_obj;
varying flat vec4 uh;
varying flat vec4 cv;
varying flat vec4 ev;
varying flat vec4 ends;
{{ForceSightDrawing.Uniform}}
{{(fog ? SceneFog.Code : "")}}
float tri_v(vec2 p, vec2 a, vec2 b, vec2 c, float va, float vb, float vc) {
    vec2 e0 = b - a, e1 = c - a, e2 = p - a;
    float den = e0.x * e1.y - e1.x * e0.y;
    if (abs(den) < 1e-8)
        return va;
    float wb = (e2.x * e1.y - e1.x * e2.y) / den;
    float wc = (e0.x * e2.y - e2.x * e0.y) / den;
    return va + wb * (vb - va) + wc * (vc - va);
}
// The plane's v at (x, z), x in [0, 1]; negative off the plane.
float plane_v(float x, float z) {
    float h = uh.w;
    float zc[4] = float[](ends.x, 0.0, h, ends.y);
    float ze[4] = float[](ends.z, 0.0, h, ends.w);
    float vc[4] = float[](cv.x, cv.y, cv.z, cv.w);
    float ve[4] = float[](ev.x, ev.y, ev.z, ev.w);
    for (int i = 0; i < 3; i++) {
        float lo = mix(zc[i], ze[i], x), hi = mix(zc[i + 1], ze[i + 1], x);
        if (z < lo || z > hi)
            continue;
        vec2 p = vec2(x, z);
        // The quad's diagonal runs from the edge's row i to the centre's row i + 1.
        if (z <= mix(zc[i + 1], ze[i], x))
            return tri_v(p, vec2(0.0, zc[i]), vec2(1.0, ze[i]), vec2(0.0, zc[i + 1]), vc[i], ve[i], vc[i + 1]);
        return tri_v(p, vec2(0.0, zc[i + 1]), vec2(1.0, ze[i]), vec2(1.0, ze[i + 1]), vc[i + 1], ve[i], ve[i + 1]);
    }
    return -1.0;
}
vec3 blade(float x, float z) {
    if (x >= 1.0)
        return vec3(0.0);
    float v = plane_v(x, z);
    if (v < 0.0)
        return vec3(0.0);
    vec3 a = textureLod(blade_tex, vec2(mix(uh.x, uh.y, x), v), 0.0).rgb;
    vec3 b = textureLod(blade_tex, vec2(mix(uh.x, uh.z, x), v), 0.0).rgb;
    return 0.5 * (a + b);
}
// The three widths' sum at (x, z). Soft (pelbenia_saber_soft > 0): the wide layer drawn wider and a little dimmer and
// faded out smoothly toward its end, so the glow tapers off instead of ending where the plane's image does.
vec3 profile(float x, float z) {
    vec3 inner = {{CoreWeight}} * blade(x / {{CoreWidth}}, z) + {{MidWeight}} * blade(x / {{MidWidth}}, z);
    if (pelbenia_saber_soft <= 0.0)
        return inner + {{WideWeight}} * blade(x / {{WideWidth}}, z);
    return inner + {{SoftWideWeight}} * blade(x / {{SoftWideWidth}}, z) * (1.0 - smoothstep({{SoftFadeStart}}, {{SoftFadeEnd}}, x));
}
// The profile averaged over x·(1 − k) .. x·(1 + k), a five-tap tent (k = pelbenia_saber_soft): each layer's tail eases
// out instead of ending on a line; near the axis the spread is tiny, so the core keeps its edge.
vec3 soft_profile(float x, float z) {
    float k = pelbenia_saber_soft * x;
    if (k < 0.002)
        return profile(x, z);
    return (profile(x - k, z) + 2.0 * profile(x - 0.5 * k, z) + 2.0 * profile(x, z) + 2.0 * profile(x + 0.5 * k, z) + profile(x + k, z)) * 0.125;
}
void vertex() {
    obj_pos = VERTEX;
    cam_obj = (inverse(MODEL_MATRIX) * vec4(CAMERA_POSITION_WORLD, 1.0)).xyz;
    uh = CUSTOM0;
    cv = CUSTOM1;
    ev = CUSTOM2;
    ends = CUSTOM3;
}
void fragment() {
    {{AmbientOcclusionMask.DiscardInView}} // no depth: nothing in the ambient occlusion's object mask
    float h = uh.w;
    vec3 ro = cam_obj;
    vec3 rd = normalize(obj_pos - cam_obj);
    // Closest approach of the ray ro + t·rd (t ≥ 0) to the segment (0, 0, s), s in [0, h].
    float b = rd.z;
    float d = dot(rd, ro);
    float den = 1.0 - b * b;
    float s = den > 1e-6 ? ro.z + b * (b * ro.z - d) / den : ro.z;
    s = clamp(s, 0.0, h);
    float t = s * b - d;
    if (t < 0.0) {
        t = 0.0;
        s = clamp(ro.z, 0.0, h);
    }
    vec3 q = ro + t * rd;
    float x = length(q.xy);
    if (x >= {{ReachCode}})
        discard;
    vec3 rgb = soft_profile(x, q.z);
    // Depth-tested where the ray passes the core (the camera inside the proxy: the far side's own depth).
    vec4 view = VIEW_MATRIX * (MODEL_MATRIX * vec4(q, 1.0));
    bool inside = length(ro.xy) < {{ReachCode}} && ro.z > min(ends.x, ends.z) && ro.z < max(ends.y, ends.w);
    vec4 clip = PROJECTION_MATRIX * view;
    DEPTH = inside || clip.w <= 0.0 ? FRAGCOORD.z : clip.z / clip.w;
    // TSL's Force Sight: a blade is an unflagged part, grey at 65 %, still additive (camera.md 13g 6).
    if {{ForceSightDrawing.OnExpression}} rgb = vec3(clamp(dot(rgb, vec3(0.3, 0.59, 0.11)) * 0.65, 0.0, 1.0));
    {{(fog ? "rgb = fog_mix(rgb, fog_factor(-view.z, CAMERA_VISIBLE_LAYERS));" : "")}}
    // Added as it is (premultiplied at alpha 0: src + dst) with the frame's alpha untouched. A blend_add at alpha 1
    // added 1 to the alpha over the whole hull, which the ambient occlusion reads as a surface covering the wall
    // behind (τ, research/ambient-occlusion.md 10): the wall lost its occlusion in a rectangle round the blade.
    ALBEDO = rgb;
    ALPHA = 0.0;
    if (CAMERA_VISIBLE_LAYERS == 65536u)
        ALBEDO = vec3(0.0);
}
""";

	/// <summary>
	/// The starting softness, also the registered value unless Softness was set before the first
	/// use.
	/// </summary>
	public const float GlowSoftness = 0.22f;

	/// <summary>
	/// Three rings of ten corners plus two centres give 32 vertices and 180 indices.
	/// </summary>
	const int Sides = 10;

	const float Margin = 0.02f;

	// The glow layers' widths and weights as written into the shader.
	const string CoreWidth = "0.6";
	/// <summary>
	/// blade(x / w) is zero from x = w, so the core reaches 0.6 of the radius, the mid layer 0.85
	/// and the wide layer the full radius.
	/// </summary>
	const string MidWidth = "0.85";
	const string WideWidth = "1.0";
	/// <summary>
	/// At the axis the three layers read the same texel, giving 1.5 + 1.0 + 0.6 = 3.1 times its
	/// colour.
	/// </summary>
	const string CoreWeight = "1.5";
	const string MidWeight = "1.0";
	const string WideWeight = "0.6";
	/// <summary>
	/// With softness on, the wide layer reaches 1.3 radii at 0.55 and is scaled by 1 −
	/// smoothstep(0.5, 1.2, x): full up to 0.5 and zero from 1.2.
	/// </summary>
	const string SoftWideWidth = "1.3";
	const string SoftWideWeight = "0.55";
	const string SoftFadeStart = "0.5";
	const string SoftFadeEnd = "1.2";

	// The shader's ray cylinder about the blade's centreline.
	const float Reach = 1.6f;
	/// <summary>
	/// The invariant culture keeps a dot decimal in the shader whatever the locale, so this reads
	/// "1.6"; it bounds both the discard and the inside test.
	/// </summary>
	static readonly string ReachCode = Reach.ToString("0.0##", CultureInfo.InvariantCulture);
}
