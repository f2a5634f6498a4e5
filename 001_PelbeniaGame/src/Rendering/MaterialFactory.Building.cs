/*
 * Turns decoded model meshes into Godot shader materials and answers later questions about those
 * materials. Get normalises its options, resolves the texture and TXI names, and builds a
 * MaterialKey. It returns a cached material for that key or builds a ShaderMaterial, picks its
 * shader variant, sets its uniforms and registers it in the tracking lists that other passes read.
 * Room materials get render priorities from the sorted distinct room sort keys. The static queries
 * read the ShaderKey back through TryKey and the "self_illum" uniform. UV scrolling keeps one
 * elapsed-time counter that AdvanceUvScroll moves forward and writes to every tracked shared
 * material.
 */
using System.Linq;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Game;
using Pelbenia.Core.Lighting;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Builds and caches Godot materials from decoded KotOR materials, shared across the whole model.
/// </summary>
public sealed partial class MaterialFactory
{
    /// <summary>Transparent materials that are drawn opaque instead, by the room rules.</summary>
    public int OpaqueRoomMaterials { get; private set; }

    /// <summary>
    /// Room materials whose cutout depth comes from the prepass; see <see cref="CutoutParts" />.
    /// </summary>
    public int CutoutRoomMaterials { get; private set; }

    /// <summary>Transparent materials drawn opaque because their footprint is solid.</summary>
    public int SolidFootprintMaterials { get; private set; }

    /// <summary>
    /// Tells whether a texture whose alpha counts as transparency actually covers the mesh's UV
    /// footprint solidly, so it can be drawn opaque. Results are cached per mesh and texture pair,
    /// and false results are cached too.
    /// </summary>
    private bool SolidFootprint(MdlMesh mesh, string tex0, string materialTxi)
    {
        // An empty texture name or a mesh without UVs answers false without touching the cache.
        if(tex0.Length == 0 || mesh.Uv0 == null)
        {
            return false;
        }

        if(_solidFootprints.TryGetValue((mesh, tex0), out bool stored))
        {
            return stored;
        }

        GameTexture? texture = _textures.Get(tex0);
        using Profiler.ScopeHandle _ = Profiler.Scope("Mat.Footprint");
        // When the material TXI name equals the texture name, the TXI embedded in the texture data
        // is used; otherwise the named TXI is looked up on its own. With no texture, txi stays
        // null, and the texture check on the next line comes first so txi is not read.
        MaterialTxi? txi = texture is null ? null : (materialTxi == tex0 ? MaterialTxi.From(texture.Data.Txi) : _textures.GetMaterialTxi(materialTxi));
        // Solid only if alpha means transparency, the TXI carries no material key, and the
        // footprint test over the mesh's UVs and faces passes.
        bool value = texture is not null && txi.AlphaIsTransparency(texture.HasAlpha) && !txi.HasMaterialKey && OpaqueModelParts.FootprintIsSolid(texture.Data, mesh.Uv0, mesh.Faces);
        _solidFootprints[(mesh, tex0)] = value;
        return value;
    }

    /// <summary>
    /// Materials placed by <see cref="UpdateRoomOrder" />: count, how many remained unordered, and
    /// the distinct priorities used.
    /// </summary>
    public (int, int, int) RoomOrderSummary => (_roomMaterials.Count, _roomMaterials.Count(p => p.Key == null), _roomMaterials.Where(p => p.Key != null).Select(p => p.Key).Distinct().Count());
    /// <summary>
    /// Converts a System.Numerics colour to a Godot Vector3 for shader uniforms.
    /// </summary>
    private static Vector3 Color(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Normalises the options, builds a MaterialKey from everything that changes the result, and
    /// returns the cached material for that key. On a miss it builds a new ShaderMaterial, sets its
    /// uniforms and registers it with the tracking lists and counters.
    /// </summary>
    public Material Get(MdlNode node, MdlMesh mesh, string? textureOverride = null, bool room = false, string? envOverride = null, bool fog = true, float? alphaOverride = null, ObjectShadingScope shading = ObjectShadingScope.None, System.Numerics.Vector3? tint = null, ObjectFieldKind field = ObjectFieldKind.None)
    {
        // Plot geometry keeps its scene lighting.
        if(room || mesh.Saber)
        {
            // Rooms and sabers never take object shading or a lighting field, so those options
            // cannot split their cache keys.
            shading = ObjectShadingScope.None;
            field = ObjectFieldKind.None;
        }

        if(room || mesh.Saber || mesh.Skin != null)
        {
            // Rooms, sabers and skinned meshes are never tinted.
            tint = null;
        }

        // A tint that ObjectTint.Drawn rejects for this field under the Pelbenia mode later
        // selects a base key with its Tint flag cleared.
        bool headCompensates = tint.HasValue && !ObjectTint.Drawn(field, ObjectShadingMode.Pelbenia);
        // With no field the class is Original, and an Original class clears the field, so both
        // cases share one key.
        ObjectFieldClass fieldClass = field == ObjectFieldKind.None ? ObjectFieldClass.Original : ObjectLighting.ClassOf(_fieldRules, node);
        if(fieldClass == ObjectFieldClass.Original)
        {
            field = ObjectFieldKind.None;
        }

        bool creature = mesh.Skin != null;
        // Body retexturing may replace the mesh's own texture and supply a separate material TXI.
        // Lower-casing makes the cache keys case-insensitive.
        BodyRetexture.PartTextures resolved = BodyRetexture.Resolve(mesh.HasTexture0 ? mesh.Texture0 : null, textureOverride, _game);
        string tex0 = resolved.Image.ToLowerInvariant();
        string material = resolved.MaterialTxi?.ToLowerInvariant() ?? "";
        // A lightmap name is used only when the mesh is lightmapped and has a second texture.
        string lmap = mesh.Lightmapped && mesh.HasTexture1 ? mesh.Texture1.ToLowerInvariant() : "";
        float alpha = alphaOverride ?? PartAlpha(node);
        // Self-illumination is the first row of the controller when it has at least three columns;
        // otherwise it is zero.
        System.Numerics.Vector3 selfIllum = node.GetController(MdlControllerType.MeshSelfIllumColor) is { RowCount: > 0, Columns: >= 3 } illum ? illum.RowVector3(0) : System.Numerics.Vector3.Zero;
        // Creature shading is dropped for parts that glow.
        if(shading == ObjectShadingScope.Creature && Pelbenia.Core.Lighting.ObjectShading.Glows(selfIllum))
        {
            shading = ObjectShadingScope.None;
        }

        bool perPixel = mesh.TangentSpace != null && mesh.Normals != null;
        bool scrolls = UvAnimation.Scrolls(mesh);

        // Scroll parameters enter the key only for scrolling meshes, so non-scrolling meshes with
        // different UV settings share one material. The footprint test runs only for non-room,
        // non-saber parts at full alpha with no environment override, and the short-circuit skips
        // its texture work in all other cases.
        MaterialKey key = new(tex0, lmap, alpha, selfIllum, mesh.Ambient, mesh.Diffuse, room, room && mesh.BackgroundGeometry, envOverride?.ToLowerInvariant(), mesh.Saber, fog, creature, perPixel, !scrolls ? default : new System.Numerics.Vector4(mesh.UvDirection, mesh.UvJitter, mesh.UvJitterSpeed), material, MeshUvWrap(mesh, room, scrolls), IslandHeld(mesh, room, scrolls) && tex0.Length > 0, shading, tint, field, fieldClass, !room && !mesh.Saber && alpha >= 1.0f && envOverride == null && SolidFootprint(mesh, tex0, material));
        if(_materials.TryGetValue(key, out Material? cached))
        {
            return cached;
        }

        using var _creatingMaterial = Profiler.Scope("Mat.New");
        // Empty names load no texture.
        GameTexture? albedo = tex0.Length > 0 ? _textures.Get(tex0) : null;
        GameTexture? lightmap = lmap.Length > 0 ? _textures.Get(lmap) : null;
        MaterialTxi txi = material == tex0 ? MaterialTxi.From(albedo?.Data.Txi) : _textures.GetMaterialTxi(material);
        bool transparent = txi.AlphaIsTransparency(albedo?.HasAlpha ?? false);
        EnvironmentTexture? env = envOverride != null ? _textures.GetEnvironment(envOverride) : null;
        // The environment override wins; the TXI's own environment map is the fallback.
        if(env == null && txi.EnvMap is { } txiEnv)
        {
            env = _textures.GetEnvironment(txiEnv);
        }

        // Room rules may draw a transparent material opaque. This and the next check each count
        // only materials that are still transparent, so each material is counted at most once.
        if(transparent && OpaqueRoomParts.DrawsOpaque(room, lightmap != null, env != null || txi.BumpMap != null, txi, albedo?.Data))
        {
            transparent = false;
            OpaqueRoomMaterials++;
        }

        if(transparent && key.SolidFootprint)
        {
            transparent = false;
            SolidFootprintMaterials++;
        }

        // Decals become fully self-lit. Through "self_illum" this later makes EmitsLight true (1
        // is at least 0.25) and DrawnCasterOf return None (1 is above 0.01).
        if(txi.Decal)
        {
            selfIllum = System.Numerics.Vector3.One;
        }

        MeshRenderState state = MeshShading.Classify(txi.Blending, lightmap != null, env != null, transparent, alpha);
        EnvKind envKind = env == null ? EnvKind.None : env.IsCube ? EnvKind.Cube : EnvKind.Sphere;
        // Sabers never take a bump map, and a bump map comes only from the TXI.
        BumpTexture? bump = mesh.Saber || txi.BumpMap is not { } bumpName ? null : _textures.GetBump(bumpName);
        bool bumped = BumpShading.BumpedReflection(env?.IsCube ?? false, bump?.Kind ?? BumpKind.Invalid, perPixel);
        float waterAlpha = txi.WaterAlpha;
        bool water = bumped && waterAlpha < 1.0f;
        // Animated bump cycles count only on bumped, non-skinned parts.
        bool cycles = bumped && !creature && bump!.Animation != null;
        // Layered water exists only in Enhanced water mode. It replaces plain water with a blended
        // state that has no alpha test and no depth write.
        bool layered = Water == WaterMode.Enhanced && cycles;
        if(layered)
        {
            water = false;
            state = new MeshRenderState(MeshBlendMode.Blend, null, false, false);
        }
        else if(bumped)
        {
            // Other bumped parts blend only when they are water, keep their depth write and lose
            // any alpha test.
            state = new MeshRenderState(water ? MeshBlendMode.Blend : MeshBlendMode.Opaque, null, state.DepthWrite, false);
        }

        // Dot3 is never used on rooms, and skinned meshes also need SkinnedDot3Drawn.
        bool dot3 = !room && BumpShading.Dot3(bumped, bump?.Kind ?? BumpKind.Invalid, perPixel, lightmap != null, creature) && (!creature || BumpShading.SkinnedDot3Drawn(_game));
        if(dot3)
        {
            // Reclassifies as unlit and unmapped, because dot3 shading replaces the lightmap and
            // environment layers.
            state = MeshShading.Classify(txi.Blending, lightmapped: false, envMapped: false, transparent, alpha);
            bool alphaLayersOnTheMesh = alpha < 1.0f || transparent || state.Blend != MeshBlendMode.Opaque;
            // Skinned parts blend only below full part alpha. Other parts blend when any alpha
            // layer exists and take alpha from the texture. Example: alpha 1, not transparent,
            // opaque blending gives Opaque with AlphaFromTexture true.
            state = creature ? new MeshRenderState(alpha < 1.0f ? MeshBlendMode.Blend : MeshBlendMode.Opaque, null, state.DepthWrite, false) : new MeshRenderState(alphaLayersOnTheMesh ? MeshBlendMode.Blend : MeshBlendMode.Opaque, state.AlphaTest, state.DepthWrite, AlphaFromTexture: true);
            // The environment is cleared, so no "env_tex" uniform is bound for dot3 parts.
            env = null;
            envKind = EnvKind.None;
        }

        // The positional flags fix the shader variant. The room-only flag is off for water and
        // layered water, and the preview flag is on only for preview shading on non-room,
        // non-saber parts.
        var shaderKey = new ShaderKey(lightmap != null, room, envKind, state, false, room && !water && !layered, mesh.Saber, false, creature, false, bumped, water, dot3, dot3 && creature, GlassLook.Texture, layered, false, ForceSightLook.Plain, false, false, false, false, false, false, shading == ObjectShadingScope.Preview && !room && !mesh.Saber, false);
        // The prepass supplies cutout depth only for plain parts: not skinned, water, layered,
        // bumped or dot3. Room cases are counted.
        if(CutoutParts.DepthFromPrepass(state, albedo?.Data, room) && !creature && !water && !layered && !bumped && !dot3)
        {
            shaderKey = shaderKey with { CutoutDepth = true };
            if(room)
            {
                CutoutRoomMaterials++;
            }
        }

        // The texture's own wrap, or Clamp when there is no albedo, is combined with the mesh's UV
        // wrap flags from the key.
        TextureWrap wrap = (albedo?.Wrap ?? TextureWrap.Clamp) | key.UvWrap;
        // Island hold needs an albedo texture to sample.
        bool islandHold = key.IslandHold && albedo != null;
        bool canopy = !room && Rendering.CanopyGlass.Uses(tex0);

        // A tinted canopy samples one shared shader without per-instance uniforms, so the tint is
        // dropped there.
        if(tint.HasValue && (canopy || !ObjectTint.TintsPart(lightmap != null, envKind != EnvKind.None, bumped || dot3, creature)))
        {
            // Builds the untinted material, which is cached under its own key, and also stores it
            // under this tinted key so later tinted requests hit the cache. TintedCount is not
            // raised on this path.
            return _materials[key] = Get(node, mesh, textureOverride, room, envOverride, fog, alphaOverride, shading, null, field);
        }

        if(tint.HasValue)
        {
            shaderKey = shaderKey with { Tint = true };
            TintedCount++;
        }

        // Decals never take creature shading.
        bool creatureShading = shading == ObjectShadingScope.Creature && !txi.Decal;
        // A tone-surface field reads a stable average of its diffuse - not the per-instance
        // average - because the shared uniform can't be per-instance while instancing stays.
        float? toneLevel = fieldClass == ObjectFieldClass.ToneLevel ? ToneOf(tex0, transparent) : null;
        // Field shading needs a non-canopy, unlightmapped, non-decal, non-additive part with no
        // bump cycles. Its class must be Plain, or ToneLevel with a tone found.
        bool fieldShading = field != ObjectFieldKind.None && !canopy && lightmap == null && !txi.Decal && state.Blend != MeshBlendMode.Additive && !cycles && (fieldClass == ObjectFieldClass.Plain || toneLevel != null);
        bool oneDoor = field == ObjectFieldKind.Door;
        bool oneDoorTint = oneDoor && shaderKey.Tint;
        // The object-field variant derives from the base key. Only door fields that also use a
        // tone level get OneDoor, and the tint survives only on doors.
        ShaderKey? objectKey = !fieldShading ? null : shaderKey with
        {
            ObjectField = true,
            ToneLevel = fieldClass == ObjectFieldClass.ToneLevel,
            OneDoor = oneDoor && fieldClass == ObjectFieldClass.ToneLevel,
            ShadowReceiver = field is ObjectFieldKind.Door or ObjectFieldKind.Placeable,
            Tint = oneDoorTint
        };
        // The base key is the field variant, or else the untinted key when the tint needs head
        // compensation, or else none.
        ShaderKey? baseKey = objectKey ?? (headCompensates ? shaderKey with { Tint = false } : null);
        bool objectMaterial = !canopy && baseKey.HasValue;
        var objectCompanion = new ObjectMaterial(null, shaderKey, baseKey, field == ObjectFieldKind.RoomPart);
        ShaderMaterial shader = new();
        // Canopies take the current glass look. Otherwise object materials, then creature-shaded
        // parts, get their own variant, and everything else keeps the plain key.
        ShaderKey materialKey = !canopy ? objectMaterial ? ObjectKey(objectCompanion) : creatureShading ? CreatureKey(shaderKey, _creatureShading) : shaderKey : shaderKey with { Glass = Rendering.CanopyGlass.Look(_canopyGlass) };
        SetShader(shader, materialKey);
        if(objectMaterial)
        {
            // The record keeps the built material next to its keys.
            _objectMaterials.Add(objectCompanion with { Material = shader });
        }

        if(objectKey != null)
        {
            _objectFieldSet.Add(shader);
            shader.SetShaderParameter(ObjectFieldShading.KindParam, ObjectFieldShading.KindValue(field));
            // A missing tone level is written as 0.
            shader.SetShaderParameter(ObjectFieldShading.ToneParam, toneLevel ?? 0.0f);
        }

        if(canopy)
        {
            // Canopy materials are kept with their unglassed key.
            _canopy.Add((shader, shaderKey));
        }

        if(creatureShading && !canopy)
        {
            _creatureShaded.Add((shader, shaderKey));
            // The meta flag marks the material as creature-shaded.
            shader.SetMeta(CreatureShadedMeta, true);
        }

        if(scrolls)
        {
            // Tracking also writes the current scroll offset once, so the first frame is already
            // offset.
            TrackScroll(new UvScroll(shader, mesh.UvDirection, mesh.UvJitter, mesh.UvJitterSpeed));
        }

        if(albedo != null)
        {
            SetWrappedTexture(shader, "albedo_tex", albedo.Texture, wrap);
        }

        if(tint is { } swatch)
        {
            shader.SetShaderParameter(TintParam, new Vector3(swatch.X, swatch.Y, swatch.Z));
        }

        if(islandHold)
        {
            _islandHeld.Add(shader);
            shader.SetShaderParameter(IslandHoldParam, true);
        }

        if(lightmap != null)
        {
            // The lightmap uses its own texture wrap, not the mesh's UV wrap flags.
            SetWrappedTexture(shader, "lightmap_tex", lightmap.Texture, lightmap.Wrap);
            if(room)
            {
                // The lightmap switch is set only on room materials.
                shader.SetShaderParameter(LightmapOnParam, true);
            }
        }

        if(!fog)
        {
            // Fog is written only when it is off.
            shader.SetShaderParameter(FogOnParam, false);
        }

        if(env != null)
        {
            // A cube map binds "env_tex"; a sphere map binds the sphere sampler.
            shader.SetShaderParameter(env.IsCube ? "env_tex" : EnvSphereSampler, env.Texture);
        }

        if(bumped)
        {
            shader.SetShaderParameter("bump_tex", bump!.Texture);

            // Both plain and layered water read the TXI water alpha.
            if(water || layered)
            {
                shader.SetShaderParameter("water_alpha", waterAlpha);
            }

            if(layered)
            {
                // Layered water samples the captured opaque colour and depth.
                shader.SetShaderParameter("water_screen", OpaqueFrameCapture.ColorCopy);
                shader.SetShaderParameter("water_depth", OpaqueFrameCapture.DepthCopy);
            }

            _bumped.Add(shader);
        }

        if(dot3)
        {
            (float diffuse, float specular, System.Numerics.Vector3 argument) = creature ? BumpShading.SkinnedDot3Terms(bump!.Txi) : BumpShading.Dot3Terms(bump!.Txi);
            // Dot3 terms come from the bump TXI, with separate terms for skinned meshes. The
            // diffuse term scales the mesh diffuse and the specular term scales the returned
            // colour.
            shader.SetShaderParameter("bump_tex", bump!.Texture);
            shader.SetShaderParameter("dot3_diffuse", Color(mesh.Diffuse * diffuse));
            shader.SetShaderParameter("dot3_specular", Color(argument * specular));
            _bumped.Add(shader);
        }

        bool chainReads = bumped || dot3;
        // The albedo animation and, when a bump texture is bound, the bump animation; OfType drops
        // the missing ones.
        TextureAnimation[] chains = new[] { albedo?.Animation, chainReads ? bump!.Animation : null }.OfType<TextureAnimation>().ToArray();
        if(chains.Length > 0)
        {
            _animated[shader] = chains;
        }

        // Part alpha and self-illumination are always written, so the static queries can read
        // "self_illum".
        shader.SetShaderParameter("part_alpha", alpha);
        shader.SetShaderParameter("self_illum", Color(selfIllum));
        if(txi.Decal)
        {
            shader.SetShaderParameter("decal", true);
        }

        shader.SetShaderParameter("mat_ambient", Color(mesh.Ambient));
        shader.SetShaderParameter("mat_diffuse", Color(mesh.Diffuse));

        // Recorded on the shared material so a later retarget still finds the texture.
        shader.SetMeta("region_tex", tex0);
        if(cycles)
        {
            shader.SetMeta("region_water", true);
        }

        if(room && mesh.BackgroundGeometry)
        {
            shader.SetMeta("region_bg", true);
        }

        // Translucent parts draw back-to-front over the opaque pass.
        if(state.Blend != MeshBlendMode.Opaque)
        {
            // Translucent rooms start at -4, sabers at 120 and other parts at -1. UpdateRoomOrder
            // then overwrites the room values.
            shader.RenderPriority = room ? -4 : mesh.Saber ? 120 : -1;
        }

        // Cached before room ordering, which only changes priorities.
        _materials[key] = shader;

        if(room)
        {
            // Room sort key: the background flag, the mean albedo alpha (1.0 without albedo) and
            // the texture rank (int.MaxValue without albedo).
            _roomMaterials.Add(new RoomMaterial(shader, shaderKey, RoomDrawOrder.Key(mesh.BackgroundGeometry, albedo == null ? 1.0f : RoomSortAlpha.Mean(albedo.Data), albedo?.Rank ?? int.MaxValue)));
            // Each new room material reorders every room material, because its key can shift the
            // ranks of the others.
            UpdateRoomOrder();
        }

        return shader;
    }

    /// <summary>
    /// Duplicate keeps the source's next pass; a ranked ambient-occlusion mark is removed from the
    /// copy.
    /// </summary>
    private static void DropRankedMark(ShaderMaterial copy)
    {
        if(AmbientOcclusionRankedMark.Is(copy.NextPass))
        {
            copy.NextPass = null;
        }
    }

    /// <summary>
    /// Culling: sabers and skirts draw both faces, undersides their back faces, all else its front faces.
    /// </summary>
    private static string CullMode(ShaderKey key) => key.Saber || key.Skirt ? "cull_disabled" : key.Underside ? "cull_front" : "cull_back";

    /// <summary>Whether a material draws blended.</summary>
    public bool Blended(Material material) => TryKey(material, out ShaderKey key) && key.State.Blend != MeshBlendMode.Opaque;

    /// <summary>
    /// Whether a material draws over the opaque pass: blended, ranked or a skirt copy.
    /// </summary>
    public static bool DrawsTransparent(Material material) => TryKey(material, out ShaderKey key) && (key.State.Blend != MeshBlendMode.Opaque || key.Ranked || key.Skirt);

    /// <summary>Whether an opaque draw tests alpha.</summary>
    private static bool AlphaOnlyTests(MeshRenderState state) => state.Blend == MeshBlendMode.Opaque && state.AlphaTest is > 0f;

    /// <summary>
    /// Whether animation can fade a material: a blended draw, or a pulsing or drifting force-sight look.
    /// </summary>
    public static bool FadesThroughAnimAlpha(Material material) => TryKey(material, out ShaderKey key) && !key.Room && !key.Water && !key.RichWater && (key.State.Blend != MeshBlendMode.Opaque || key.ForceSight is ForceSightLook.Aura or ForceSightLook.Ghost);

    /// <summary>
    /// Whether the material takes animation's per-part alpha: a blended draw, or an opaque draw
    /// that tests alpha.
    /// </summary>
    public static bool TakesAnimAlpha(Material material) => TryKey(material, out ShaderKey key) && !key.Room && (key.State.Blend != MeshBlendMode.Opaque || !key.Dot3 && AlphaOnlyTests(key.State));

    /// <summary>
    /// Returns null for non-shader materials or unknown keys. A missing texture meta gives an empty
    /// name, and a "self_illum" that is not a Vector3 gives black.
    /// </summary>
    internal static RegionMaterial? RegionOf(Material material)
    {
        if(material is not ShaderMaterial shader || !TryKey(material, out ShaderKey key))
        {
            return null;
        }

        Variant glow = shader.GetShaderParameter("self_illum");
        return new RegionMaterial(key.Room, key.Lightmapped, key.State.Blend, key.State.AlphaTest, key.State.AlphaFromTexture, key.Water || key.RichWater || shader.HasMeta("region_water"), shader.HasMeta("region_bg"), shader.HasMeta("region_tex") ? shader.GetMeta("region_tex", default).AsString() : "", shader.GetShaderParameter("albedo_tex").As<Texture2D>(), glow.VariantType == Variant.Type.Vector3 ? new Color(glow.AsVector3().X, glow.AsVector3().Y, glow.AsVector3().Z) : Colors.Black);
    }

    /// <summary>
    /// Gives the room materials their draw order: the distinct keys in ascending order take the room priorities from
    /// the first up, so a material later in the room order sorts later in the transparent pass; keys past the range
    /// share the last.
    /// </summary>
    private void UpdateRoomOrder()
    {
        // Sorted distinct keys; a null key sorts first. Each material's index in this list is its
        // rank.
        var keys = _roomMaterials.Select(m => m.Key).Distinct().Order().ToList();
        foreach (var room in _roomMaterials)
        {
            // Rank plus RoomFirst, clamped to RoomLast. Example: with five distinct keys and a
            // range of three priorities, ranks 0, 1 and 2 get their own priorities, and ranks 3
            // and 4 both take RoomLast.
            int priority = Math.Min(ScenePassPriority.RoomFirst + keys.BinarySearch(room.Key), ScenePassPriority.RoomLast);
            // Unchanged priorities are skipped, so RenderPriority is written only when it moves.
            if (room.Priority == priority)
            {
                continue;
            }

            room.Priority = priority;
            room.Material.RenderPriority = priority;
        }
    }

    /// <summary>Whether a drawn instance's material would cast: a lit, ever-visible part.</summary>
    internal static bool CastsFromSun(Material material) => DrawnCasterOf(material) != ShadowCasting.DrawnCaster.None;

    /// <summary>How a drawn instance's material would cast a shadow.</summary>
    internal static ShadowCasting.DrawnCaster DrawnCasterOf(Material material, float partAlpha = 1.0f)
    {
        // Rooms, sabers, water, undersides, stealth parts and any glass look other than Texture
        // never cast.
        if(material is not ShaderMaterial shader || !TryKey(material, out ShaderKey key) || key.Room || key.Saber || key.Water || key.RichWater || key.Underside || key.Stealth || key.Glass != GlassLook.Texture)
        {
            return ShadowCasting.DrawnCaster.None;
        }

        Variant glow = shader.GetShaderParameter("self_illum");
        // Any channel of self-illumination above 0.01 stops the part from casting.
        if(glow.VariantType == Variant.Type.Vector3 && Mathf.Max(glow.AsVector3().X, Mathf.Max(glow.AsVector3().Y, glow.AsVector3().Z)) > 0.01f)
        {
            return ShadowCasting.DrawnCaster.None;
        }

        return ShadowCasting.DrawnCasterOf(key.State, partAlpha);
    }

    /// <summary>The base texture a mesh actually draws, override and body retexturing applied.</summary>
    internal (string Image, TextureData Data)? DiffuseImage(MdlMesh mesh, string? textureOverride)
    {
        string image = BodyRetexture.Resolve(mesh.HasTexture0 ? mesh.Texture0 : null, textureOverride, _game).Image.ToLowerInvariant();
        // Null when the resolved name is empty or no texture loads for it.
        return image.Length > 0 && _textures.Get(image) is { } texture ? (image, texture.Data) : null;
    }

    /// <summary>Whether a drawn instance's material shines with its own light, plot geometry included.</summary>
    internal static bool EmitsLight(Material material)
    {
        if(material is not ShaderMaterial shader || !TryKey(material, out ShaderKey key) || key.Stealth)
        {
            return false;
        }

        Variant glow = shader.GetShaderParameter("self_illum");
        // Emits light only when the brightest self-illumination channel reaches 0.25.
        return glow.VariantType == Variant.Type.Vector3 && Mathf.Max(glow.AsVector3().X, Mathf.Max(glow.AsVector3().Y, glow.AsVector3().Z)) >= 0.25f;
    }

    /// <summary>Whether a material is drawn as a tone-surface field part.</summary>
    internal static bool IsToneLevel(Material material) => TryKey(material, out ShaderKey key) && key.ToneLevel;

    /// <summary>A draw copy of a stamped material that lets skirt vertices leave the geometry.</summary>
    public ShaderMaterial? SkirtOf(ShaderMaterial material)
    {
        // Materials without a known key get no skirt copy.
        if(!TryKey(material, out ShaderKey key))
        {
            return null;
        }

        var copy = (ShaderMaterial)material.Duplicate();
        // The skirt flag disables culling through CullMode, and ranking is dropped from the copy.
        SetShader(copy, key with { Skirt = true, Ranked = false });
        DropRankedMark(copy);
        // A scrolling source gets the copy tracked as well, so both keep moving together.
        TrackScrollCopy(material, copy);
        return copy;
    }

    /// <summary>
    /// Animates UV scroll materials by writing one uniform on the shared material, never per instance.
    /// </summary>
    private void TrackScroll(UvScroll scroll)
    {
        _scrolling.Add(scroll);
        scroll.Material.SetShaderParameter(UvOffsetParam, UvOffset(scroll));
    }

    private void TrackScrollCopy(Material source, ShaderMaterial copy)
    {
        // Only the first tracked entry for the source is copied.
        for(int i = 0; i < _scrolling.Count; i++)
        {
            if(_scrolling[i].Material == source)
            {
                TrackScroll(_scrolling[i] with { Material = copy });
                return;
            }
        }
    }

    /// <summary>The shared scroll vector's value at the current scroll time.</summary>
    private Vector2 UvOffset(UvScroll scroll)
    {
        // The elapsed seconds are scaled by 30 before the offset is computed; for example, 2
        // seconds passes 60.
        System.Numerics.Vector2 offset = UvAnimation.Offset(scroll.Direction, scroll.Jitter, scroll.JitterSpeed, _uvSeconds * 30.0);
        return new Vector2(offset.X, offset.Y);
    }

    /// <summary>
    /// Advances every tracked material's scroll offset by the elapsed world time.
    /// </summary>
    public void AdvanceUvScroll(double worldDt)
    {
        // A non-positive step or an empty scroll list returns early without advancing the time.
        if(worldDt <= 0.0 || _scrolling.Count == 0)
        {
            return;
        }

        _uvSeconds += worldDt;
        for(int i = 0; i < _scrolling.Count; i++)
        {
            // Writes the offset once per shared material, never per instance.
            InstanceUniforms.SetShared(_scrolling[i].Material, UvOffsetParam, UvOffset(_scrolling[i]));
        }
    }
}
