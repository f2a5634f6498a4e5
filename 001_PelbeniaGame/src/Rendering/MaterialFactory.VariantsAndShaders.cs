using System.Runtime.CompilerServices;
using System.Text;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Pelbenia.Core.Scene;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Builds and caches shader materials for model meshes. Features that only change
/// uniform values are merged out of the shader key, so variants that differ only in
/// them share one compiled shader; each material's full key is recorded beside it
/// and can be read back from its uniforms.
/// </summary>
public sealed partial class MaterialFactory
{
    /// <summary>
    /// A copy of a material drawn as an underside, without shadowing. Materials this
    /// factory did not build come back as they are.
    /// </summary>
    public Material Underside(Material material)
    {
        // Materials this factory did not build are cached as themselves too, so repeat calls skip
        // the key lookup.
        if (_undersides.TryGetValue(material, out var cached))
        {
            return cached;
        }
        if (material is not ShaderMaterial source || !TryKey(material, out var key))
        {
            return _undersides[material] = material;
        }

        var copy = (ShaderMaterial)source.Duplicate(false);
        key.Underside = true;
        // An underside copy never draws shadows, whatever the source did.
        key.Shadowed = false;
        SetShader(copy, key);
        // The surface keeps the scroll its original copy follows, so both copies
        // of an animated surface move on one clock.
        TrackScrollCopy(material, copy);
        return _undersides[material] = copy;
    }

    /// <summary>
    /// A copy of a material that draws without fog. Materials that already draw
    /// unfogged, stealth masks and materials this factory did not build come back
    /// as they are.
    /// </summary>
    public Material Unfogged(Material material)
    {
        if (_unfogged.TryGetValue(material, out var cached))
        {
            return cached;
        }
        if (material is not ShaderMaterial source || !TryKey(material, out var key)
            || key.Stealth || !FogOn(source))
        {
            return _unfogged[material] = material;
        }

        var copy = (ShaderMaterial)source.Duplicate(false);
        // The unfogged copy drops the ranked feature and its mark, and sets the fog flag off, so
        // FogOn returns it as it is on a later call.
        key.Ranked = false;
        SetShader(copy, key);
        DropRankedMark(copy);
        copy.SetShaderParameter(FogOnParam, false);
        TrackScrollCopy(material, copy);

        // A copy of a canopy material joins the canopy list with its source's key.
        foreach (var (markedCopy, copyKey) in _canopy)
        {
            if (markedCopy == material)
            {
                // Adding to the list while it is being enumerated is allowed only because the loop
                // breaks straight after. Any step after the Add would fault the enumerator.
                _canopy.Add((copy, copyKey with { Ranked = false }));
                break;
            }
        }
        return _unfogged[material] = copy;
    }

    /// <summary>
    /// A copy of a material drawn in a Force Sight look under the given colour,
    /// cached per material, look and colour. The ghost look ignores the colour.
    /// Stealth and room materials and materials this factory did not build come
    /// back as they are.
    /// </summary>
    public Material ForceSightVariant(
        Material material, ForceSightLook look, System.Numerics.Vector4 colour)
    {
        // No look means the material itself, which is not cached.
        if (look == ForceSightLook.Plain)
        {
            return material;
        }
        if (look == ForceSightLook.Ghost)
        {
            // The ghost look ignores the colour, so it is zeroed to give every ghost request for a
            // material a single cache entry.
            colour = default;
        }
        var cacheKey = (material, look, colour);
        if (_forceSight.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        if (material is not ShaderMaterial source || !TryKey(material, out var key)
            || key.Stealth || key.Room)
        {
            return _forceSight[cacheKey] = material;
        }

        var program = ForceSightScene.Program(
            look, ForceSightScene.Technique(
                key.Lightmapped, key.Env != EnvKind.None, key.Bumped || key.Dot3));
        // Only the programs with an environment term keep it, and only those with a lightmap keep
        // the lightmap. All other programs drop both.
        var lit = program is ForceSightProgram.AuraEnv or ForceSightProgram.GreyEnv
            or ForceSightProgram.GreyLightmapEnv;
        var lightmapped = program is ForceSightProgram.GreyLightmapped
            or ForceSightProgram.GreyLightmapEnv;
        var copy = (ShaderMaterial)source.Duplicate(false);
        var variant = key with
        {
            ForceSight = look,
            Lightmapped = key.Lightmapped && lightmapped,
            Env = lit ? key.Env : EnvKind.None,
            Bumped = false,
            Water = false,
            RichWater = false,
            Dot3 = false,
            Dot3Skin = false,
            Shadowed = false,
            Ranked = false,
            Skirt = false,
            Underside = false,
            Glass = GlassLook.Texture,
            Tint = false,
            ObjectField = false,
            ToneLevel = false,
            ShadowReceiver = false,
            OneDoor = false,
        };
        SetShader(copy, variant);
        DropRankedMark(copy);
        // The colour is carried over component by component from the System.Numerics vector into a
        // Godot vector.
        copy.SetShaderParameter(
            ForceSightColourParam, new Vector4(colour.X, colour.Y, colour.Z, colour.W));
        // Every look but the tinted one draws ahead of the world's normal pass.
        if (look != ForceSightLook.Tinted)
        {
            copy.RenderPriority = -1;
        }
        TrackScrollCopy(material, copy);
        return _forceSight[cacheKey] = copy;
    }

    /// <summary>The number of cached Force Sight variants.</summary>
    public int ForceSightVariants => _forceSight.Count;

    /// <summary>A stealth mask copy of a material, drawn last. Materials this factory
    /// did not build share one plain mask.</summary>
    public Material StealthMask(Material material)
    {
        // A null material cannot be a dictionary key. It always gets the shared plain mask and is
        // never cached.
        if (material is not null && _stealthMasks.TryGetValue(material, out var cached))
        {
            return cached;
        }
        if (material is not ShaderMaterial source || !TryKey(material, out var key))
        {
            // The plain mask is built once and shared by every material this factory did not
            // build.
            _plainStealthMask ??= new ShaderMaterial
            {
                Shader = GetShader(new ShaderKey(false, false, EnvKind.None,
                    default(MeshRenderState), false, false, false, false, false, true,
                    false, false, false, false, GlassLook.Texture, false, false,
                    ForceSightLook.Plain, false, false, false, false, false, false, false, false)),
                RenderPriority = 127,
            };
            if (material is not null)
            {
                _stealthMasks[material] = _plainStealthMask;
            }
            return _plainStealthMask;
        }
        var copy = (ShaderMaterial)source.Duplicate(false);
        // Only the saber flag carries over to the mask key, because it decides whether the mask
        // culls back faces.
        SetShader(copy, new ShaderKey(false, false, EnvKind.None,
            default(MeshRenderState), false, false, key.Saber, false, false, true,
            false, false, false, false, GlassLook.Texture, false, false, ForceSightLook.Plain,
            false, false, false, false, false, false, false, false));
        // 127 is the highest render priority Godot accepts, so masks sort after other materials in
        // their pass.
        copy.RenderPriority = 127;
        _stealthMasks[material] = copy;
        return copy;
    }

    private static string StealthMaskCode(ShaderKey key)
    {
        var code = new StringBuilder();
        code.AppendLine("shader_type spatial;");
        code.AppendLine("render_mode unshaded, blend_sub, depth_draw_never, fog_disabled, "
            + $"shadows_disabled, {(key.Saber ? "cull_disabled" : "cull_back")};");
        code.AppendLine("uniform float part_alpha = 1.0;");
        // These instance uniforms are declared even though the fragment never reads them, so the
        // mask carries the same instance uniforms as the other variants.
        code.AppendLine($"instance uniform vec4 {SceneLighting.AmbientParam} = vec4(0.0);");
        code.AppendLine(SceneLighting.ObjectLightUniforms);
        code.AppendLine($"instance uniform vec4 {SceneLighting.AnimIllumParam} = vec4(0.0);");
        code.AppendLine($"instance uniform vec4 {SceneLighting.BumpLightPosParam} = vec4(0.0);\n"
            + $"instance uniform vec4 {SceneLighting.BumpLightColorParam} = vec4(0.0);");
        code.AppendLine("instance uniform float pelbenia_ao_class : instance_index(15) = 0.0;");
        code.AppendLine("void fragment() {");
        code.AppendLine($"    {AmbientOcclusionMask.DiscardInView}");
        code.AppendLine("    if (part_alpha <= 0.001) discard;");
        code.AppendLine("    ALBEDO = vec3(0.0);");
        code.AppendLine("    ALPHA = 1.0;");
        code.AppendLine("}");
        return code.ToString();
    }

    internal static string Sampler2D(string name, TextureWrap wrap) =>
        $"uniform sampler2D {name} : hint_default_white, "
        + "filter_linear_mipmap_anisotropic, "
        + $"{(wrap == TextureWrap.Clamp ? "repeat_disable" : "repeat_enable")};";

    /// <summary>
    /// A surface-only sampler: the wrapped texture plus the clamp-addressed
    /// companion and the wrap index the islanded fetch reads.
    /// </summary>
    private static string WrappedSampler2D(string name) =>
        Sampler2D(name, TextureWrap.Repeat) + "\n"
            + Sampler2D(name + ClampSuffix, TextureWrap.Clamp) + "\n"
            + $"uniform int {name}_wrap = 0;";

    /// <summary>Binds a surface-only sampler's texture and wrap mode.</summary>
    private static void SetWrappedTexture(
        ShaderMaterial material, string name, Texture2D texture, TextureWrap wrap)
    {
        material.SetShaderParameter(name, texture);
        // Only a face-clamped surface binds the clamp companion. The other modes fetch through the
        // repeating sampler.
        if (wrap == TextureWrap.Clamp)
        {
            material.SetShaderParameter(name + ClampSuffix, texture);
        }
        // Repeat leaves the wrap uniform at its declared default of 0.
        if (wrap != TextureWrap.Repeat)
        {
            material.SetShaderParameter(name + WrapSuffix, (int)wrap);
        }
    }

    /// <summary>The wrap-fetch helper functions, with the level helper on the
    /// compatibility path.</summary>
    private static string WrapFunctions =>
        RenderPath.Compatibility
            ? CompatibilityLodFunction + WrapFunctionsBody
            : WrapFunctionsBody;

    /// <summary>
    /// The level a mipmapped fetch accesses. The compatibility path lacks the query
    /// and uses its own helper.
    /// </summary>
    private static string QueryLod(string sampler, string uv) =>
        RenderPath.Compatibility
            ? $"pelbenia_query_lod({sampler}, {uv})"
            : $"textureQueryLod({sampler}, {uv})";

    /// <summary>
    /// A mipmapped fetch through a surface's declared wrap mode.
    /// </summary>
    private static string WrappedSample(string name, string uv) =>
        $"wrap_texture({name}, {name}{ClampSuffix}, {uv}, {name}{WrapSuffix})";

    /// <summary>
    /// A key reduced to the features its code is written in (merged features travel
    /// as uniforms), so distinct keys that produce identical code share one shader.
    /// </summary>
    private static ShaderKey CodeKey(ShaderKey key)
    {
        // Stealth keys are never reduced, since the mask code reads none of the merged uniforms.
        if (key.Stealth)
        {
            return key;
        }
        if (key.Room)
        {
            // Rooms always compile the lightmapped code, so a room key with or without the flag
            // shares one shader.
            key = key with { Lightmapped = true };
        }
        // The alpha test threshold and alpha-from-texture always travel as uniforms, whatever the
        // other features are.
        key = key with
        {
            State = key.State with { AlphaTest = null, AlphaFromTexture = false },
        };
        // None of the merge tests reads the field it clears. The order of these steps therefore
        // does not change the result, and FromUniforms can ask the same tests of the code key.
        if (MergesSkinned(key))
        {
            key = key with { Skinned = false };
        }
        if (MergesEnv(key))
        {
            key = key with { Env = EnvKind.None };
        }
        if (MergesPerPixel(key))
        {
            key = key with { PerPixel = false };
        }
        if (MergesToneLevel(key))
        {
            key = key with { ToneLevel = false, OneDoor = false };
        }
        if (MergesTint(key))
        {
            key = key with { Tint = false };
        }
        return key;
    }

    /// <summary>
    /// Whether the tint travels as a uniform on the shared shader rather than a
    /// recompile: only on plain passes, not on room, lightmapped, saber, bump, water,
    /// glass, stealth or Force Sight passes.
    /// </summary>
    private static bool MergesTint(ShaderKey key) =>
        !key.Stealth && !key.Room && !key.Lightmapped && !key.Saber && !key.Bumped
        && !key.Dot3 && !key.Water && !key.RichWater
        && key.Glass == GlassLook.Texture
        && key.ForceSight == ForceSightLook.Plain;

    /// <summary>
    /// Whether the tone level and one-door flags travel as uniforms: on object-field
    /// passes.
    /// </summary>
    private static bool MergesToneLevel(ShaderKey key) =>
        !key.Stealth && key.ObjectField;

    /// <summary>
    /// Whether the per-pixel flag travels as a uniform, so per-vertex and per-pixel
    /// lighting share one shader.
    /// </summary>
    private static bool MergesPerPixel(ShaderKey key) =>
        !key.Stealth && !key.Room && !key.Saber && !key.Underside
        && !key.Dot3 && !key.ObjectField && !key.CreatureField;

    /// <summary>
    /// Whether the environment kind travels as a uniform, so a mesh with an
    /// environment lookup and a plain one share one compiled shader.
    /// </summary>
    private static bool MergesEnv(ShaderKey key) =>
        !key.Stealth && !key.Bumped && !key.Dot3 && !key.Water && !key.RichWater
        && key.Glass == GlassLook.Texture
        && key.ForceSight == ForceSightLook.Plain;

    /// <summary>Whether the skinned flag travels as the <c>radial_fog</c> uniform on
    /// the ordinary shaders.</summary>
    private static bool MergesSkinned(ShaderKey key) =>
        !key.Stealth && !key.Room && !key.Bumped && !key.Dot3
        && !ReceivesObjectShadow(key);

    /// <summary>
    /// The effective alpha threshold: <c>-1</c> where the fragment tests nothing.
    /// </summary>
    private static float AlphaTestValue(MeshRenderState state) =>
        state.AlphaTest is { } test && (test > 0f || state.Blend != MeshBlendMode.Opaque)
        ? test
        : -1f;

    /// <summary>Sets the uniforms a variant's merged features carry.</summary>
    private static void SetMergedUniforms(ShaderMaterial material, ShaderKey key)
    {
        material.SetShaderParameter(AlphaTestParam, AlphaTestValue(key.State));
        material.SetShaderParameter(AlphaFromTextureParam, key.State.AlphaFromTexture);
        material.SetShaderParameter(RadialFogParam, key.Skinned);
        material.SetShaderParameter(EnvKindParam, (int)key.Env);
        material.SetShaderParameter(PerPixelParam, key.PerPixel);
        material.SetShaderParameter(ToneLevelParam, key.ToneLevel);
        material.SetShaderParameter(OneDoorParam, key.OneDoor);
        material.SetShaderParameter(TintOnParam, key.Tint);
    }

    /// <summary>
    /// A material's logical key: its shader's code key with merged feature values read
    /// back from its uniforms.
    /// </summary>
    private static ShaderKey FromUniforms(ShaderMaterial material, ShaderKey code)
    {
        if (code.Stealth)
        {
            return code;
        }
        // -1 is the "tests nothing" value AlphaTestValue writes. An opaque state with a threshold
        // of 0 therefore reads back as null, while 0.5 reads back as 0.5.
        var threshold = ParamFloat(material, AlphaTestParam, -1f);
        var key = code with
        {
            State = code.State with
            {
                AlphaTest = threshold < 0f ? null : threshold,
                AlphaFromTexture = ParamBool(material, AlphaFromTextureParam, false),
            },
        };
        // The tests run on the code key. They give the same answer as on the full key because none
        // of them reads the field it restores.
        if (MergesSkinned(code))
        {
            key = key with { Skinned = ParamBool(material, RadialFogParam, false) };
        }
        if (MergesEnv(code))
        {
            key = key with { Env = (EnvKind)ParamInt(material, EnvKindParam, 0) };
        }
        if (MergesPerPixel(code))
        {
            key = key with { PerPixel = ParamBool(material, PerPixelParam, false) };
        }
        if (MergesToneLevel(code))
        {
            key = key with
            {
                ToneLevel = ParamBool(material, ToneLevelParam, false),
                OneDoor = ParamBool(material, OneDoorParam, false),
            };
        }
        if (MergesTint(code))
        {
            key = key with { Tint = ParamBool(material, TintOnParam, false) };
        }
        return key;
    }

    /// <summary>
    /// A float uniform's current value, or <paramref name="fallback"/> when unset.
    /// </summary>
    private static float ParamFloat(
        ShaderMaterial material, StringName name, float fallback) =>
        material.GetShaderParameter(name) is { VariantType: Variant.Type.Float } value
            ? value.AsSingle()
            : fallback;

    /// <summary>
    /// A bool uniform's current value, or <paramref name="fallback"/> when unset.
    /// </summary>
    private static bool ParamBool(
        ShaderMaterial material, StringName name, bool fallback) =>
        material.GetShaderParameter(name) is { VariantType: Variant.Type.Bool } value
            ? value.AsBool()
            : fallback;

    /// <summary>
    /// An int uniform's current value, or <paramref name="fallback"/> when unset.
    /// </summary>
    private static int ParamInt(
        ShaderMaterial material, StringName name, int fallback) =>
        material.GetShaderParameter(name) is { VariantType: Variant.Type.Int } value
            ? value.AsInt32()
            : fallback;

    /// <summary>
    /// The receiver's lightmap sample. A room reads its shared lightmap through
    /// <c>room_lightmap</c>; other surfaces through the wrapped fetch.
    /// </summary>
    private static string LightmapTexel(ShaderKey key) =>
        key.Room
            ? "room_lightmap(UV2)"
            : WrappedSample("lightmap_tex", "UV2") + ".rgb";

    /// <summary>Whether a variant draws the island fetch: not rooms, sabers, stealth
    /// masks or procedural glass.</summary>
    private static bool HasIslandCode(ShaderKey key) =>
        !key.Room && !key.Saber && !key.Stealth
        && key.Glass is not GlassLook.Procedural;

    /// <summary>Whether a material draws fogged; an unset flag counts as on.</summary>
    private static bool FogOn(ShaderMaterial material) =>
        material.GetShaderParameter(FogOnParam) is not { VariantType: Variant.Type.Bool } fog
        || fog.AsBool();

    /// <summary>
    /// The islanded fetch: the level the fetch accesses is queried explicitly, and the
    /// island bounds are inset by that level's half texel around one clamped midpoint,
    /// so filtering never reads outside the island. The fetch passes its gradients
    /// along explicitly.
    /// </summary>
    private static string IslandSample(string sampler, string uv)
    {
        // The inset is one level's half texel: at level 0 that is 0.5 texel, and above it
        // 2^ceil(lod) texels of the base size. For a 256-texel texture, lod 0 gives 0.5/256 and
        // lod 1.3 gives 4/256. This keeps filtering at the accessed level inside the island.
        var code = new StringBuilder();
        code.AppendLine("    vec4 tex;");
        // Without the island globals every island is the whole surface and the
        // plain wrapped fetch applies.
        code.AppendLine($"    if ({IslandHoldParam}) {{");
        code.AppendLine(
            $"    float island_lod = {QueryLod(sampler, uv)}.x; "
            + "// the level accessed, within the texture's chain");
        code.AppendLine(
            $"    vec2 island_m = (island_lod <= 0.0 ? 0.5 : exp2(ceil(island_lod))) "
            + $"/ vec2(textureSize({sampler}, 0));");
        code.AppendLine("    vec2 island_lo = island_box.xy + island_m;");
        code.AppendLine("    vec2 island_hi = island_box.zw - island_m;");
        // An axis the surface clamps is also held inside the texture itself.
        code.AppendLine(
            $"    if ({sampler}{WrapSuffix} == {(int)TextureWrap.ClampU})");
        code.AppendLine(
            "        { island_lo.x = max(island_lo.x, island_m.x); "
            + "island_hi.x = min(island_hi.x, 1.0 - island_m.x); }");
        code.AppendLine(
            $"    if ({sampler}{WrapSuffix} == {(int)TextureWrap.ClampV})");
        code.AppendLine(
            "        { island_lo.y = max(island_lo.y, island_m.y); "
            + "island_hi.y = min(island_hi.y, 1.0 - island_m.y); }");
        code.AppendLine(
            "    vec2 island_mid = (island_lo + island_hi) * 0.5;");
        // When an island is narrower than twice the inset, lo passes hi. Taking the min and max
        // against the midpoint then collapses the clamp onto that midpoint instead of producing an
        // inverted range.
        code.AppendLine(
            $"    vec2 island_uv = clamp({uv}, min(island_lo, island_mid), "
            + "max(island_hi, island_mid));");
        // A face-clamped surface addresses its dedicated clamped companion with
        // the gradients passed along.
        code.AppendLine(
            $"    if ({sampler}{WrapSuffix} == {(int)TextureWrap.Clamp})");
        // The explicit gradients come from the unclamped uv. Clamping the coordinate therefore
        // does not change the chosen level, and that level matches the one island_lod was queried
        // for.
        code.AppendLine(
            $"        tex = textureGrad({sampler}{ClampSuffix}, island_uv, "
            + $"dFdx({uv}), dFdy({uv}));");
        code.AppendLine("    else");
        code.AppendLine(
            $"        tex = textureGrad({sampler}, island_uv, "
            + $"dFdx({uv}), dFdy({uv}));");
        code.AppendLine("    } else");
        code.AppendLine($"        tex = {WrappedSample(sampler, uv)};");
        return code.ToString();
    }

    private static void SetShader(ShaderMaterial material, ShaderKey key)
    {
        material.Shader = GetShader(key);
        // Stealth shaders declare none of the merged uniforms, so none are written to them.
        if (!key.Stealth)
        {
            SetMergedUniforms(material, key);
        }
        // The full key is kept beside the material, so TryKey can recover features that the shared
        // shader's code key has merged away. AddOrUpdate replaces the key of a material that is
        // re-keyed.
        MaterialKeys.AddOrUpdate(material, new StrongBox<ShaderKey>(key));
    }

    /// <summary>
    /// A material's full key, when its shader is one of this factory's. A recorded key
    /// stands while it still reduces to the bound shader's code key; otherwise the
    /// merged features are read back from the uniforms.
    /// </summary>
    private static bool TryKey(Material material, out ShaderKey key)
    {
        key = default;
        if (material is not ShaderMaterial shaderMaterial
            || shaderMaterial.Shader is not { } shader
            || !KeyOf.TryGetValue(shader, out var code))
        {
            return false;
        }
        // A recorded key is trusted only while it still reduces to the bound shader's code key. If
        // the material's shader was changed elsewhere, the merged features are read back from the
        // uniforms instead.
        if (MaterialKeys.TryGetValue(shaderMaterial, out var stored)
            && CodeKey(stored.Value) == code)
        {
            key = stored.Value;
            return true;
        }
        key = FromUniforms(shaderMaterial, code);
        return true;
    }

    /// <summary>True when the material is one of this factory's variants with
    /// DOT3 bump lighting.</summary>
    public static bool IsDot3(Material material) =>
        TryKey(material, out var key) && key.Dot3;

    /// <summary>
    /// True when the material draws room-lamp light on its surface: a plain room
    /// body, not bump, water, stealth, saber, underside, glass or Force Sight.
    /// </summary>
    public static bool IsRoomLampShaded(Material material) =>
        TryKey(material, out var key) && TakesRoomLamps(key);

    private static bool TakesRoomLamps(ShaderKey key) =>
        key.Room && !key.Stealth && !key.Bumped && !key.Dot3
        && !key.Water && !key.RichWater && !key.Saber && !key.Underside
        && key.Glass == GlassLook.Texture
        && key.ForceSight == ForceSightLook.Plain;

    private static Shader GetShader(ShaderKey key)
    {
        // The cache is keyed by the reduced key, so every variant that differs only in merged
        // features gets the same Shader instance.
        key = CodeKey(key);
        if (Shaders.TryGetValue(key, out var cached))
        {
            return cached;
        }
        using var profile = Profiler.Scope("Mat.Shader");

        var shader = new Shader { Code = ShaderCode(key) };
        // This reverse map is what TryKey uses to recognise this factory's shaders. Only shaders
        // built here ever enter it.
        KeyOf[shader] = key;
        // The shader is registered under its serialized code key, so ShaderNamed can rebuild
        // exactly this variant from the name.
        PipelineShaders.Register(
            shader, "model:" + CompactRecord.Write(key));
        return Shaders[key] = shader;
    }

    /// <summary>
    /// The live shader a registry material names: <c>model:</c> prefixes record the
    /// variant key, and this builds (or reuses) exactly the variant a mesh would
    /// take at load.
    /// </summary>
    internal static Shader ShaderNamed(string key)
    {
        var parsed = CompactRecord.Read<ShaderKey>(key);
        // The globals are set up before building, because the generated code references them.
        EnsureGlobals();
        return GetShader(parsed);
    }

    /// <summary>The in-pass shadow light() function.</summary>
    internal static string ShadowLightCode(string fogOn) => $$"""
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
            float falloff = max(0.0, 1.0 - length(world_pos.xz - disc.xz) / max(disc.w, 1e-4));
            float k = 1.0 - shadow.x * falloff * (1.0 - s);
            if ({{fogOn}})
                DIFFUSE_LIGHT += fog_mix(frag_rgb * k, frag_fog) - fog_mix(frag_rgb, frag_fog);
            else
                DIFFUSE_LIGHT += frag_rgb * k - frag_rgb;
        }
        """;

    /// <summary>
    /// Whether a lightmapped surface scales its environment term by pixel light: any
    /// with an environment term, fixed in the code or carried as a uniform.
    /// </summary>
    private static bool ScalesLightmappedEnv(ShaderKey key) =>
        key.Lightmapped && (key.Env != EnvKind.None || MergesEnv(key))
        && !key.Bumped && !key.Dot3 && !key.Water && !key.RichWater
        && key.Glass is not GlassLook.Procedural;

    private static void BumpedFragment(StringBuilder code, ShaderKey key)
    {
        code.AppendLine("    vec3 bump_n = texture(bump_tex, uv0).rgb * 2.0 - 1.0;");
        // The map's normal through the tangent frame.
        code.AppendLine(
            "    vec3 bn = bump_n.r * bump_a12 + bump_n.g * bump_a13"
            + " + bump_n.b * bump_a14;");
        // The eye vector reflected about the bumped normal.
        code.AppendLine("    vec3 be = CAMERA_POSITION_WORLD - bump_pos;");
        // Dividing by dot(bn, bn) reflects correctly about an unnormalised normal. The 1e-12
        // guards a zero-length map normal.
        code.AppendLine(
            "    vec3 br = 2.0 * bn * (dot(bn, be) / max(dot(bn, bn), 1e-12))"
            + " - be;");
        // The reflection's axes are swizzled to the cube map's orientation before the lookup.
        code.AppendLine(
            "    vec3 env = texture(env_tex, vec3(br.x, -br.z, br.y)).rgb;");
        if (key.Water)
        {
            // Water draws the reflection alone, no lighting.
            code.AppendLine("    vec3 rgb = env;");
        }
        else
        {
            // Lighting multiplies the map; the reflection adds, weighted by the
            // map's alpha and the part alpha.
            if (key.Lightmapped)
            {
                code.AppendLine($"    vec3 lm = {LightmapTexel(key)};");
                code.AppendLine("    vec3 rgb = tex.rgb * min(lm + lit, vec3(1.0));");
            }
            else
            {
                code.AppendLine("    vec3 rgb = tex.rgb * lit;");
            }
            // lit exists whichever of per-pixel and per-vertex lighting ran.
            code.AppendLine(
                "    rgb = clamp(rgb + env * (1.0 - tex.a * part_alpha),"
                + " 0.0, 1.0);");
        }
    }

    /// <summary>
    /// The DOT3 light combine, lit only when the DOT3 view is on and the draw's bump
    /// light colour is enabled. The skinned pass starts from black and adds the
    /// ordinary lit texture over the DOT3 result.
    /// </summary>
    private static void Dot3Fragment(StringBuilder code, bool skin)
    {
        code.AppendLine($"    vec4 dot3_light = {SceneLighting.BumpLightColorParam};");
        code.AppendLine(
            $"    bool dot3_lit = {Dot3View.OnParam} > 0.5"
            + " && dot3_light.a > 0.5;");
        code.AppendLine(
            skin ? "    vec3 rgb = vec3(0.0);" : "    vec3 rgb = tex.rgb * lit;");
        code.AppendLine("    if (dot3_lit) {");
        code.AppendLine(
            "        vec3 n = texture(bump_tex, uv0).rgb * 2.0 - 1.0;");
        // Per-vertex interpolated light and half vectors.
        code.AppendLine("        vec3 l = normalize(dot3_l);");
        code.AppendLine("        vec3 h = normalize(dot3_h);");
        code.AppendLine("        float nl = clamp(dot(n, l), 0.0, 1.0);");
        // The specular term raised to the sixteenth power; attenuation multiplies in
        // at the combine.
        code.AppendLine(
            "        float nh = h.z >= 0.0 ? clamp(dot(n, h), 0.0, 1.0) : 0.0;");
        // Four squarings raise nh to the 16th power. For example, 0.9 becomes about 0.185.
        code.AppendLine("        nh *= nh; nh *= nh; nh *= nh; nh *= nh;");
        code.AppendLine("        float att = clamp(dot3_att, 0.0, 1.0);");
        // Diffuse and specular constants, each saturated to a colour.
        code.AppendLine(
            "        vec3 c1 = clamp(dot3_light.rgb * dot3_diffuse, 0.0, 1.0);");
        code.AppendLine(
            "        vec3 c0 = clamp(dot3_light.rgb * dot3_specular, 0.0, 1.0);");
        code.AppendLine(skin
            ? "        rgb = clamp(tex.rgb * min(vec3(1.0), nl * c1 * att)"
                + " + att * c0 * nh * (1.0 - tex.a), 0.0, 1.0);"
            : "        rgb = clamp(tex.rgb * min(vec3(1.0), lit + nl * c1 * att)"
                + " + att * c0 * nh * (1.0 - tex.a), 0.0, 1.0);");
        code.AppendLine("    }");
        if (skin)
        {
            // The skinned pass adds the ordinary lit texture after the DOT3 block, so it still
            // shows when DOT3 is off.
            code.AppendLine("    rgb = min(vec3(1.0), rgb + tex.rgb * lit);");
        }
    }

    /// <summary>
    /// The Force Sight colour: the mesh's shaded colour (tinted by the owner colour
    /// in the tinted look), dotted with (0.3, 0.59, 0.11) and scaled to a grey. The
    /// aura look adds the owner colour to the grey of the texture and its environment
    /// term; meshes outside Force Sight grade only while it is drawing.
    /// </summary>
    private static void ForceSightColour(StringBuilder code, ShaderKey key)
    {
        const string grey = "vec3(0.3, 0.59, 0.11)";
        // The grey is the 0.3/0.59/0.11 luminance dot scaled by 0.65. White shaded at full light
        // grades to a 0.65 grey.
        var weight = Glsl(0.65f);
        var shaded = key.Lightmapped ? "tex.rgb * (lm + lit)" : "tex.rgb * lit";
        // Water, procedural glass and fixed environment variants already hold their final colour
        // in rgb. A merged environment chooses between the two at run time through its uniform.
        var normal = key.Glass is GlassLook.Procedural || key.Water || key.RichWater
            ? "rgb"
            : key.Bumped || key.Dot3
                ? shaded
                : MergesEnv(key)
                    ? $"({EnvKindParam} != 0 ? rgb : {shaded})"
                    : key.Env != EnvKind.None
                        ? "rgb"
                        : shaded;
        var live = key.ForceSight == ForceSightLook.Tinted
            ? $"tex.rgb * (lit + 2.0 * {ForceSightColourParam}.rgb - 1.0)"
            : normal;
        var grade = $"vec3(clamp(dot({live}, {grey}) * {weight}, 0.0, 1.0))";
        switch (key.ForceSight)
        {
            case ForceSightLook.Plain:
                code.AppendLine(
                    $"    if {ForceSightDrawing.OnExpression} rgb = {grade};");
                break;
            case ForceSightLook.Aura:
                var environment = key.Env switch
                {
                    EnvKind.Cube => " + texture(env_tex, env_dir).rgb * (1.0 - tex.a)",
                    EnvKind.Sphere => " + texture(env_sphere, env_uv).rgb * (1.0 - tex.a)",
                    _ => "",
                };
                var image = environment;
                code.AppendLine($"    vec3 fs_c = {ForceSightColourParam}.rgb;");
                code.AppendLine(
                    $"    float fs_a = {ForceSightColourParam}.a"
                    + $" * {ForceSightDrawing.Param}.y;");
                code.AppendLine(
                    $"    rgb = clamp(dot(tex.rgb{image}, {grey}) * fs_c + fs_c * fs_a,"
                    + " 0.0, 1.0);");
                break;
            default:
                code.AppendLine($"    rgb = {grade};");
                break;
        }
    }

    // -- Variant layout --------------------------------------------------------

    /// <summary>A GLSL float literal.</summary>
    private static string Glsl(float value) =>
        value.ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the object field lands on the draw: never on rooms, sabers,
    /// undersides, water, hidden glass, additive blends, stealth or Force Sight.
    /// </summary>
    private static bool ShowsField(ShaderKey key) =>
        !key.Room && !key.Saber && !key.Underside && !key.Water && !key.RichWater
        && !key.Stealth && key.Glass != GlassLook.Hidden
        && key.State.Blend != MeshBlendMode.Additive
        && key.ForceSight == ForceSightLook.Plain;

    /// <summary>
    /// Whether the variant receives object shadows: a shadow-receiving object field
    /// that shows, on a plain unlit, unshadowed, unbumped surface.
    /// </summary>
    private static bool ReceivesObjectShadow(ShaderKey key) =>
        key.ShadowReceiver && key.ObjectField && ShowsField(key)
        && !key.Room && !key.Lightmapped && !key.Shadowed && !key.Bumped && !key.Dot3
        && !key.Water && !key.RichWater && key.Glass == GlassLook.Texture;

    /// <summary>
    /// Whether the variant draws plus-blend (texture as alpha added over the frame).
    /// </summary>
    private static bool AddsWithoutAlpha(ShaderKey key) =>
        key.State.Blend == MeshBlendMode.Additive && !key.Water && !key.RichWater
        && !key.Stealth && key.ForceSight is not
            (ForceSightLook.Aura or ForceSightLook.Ghost);

    /// <summary>
    /// Whether the variant's fragment runs the alpha test: not on bump, water,
    /// DOT3 skin or stealth passes.
    /// </summary>
    private static bool TestsAlpha(ShaderKey key) =>
        !key.Bumped && !key.Water && !key.RichWater && !key.Dot3Skin
        && !key.Stealth;
}
