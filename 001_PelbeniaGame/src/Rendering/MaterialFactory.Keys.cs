/*
 * Holds the static settings, shader uniform names, GLSL snippets and lookup tables that the rest
 * of the material factory shares. Uniform names are built once as StringName values so that the
 * GLSL text and the parameter calls share one spelling. Two dictionaries index shaders by variant
 * key and back, and a weak table attaches a variant key to each material.
 */
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Godot;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Builds Godot <see cref="ShaderMaterial"/> instances for KotOR surface materials.
/// </summary>
public sealed partial class MaterialFactory
{
    /// <summary>
    /// Static and settable, so one value applies to every factory instance for the session rather
    /// than to a single instance.
    /// </summary>
    public static ObjectShadingMode SessionObjectShading { get; set; } = ObjectShadingMode.Pelbenia;
    public static bool SessionRoomPartField { get; set; } = false;
    public static CreatureShadingMode SessionCreatureShading { get; set; } = CreatureShadingMode.Pelbenia;

    public static readonly StringName CreatureShadedMeta = "pelbenia_creature_shaded";

    internal static readonly StringName AnimAlphaParam = "anim_alpha";
    private static readonly StringName ForceSightColourParam = "force_sight_colour";
    /// <summary>
    /// Clamp reads the clamped sampler, and an unknown value falls through to the repeating one.
    /// ClampU and ClampV clamp only one axis to half a texel at the y component of the queried
    /// level of detail, so the other axis still repeats. For a 256-wide texture, level 0 gives h =
    /// 0.5/256 ≈ 0.002 and level 2 gives 2/256 ≈ 0.008. The max with 0 keeps h at least half a base
    /// texel when magnified.
    /// </summary>
    private static readonly string WrapFunctionsBody =
        $$"""
vec4 wrap_texture(sampler2D rep, sampler2D clamped, vec2 uv, int wrap) {
    if (wrap == {{(int)TextureWrap.Clamp}})
        return texture(clamped, uv);
    if (wrap == {{(int)TextureWrap.ClampU}}) {
        float h = 0.5 * exp2(max({{QueryLod("rep", "uv")}}.y, 0.0)) / float(textureSize(rep, 0).x);
        return texture(rep, vec2(clamp(uv.x, h, 1.0 - h), uv.y));
    }
    if (wrap == {{(int)TextureWrap.ClampV}}) {
        float h = 0.5 * exp2(max({{QueryLod("rep", "uv")}}.y, 0.0)) / float(textureSize(rep, 0).y);
        return texture(rep, vec2(uv.x, clamp(uv.y, h, 1.0 - h)));
    }
    return texture(rep, uv);
}
""";

    private static readonly StringName TintParam = "tweak_colour";

    internal static readonly StringName UvOffsetParam = "uv_offset";

    private static readonly StringName TintOnParam = "tint_on";

    private static readonly StringName ToneLevelParam = "tone_level";

    private static readonly StringName OneDoorParam = "one_door";

    private static readonly StringName PerPixelParam = "per_pixel";

    private static readonly StringName EnvKindParam = "env_kind";

    private static readonly StringName RadialFogParam = "radial_fog";

    private static readonly StringName AlphaTestParam = "alpha_test";

    private static readonly StringName AlphaFromTextureParam = "alpha_from_tex";

    private static readonly StringName LightmapOnParam = "lightmap_on";

    /// <summary>
    /// The uniform defaults to false, so a material that never sets it gets black (vec3(0.0))
    /// rather than a lightmap sample.
    /// </summary>
    private static readonly string RoomLightmapFunction =
        $$"""
uniform bool {{LightmapOnParam}} = false;
vec3 room_lightmap(vec2 uv) {
    if ({{LightmapOnParam}})
        return {{WrappedSample("lightmap_tex", "uv")}}.rgb;
    return vec3(0.0);
}
""";

    private static readonly StringName IslandHoldParam = "island_hold";

    internal static readonly StringName FogOnParam = "fog_on";
    /// <summary>
    /// Maps each shader back to the variant key it is stored under in Shaders.
    /// </summary>
    private static readonly Dictionary<Shader, ShaderKey> KeyOf = [];
    private static readonly Dictionary<ShaderKey, Shader> Shaders = [];
    /// <summary>
    /// The weak table lets entries go away with their materials. The ShaderKey is boxed because
    /// ConditionalWeakTable needs a reference-type value.
    /// </summary>
    private static readonly ConditionalWeakTable<ShaderMaterial, StrongBox<ShaderKey>> MaterialKeys = [];

    /// <summary>
    /// Record-struct equality compares every field, so shaders differing in any single flag get
    /// separate keys. Only the first four fields must be supplied.
    /// </summary>
    private record struct ShaderKey(
        bool Lightmapped,
        bool Room,
        EnvKind Env,
        MeshRenderState State,
        bool Ranked = false,
        bool Shadowed = false,
        bool Saber = false,
        bool Skirt = false,
        bool Skinned = false,
        bool Stealth = false,
        bool Bumped = false,
        bool Water = false,
        bool Dot3 = false,
        bool Dot3Skin = false,
        GlassLook Glass = GlassLook.Texture,
        bool RichWater = false,
        bool Underside = false,
        ForceSightLook ForceSight = ForceSightLook.Plain,
        bool Tint = false,
        bool CreatureField = false,
        bool ObjectField = false,
        bool ToneLevel = false,
        bool ShadowReceiver = false,
        bool OneDoor = false,
        bool PerPixel = false,
        bool CutoutDepth = false);

    private readonly partial record struct MaterialKey(
        string Tex0,
        string Tex1,
        float Alpha,
        System.Numerics.Vector3 SelfIllum,
        System.Numerics.Vector3 Ambient,
        System.Numerics.Vector3 Diffuse,
        bool Room,
        bool Background,
        string EnvOverride,
        bool Saber,
        bool Fog,
        bool Skinned,
        bool Tangents,
        System.Numerics.Vector4 UvAnim = default,
        string MaterialTxi = "",
        TextureWrap UvWrap = default,
        bool IslandHold = false,
        ObjectShadingScope Shading = default,
        System.Numerics.Vector3? Tint = default,
        ObjectFieldKind Field = default,
        ObjectFieldClass FieldClass = default,
        bool SolidFootprint = false);
}
