/*
 * Builds the Godot spatial shader source for one ShaderKey by appending text to a StringBuilder in
 * a fixed order: render modes, uniform and varying declarations, helper functions, a vertex()
 * body, a fragment() body and, for shadow-receiving keys, a trailing shadow lighting block.
 * Booleans derived from the key near the top (tinted, objectFieldLit, mergedTone, perPixel,
 * mergedPerPixel and others) are read again in both stages, so each varying or uniform is declared
 * exactly when a later line writes or reads it. Lighting normally sums per-light terms in the
 * vertex stage. Field shading replaces that sum, and per-pixel keys move it into the fragment
 * stage.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Pelbenia.Core;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

public sealed partial class MaterialFactory
{
	/// <summary>
	/// Returns the whole shader text, built by reading only the key's fields and the flags derived
	/// from them. Stealth keys leave before any other flag is evaluated. Several "merged" cases
	/// emit both variants of a feature behind a runtime bool uniform, so one compiled shader can
	/// switch between them without being rebuilt.
	/// </summary>
	private static string ShaderCode(ShaderKey key)
	{
		if (key.Stealth)
			return StealthMaskCode(key);
		MeshRenderState state = key.State;
		// objectShadow routes the final colour through EMISSION and the frag_* varyings, in the
		// same way as key.Shadowed, and also decides which shadow block is appended at the end.
		bool objectShadow = ReceivesObjectShadow(key);
		bool merges = MergesTint(key);
		// tinted decides whether the tint uniform is declared. merges adds a runtime on/off switch
		// for it as well, so a merged key always also counts as tinted.
		bool tinted = key.Tint || merges;
		bool writesExposure = TakesRoomLamps(key);
		string cull = CullMode(key);
		var render = new List<string>();
		// Godot's unshaded mode skips lighting altogether. Shadow-receiving keys instead keep
		// lighting enabled with only ambient light disabled, and their colour leaves through
		// EMISSION.
		if (key.Shadowed || objectShadow)
			render.Add("ambient_light_disabled");
		else
			render.Add("unshaded");
		render.Add(cull);
		// Aura and ghost force-sight looks choose their own blend and depth writes, so the usual
		// blend and depth rules below are skipped for them.
		bool forceSightBlend = key.ForceSight is ForceSightLook.Aura or ForceSightLook.Ghost;
		if (forceSightBlend)
		{
			if (key.ForceSight == ForceSightLook.Aura)
				render.Add("blend_premul_alpha");
			// Aura and ghost take depth writes straight from state.DepthWrite, without any
			// prepass. Ghost adds no blend mode, so it keeps Godot's default mix blending.
			render.Add(state.DepthWrite ? "depth_draw_always" : "depth_draw_never");
		}
		else if (state.Blend == MeshBlendMode.Additive)
			render.Add(AddsWithoutAlpha(key) ? "blend_premul_alpha" : "blend_add");
		if (key.Water)
			render.Add("blend_premul_alpha");
		if (!forceSightBlend)
		{
			// The first matching case wins. If none matches, no depth mode is added and Godot's
			// default opaque-only depth write applies. The alpha prepass is what makes
			// alpha-cutout texels leave holes in the depth buffer.
			if (key.RichWater)
				render.Add("depth_draw_always");
			else if (!state.DepthWrite)
				render.Add("depth_draw_never");
			else if (key.CutoutDepth && state.AlphaTest is > 0f)
			{
				render.Add("depth_draw_opaque");
				render.Add("depth_prepass_alpha");
			}
			else if (state.Blend != MeshBlendMode.Opaque || key.Ranked)
			{
				render.Add("depth_draw_always");
				if (state.AlphaTest is > 0f && !key.Room)
					render.Add("depth_prepass_alpha");
			}
		}
		var code = new StringBuilder();
		code.AppendLine("shader_type spatial;");
		code.AppendLine($"render_mode {string.Join(", ", render)};");
		// Only non-room meshes that blend, are ranked, or use an aura or ghost look write a
		// stencil value of 0, and they do so regardless of the current stencil contents.
		if (!key.Room)
			if (state.Blend != MeshBlendMode.Opaque || key.Ranked || forceSightBlend)
				code.AppendLine("stencil_mode write, compare_always, 0;");
		code.AppendLine(WrappedSampler2D("albedo_tex"));
		if (key.Lightmapped)
			code.AppendLine(WrappedSampler2D("lightmap_tex"));
		code.AppendLine(WrapFunctions);
		// A matched-env shader carries both the cube and the sphere samplers, and EnvKindParam
		// chooses between them at runtime: 1 is cube, 2 is sphere, 0 is none (see the vertex and
		// fragment branches below).
		bool matchedEnv = MergesEnv(key);
		if (key.Env == EnvKind.Cube || matchedEnv)
			code.AppendLine(
				"uniform samplerCube env_tex : hint_default_black, filter_linear_mipmap;");
		if (key.Env == EnvKind.Sphere || matchedEnv)
			code.AppendLine(
				"uniform sampler2D env_sphere : hint_default_black, "
				+ "filter_linear_mipmap, repeat_disable;");
		if (matchedEnv)
			code.AppendLine($"uniform int {EnvKindParam} = 0;");
		if (key.Bumped || key.Dot3)
		{
			code.AppendLine(Sampler2D("bump_tex", TextureWrap.Repeat));
		}
		if (key.Dot3)
		{
			code.AppendLine(
				"uniform vec3 dot3_diffuse = vec3(1.0);\n"
				+ "uniform vec3 dot3_specular = vec3(0.0);");
			code.AppendLine(
				$"instance uniform vec4 {SceneLighting.BumpLightPosParam} = vec4(0.0);\n"
				+ $"instance uniform vec4 {SceneLighting.BumpLightColorParam} = vec4(0.0);");
			code.AppendLine($"global uniform float {Dot3View.OnParam};");
		}
		if (key.Water)
			code.AppendLine("uniform float water_alpha = 1.0;");
		code.AppendLine(ForceSightDrawing.Uniform);
		if (key.ForceSight != ForceSightLook.Plain)
		{
			code.AppendLine($"uniform vec4 {ForceSightColourParam} = vec4(0.0);");
			if (!key.Dot3)
				code.AppendLine(
					$"instance uniform vec4 {SceneLighting.BumpLightPosParam} = vec4(0.0);\n"
					+ $"instance uniform vec4 {SceneLighting.BumpLightColorParam} = vec4(0.0);");
		}
		code.AppendLine("uniform float part_alpha = 1.0;");
		// The -1 default turns the alpha test off: with non-negative alpha, the check `a <= -1` is
		// never true, so nothing is discarded until a positive threshold is set.
		code.AppendLine($"uniform float {AlphaTestParam} = -1.0;\n"
			+ $"uniform bool {AlphaFromTextureParam} = false;");
		if (tinted)
			code.AppendLine($"uniform vec3 {TintParam} = vec3(0.5);");
		if (merges)
			code.AppendLine($"uniform bool {TintOnParam} = false;");
		code.AppendLine($"uniform vec2 {UvOffsetParam} = vec2(0.0);");
		code.AppendLine($"uniform bool {FogOnParam} = true;");
		code.AppendLine("uniform vec3 self_illum = vec3(0.0);");
		code.AppendLine("uniform bool decal = false;");
		code.AppendLine("uniform vec3 mat_ambient = vec3(1.0);");
		code.AppendLine("uniform vec3 mat_diffuse = vec3(1.0);");
		(string position, string colour, string? valid)[] lightSum;
		if (key.Room)
		{
			// Rooms read three global light slots that every room material shares, and those slots
			// have no guard.
			for (int k = 0; k < 3; k++)
				code.AppendLine(
					$"global uniform vec4 {SceneLighting.RoomPositionParams[k]};\n"
					+ $"global uniform vec4 {SceneLighting.RoomColorParams[k]};");
			lightSum = Enumerable.Range(0, 3)
				.Select(i => (
					$"{SceneLighting.RoomPositionParams[i]}",
					$"{SceneLighting.RoomColorParams[i]}",
					(string?)null))
				.ToArray();
			if (writesExposure)
				code.AppendLine(RoomLampView.Declarations);
			code.AppendLine($"instance uniform vec4 {SceneLighting.AnimIllumParam} = vec4(0.0);");
		}
		else
		{
			code.AppendLine($"instance uniform vec4 {SceneLighting.AmbientParam} = vec4(0.0);");
			code.AppendLine(SceneLighting.ObjectLightUniforms);
			code.AppendLine($"instance uniform vec4 {SceneLighting.AnimIllumParam} = vec4(0.0);");
			code.AppendLine($"instance uniform float {AnimAlphaParam} = 1.0;");
			code.AppendLine(SceneLighting.LightTableFunctions);
			// Objects read eight table slots. The guard skips a slot whose colour value is not
			// positive, so in slot i the term is only added when `colour_i > 0.0`.
			lightSum = Enumerable.Range(0, 8)
				.Select(i =>
				{
					(string id, string colour) = SceneLighting.ObjectLightSlot(i);
					return (
						$"table_pos({id})",
						$"table_col({id}, {colour})",
						(string?)$"{colour} > 0.0");
				})
				.ToArray();
		}
		// sum[k] pairs with lightSum[k].valid by index. Field-shaded branches later set sum to an
		// empty array, so every generic per-light loop after that point emits nothing.
		var sum = lightSum
			.Select(l => $"light_term(P, N, {l.position}, {l.colour})")
			.ToArray();
		// Field lighting for objects applies only when the field is shown, and never for rooms or
		// lightmapped meshes.
		bool objectFieldLit = key.ObjectField && ShowsField(key)
			&& !key.Room && !key.Lightmapped;
		bool oneField = objectFieldLit && key.ToneLevel;
		bool mergedTone = objectFieldLit && MergesToneLevel(key);
		// perPixel moves the light loop into fragment(). mergedPerPixel emits both the vertex path
		// and the fragment path, chosen at runtime by PerPixelParam.
		bool perPixel = key.PerPixel && !objectFieldLit && !key.CreatureField
			&& !key.Dot3 && !key.Room && !key.Saber && !key.Underside;
		bool mergedPerPixel = !perPixel && MergesPerPixel(key)
			&& !objectFieldLit && !key.CreatureField;
		if (mergedTone)
			code.AppendLine(
				$"uniform bool {ToneLevelParam} = false;\n"
				+ $"uniform bool {OneDoorParam} = false;");
		// The chosen set must match what the vertex stage writes. Tone variants write lit_tl and
		// lit_e, per-pixel writes lit_base, pp_pos and pp_n, the merged form adds lit_v, and every
		// other case writes lit.
		code.AppendLine(
			(oneField || mergedTone) ? "varying vec3 lit_tl;\nvarying vec3 lit_e;"
			: perPixel ? "varying vec3 lit_base;\nvarying vec3 pp_pos;\nvarying vec3 pp_n;"
			: mergedPerPixel
			? "varying vec3 lit_v;\nvarying vec3 lit_base;\nvarying vec3 pp_pos;\nvarying vec3 pp_n;\nuniform bool "
				+ $"{PerPixelParam} = false;"
			: "varying vec3 lit;");
		if (objectShadow)
			code.AppendLine(
				"varying vec3 lit_u;\nvarying vec3 lit_su;\nvarying flat float lit_max;");
		bool shadowOneDoor = objectShadow && oneField && key.OneDoor;
		bool splitTone = (shadowOneDoor || (objectShadow && mergedTone)) && tinted;
		if (splitTone)
			code.AppendLine(
				"varying vec4 lit_fx4;\n"
				+ "#define lit_fx lit_fx4.xyz\n#define one_s lit_fx4.w");
		else if (shadowOneDoor || (objectShadow && mergedTone))
			code.AppendLine("varying vec3 lit_fx;");
		bool island = HasIslandCode(key);
		// The island box is a flat varying filled from CUSTOM3 while IslandHoldParam is set, and
		// filled with zero otherwise.
		if (island)
			code.AppendLine(
				$"uniform bool {IslandHoldParam} = false;\n"
				+ "varying flat vec4 island_box;");
		if (key.Shadowed || objectShadow)
		{
			foreach (StringName lightParam in new[]
			{
				SceneShadows.ShadowParam, SceneShadows.LightParam, SceneShadows.DiscParam
			})
				code.AppendLine($"global uniform vec4 {lightParam};");
			// These varyings carry the world position and the fragment results on to the shadow
			// block appended after fragment().
			code.AppendLine("varying vec3 world_pos;");
			code.AppendLine("varying vec3 frag_rgb;");
			if (objectShadow)
				code.AppendLine(
					$"varying {(tinted ? "vec4" : "vec3")} frag_tex;\n"
					+ "varying vec4 frag_rest;\nvarying vec4 frag_lu;\nvarying vec4 frag_lsu;\n"
					+ "varying vec3 frag_le;");
		}
		if (key.Glass == GlassLook.Procedural)
			code.AppendLine(Pelbenia.Game.Rendering.CanopyGlass.Functions);
		// The plane is declared for every key because the fragment clip test reads it. Rich water
		// declares it too, even though its own test ignores it.
		code.AppendLine($"global uniform vec4 {WaterReflection.PlaneParam};");
		if (ScalesLightmappedEnv(key))
			code.AppendLine($"global uniform float {RoomReflections.ScaleParam};");
		if (key.Room && key.Lightmapped)
			code.AppendLine(RoomLightmapFunction);
		if (key.RichWater)
			code.AppendLine(
				"uniform sampler2D water_screen : filter_linear, repeat_disable; "
				+ "// OpaqueFrameCapture's copies (lighting.md 14.14 \"Video memory\")\r\n"
				+ "uniform sampler2D water_depth : filter_nearest, repeat_disable;\r\n"
				+ "uniform float water_alpha = 1.0;\r\n"
				+ "uniform float water_wave = 1.0;\r\n"
				+ "uniform float water_refraction = 0.05;\r\n"
				+ "uniform float water_shore = 0.05;\r\n"
				+ "uniform float water_reflect = 0.35;\r\n"
				+ "uniform float water_deep = 0.3;\r\n"
				+ "uniform float water_reflect_bright = 0.75;\r\n"
				+ "uniform float water_density = 4.0;\r\n"
				+ "uniform float water_top = 0.5;\r\n"
				+ "uniform float water_top_absorb = 0.6;\r\n"
				+ "uniform float water_planar_ripple = 0.08;\r\n"
				+ "uniform float water_ssr = 0.7;\r\n"
				+ "uniform float water_spec = 1.2;\r\n"
				+ "uniform float water_shallow = 0.2;\r\n"
				+ "global uniform mat4 pelbenia_water_reflection;\r\n"
				+ "global uniform sampler2D pelbenia_water_reflection_tex;\r\n"
				+ "global uniform mat4 pelbenia_water_reflection_under;\r\n"
				+ "global uniform sampler2D pelbenia_water_reflection_under_tex;\r\n"
				+ "varying vec3 water_n;\r\n"
				+ "vec3 water_scene_view(vec2 uv, mat4 inv_proj) {\r\n"
				+ "    float d = textureLod(water_depth, uv, 0.0).r;\r\n"
				+ "    vec4 v = inv_proj * vec4(uv * 2.0 - 1.0, d, 1.0);\r\n"
				+ "    return v.xyz / v.w;\r\n"
				+ "}\r\n"
				+ "float water_scene_z(vec2 uv, mat4 inv_proj) {\r\n"
				+ "    return water_scene_view(uv, inv_proj).z;\r\n"
				+ "}\r\n"
				+ "vec2 water_project(vec3 v, mat4 proj) {\r\n"
				+ "    vec4 c = proj * vec4(v, 1.0);\r\n"
				+ "    return c.xy / c.w * 0.5 + 0.5;\r\n"
				+ "}\r\n"
				+ "vec3 water_highlight(vec3 p, vec3 n, vec3 v, vec4 lp, vec4 lc) {\r\n"
				+ "    if (lc.a > 0.5)\r\n"
				+ "        return vec3(0.0);\r\n"
				+ "    vec3 d = lp.xyz - p;\r\n"
				+ "    float d2 = dot(d, d);\r\n"
				+ "    vec3 h = normalize(d * inversesqrt(max(d2, 1e-8)) + v);\r\n"
				+ "    return lc.rgb / (1.0 + lp.w * d2) * pow(max(dot(n, h), 0.0), 180.0);\r\n"
				+ "}");
		if (key.Bumped)
			code.AppendLine(
				"varying vec3 bump_a12;\n"
				+ "varying vec3 bump_a13;\n"
				+ "varying vec3 bump_a14;\n"
				+ "varying vec3 bump_pos;");
		else if (key.Dot3)
			code.AppendLine(
				"varying vec3 dot3_l;\nvarying vec3 dot3_h;\n"
				+ "varying float dot3_att;");
		else if (key.Env == EnvKind.Cube || matchedEnv)
			code.AppendLine("varying vec3 env_dir;");
		else if (key.Env == EnvKind.Sphere)
			code.AppendLine("varying vec2 env_uv;");
		code.AppendLine(SceneFog.Code);
		bool skinned = key.Skinned || key.Bumped || key.Dot3;
		bool merged = !skinned && MergesSkinned(key);
		if (skinned || merged)
			code.AppendLine("varying float fog_dist;");
		if (merged)
			code.AppendLine($"uniform bool {RadialFogParam} = false;");
		if (key.Shadowed)
			code.AppendLine("varying float frag_fog;");
		bool lightField = ShowsField(key);
		bool creatureField = key.CreatureField && lightField && !key.Room;
		if (lightField)
			code.AppendLine(LightFieldView.ShaderCode);
		// Attenuation is 1/(1 + lp.w·d²). For example, lp.w = 0.01 at a distance of 10 gives d² =
		// 100 and an attenuation of 0.5. A colour alpha above 0.5 marks a light as ambient-like:
		// it ignores the normal and is scaled by mat_ambient. Other lights are Lambertian and
		// scaled by mat_diffuse. The max() call keeps inversesqrt away from zero.
		code.AppendLine("vec3 light_term(vec3 P, vec3 N, vec4 lp, vec4 lc) {\r\n"
			+ "    vec3 d = lp.xyz - P;\r\n"
			+ "    float d2 = dot(d, d);\r\n"
			+ "    float att = 1.0 / (1.0 + lp.w * d2);\r\n"
			+ "    if (lc.a > 0.5)\r\n"
			+ "        return att * lc.rgb * mat_ambient;\r\n"
			+ "    return att * lc.rgb * mat_diffuse"
			+ " * max(dot(N, d * inversesqrt(max(d2, 1e-8))), 0.0);\r\n"
			+ "}");
		if (writesExposure)
			code.AppendLine(RoomLampView.Functions);
		if (creatureField)
			code.AppendLine(CreatureFieldShading.ShaderCode);
		if (objectFieldLit)
			code.AppendLine(ObjectFieldShading.ShaderCode);
		bool oneTone = objectFieldLit && key.ToneLevel && key.OneDoor;
		if (oneTone || mergedTone)
		{
			code.AppendLine(ObjectFieldShading.OneDoorCode);
			if (tinted && !splitTone)
				code.AppendLine("varying float one_s;");
		}
		// The AO class sits at the fixed instance index 15, and the AO output further down encodes
		// it into the colour channels.
		if (!key.Room)
			code.AppendLine("instance uniform float pelbenia_ao_class : instance_index(15) = 0.0;");
		// P and N are the world-space position and normal, and every following vertex line uses
		// these names.
		code.AppendLine("void vertex() {\r\n"
			+ "    vec3 P = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;\r\n"
			+ "    vec3 N = normalize(MODEL_NORMAL_MATRIX * NORMAL);");
		if (key.Shadowed || objectShadow)
			code.AppendLine("    world_pos = P;");
		if (lightField)
			code.AppendLine(
				$"    field_lit = {LightFieldView.ViewParam} > 0.5"
				+ " ? light_field(P, N) : vec3(0.0);");
		if (island)
			code.AppendLine(
				$"    island_box = {IslandHoldParam} ? CUSTOM3 : vec4(0.0);");
		if (skinned || merged)
			// VIEW_MATRIX is the camera's even for an object in model space, so this
			// is the view-space depth the fog factor works in.
			code.AppendLine("    fog_dist = length((VIEW_MATRIX * vec4(P, 1.0)).xyz);");
		// sum starts from the animated illumination when its alpha flag is set and the material is
		// not a decal. Decals start from self_illum instead, and everything else starts from zero.
		// Ambient light enters later through creature_field_light.
		if (creatureField)
		{
			code.AppendLine(
				$"    vec3 sum = {SceneLighting.AnimIllumParam}.a > 0.5 && !decal"
				+ $" ? {SceneLighting.AnimIllumParam}.rgb" + " : decal ? self_illum : vec3(0.0);");
			code.AppendLine("    vec3 cr_static = vec3(0.0), cr_iso = vec3(0.0)," + " cr_shared = vec3(0.0), cr_shared_iso = vec3(0.0), cr_effect = vec3(0.0)," + " cr_capped = vec3(0.0);");
			// The bump light colour alpha holds a slot index offset by 2. For example, an alpha of
			// 4.0 gives dot3_skip = 2, so slot 2 stays out of the vertex sum. When the Dot3 view
			// is off the value is -1, which matches no slot.
			if (key.Dot3)
				code.AppendLine(
					$"    int dot3_skip = {Dot3View.OnParam} > 0.5"
					+ $" ? int({SceneLighting.BumpLightColorParam}.a + 0.5) - 2 : -1;");
			for (int i = 0; i < 8; i++)
			{
				(string id, string colour) = SceneLighting.ObjectLightSlot(i);
				code.AppendLine(
					$"    if ({colour} > 0.0"
					+ $"{(key.Dot3 ? $" && dot3_skip != {i}" : "")}) creature_light(P, N, {i}, {id}, {colour},"
					+ " cr_static, cr_iso, cr_shared, cr_shared_iso, cr_effect, cr_capped);");
			}
			// Capped contributions are passed through surface_cap before they join the effect
			// total. After that, sum already holds the complete result, so the generic loops are
			// disabled by emptying sum.
			code.AppendLine("    cr_effect += surface_cap(cr_capped);");
			code.AppendLine(
				$"    sum += creature_field_light(P, N, cr_static, cr_iso," + $" cr_shared, cr_shared_iso, {SceneLighting.AmbientParam}.rgb) + cr_effect;");
			sum = [];
		}
		else if (objectFieldLit)
		{
			code.AppendLine(
				$"    vec3 sum = {SceneLighting.AnimIllumParam}.a > 0.5 && !decal"
				+ $" ? {SceneLighting.AnimIllumParam}.rgb : vec3(0.0);");
			code.AppendLine("    vec3 ob_static = vec3(0.0), ob_iso = vec3(0.0)," + " ob_shared = vec3(0.0), ob_shared_iso = vec3(0.0), ob_effect = vec3(0.0)," + " ob_capped = vec3(0.0);");
			if (key.Dot3)
				code.AppendLine(
					$"    int dot3_skip = {Dot3View.OnParam} > 0.5"
					+ $" ? int({SceneLighting.BumpLightColorParam}.a + 0.5) - 2 : -1;");
			if (objectShadow)
			{
				// sh_row is the table id of the light that casts the shadow, and it is negative
				// when the z value is below 1. A slot whose id lies within 0.5 of sh_row is
				// accumulated a second time into the sl_* totals, which can then be subtracted.
				code.AppendLine($"    float sh_row = {SceneShadows.ShadowParam}.z - 1.0;");
				code.AppendLine("    bool sh_held = false;");
				code.AppendLine("    vec3 sl_static = vec3(0.0), sl_iso = vec3(0.0)," + " sl_shared = vec3(0.0), sl_shared_iso = vec3(0.0), sl_effect = vec3(0.0)," + " sl_capped = vec3(0.0);");
			}
			for (int i = 0; i < 8; i++)
			{
				(string id, string colour) = SceneLighting.ObjectLightSlot(i);
				code.AppendLine(
					$"    if ({colour} > 0.0"
					+ $"{(key.Dot3 ? $" && dot3_skip != {i}" : "")}) {{");
				code.AppendLine(
					$"        object_light(P, N, {id}, {colour}, 1.0,"
					+ " ob_static, ob_iso, ob_shared, ob_shared_iso, ob_effect, ob_capped);");
				if (objectShadow)
					code.AppendLine(
						$"        if (sh_row >= 0.0 && abs({id} - sh_row) < 0.5) {{ sh_held = true;"
						+ $" object_light(P, N, {id}, {colour}, 1.0,"
						+ " sl_static, sl_iso, sl_shared, sl_shared_iso, sl_effect, sl_capped); }");
				code.AppendLine("    }");
			}
			code.AppendLine("    ob_effect += surface_cap(ob_capped);");
			if (objectShadow)
				code.AppendLine("    sl_effect += sl_capped;");
			string args = "ob_static, ob_iso, ob_shared, ob_shared_iso, ob_effect, "
				+ $"{SceneLighting.AmbientParam}.rgb";
			// The shadowed variant removes sh_a times the shadow light's share. For the shared
			// terms, sh_full swaps the shared part for the static part, so a full shadow removes
			// that light's static share instead.
			string argsShadowed = "ob_static - sh_a * sl_static, ob_iso - sh_a * sl_iso,"
				+ " ob_shared - sh_a * mix(sl_shared, sl_static, sh_full),"
				+ " ob_shared_iso - sh_a * mix(sl_shared_iso, sl_iso, sh_full),"
				+ $" ob_effect - sh_a * sl_effect, {SceneLighting.AmbientParam}.rgb";

			// Emits the vertex tail for one combination of tone level and door. The non-tone path
			// leaves its result in sum, or in lit_u when shadowed. The tone paths write lit_tl and
			// lit_e. mergedTone calls this three times, each inside its own runtime branch.
			void FieldLight(bool toneLevel, bool oneDoor)
			{
				if (!toneLevel)
				{
					if (objectShadow)
					{
						// With lit_max at 1 the shadow block clamps the non-tone result to the
						// normal range. lit_su differs from lit_u only when this vertex matched
						// the shadow light and the shadow strength is positive.
						code.AppendLine("    lit_max = 1.0;");
						code.AppendLine(
							$"    lit_u = sum + object_field_lit_u(P, N, vec3(0.0), 1.0, {args});");
						code.AppendLine(
							"    lit_su = sh_held && sh_a > 0.0 ? sum + object_field_lit_u("
							+ $"P, N, vec3(0.0), 1.0, {argsShadowed}) : lit_u;");
						code.AppendLine("    sum = lit_u;");
					}
					else
						code.AppendLine(
							$"    sum += object_field_lit(P, N, vec3(0.0), 1.0, {args});");
					return;
				}
				// The emissive part is the animated illumination if its flag is set, otherwise
				// self_illum. Ambient, static and effect light are then added on top and clamped
				// to the range 0 to 1.
				code.AppendLine(
					$"    vec3 e_rest = {SceneLighting.AnimIllumParam}.a > 0.5"
					+ $" ? {SceneLighting.AnimIllumParam}.rgb : self_illum;");
				code.AppendLine(
					$"    lit_e = clamp(e_rest + {SceneLighting.AmbientParam}.rgb * mat_ambient"
					+ " + ob_static + ob_effect, 0.0, 1.0);");
				// object_one_lit fills one_sv as an output. A tinted key copies that value into
				// one_s, which later sets the tint weight through baseBright.
				if (oneDoor)
				{
					code.AppendLine("    float one_sv = 1.0;");
					if (objectShadow)
					{
						code.AppendLine("    lit_max = object_one_max(self_illum);");
						code.AppendLine(
							$"    lit_u = object_one_lit(P, N, self_illum, {args}, true, one_sv);");
						code.AppendLine("    float one_sd = 1.0;");
						code.AppendLine(
							"    lit_su = sh_held && sh_a > 0.0 ? object_one_lit("
							+ $"P, N, self_illum, {argsShadowed}, true, one_sd) : lit_u;");
						code.AppendLine("    lit_tl = clamp(lit_u, 0.0, lit_max);");
						code.AppendLine("    lit_fx = object_one_fx(ob_effect);");
					}
					else
						code.AppendLine(
							$"    lit_tl = object_one_lit(P, N, self_illum, {args}, false, one_sv);");
					if (tinted)
						code.AppendLine("    one_s = one_sv;");
				}
				else if (objectShadow)
				{
					code.AppendLine("    float lg = object_level_g();");
					// Clamping to at least 1 lets an object level above 1 brighten lit_tl instead
					// of being cut off.
					code.AppendLine("    lit_max = max(lg, 1.0);");
					code.AppendLine(
						$"    lit_u = object_field_lit_u(P, N, self_illum, lg, {args});");
					code.AppendLine(
						"    lit_su = sh_held && sh_a > 0.0 ? object_field_lit_u("
						+ $"P, N, self_illum, lg, {argsShadowed}) : lit_u;");
					code.AppendLine("    lit_tl = clamp(lit_u, 0.0, lit_max);");
				}
				else
					code.AppendLine(
						$"    lit_tl = object_field_lit(P, N, self_illum, object_level_g(), {args});");
			}

			// These lines are written before any FieldLight output, because the argsShadowed
			// expressions refer to sh_a and sh_full.
			if (objectShadow)
				code.AppendLine(
					$"    float sh_a = {SceneShadows.ShadowParam}.x;\n"
					+ $"    float sh_full = {SceneShadows.ShadowParam}.w > 1.5 ? 1.0 : 0.0;");
			// The branch with ToneLevel off sets lit_tl from the clamped sum and zeroes lit_e.
			// Both non-door branches zero lit_fx, because only the door path computes it.
			if (mergedTone)
			{
				code.AppendLine($"    if ({ToneLevelParam}) {{");
				code.AppendLine($"    if ({OneDoorParam}) {{");
				FieldLight(true, true);
				code.AppendLine("    } else {");
				FieldLight(true, false);
				if (objectShadow)
					code.AppendLine("    lit_fx = vec3(0.0);");
				code.AppendLine("    }");
				code.AppendLine("    } else {");
				FieldLight(false, false);
				code.AppendLine("    lit_tl = clamp(sum, 0.0, 1.0);\n    lit_e = vec3(0.0);");
				if (objectShadow)
					code.AppendLine("    lit_fx = vec3(0.0);");
				code.AppendLine("    }");
			}
			else
				FieldLight(oneField, oneTone);
			sum = [];
		}
		else
		{
			// The animated illumination replaces self_illum rather than adding to it. Objects also
			// add ambient × mat_ambient here, whereas rooms take no ambient term.
			code.AppendLine(key.Room
				? $"    vec3 sum = {SceneLighting.AnimIllumParam}.a > 0.5 && !decal"
					+ $" ? {SceneLighting.AnimIllumParam}.rgb : self_illum;"
				: $"    vec3 sum = ({SceneLighting.AnimIllumParam}.a > 0.5 && !decal"
					+ $" ? {SceneLighting.AnimIllumParam}.rgb : self_illum) + {SceneLighting.AmbientParam}.rgb"
					+ " * mat_ambient;");
		}
		// Each light's guard is combined with the skip index, so the single light that the Dot3
		// fragment handles is not counted twice.
		if (key.Dot3 && !creatureField && !objectFieldLit)
		{
			code.AppendLine(
				$"    int dot3_skip = {Dot3View.OnParam} > 0.5"
				+ $" ? int({SceneLighting.BumpLightColorParam}.a + 0.5) - 2 : -1;");
			for (int k = 0; k < sum.Length; k++)
				code.AppendLine(
					$"    if ({(lightSum[k].valid is null ? "" : lightSum[k].valid + " && ")}"
					+ $"dot3_skip != {k}) sum += {sum[k]};");
		}
		else if (mergedPerPixel)
		{
			// The base colour, position and normal are always stored, but the lights are added in
			// the vertex stage only when the per-pixel flag is off. The fragment stage adds them
			// when it is on.
			code.AppendLine("    lit_base = sum;\n    pp_pos = P;\n    pp_n = N;");
			code.AppendLine(
				$"    if (!{PerPixelParam}) {{");
			for (int k = 0; k < sum.Length; k++)
				code.AppendLine(
					lightSum[k].valid is null
					? $"    sum += {sum[k]};"
					: $"    if ({lightSum[k].valid}) sum += {sum[k]};");
			code.AppendLine("    }");
		}
		else if (!perPixel)
			for (int k = 0; k < sum.Length; k++)
				code.AppendLine(lightSum[k].valid is null
					? $"    sum += {sum[k]};"
					: $"    if ({lightSum[k].valid}) sum += {sum[k]};");
		if (writesExposure)
			code.AppendLine(RoomLampView.VertexLine);
		// Saber and underside meshes ignore the light sum and receive full light.
		if (perPixel)
			code.AppendLine("    lit_base = sum;\n    pp_pos = P;\n    pp_n = N;");
		else if (mergedPerPixel)
			code.AppendLine("    lit_v = clamp(sum, 0.0, 1.0);");
		else if (!mergedTone && !oneField)
			code.AppendLine(key.Saber || key.Underside
				? "    lit = vec3(1.0);"
				: "    lit = clamp(sum, 0.0, 1.0);");
		if (key.Bumped || key.Dot3)
		{
			// The tangent is Gram–Schmidt-orthogonalised against N, and the bitangent is their
			// cross product. The CUSTOM0–2 rows are then expressed in this world basis as a12, a13
			// and a14.
			code.AppendLine("    vec3 bt = mat3(MODEL_MATRIX) * TANGENT;");
			code.AppendLine("    bt = normalize(bt - N * dot(N, bt));");
			code.AppendLine("    vec3 bb = cross(N, bt);");
			code.AppendLine("    vec3 a12 = CUSTOM0.x * bt + CUSTOM0.y * bb + CUSTOM0.z * N;");
			code.AppendLine("    vec3 a13 = CUSTOM1.x * bt + CUSTOM1.y * bb + CUSTOM1.z * N;");
			code.AppendLine("    vec3 a14 = CUSTOM2.x * bt + CUSTOM2.y * bb + CUSTOM2.z * N;");
		}
		if (key.Bumped)
		{
			code.AppendLine("    bump_a12 = a12;\n    bump_a13 = a13;\n    bump_a14 = a14;");
			code.AppendLine("    bump_pos = P;");
			if (key.RichWater)
				code.AppendLine("    water_n = N;");
		}
		else if (key.Dot3)
		{
			// This uses the same attenuation formula as light_term. The half vector hv is the view
			// direction plus the light direction, and both vectors are projected onto the a12–a14
			// basis for the fragment stage.
			code.AppendLine(
				$"    vec3 lv = {SceneLighting.BumpLightPosParam}.xyz - P;");
			code.AppendLine("    float ld2 = dot(lv, lv);");
			code.AppendLine("    vec3 ll = lv * inversesqrt(max(ld2, 1e-12));");
			code.AppendLine("    vec3 hv = normalize(CAMERA_POSITION_WORLD - P) + ll;");
			code.AppendLine(
				$"    dot3_att = 1.0 / "
				+ $"(1.0 + {SceneLighting.BumpLightPosParam}.w * ld2);");
			code.AppendLine("    dot3_l = vec3(dot(a12, ll), dot(a13, ll), dot(a14, ll));");
			code.AppendLine("    dot3_h = vec3(dot(a12, hv), dot(a13, hv), dot(a14, hv));");
		}
		else if (matchedEnv)
		{
			code.AppendLine($"    if ({EnvKindParam} == 1) {{");
			code.AppendLine(
				"        vec3 r = reflect(normalize(P - CAMERA_POSITION_WORLD), N);");
			code.AppendLine("        env_dir = vec3(r.x, -r.z, r.y);");
			code.AppendLine($"    }} else if ({EnvKindParam} == 2) {{");
			code.AppendLine("        vec3 pv = (VIEW_MATRIX * vec4(P, 1.0)).xyz;");
			code.AppendLine(
				"        vec3 rv = reflect(normalize(pv),"
				+ " normalize(mat3(VIEW_MATRIX) * N));");
			// The sphere-map scale is 2·√(x² + y² + (z+1)²). A reflection of (0,0,1) gives m = 4
			// and a UV of (0.5, 0.5), the centre of the map. The matched form stores that UV in
			// env_dir.xy.
			code.AppendLine(
				"        float m = 2.0 * sqrt(rv.x * rv.x + rv.y * rv.y"
				+ " + (rv.z + 1.0) * (rv.z + 1.0));");
			code.AppendLine("        env_dir = vec3(rv.xy / m + 0.5, 0.0);");
			code.AppendLine("    } else");
			code.AppendLine("        env_dir = vec3(0.0);");
		}
		else if (key.Env == EnvKind.Cube)
		{
			code.AppendLine("    vec3 r = reflect(normalize(P - CAMERA_POSITION_WORLD), N);");
			// Z-up to Godot's Y-up.
			code.AppendLine("    env_dir = vec3(r.x, -r.z, r.y);");
		}
		else if (key.Env == EnvKind.Sphere)
		{
			code.AppendLine("    vec3 pv = (VIEW_MATRIX * vec4(P, 1.0)).xyz;");
			code.AppendLine(
				"    vec3 rv = reflect(normalize(pv),"
				+ " normalize(mat3(VIEW_MATRIX) * N));");
			code.AppendLine(
				"    float m = 2.0 * sqrt(rv.x * rv.x + rv.y * rv.y"
				+ " + (rv.z + 1.0) * (rv.z + 1.0));");
			code.AppendLine("    env_uv = rv.xy / m + 0.5;");
		}
		// Placing the vertex at a clip z of 2 with w = 1 puts it outside the depth range, so the
		// whole primitive is clipped.
		if (key.Glass == GlassLook.Hidden)
			code.AppendLine("    POSITION = vec4(0.0, 0.0, 2.0, 1.0);");
		code.AppendLine("}");
		code.AppendLine("void fragment() {");
		// decalCutout is true whenever some depth writing is enabled. Meshes without depth writes
		// discard in the AO view, while the others write their AO class further down.
		bool decalCutout = !render.Contains("depth_draw_never");
		if (!key.Room && !decalCutout)
			code.AppendLine("    " + AmbientOcclusionMask.DiscardInView);
		// Without bit 32768, rich water always discards. Other meshes discard only when they are
		// below a height taken from the plane: its z component when bits 20480 (16384 + 4096)
		// equal 16384, otherwise its x component, minus a tolerance of 0.02.
		if (key.RichWater)
			code.AppendLine(
				"    if ((CAMERA_VISIBLE_LAYERS & 32768u) == 0u) discard;");
		else
		{
			code.AppendLine("    if ((CAMERA_VISIBLE_LAYERS & 32768u) == 0u");
			code.AppendLine(
				"            && (INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).y < ((CAMERA_VISIBLE_LAYERS"
				+ " & 20480u) == 16384u");
			code.AppendLine(
				$"                ? {WaterReflection.PlaneParam}.z : {WaterReflection.PlaneParam}.x) - 0.02) discard;");
		}
		if (perPixel)
		{
			// Inside this block P, N and sum are redeclared from the varyings, so the same
			// light_term expressions that the vertex stage would use are evaluated per fragment.
			code.AppendLine("    vec3 lit;\n    {\n    vec3 P = pp_pos;\n    vec3 N = normalize(pp_n);\n"
				+ "    vec3 sum = lit_base;");
			for (int k = 0; k < sum.Length; k++)
				code.AppendLine(lightSum[k].valid is null
					? $"    sum += {sum[k]};"
					: $"    if ({lightSum[k].valid}) sum += {sum[k]};");
			code.AppendLine("    lit = clamp(sum, 0.0, 1.0);\n    }");
		}
		else if (mergedPerPixel)
		{
			code.AppendLine("    vec3 lit = lit_v;\n"
				+ $"    if ({PerPixelParam}) {{\n"
				+ "    vec3 P = pp_pos;\n    vec3 N = normalize(pp_n);\n"
				+ "    vec3 sum = lit_base;");
			for (int k = 0; k < sum.Length; k++)
				code.AppendLine(lightSum[k].valid is null
					? $"    sum += {sum[k]};"
					: $"    if ({lightSum[k].valid}) sum += {sum[k]};");
			code.AppendLine("    lit = clamp(sum, 0.0, 1.0);\n    }");
		}
		// Every sampler below, including the lightmap UV, uses the offset uv0, with the exception
		// of the procedural glass.
		code.AppendLine($"    vec2 uv0 = UV + {UvOffsetParam};");
		if (key.Glass == GlassLook.Procedural)
		{
			code.AppendLine("    vec4 tex = vec4(1.0);");
			code.AppendLine("    vec3 rgb = canopy_glass(uv0, lit);");
		}
		else if (island)
			code.Append(IslandSample("albedo_tex", "uv0"));
		else
			code.AppendLine($"    vec4 tex = {WrappedSample("albedo_tex", "uv0")};");
		// Tone shading blends between lit_tl and lit_e using object_split of the texel colour.
		if (oneField)
			code.AppendLine("    vec3 lit = mix(lit_tl, lit_e, object_split(tex.rgb));");
		else if (mergedTone)
			code.AppendLine(
				$"    vec3 lit = lit_tl;\n    if ({ToneLevelParam})"
				+ " lit = mix(lit_tl, lit_e, object_split(tex.rgb));");
		string litSplit = mergedTone
			? $"{ToneLevelParam} ? object_split(tex.rgb) : 0.0"
			: oneField ? "object_split(tex.rgb)" : "0.0";
		// A texel whose split is 1 gets full brightness, and a texel whose split is 0 is scaled by
		// one_s.
		string baseBright = "mix(one_s, 1.0, object_split(tex.rgb))";
		if (writesExposure)
			code.AppendLine(RoomLampView.FragmentLine);
		string directLit = writesExposure
			? "clamp(lit + room_lamps_on(lit, lamps_f), 0.0, 1.0)" : "lit";
		if (key.Glass != GlassLook.Procedural)
		{
			if (key.RichWater)
				code.Append(WaterShading.Fragment(key.Lightmapped,
					LightmapTexel(key), lightSum));
			else if (key.Bumped)
				BumpedFragment(code, key);
			else if (key.Dot3)
				Dot3Fragment(code, key.Dot3Skin);
			else if (key.Lightmapped)
			{
				code.AppendLine($"    vec3 lm = {LightmapTexel(key)};");
				// Without an env map, the lightmap and the light are summed before multiplying,
				// and capped at 1. With an env map, each product is added separately and the total
				// is clamped. Room lamps are added on top when exposure is written.
				string age = writesExposure
					? "{ vec3 lm_lit = lm + lit; rgb = tex.rgb "
					  + "* clamp(lm_lit + room_lamps_on(lm_lit, lamps_f), 0.0, 1.0); }"
					: "rgb = tex.rgb * min(lm + lit, vec3(1.0));";
				string aim = writesExposure
					? "rgb = clamp(tex.rgb * clamp(lit"
					  + " + room_lamps_on(lm + lit, lamps_f), 0.0, 1.0)"
					  + " + tex.rgb * lm, 0.0, 1.0);"
					: "rgb = clamp(tex.rgb * lit + tex.rgb * lm, 0.0, 1.0);";
				code.AppendLine("    vec3 rgb;");
				if (matchedEnv)
					code.AppendLine(
						$"    if ({EnvKindParam} == 0) {age}\n"
						+ $"    else {aim}");
				else
					code.AppendLine("    " + (key.Env == EnvKind.None ? age : aim));
			}
			else
			{
				string tintLine;
				if (objectShadow)
				{
					string weight = mergedTone
						? $"{OneDoorParam} ? {baseBright} : 1.0"
						: oneTone ? baseBright : "1.0";
					// 2·tint − 1 maps the default tint of 0.5 to no change. A tint of 0.75 adds
					// +0.5 light, scaled by tint_w.
					tintLine = $"    tint_w = {weight};\n"
						+ $"    rgb = clamp(tex.rgb * (lit + (2.0 * {TintParam} - 1.0) * tint_w), 0.0, 1.0);";
				}
				else
				{
					string artBranch = "    rgb = clamp(tex.rgb * (lit + (2.0 * " + TintParam + " - 1.0) * "
						+ baseBright + "), 0.0, 1.0);";
					string plainBranch = "    rgb = clamp(tex.rgb * (lit + 2.0 * " + TintParam + " - 1.0), 0.0, 1.0);";
					tintLine = mergedTone
						? $"    if ({OneDoorParam})\n{artBranch}\n    else\n{plainBranch}"
						: oneTone ? artBranch : plainBranch;
				}
				string untintedLine = mergedTone
					? $"    if ({ToneLevelParam}) rgb = clamp(tex.rgb * lit, 0.0, 1.0);\n"
						+ $"    else rgb = tex.rgb * {directLit};"
					: oneField ? "    rgb = clamp(tex.rgb * lit, 0.0, 1.0);"
					: "    rgb = tex.rgb * " + directLit + ";";
				code.AppendLine("    vec3 rgb;");
				if (objectShadow && tinted)
					code.AppendLine("    float tint_w = 1.0;");
				if (merges)
					code.AppendLine(
						$"    if ({TintOnParam}) {{\n{tintLine}\n    }} else {{\n{untintedLine}\n    }}");
				else
					code.AppendLine(key.Tint ? tintLine : untintedLine);
				// rgb_light captures the lit colour before env, field or force-sight changes, so
				// frag_rest can pass on only what those steps added.
				if (objectShadow)
				{
					code.AppendLine("    vec3 rgb_light = rgb;");
					code.AppendLine($"    float sh_split = {litSplit};");
					code.AppendLine("    bool sh_drawn = true;");
				}
			}
		}
		// Effect light is added only to the part of each texel whose split is below 1.
		if (shadowOneDoor)
			code.AppendLine("    rgb = clamp(rgb + tex.rgb * lit_fx"
				+ " * (1.0 - object_split(tex.rgb)), 0.0, 1.0);");
		else if (objectShadow && mergedTone)
			code.AppendLine($"    if ({OneDoorParam}) rgb = clamp(rgb + tex.rgb * lit_fx"
				+ " * (1.0 - object_split(tex.rgb)), 0.0, 1.0);");
		string envScale = ScalesLightmappedEnv(key)
			? $" * {RoomReflections.ScaleParam}" : "";
		// Bumped cube-env keys get no sample here. Texture alpha masks the reflection: a texel
		// with alpha 1 reflects nothing.
		string? envSample = key.Env == EnvKind.Cube && !key.Bumped
			? "texture(env_tex, env_dir).rgb"
			: key.Env == EnvKind.Sphere ? "texture(env_sphere, env_uv).rgb" : null;
		if (matchedEnv)
		{
			code.AppendLine($"    if ({EnvKindParam} != 0) {{");
			code.AppendLine(
				$"    vec3 env_c = {EnvKindParam} == 1"
				+ " ? texture(env_tex, env_dir).rgb"
				+ $" : texture({EnvSphereSampler}, env_dir.xy).rgb;");
			envSample = "env_c";
		}
		// A lightmap toggle in a room applies the reflection scale only while the lightmap is on.
		if (envSample is not null && envScale.Length > 0 && key.Room)
		{
			code.AppendLine($"    if ({LightmapOnParam}) rgb = clamp(rgb"
				+ $" + {envSample} * (1.0 - tex.a){envScale}, 0.0, 1.0);");
			code.AppendLine($"    else rgb = clamp(rgb + {envSample} * (1.0 - tex.a), 0.0, 1.0);");
		}
		else if (envSample is not null)
			code.AppendLine("    rgb = clamp(rgb + " + envSample
				+ $" * (1.0 - tex.a){envScale}, 0.0, 1.0);");
		if (matchedEnv)
			code.AppendLine("    }");
		// Field view replaces the colour. A view value above 1.5 shows the field light on white,
		// and any other positive value shows it on the texture.
		if (lightField)
			code.AppendLine(
				$"    if ({LightFieldView.ViewParam} > 0.5) rgb = clamp("
				+ $"({LightFieldView.ViewParam} > 1.5 ? vec3(1.0) : tex.rgb) * field_lit"
				+ ", 0.0, 1.0);");
		// When the field view or force sight is drawing, frag_lsu falls back to the unshadowed
		// light.
		if (objectShadow)
			code.AppendLine(
				$"    if ({LightFieldView.ViewParam} > 0.5 || "
				+ $"{ForceSightDrawing.OnExpression.Trim()}) sh_drawn = false;");
		ForceSightColour(code, key);
		if (key.Underside)
			code.AppendLine(
				"    rgb *= " + UndersideShade.ToString(CultureInfo.InvariantCulture) + ";");
		// The alpha source depends on the key, and rich water declares no `a` at all. A tinted key
		// takes alpha from the texture only when AlphaFromTextureParam is set, and then without
		// part_alpha.
		code.AppendLine(key.RichWater
			? ""
			: key.Water ? "    float a = water_alpha;"
			: key.Dot3Skin ? "    float a = part_alpha;"
			: key.Dot3 ? "    float a = dot3_lit ? part_alpha : tex.a * part_alpha;"
			: key.Tint
			? $"    float a = {AlphaFromTextureParam} ? tex.a : 1.0;"
			: merges
			? $"    float a = {TintOnParam}"
				+ $" ? ({AlphaFromTextureParam} ? tex.a : 1.0)" + " : ("
				+ $"{AlphaFromTextureParam} ? tex.a * part_alpha" + " : part_alpha);"
			: $"    float a = {AlphaFromTextureParam} ? tex.a * part_alpha" + " : part_alpha;");
		// An env-mapped aura ignores texture alpha, because that alpha was already used as the
		// reflection mask.
		if (key.ForceSight == ForceSightLook.Aura)
			code.AppendLine(key.Env != EnvKind.None
				? "    a = " + Glsl(0.8f) + ";"
				: "    a = tex.a * " + Glsl(0.8f) + ";");
		else if (key.ForceSight == ForceSightLook.Ghost)
		{
			// A ghost on a lightmapped mesh without an env map keeps its alpha unchanged.
			if (!key.Lightmapped || key.Env != EnvKind.None)
				code.AppendLine(key.Env != EnvKind.None
					? "    a = " + Glsl(0.75f) + ";"
					: "    a *= " + Glsl(0.75f) + ";");
		}
		// A fade is folded into the cutout test. With a threshold of 0.5, tex.a of 0.9 and an
		// animation alpha of 0.5, a = 0.45 and the fragment is discarded.
		if (!key.Room && !key.Dot3 && !forceSightBlend
			&& state.Blend == MeshBlendMode.Opaque && TestsAlpha(key))
			code.AppendLine($"    if ({AlphaTestParam} > 0.0) a *= {AnimAlphaParam};");
		if (TestsAlpha(key))
			code.AppendLine(
				$"    if ({(key.Dot3 ? "!dot3_lit && " : "")}a <= {AlphaTestParam}) discard;");
		// Skinned, bumped and Dot3 keys use the radial vertex distance. Other keys use the view
		// depth −VERTEX.z, and merged keys choose between the two at runtime.
		code.AppendLine(
			$"    float fog_f = {FogOnParam} ? fog_factor("
			+ (skinned ? "fog_dist"
			   : merged ? $"({RadialFogParam} ? fog_dist : -VERTEX.z)" : "-VERTEX.z")
			+ ", CAMERA_VISIBLE_LAYERS) : 1.0;");
		// Shadow-receiving keys output white albedo, no metal and full roughness, and place the
		// lit colour in EMISSION. The unfogged parts are also stored in frag_* for the shadow
		// block.
		if (key.Shadowed || objectShadow)
		{
			code.AppendLine("    frag_rgb = rgb;");
			if (objectShadow)
			{
				code.AppendLine(tinted
					? "    frag_tex = vec4(tex.rgb, tint_w);" : "    frag_tex = tex.rgb;");
				code.AppendLine("    frag_rest = vec4(rgb - rgb_light, fog_f);");
				code.AppendLine("    frag_lu = vec4(lit_u, sh_split);");
				code.AppendLine("    frag_lsu = vec4(sh_drawn ? lit_su : lit_u, lit_max);");
				code.AppendLine(mergedTone
					? $"    frag_le = {ToneLevelParam} ? lit_e : vec3(0.0);"
					: oneField ? "    frag_le = lit_e;" : "    frag_le = vec3(0.0);");
			}
			if (key.Shadowed)
				code.AppendLine("    frag_fog = fog_f;");
			code.AppendLine($"    if ({FogOnParam}) rgb = fog_mix(rgb, fog_f);");
			code.AppendLine("    ALBEDO = vec3(1.0);");
			code.AppendLine("    METALLIC = 0.0;");
			code.AppendLine("    SPECULAR = 0.0;");
			code.AppendLine("    ROUGHNESS = 1.0;");
			code.AppendLine("    EMISSION = rgb;");
		}
		else if (key.RichWater)
		{
			// Fog applies only to the non-refracted share. Dividing by (1 − water_w) undoes the
			// earlier weighting, and the max() stops a division by zero when water_w reaches 1.
			code.AppendLine(
				$"    if ({FogOnParam}) ALBEDO = fog_mix(rgb / max(1.0 - water_w, 1e-4), fog_f) * "
				+ "(1.0 - water_w) + water_refr * water_w;");
			code.AppendLine("    else ALBEDO = rgb + water_refr * water_w;");
		}
		else if (key.Water)
		{
			// For fogged water, a = 0.4 and fog_f = 0.5 give ALPHA = 0.7 and a fogged
			// premultiplied colour.
			code.AppendLine($"    if ({FogOnParam}) {{ ALBEDO = fog_mix(rgb * a, fog_f); "
				+ "ALPHA = 1.0 - fog_f * (1.0 - a); }");
			code.AppendLine("    else { ALBEDO = rgb * a; ALPHA = a; }");
		}
		else
		{
			code.AppendLine($"    if ({FogOnParam}) rgb = fog_mix(rgb, fog_f);");
			code.AppendLine("    ALBEDO = rgb;");
		}
		if (!key.Water)
		{
			if (forceSightBlend)
				code.AppendLine($"    ALPHA = a * {AnimAlphaParam};");
			else if (AddsWithoutAlpha(key))
			{
				// Skirts take their alpha from vertex colour and rooms ignore the animation alpha.
				// Shadowed additive keys dim EMISSION and frag_rgb, because ALBEDO is already
				// white for them.
				string dim = key.Skirt ? "a * COLOR.a"
					: key.Room ? "a" : $"a * {AnimAlphaParam}";
				code.AppendLine(key.Shadowed
					? $"    EMISSION *= {dim};\n    frag_rgb *= {dim};"
					: "    ALBEDO *= " + dim + ";");
				code.AppendLine("    ALPHA = 0.0;");
			}
			else if (key.Skirt)
				code.AppendLine("    ALPHA = a * COLOR.a;");
			else if (state.Blend != MeshBlendMode.Opaque)
				code.AppendLine(key.Room ? "    ALPHA = a;" : $"    ALPHA = a * {AnimAlphaParam};");
			else if (key.Ranked)
				code.AppendLine("    ALPHA = 1.0;");
		}
		if (!key.Room)
		{
			// When the camera's visible layer set is exactly 65536, non-room meshes output black,
			// and blended kinds also output zero alpha.
			code.AppendLine("    if (CAMERA_VISIBLE_LAYERS == 65536u) {");
			code.AppendLine(key.Shadowed || objectShadow
				? "        EMISSION = vec3(0.0);"
				: "        ALBEDO = vec3(0.0);");
			if (objectShadow)
				code.AppendLine(
					"        frag_rgb = vec3(0.0); frag_rest.xyz = vec3(0.0);"
					+ $" frag_tex = {(tinted ? "vec4" : "vec3")}(0.0); frag_le = vec3(0.0);");
			if (key.Skirt || state.Blend != MeshBlendMode.Opaque || forceSightBlend)
				code.AppendLine("        ALPHA = 0.0;");
			code.AppendLine("    }");
			if (decalCutout)
			{
				// Blended and water kinds set ALPHA to 1 so the encoded AO class is written at
				// full strength.
				bool writesAo = key.Water || forceSightBlend || key.Skirt
					|| state.Blend != MeshBlendMode.Opaque || key.Ranked;
				code.AppendLine(
					$"    if ({AmbientOcclusionMask.InView}) {{");
				if (key.Shadowed || objectShadow)
				{
					// The AO class is encoded as (class, 10 − class, 20). Shadowed keys write it
					// through EMISSION and clear the frag_* values so the shadow block adds
					// nothing.
					code.AppendLine(
						"        ALBEDO = vec3(0.0);\n"
						+ "        EMISSION = vec3(pelbenia_ao_class, 10.0 - pelbenia_ao_class, 20.0);");
					if (objectShadow)
						code.AppendLine(
							"        frag_rgb = vec3(0.0); frag_rest.xyz = vec3(0.0);"
							+ $" frag_tex = {(tinted ? "vec4" : "vec3")}(0.0); frag_le = vec3(0.0);");
					else
						code.AppendLine("        frag_rgb = vec3(0.0);");
				}
				else
					code.AppendLine(
						"        ALBEDO = vec3(pelbenia_ao_class, 10.0 - pelbenia_ao_class, 20.0);");
				if (writesAo)
					code.AppendLine("        ALPHA = 1.0;");
				code.AppendLine("    }");
			}
		}
		code.AppendLine("}");
		// Shadowed keys append the shadow light block. Object-shadow keys append the receiver
		// block, passing the tint uniform names or null to match the uniforms declared above.
		if (key.Shadowed)
			code.AppendLine(
				ShadowLightCode(FogOnParam.ToString()));
		else if (objectShadow)
			code.AppendLine(
				ObjectFieldShading.ShadowReceiverCode(FogOnParam.ToString(),
					tinted ? TintParam.ToString() : null,
					merges ? TintOnParam.ToString() : null));
		return code.ToString();
	}
}
