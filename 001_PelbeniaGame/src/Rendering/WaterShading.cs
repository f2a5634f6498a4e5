using System.Linq;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The water shader (lighting.md 14.14 "Shader"): the declarations and fragment body for a
/// water ShaderMaterial. A surface shows the frame behind it through a refraction offset - the
/// frame is the stage's capture - and the view it reflects: the reflection's plane's mirrored
/// view where the surface is one, otherwise the cube env, with a march through the frame mixed in.
/// </summary>
internal static class WaterShading
{
    // The debug views (lighting.md 14.14 "Shader"): the terms shown alone - R the absorption
    // (depth), G the Fresnel, B the shore fade alpha - with the alpha blend off, so each
    // uniform's real effect, not a mix over whatever is drawn beneath, under its own depth.
    private static readonly string Debug =
        System.Environment.GetEnvironmentVariable("PELBENIA_WATER_DEBUG") switch
        {
            // The term maps (unset: off):
            "1" => "rgb = vec3(absorb, fres, a); water_w = 0.0; a = 1.0;",
            "2" => "rgb = vec3(clamp(thick0 / 4.0, 0.0, 1.0)); water_w = 0.0; a = 1.0;",
            // The refraction sample and the reflected view: what each is actually built from.
            "3" => "rgb = water_refr; water_w = 0.0; a = 1.0;",
            "4" => "rgb = refl; water_w = 0.0; a = 1.0;",
            // A solid marker colour.
            "5" => "rgb = vec3(1.0, 0.0, 1.0); water_w = 0.0; a = 1.0;",
            // The captured reflection plane's mirrored view.
            "6" => "rgb = textureLod(pelbenia_water_reflection_tex, SCREEN_UV, 0.0).rgb; water_w = 0.0; a = 1.0;",
            // The bed's depth under the surface - the shallows' input.
            "8" => "rgb = vec3(clamp(bed_depth, 0.0, 1.0)); water_w = 0.0; a = 1.0;",
            // The captured frame.
            "9" => "rgb = textureLod(water_screen, SCREEN_UV, 0.0).rgb; water_w = 0.0; a = 1.0;",
            // The frame's depth (the depth pre-pass): fract of -z, the rings where it runs.
            "10" => "rgb = vec3(fract(-water_scene_z(SCREEN_UV, INV_PROJECTION_MATRIX) * 4.0)); water_w = 0.0; a = 1.0;",
            // The captured plane's fragment calculation: mirrored x/y in R/G, the plane in B.
            "7" => "{ vec4 c7 = pelbenia_water_reflection * vec4(bump_pos, 1.0); rgb = vec3(c7.x / c7.w * 0.5 + 0.5, 0.5 - c7.y / c7.w * 0.5, pelbenia_water_plane.y); } water_w = 0.0; a = 1.0;",
            _ => "",
        };

    /// The uniforms the material's own param block doesn't carry, with their defaults, and the
    /// helper functions the fragment body uses.
    public const string Declarations = """
        uniform sampler2D water_screen : filter_linear, repeat_disable; // OpaqueFrameCapture's copies (lighting.md 14.14 "Video memory")
        uniform sampler2D water_depth : filter_nearest, repeat_disable;
        uniform float water_alpha = 1.0;
        uniform float water_wave = 1.0;
        uniform float water_refraction = 0.05;
        uniform float water_shore = 0.05;
        uniform float water_reflect = 0.35;
        uniform float water_deep = 0.3;
        uniform float water_reflect_bright = 0.75;
        uniform float water_density = 4.0;
        uniform float water_top = 0.5;
        uniform float water_top_absorb = 0.6;
        uniform float water_planar_ripple = 0.08;
        uniform float water_ssr = 0.7;
        uniform float water_spec = 1.2;
        uniform float water_shallow = 0.2;
        global uniform mat4 pelbenia_water_reflection;
        global uniform sampler2D pelbenia_water_reflection_tex;
        global uniform mat4 pelbenia_water_reflection_under;
        global uniform sampler2D pelbenia_water_reflection_under_tex;
        varying vec3 water_n;
        vec3 water_scene_view(vec2 uv, mat4 inv_proj) {
            float d = textureLod(water_depth, uv, 0.0).r;
            vec4 v = inv_proj * vec4(uv * 2.0 - 1.0, d, 1.0);
            return v.xyz / v.w;
        }
        float water_scene_z(vec2 uv, mat4 inv_proj) {
            return water_scene_view(uv, inv_proj).z;
        }
        vec2 water_project(vec3 v, mat4 proj) {
            vec4 c = proj * vec4(v, 1.0);
            return c.xy / c.w * 0.5 + 0.5;
        }
        vec3 water_highlight(vec3 p, vec3 n, vec3 v, vec4 lp, vec4 lc) {
            if (lc.a > 0.5)
                return vec3(0.0);
            vec3 d = lp.xyz - p;
            float d2 = dot(d, d);
            vec3 h = normalize(d * inversesqrt(max(d2, 1e-8)) + v);
            return lc.rgb / (1.0 + lp.w * d2) * pow(max(dot(n, h), 0.0), 180.0);
        }
        """;

    /// The fragment body: the surface's bump - `bump_pos` in world space, `bump_a12`/`bump_a13`/
    /// `bump_a14` the bump basis - sampled in two extra octaves drifting over time. When
    /// `lightmapped`, `lightmapTexel` is added to `lit` for the deep colour.
    /// `lights`: the other lights bound (position, colour, an optional gate), so waves catch
    /// their specular too.
    public static string Fragment(
        bool lightmapped, string lightmapTexel, System.Collections.Generic.IEnumerable<(string Pos, string Color, string? Gate)> lights) => $$"""
            vec3 wn_geo = normalize(water_n);
            vec3 b0 = texture(bump_tex, uv0).rgb * 2.0 - 1.0;
            vec3 b1 = texture(bump_tex, uv0 * 0.37 + TIME * vec2(0.021, 0.013)).rgb * 2.0 - 1.0;
            vec3 b2 = texture(bump_tex, uv0 * 1.9 - TIME * vec2(0.017, 0.029)).rgb * 2.0 - 1.0;
            vec3 bs = b0 + 0.35 * b1 + 0.25 * b2;
            vec3 bn = normalize(bs.r * bump_a12 + bs.g * bump_a13 + bs.b * bump_a14);
            vec3 wn = normalize(wn_geo + (bn - wn_geo * dot(bn, wn_geo)) * water_wave);
            vec3 wv = normalize(CAMERA_POSITION_WORLD - bump_pos);
            float fres = clamp(water_alpha * water_reflect + 0.6 * pow(1.0 - max(dot(wn, wv), 0.0), 4.0), 0.0, 1.0);
            vec3 vn = normalize((VIEW_MATRIX * vec4(wn, 0.0)).xyz);
            vec3 vg = normalize((VIEW_MATRIX * vec4(wn_geo, 0.0)).xyz);
            vec3 vp = VERTEX;

            // Below: the depth straight through, then the frame refracted (not where that would show what is in front).
            float thick0 = max(vp.z - water_scene_z(SCREEN_UV, INV_PROJECTION_MATRIX), 0.0);
            // The bed's depth below the surface, straight down: the shallows fade the reflection so the land beneath shows.
            vec4 bed = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, textureLod(water_depth, SCREEN_UV, 0.0).r, 1.0);
            float bed_depth = max(bump_pos.y - (INV_VIEW_MATRIX * vec4(bed.xyz / bed.w, 1.0)).y, 0.0);
            vec2 roff = (vn.xy - vg.xy) * water_refraction * clamp(thick0, 0.0, 1.0) * min(1.0, 6.0 / max(-vp.z, 0.01));
            vec2 ruv = clamp(SCREEN_UV + roff, vec2(0.001), vec2(0.999));
            float rz = water_scene_z(ruv, INV_PROJECTION_MATRIX);
            if (rz > vp.z) { ruv = SCREEN_UV; rz = vp.z - thick0; }
            float thick = max(vp.z - rz, 0.0);
            vec3 water_refr = textureLod(water_screen, ruv, 0.0).rgb;
            {{(lightmapped ? "vec3 deep = tex.rgb * min(" + lightmapTexel + " + lit, vec3(1.0));" : "vec3 deep = tex.rgb * lit;")}}
            // The top water_top metres of the path absorb less (water_top_absorb of the rest): clearer near the surface.
            float path = max(thick - water_top, 0.0) + min(thick, water_top) * water_top_absorb;
            float absorb = 1.0 - exp(-path * water_density * water_alpha);

            // Around: on the reflection's plane (WaterReflection) its mirrored view, moved by the ripples; elsewhere the cube env,
            // with what a march through the opaque frame finds mixed in.
            vec3 wr = reflect(-wv, wn);
            vec3 refl = texture(env_tex, vec3(wr.x, -wr.z, wr.y)).rgb;
            vec3 rd = normalize(reflect(normalize(vp), vn));
            // The plane of the water in view (x, on: y), or the one of underlying water beside it (z, on: w; Manaan's sea by an
            // Ahto plaza's pools): WaterReflection's two views.
            bool on_plane = pelbenia_water_plane.y > 0.5 && abs(bump_pos.y - pelbenia_water_plane.x) < 0.5;
            if (on_plane || (pelbenia_water_plane.w > 0.5 && abs(bump_pos.y - pelbenia_water_plane.z) < 0.5)) {
                vec4 pc = (on_plane ? pelbenia_water_reflection : pelbenia_water_reflection_under) * vec4(bump_pos, 1.0);
                vec2 puv = vec2(pc.x / pc.w * 0.5 + 0.5, 0.5 - pc.y / pc.w * 0.5) + (wn.xz - wn_geo.xz) * water_planar_ripple;
                puv = clamp(puv, vec2(0.001), vec2(0.999));
                refl = on_plane ? textureLod(pelbenia_water_reflection_tex, puv, 0.0).rgb : textureLod(pelbenia_water_reflection_under_tex, puv, 0.0).rgb;
            }
            else if (rd.z < 0.2) {
                vec3 p = vp;
                float stp = 0.2;
                vec2 last = vec2(-1.0);
                bool hit = false;
                for (int i = 0; i < 40; i++) {
                    p += rd * stp;
                    stp *= 1.13;
                    vec2 suv = water_project(p, PROJECTION_MATRIX);
                    if (suv.x < 0.0 || suv.x > 1.0 || suv.y < 0.0 || suv.y > 1.0 || p.z > -0.05)
                        break;
                    vec3 sp = water_scene_view(suv, INV_PROJECTION_MATRIX);
                    // Under this water's plane: what the frame shows there is seen through water (a canyon under a lake, its
                    // fogged depths), never anything above the surface to reflect, so it is neither a hit nor sky
                    // (lighting.md 14.14 "Shader").
                    bool under = dot(sp - vp, vg) < -0.1;
                    float sz = sp.z;
                    // The sky where the ray is now: what it ends on if it leaves the frame without hitting anything. Only the
                    // last sample counts, never a patch of sky the ray passed before going behind something.
                    last = sz < -300.0 && !under ? suv : vec2(-1.0);
                    float dz = sz - p.z;
                    // In front of the ray: a hit, however thick (what is behind it isn't in the frame; its own colour is the
                    // best guess, where the sky seen earlier showed through the banks).
                    if (dz > 0.0 && !under) {
                        vec2 edge = min(suv, 1.0 - suv);
                        float fade = smoothstep(0.0, 0.08, min(edge.x, edge.y)) * (1.0 - float(i) / 40.0);
                        refl = mix(refl, textureLod(water_screen, suv, 0.0).rgb, fade * water_ssr);
                        hit = true;
                        break;
                    }
                }
                if (!hit && last.x >= 0.0) {
                    vec2 edge = min(last, 1.0 - last);
                    refl = mix(refl, textureLod(water_screen, last, 0.0).rgb, smoothstep(0.0, 0.08, min(edge.x, edge.y)) * water_ssr);
                }
            }
            fres *= mix(0.25, 1.0, smoothstep(0.0, water_shallow, bed_depth));
            vec3 spec = vec3(0.0);
            {{string.Join("\n            ", lights.Select(l => (l.Gate != null ? $"if ({l.Gate}) " : "") + $"spec += water_highlight(bump_pos, wn, wv, {l.Pos}, {l.Color});"))}}

            float water_w = (1.0 - absorb) * (1.0 - fres);
            vec3 rgb = deep * water_deep * absorb * (1.0 - fres) + refl * water_reflect_bright * fres + spec * water_spec;
            // Only the contact line fades: the reflection reaches the banks, and the shallows show the bed through clear water.
            float a = clamp(thick0 / water_shore, 0.0, 1.0);
            {{Debug}}
        """;
}
