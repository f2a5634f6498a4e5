using Godot;
using Pelbenia.Core.Lighting;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Object-field lighting: doors and placeables are shaded against the area's light field by
/// hue share and a clamped band against their own reference, not by the plain per-light sum.
/// Holds the shared shader functions, the globals with the shared inputs (share, ratio, hues,
/// the two bands, the references) and the per-mesh uniforms for kind and tone.
/// </summary>
public static class ObjectFieldShading
{
  /// <summary>
  /// Guards the one-time global declaration; a second GlobalShaderParameterAdd for the same name
  /// would fail, so every path that writes these values goes through EnsureGlobals first.
  /// </summary>
  private static bool _added;
  public static readonly StringName Param = "pelbenia_object_light";
  public static readonly StringName BandParam = "pelbenia_object_band";
  public static readonly StringName ReferenceParam = "pelbenia_object_ref";

  /// <summary>
  /// The per-mesh uniforms: the mesh's kind (0 a door, 1 a placeable) and its texture tone.
  /// Defaults: a placeable without a tone.
  /// </summary>
  public static readonly StringName KindParam = "object_kind";
  public static readonly StringName ToneParam = "object_tone";

  /// <summary>The per-instance level: x the object's level, y whether the drawn surface kept
  /// the texture's own tone.</summary>
  public static readonly StringName LevelParam = "object_level";

  /// <summary>
  /// The last values pushed to the globals; EnsureGlobals declares the globals with these, so
  /// values set before that call are not lost.
  /// </summary>
  public static ObjectLighting.Parameters Values { get; private set; } = ObjectLighting.Parameters.Default;

  /// <summary>
  /// Declare the globals (once) and set their initial values.
  /// </summary>
  public static void EnsureGlobals()
  {
    if (_added)
      return;
    _added = true;
    RenderingServer.GlobalShaderParameterAdd(Param, RenderingServer.GlobalShaderParameterType.Vec4,
      LightVector(Values));
    RenderingServer.GlobalShaderParameterAdd(BandParam, RenderingServer.GlobalShaderParameterType.Vec4,
      BandVector(Values));
    RenderingServer.GlobalShaderParameterAdd(ReferenceParam, RenderingServer.GlobalShaderParameterType.Vec4,
      ReferenceVector(Values));
  }

  /// <summary>Set the shared values, one set of globals for every door and placeable.
  /// Creates the globals if nobody has yet.</summary>
  public static void Set(ObjectLighting.Parameters values)
  {
    // The globals must exist before they can be set; this order also lets Set run before any mesh
    // has called EnsureGlobals.
    EnsureGlobals();
    Values = values;
    RenderingServer.GlobalShaderParameterSet(Param, LightVector(values));
    RenderingServer.GlobalShaderParameterSet(BandParam, BandVector(values));
    RenderingServer.GlobalShaderParameterSet(ReferenceParam, ReferenceVector(values));
  }

  private static Vector4 LightVector(ObjectLighting.Parameters v)
  {
    // Packing order is read by the shader: x share of the held lights, y ratio used for the level
    // gain, z hue share for plain meshes, w hue share for tone/level meshes.
    return new Vector4(v.Share, v.Ratio, v.Hue, v.ToneHue);
  }

  private static Vector4 BandVector(ObjectLighting.Parameters v)
  {
    // xy is the door band and zw the placeable band; the shader picks one by KindParam, with low
    // below high expected for the clamp to mean anything.
    return new Vector4(v.DoorLow, v.DoorHigh, v.PlaceableLow, v.PlaceableHigh);
  }

  private static Vector4 ReferenceVector(ObjectLighting.Parameters v)
  {
    // z is the fixed scale on mat_diffuse in the isolated reference term; w is the tone limit
    // that, divided by a door's tone, caps its X (for example a limit of 2 over a tone of 0.5
    // allows up to 4, bounded by DoorX).
    return new Vector4(v.DoorX, v.PlaceableX, 0.25f, v.DoorToneLimit);
  }

  /// <summary>A mesh's shared kind as the uniform value: 0 the door, 1 the placeable</summary>
  public static float KindValue(ObjectFieldKind kind)
  {
    // Anything but Door maps to 1, which matches the shader's default for meshes that never set
    // the uniform.
    return kind != ObjectFieldKind.Door ? 1.0f : 0.0f;
  }

  /// <summary>
  /// The shadow-light receiver: the light function blends a lit evaluation of the shadow
  /// light's term with a darkened one, per pixel by the penumbra factor of the shadow disc,
  /// and adds the difference to the drawn colour (through the fog where fogOn holds). A tint,
  /// when given, shifts the texture's light (only where tintOn holds, if that is given).
  /// </summary>
  internal static string ShadowReceiverCode(string fogOn, string tint = null, string tintOn = null)
  {
    // The returned text is spliced into a shader that must already declare frag_lu, frag_lsu,
    // frag_le, frag_tex, frag_rest, frag_rgb, world_pos and fog_mix; tint and tintOn are pasted in
    // as shader expressions, and tintOn only takes effect when tint is also given.
    return $$"""
      // The colour with the shadow light's term at 1 − a·w: the light before its clamp blended between the two evaluations, then
      // clamped (at 1, or a tone/level mesh's max(g, 1)), and drawn as the fragment drew it (a tone/level mesh's glowing texels
      // keep the original's light, frag_le, by the split), plus what wasn't the light's (an env's reflection). Packed varyings
      // (MaterialFactory, Godot's 32 slots): frag_lu.w the split, frag_lsu.w the clamp, frag_rest.w the fog.
      vec3 object_shadowed(float w) {
          vec3 l = clamp(mix(frag_lu.xyz, frag_lsu.xyz, w), 0.0, frag_lsu.w);
          {{(tint == null ? "" : tintOn == null ? "" : "if (!" + tintOn + ") return frag_rest.xyz + clamp(frag_tex.rgb * mix(l, frag_le, frag_lu.w), 0.0, 1.0);")}}
          return frag_rest.xyz + {{(tint == null ? "clamp(frag_tex * mix(l, frag_le, frag_lu.w), 0.0, 1.0)" : "clamp(frag_tex.rgb * (mix(l, frag_le, frag_lu.w) + (2.0 * " + tint + " - 1.0) * frag_tex.w), 0.0, 1.0)")}};
      }
      void light() {
          vec4 shadow = {{SceneShadows.ShadowParam}};
          float s = ATTENUATION;
          if (!LIGHT_IS_DIRECTIONAL) {
              float nd = length({{SceneShadows.LightParam}}.xyz - world_pos) / shadow.y;
              nd *= nd;
              nd *= nd;
              nd = max(1.0 - nd, 0.0);
              nd *= nd;
              s = nd > 1e-4 ? clamp(s / nd, 0.0, 1.0) : 1.0;
          }
          vec4 disc = {{SceneShadows.DiscParam}};
          float w = max(0.0, 1.0 - length(world_pos.xz - disc.xz) / max(disc.w, 1e-4)) * (1.0 - s);
          vec3 c = object_shadowed(w);
          if (mod(shadow.w, 2.0) > 0.5) // view.objectshadow debug: red w (the walls' shadow), green 4 × what that light can take
              DIFFUSE_LIGHT += vec3(w, 4.0 * dot(frag_rgb - object_shadowed(1.0), vec3(0.333)), 0.0) - ({{fogOn}} ? fog_mix(frag_rgb, frag_rest.w) : frag_rgb);
          else if ({{fogOn}})
              DIFFUSE_LIGHT += fog_mix(c, frag_rest.w) - fog_mix(frag_rgb, frag_rest.w);
          else
              DIFFUSE_LIGHT += c - frag_rgb;
      }
      """;
  }

  /// <summary>The shading functions: object_light accumulates the table's lights per kind,
  /// object_field_lit blends toward the light field's diffuse through the material and clamps
  /// it to the band around the original rule, object_split picks the glowing texels.</summary>
  internal static string ShaderCode =>
    $$"""
      global uniform vec4 {{Param}};
      global uniform vec4 {{BandParam}};
      global uniform vec4 {{ReferenceParam}};
      uniform float {{KindParam}} = 1.0;
      uniform float {{ToneParam}} = 0.0;
      instance uniform vec4 {{LevelParam}} = vec4(0.0);
      const vec3 OBJECT_LUMA = vec3(0.299, 0.587, 0.114);
      // `shadow` is the light's own shadow factor (plan section 7): 1, or on a receiving door or placeable, for the shadow light
      // in the second (shadowed) evaluation, its darkening at full shadow (ShadowReceiverCode). It scales the light's term
      // and its part of the reference alike, so the band never pushes a shadow back up.
      void object_light(vec3 P, vec3 N, float row, float w, float shadow, inout vec3 st, inout vec3 iso, inout vec3 sh, inout vec3 sharedIso, inout vec3 fx, inout vec3 fxc) {
          vec4 lp = table_pos(row);
          vec4 lc = table_col(row, w);
          vec3 t = shadow * light_term(P, N, lp, lc);
          float cls = table_class(row); // 0 the area's baked, 1 an effect's, 2 the area's live (CreatureLighting.LightClass)
          if (cls > 0.5 && cls < 1.5) { if (table_capped(row)) fxc += t; else fx += t; return; } // a surface-capped light (LightTable.SurfaceCapCode) apart
          vec3 d = lp.xyz - P;
          float att = 1.0 / (1.0 + lp.w * dot(d, d));
          vec3 i = shadow * att * lc.rgb * (lc.a > 0.5 ? mat_ambient : mat_diffuse * {{ReferenceParam}}.z);
          float s = cls > 1.5 ? 1.0 : {{Param}}.x;
          st += t;
          iso += i;
          sh += s * t;
          sharedIso += s * i;
      }
      // X (ObjectLighting.Parameters.X): a door's self-lit mesh while X·t̄ stays under the limit (the one door rule), a plain door mesh 1.
      float object_x() {
          bool door = {{KindParam}} < 0.5;
          return !door ? {{ReferenceParam}}.y : {{ToneParam}} <= 1e-4 ? 1.0 : max(1.0, min({{ReferenceParam}}.x, {{ReferenceParam}}.w / {{ToneParam}}));
      }
      float object_level_g() {
          return {{ToneParam}} > 1e-4 && {{LevelParam}}.y > 0.5 && {{LevelParam}}.x > 0.0 ? {{Param}}.y * {{LevelParam}}.x / {{ToneParam}} : 1.0;
      }
      // The light saturates at 1, as the original's, but a level below 1 (a bright texture in a dark room) may take up to 1/g of it, so the
      // band's floor is reached and the texel never passes its raw value (the 13.5 harness); raw: not yet (a receiving mesh clamps per
      // pixel after the shadow's blend, ShadowReceiverCode).
      vec3 object_sat(vec3 v, float g, bool raw) { return raw ? g * v : g * clamp(v, 0.0, max(1.0, 1.0 / g)); }
      vec3 object_field_lit_m(vec3 P, vec3 N, vec3 e_self, float g, vec3 st, vec3 iso, vec3 sh, vec3 sharedIso, vec3 fx, vec3 ambient, bool raw) {
          bool door = {{KindParam}} < 0.5;
          vec2 band = door ? {{BandParam}}.xy : {{BandParam}}.zw;
          float x = object_x();
          vec3 amb = ambient * mat_ambient;
          // The original's rule (E kept, every held light at full): with no field, and the height blend's target (FieldHeightBlend:
          // the field knows nothing of the light high above its floor).
          vec3 pc = min(e_self + amb + st + fx, vec3(1.0));
          vec3 orig = raw ? e_self + amb + st + fx : pc;
          if ({{LightFieldView.SizeParam}}.w < 0.5)
              return pc; // no field in this area: the original's rule
          float b = light_field_blend(P);
          if (b >= 1.0)
              return orig;
          vec3 fn, fm;
          light_field_cube(P, N, fn, fm);
          // The field's hue: a tone/level mesh takes only its level (its colour is its texture's, as the original's raw
          // texture; the K1 temple exit door went green-grey against the Xbox's warm beige: 13.7), a plain one ObjectLighting.HueShare.
          float hue = {{ToneParam}} > 1e-4 ? {{Param}}.w : {{Param}}.z;
          fn = mix(fn, vec3(dot(fn, OBJECT_LUMA)), hue);
          fm = mix(fm, vec3(dot(fm, OBJECT_LUMA)), hue);
          // The field through the material (4.4); a tone/level mesh (a texture tone set) through 1: the original shows its raw
          // texture whatever its Ka (E = 1 saturates), and door panels with Ka 0 drew black on the field's mean (301NAR, 13.5).
          vec3 fka = {{ToneParam}} > 1e-4 ? vec3(1.0) : mat_ambient;
          vec3 fkd = {{ToneParam}} > 1e-4 ? vec3(1.0) : mat_diffuse;
          vec3 cl = max(fm * fka + (fn - fm) * fkd, vec3(0.0)) + sh;
          float ys = g * dot(fm * fka + sharedIso, OBJECT_LUMA);
          float yr = x * dot(min(e_self + amb + iso, vec3(1.0)), OBJECT_LUMA);
          vec3 fl;
          if (yr <= 1e-4)
              fl = object_sat(cl + fx, g, raw);
          else if (ys <= 1e-4)
              fl = band.x * x * min(e_self + amb + st, vec3(1.0)) + object_sat(fx, g, raw);
          else {
              float r = ys / yr;
              vec3 lv = cl * (clamp(r, band.x, band.y) / r);
              // Never above the band's top × the original's light at this vertex (ObjectLighting.Evaluate): the field's direction
              // must not carry a held face past it (a door in shade beside a sunlit floor).
              float yv = g * dot(lv, OBJECT_LUMA);
              float cap = band.y * x * dot(min(e_self + amb + st, vec3(1.0)), OBJECT_LUMA);
              if (yv > cap && yv > 1e-4)
                  lv *= cap / yv;
              fl = object_sat(lv + fx, g, raw);
          }
          return mix(fl, orig, b);
      }
      vec3 object_field_lit(vec3 P, vec3 N, vec3 e_self, float g, vec3 st, vec3 iso, vec3 sh, vec3 sharedIso, vec3 fx, vec3 ambient) {
          return object_field_lit_m(P, N, e_self, g, st, iso, sh, sharedIso, fx, ambient, false);
      }
      vec3 object_field_lit_u(vec3 P, vec3 N, vec3 e_self, float g, vec3 st, vec3 iso, vec3 sh, vec3 sharedIso, vec3 fx, vec3 ambient) {
          return object_field_lit_m(P, N, e_self, g, st, iso, sh, sharedIso, fx, ambient, true);
      }
      float object_split(vec3 c) {
          vec3 t = vec3({{Glsl(0.91764706f)}}, {{Glsl(0.84705883f)}}, {{Glsl(0.84705883f)}});
          vec3 w = smoothstep(t - vec3({{Glsl(0.0627451f)}}), t, c);
          return max(w.r, max(w.g, w.b));
      }
      """;

  // The one door rule: a self-lit door's lights pass the object's own X and cap at
  // 1 + t̄·(X − 1) per channel (ObjectLighting.EvaluateOneDoor); on the field the effect
  // lights go on top of the cap.
  internal static string OneDoorCode =>
    $$"""
      vec3 object_one_plain(vec3 P, vec3 N, vec3 st, vec3 iso, vec3 sh, vec3 sharedIso, vec3 fx, vec3 ambient) {
          vec2 band = {{BandParam}}.xy;
          vec3 amb = ambient * mat_ambient;
          if ({{LightFieldView.SizeParam}}.w < 0.5)
              return amb + st + fx; // no field in this area: the original's ambient and lights
          vec3 fn, fm;
          light_field_cube(P, N, fn, fm);
          fn = mix(fn, vec3(dot(fn, OBJECT_LUMA)), {{Param}}.z);
          fm = mix(fm, vec3(dot(fm, OBJECT_LUMA)), {{Param}}.z);
          vec3 cl = max(fm * mat_ambient + (fn - fm) * mat_diffuse, vec3(0.0)) + sh;
          float ys = dot(fm * mat_ambient + sharedIso, OBJECT_LUMA);
          float yr = dot(min(amb + iso, vec3(1.0)), OBJECT_LUMA);
          if (yr <= 1e-4)
              return cl + fx;
          if (ys <= 1e-4)
              return band.x * min(amb + st, vec3(1.0)) + fx;
          float r = ys / yr;
          vec3 lv = cl * (clamp(r, band.x, band.y) / r);
          float yv = dot(lv, OBJECT_LUMA);
          float cap = band.y * dot(min(amb + st, vec3(1.0)), OBJECT_LUMA);
          if (yv > cap && yv > 1e-4)
              lv *= cap / yv;
          return lv + fx;
      }
      // The one rule's cap's largest channel (a receiving mesh clamps per pixel at it).
      float object_one_max(vec3 e_self) { return 1.0 + max(e_self.r, max(e_self.g, e_self.b)) * (object_x() - 1.0); }
      vec3 object_one_lit(vec3 P, vec3 N, vec3 e_self, vec3 st, vec3 iso, vec3 sh, vec3 sharedIso, vec3 fx, vec3 ambient, bool raw, out float s) {
          float x = object_x();
          vec3 pl = object_one_plain(P, N, st, iso, sh, sharedIso, fx, ambient);
          vec3 cap = vec3(1.0) + e_self * (x - 1.0);
          vec3 lc = clamp(e_self * x + pl, vec3(0.0), cap);
          vec3 v = clamp(e_self + pl, vec3(0.0), vec3(1.0));
          float yv = dot(v, OBJECT_LUMA);
          s = yv > 1e-4 ? clamp(dot(lc, OBJECT_LUMA) / yv, 1.0, max(x, 1.0)) : 1.0;
          if ({{LightFieldView.SizeParam}}.w < 0.5)
              return raw ? max(e_self * x + pl, vec3(0.0)) : lc;
          // On the field the effect lights (sabers, explosions, bolts, pulsing panels' lights) go on top of the cap (the user,
          // 2026-11-12: ObjectLighting.EvaluateOneDoor), so a self-lit door at its cap still shows them; raw (a receiving
          // mesh) leaves them out: the caller adds object_one_fx's after the per-pixel clamp.
          vec3 base = e_self * x + pl - fx;
          vec3 l = raw ? max(base, vec3(0.0)) : clamp(base, vec3(0.0), cap) + fx;
          float b = light_field_blend(P);
          vec3 o = e_self + ambient * mat_ambient + st;
          s = mix(s, 1.0, b);
          return mix(l, raw ? o : min(o, vec3(1.0)) + fx, b);
      }
      // The effect lights a receiving one-rule mesh adds after its clamp (none off the field: object_one_lit's raw keeps them).
      vec3 object_one_fx(vec3 fx) { return {{LightFieldView.SizeParam}}.w < 0.5 ? vec3(0.0) : fx; }
      """;

  /// <summary>
  /// Invariant culture keeps the decimal point a dot whatever the machine's locale, and the format
  /// always keeps at least one decimal so GLSL reads a float, never an int; up to six places are
  /// kept.
  /// </summary>
  private static string Glsl(System.Single value) => value.ToString(
    "0.0#####", System.Globalization.CultureInfo.InvariantCulture);
}
