using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;
using Godot;
using Vector3 = System.Numerics.Vector3;
using GVector3 = Godot.Vector3;

namespace Pelbenia.Game.Rendering;

/// <summary>Builds Godot node graphs from MDL data: shared meshes with per-instance materials, skinned
/// meshes attached through Skeleton3D bones, emitters, lights and recursive reference models.
/// Each call returns a fresh root, so a placement can be retextured, animated, or removed on its own.</summary>
public sealed class ModelBuilder
{
    /// <summary>
    /// Meta key that marks a built node as standing for an MDL node. MapNodes counts only children
    /// carrying it, so helper children such as casters, lights, emitters and colliders never shift
    /// a node's positional index.
    /// </summary>
    internal const string ModelNodeMeta = "mdl_node";

    /// <summary>
    /// Floor for the scale rest value of a node.
    /// </summary>
    public const float MinScale = 0.0001f;

    // Metres per collision-grid unit.
    private const double Step = 0.0001f;

    /// <summary>Weight quantization steps per unit weight.</summary>
    private const int WeightUnits = ushort.MaxValue;

    /// <summary>The material factory the builder draws from.</summary>
    public MaterialFactory Materials => _materials;

    private readonly MaterialFactory _materials;
    /// <summary>
    /// The key covers every input that changes the surface or its material. Two placements share an
    /// ArrayMesh only when all of these match, so a retextured or tinted instance never alters
    /// another's mesh.
    /// </summary>
    private readonly Dictionary<(MdlMesh Mesh, string? Texture, bool Room, string? Cube, bool AlphaOne, ObjectShadingScope Shading, Vector3? Tint, ObjectFieldKind Field), ArrayMesh> _meshes = [];
    /// <summary>
    /// Keyed by mesh alone, because a shadow copy carries only positions and faces, never material.
    /// </summary>
    private readonly Dictionary<MdlMesh, ArrayMesh> _shadowMeshes = [];
    /// <summary>
    /// A null value is cached too, so a model with no casting mesh is not scanned again.
    /// </summary>
    private readonly Dictionary<MdlModel, (ArrayMesh Mesh, Godot.Skin Skin)?> _shadowSkins = [];
    /// <summary>
    /// References queued during a build. Each entry has a static node (Root) or an animated model
    /// plus a bone. Build and BuildAnimated note the count on entry and attach only the entries
    /// queued after it.
    /// </summary>
    private readonly List<(Node3D? Root, AnimatedModel? Attachment, int Bone, string Reference)> _pendingReferences = [];
    /// <summary>
    /// The fields from here to _heldCasters hold per-call state for BuildStaticNode. Build sets
    /// them and clears them in its finally block.
    /// </summary>
    private MdlNode? _dynamicPart;
    private bool _dynamicPartCasts;
    // Parts dropped from a pose: kept in the tree but hidden, so a node's positional index still lands
    // on the right node.
    private IReadOnlyList<MdlNode>? _droppedParts;
    private HashSet<string>? _fadedIn;
    private ObjectShadingScope _staticShading;
    private Vector3? _staticTint;
    private ObjectFieldKind _staticField;
    private List<GeometryInstance3D>? _staticMeshes;
    /// <summary>
    /// The key includes a string naming the caster parts, their blend modes and alpha tests. The
    /// same model drawn with another caster set gets its own mesh.
    /// </summary>
    private readonly Dictionary<(MdlModel Model, string Cutouts), (ArrayMesh Mesh, Godot.Skin Skin)?> _drawnShadowSkins = [];
    private bool _sunCasters;
    private readonly Dictionary<MdlModel, HashSet<MdlNode>?> _headParts = [];
    private readonly Dictionary<MdlModel, HashSet<MdlNode>?> _heldCasterNodes = [];
    private HashSet<MdlNode>? _heldCasters;

    /// <summary>Head parts of a model, cached per model.</summary>
    private HashSet<MdlNode>? HeadPartsOf(MdlModel model)
    {
        if (!_headParts.TryGetValue(model, out var heads))
        {
            // Null results are stored as well, so the lookup runs once per model either way.
            _headParts[model] = heads = ModelHeadParts.Of(model);
        }

        return heads;
    }

    /// <summary>
    /// Parts a held item casts shadows with, by node reference (not name) -- two nodes
    /// can share a name. See <see cref="ShadowCasting.HeldItemCasterMeshes"/>.
    /// </summary>
    private HashSet<MdlNode>? HeldCastersOf(MdlModel model)
    {
        if (!_heldCasterNodes.TryGetValue(model, out var nodes))
        {
            var parts = ShadowCasting.HeldItemCasterMeshes(model);
            // An empty part list is stored as null, so callers test only for null.
            _heldCasterNodes[model] = nodes = parts.Count > 0 ? [.. parts] : null;
        }

        return nodes;
    }

    /// <summary>Surface data for dangly meshes: cached by the same key as <see cref="_meshes"/>, but each
    /// instance gets its own <see cref="ArrayMesh"/>.</summary>
    private readonly Dictionary<(MdlMesh Mesh, string? Texture, bool Room, string? Cube, bool AlphaOne, ObjectShadingScope Shading, Vector3? Tint, ObjectFieldKind Field), (Godot.Collections.Array Arrays, Mesh.ArrayFormat Format, Godot.Material Material)> _danglySurfaces = [];

    public ModelBuilder(MaterialFactory materials)
    {
        _materials = materials;
    }

    /// <summary>
    /// Builds the models that reference nodes attach. Leaving this null leaves those nodes empty.
    /// </summary>
    public ReferencedModelBuilder? References { get; set; }

    /// <summary>
    /// Builds a static node graph from model data.
    /// </summary>
    /// <param name="model">The model to build.</param>
    /// <param name="textureOverride">Texture replacing the model's own.</param>
    /// <param name="collision">Adds trimesh colliders to drawn meshes.</param>
    /// <param name="room">Builds the model as room geometry.</param>
    /// <param name="keepHidden">Keeps fully transparent parts as hidden meshes.</param>
    /// <param name="dynamicPart">In a room, the part built as a non-room object.</param>
    /// <param name="shading">Shading scope for non-room builds.</param>
    /// <param name="meshes">Receives every mesh instance built.</param>
    /// <param name="tint">Paints the part diffuse and emissive; null keeps the texture's colours.</param>
    /// <param name="field">Field kind for non-room builds.</param>
    /// <param name="droppedParts">In a room, parts kept as hidden nodes.</param>
    /// <param name="sunCasters">Adds sun shadow casters to a model that qualifies.</param>
    /// <param name="heldItem">Adds the held-item shadow casters.</param>
    /// <returns>The root node.</returns>
    public Node3D Build(
        MdlModel model,
        string? textureOverride = null,
        bool collision = false,
        bool room = false,
        bool keepHidden = false,
        MdlNode? dynamicPart = null,
        ObjectShadingScope shading = ObjectShadingScope.None,
        List<GeometryInstance3D>? meshes = null,
        Vector3? tint = null,
        ObjectFieldKind field = ObjectFieldKind.None,
        IReadOnlyList<MdlNode>? droppedParts = null,
        bool sunCasters = false,
        bool heldItem = false)
    {
        // Rooms never get their own shadow casters. A dynamic part inside a room uses
        // _dynamicPartCasts instead.
        var casts = !room && CastsShadows(model);
        _sunCasters = !room && sunCasters && ShadowCasting.SunCasterModel(model);
        _heldCasters = !room && heldItem ? HeldCastersOf(model) : null;
        // Only references queued from here on belong to this build. Anything already queued is
        // left for the call that queued it.
        var refMark = _pendingReferences.Count;
        _dynamicPart = room ? dynamicPart : null;
        _droppedParts = room && droppedParts is { Count: > 0 } ? droppedParts : null;
        // This is taken from the model with the room flag ignored. A dynamic part still casts when
        // the model's classification casts, even though the rest of the room does not.
        _dynamicPartCasts = CastsShadows(model);
        // Only a model with animations can fade a hidden part in. Without animations no zero-alpha
        // part is kept as a hidden mesh, unless keepHidden asks for it.
        _fadedIn = model.Animations.Count > 0 ? AlphaKeyedVisible(model) : null;
        _staticShading = room ? ObjectShadingScope.None : shading;
        _staticTint = room ? null : tint;
        _staticField = room ? ObjectFieldKind.None : field;
        _staticMeshes = meshes;
        Node3D Node;
        try
        {
            Node = BuildStaticNode(model.Root, textureOverride, collision, room, casts, model.AffectedByFog, keepHidden);
        }
        finally
        {
            // This state is cleared even when building throws. A later call, including a reference
            // build started from AttachReferences below, must not inherit a dynamic part, tint or
            // mesh list.
            _dynamicPart = null;
            _droppedParts = null;
            _fadedIn = null;
            _staticShading = ObjectShadingScope.None;
            _staticTint = null;
            _staticField = ObjectFieldKind.None;
            _staticMeshes = null;
            _sunCasters = false;
            _heldCasters = null;
        }

        Node.Name = model.Name;

        if (model.Classification.HasFlag(MdlClassification.Tile))
        {
            // Emitters are marked for both rooms and non-room tiles. Only the stealth pass is
            // limited to non-room builds.
            MarkTileEmitters(Node);

            // Tile surfaces join the stealth pass (StealthDrawing) -- not for rooms.
            if (!room)
            {
                var tileMeshes = new List<MeshInstance3D>();
                CollectTileMeshes(Node, tileMeshes);
                StealthDrawing.AddTileMeshes(tileMeshes, _materials);
            }
        }

        if (!room)
        {
            // Stores the model radius on the root of every non-room build. BuildAnimated stores
            // the same meta.
            Node.SetMeta("pelbenia_lit_model", model.Radius);
        }

        // This runs after the per-call state is cleared. Any model built for a reference starts
        // clean.
        AttachReferences(refMark);
        return Node;
    }

    /// <summary>Collects the drawn meshes of a tile model, leaving out its shadow casters.</summary>
    private static void CollectTileMeshes(Node node, List<MeshInstance3D> meshes)
    {
        // Caster copies are left out. Only drawn surfaces join the stealth pass.
        if (node is MeshInstance3D mesh && !ShadowCasterMesh.Is(mesh))
        {
            meshes.Add(mesh);
        }

        foreach (var child in node.GetChildren(false))
        {
            CollectTileMeshes(child, meshes);
        }
    }

    /// <summary>Marks every emitter under a tile model as belonging to a tile.</summary>
    private static void MarkTileEmitters(Node node)
    {
        if (node is EmitterNode emitter)
        {
            emitter.SetTileClass(true);
        }

        foreach (var child in node.GetChildren(false))
        {
            MarkTileEmitters(child);
        }
    }

    /// <summary>
    /// Builds an animatable copy of a model: one Skeleton3D bone per node, meshes either skinned to the
    /// skeleton or hung on their node's bone attachment, plus shadow casters, lights, optional emitters
    /// and referenced models.
    /// </summary>
    /// <param name="model">The model to build.</param>
    /// <param name="textureOverride">Texture replacing the model's own.</param>
    /// <param name="envOverride">Environment map replacing the model's own.</param>
    /// <param name="removed">Nodes for which nothing is built.</param>
    /// <param name="emitters">Builds the model's emitters.</param>
    /// <param name="shading">Shading scope of the meshes.</param>
    /// <param name="tint">Paints the part diffuse and emissive; null keeps the texture's colours.</param>
    /// <param name="field">Field kind of the meshes.</param>
    /// <param name="sunCasters">Adds sun shadow casters to a model that qualifies.</param>
    /// <param name="drawnShadows">Adds the drawn-part shadow caster and marks head parts.</param>
    /// <returns>The animated model.</returns>
    public AnimatedModel BuildAnimated(
        MdlModel model,
        string? textureOverride = null,
        string? envOverride = null,
        Func<MdlNode, bool>? removed = null,
        bool emitters = false,
        ObjectShadingScope shading = ObjectShadingScope.None,
        Vector3? tint = null,
        ObjectFieldKind field = ObjectFieldKind.None,
        bool sunCasters = false,
        bool drawnShadows = false)
    {
        // Sun casters need both the caller's request and a model that qualifies.
        var sun = sunCasters && ShadowCasting.SunCasterModel(model);
        // The list exists only when every condition holds. When it is null, no drawn caster is
        // built and the plain shadow keeps all levels.
        List<DrawnCasterPart>? drawnCasters = drawnShadows && CastsShadows(model) && ShadowCasting.DrawnCreatureCasters(model)
            ? new List<DrawnCasterPart>()
            : null;
        var headParts = drawnShadows ? HeadPartsOf(model) : null;

        AnimatedModel animated = new()
        {
            Name = model.Name,
            TextureOverride = textureOverride,
            EnvOverride = envOverride,
            Shading = shading,
            Tint = tint,
            Field = field,
        };
        animated.SetMeta("pelbenia_lit_model", model.Radius);
        var refMark = _pendingReferences.Count;

        Skeleton3D skeleton = new() { Name = "Skeleton" };
        // The skeleton is retired from the simulators as soon as it is created, before any bones
        // are added.
        SkeletonSimulators.Retire(skeleton);
        animated.AddChild(skeleton);

        // This assumes AllNodes lists a parent before its children. A child whose parent has no
        // bone yet becomes a root bone with its local transform as its global rest.
        List<MdlNode> nodes = [.. model.AllNodes];
        Dictionary<MdlNode, int> boneOf = [];
        var globalRest = new Transform3D[nodes.Count];
        List<string> boneNames = new(nodes.Count);
        HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes)
        {
            // Bone names must be unique; repeated node names get a numeric suffix.
            var name = node.Name;
            var suffix = 2;
            // Names are compared ignoring case. "Head", "head" and "HEAD" become "Head", "head_2"
            // and "HEAD_3".
            while (!usedNames.Add(name))
            {
                name = $"{node.Name}_{suffix}";
                suffix++;
            }

            var bone = skeleton.AddBone(name);
            boneOf[node] = bone;
            // The original, unsuffixed node name is recorded, so animation tracks keyed by node
            // name still find the bone.
            boneNames.Add(node.Name);
            var local = LocalTransform(node);
            skeleton.SetBoneRest(bone, local);
            if (node.Parent is { } parent && boneOf.TryGetValue(parent, out var parentBone))
            {
                skeleton.SetBoneParent(bone, parentBone);
                // Global rest is the parent's global rest times the local transform. BuildSkin and
                // the shadow skins derive their bind poses from it.
                globalRest[bone] = globalRest[parentBone] * local;
            }
            else
            {
                globalRest[bone] = local;
            }
        }

        // Poses start at rest before Initialize sees the skeleton.
        skeleton.ResetBonePoses();
        animated.Initialize(model, skeleton, boneNames);

        var fadedIn = AlphaKeyedVisible(model);
        foreach (var node in nodes)
        {
            var bone = boneOf[node];
            // A removed node still keeps its bone, so bone indices and animation mapping stay
            // aligned. Only its visuals, light, references and emitters are skipped.
            if (removed is not null && removed(node))
            {
                continue;
            }

            // A part hidden at rest that an animation fades in is built hidden at full alpha.
            var baked = node.Mesh is { } hidden && HasGeometry(node, hidden)
                && fadedIn?.Contains(node.Name) == true && MaterialFactory.PartAlpha(node) <= 0.001f;

            if (node.Mesh is { } mesh && (baked || ShouldRender(node, mesh)))
            {
                var instance = LitMesh.Create();
                instance.Name = node.Name;
                instance.Mesh = GetMesh(node, mesh, textureOverride, false, envOverride, model.AffectedByFog, baked, shading, tint, field);
                ReceiveShadow(instance, field);
                if (headParts?.Contains(node) == true)
                {
                    LitMesh.SetHeadPart(instance);
                }

                if (mesh.Skin is { } skin)
                {
                    // The skinned instance hangs under the skeleton with the path "..", so the
                    // skin's bone indices resolve against this skeleton.
                    instance.Skin = BuildSkin(model, skin, bone, boneOf, globalRest);
                    skeleton.AddChild(instance);
                    instance.Skeleton = new NodePath("..");
                }
                else
                {
                    animated.GetAttachment(bone).AddChild(instance);
                    if (mesh.Dangly is not null)
                    {
                        MeshInstance3D? danglyCaster = null;
                        // A dangly mesh is left out of ShadowSkin, so this caster is its only
                        // shadow. It is created per instance so the DanglyMeshNode can deform it.
                        if (CastsShadows(model) && ShadowCasting.MeshCasts(node))
                        {
                            danglyCaster = ShadowCasterMesh.Create(node.Name + "_shadow", NewShadowMesh(mesh), ShadowCasterLevels.All, false, false, null);
                            animated.GetAttachment(bone).AddChild(danglyCaster);
                            animated.AddDanglyCaster(danglyCaster);
                        }

                        instance.AddChild(new DanglyMeshNode(mesh, instance, skeleton, bone, false, danglyCaster));
                    }
                }

                var material = instance.Mesh.SurfaceGetMaterial(0);
                // A baked part is fully transparent at rest, so it gets no sun caster.
                if (sun && !baked && ShadowCasting.SunCasterMesh(node) && MaterialFactory.CastsFromSun(material))
                {
                    animated.GetAttachment(bone).AddChild(
                        ShadowCasterMesh.Create(node.Name + "_sunshadow", GetShadowMesh(mesh), ShadowCasterLevels.All, true, false, null));
                }

                if (drawnCasters is not null && !baked && ShadowCasting.DrawnCreatureCasterMesh(node))
                {
                    switch (MaterialFactory.DrawnCasterOf(material, MaterialFactory.PartAlpha(node)))
                    {
                        case ShadowCasting.DrawnCaster.Solid:
                            // Solid parts need no texture. Blended and cut-out parts carry the
                            // diffuse image, with an alpha-test threshold of 0.35 or 0.5.
                            drawnCasters.Add(new DrawnCasterPart(node, null, 0f));
                            break;
                        case ShadowCasting.DrawnCaster.Blended:
                            drawnCasters.Add(new DrawnCasterPart(node, _materials.DiffuseImage(mesh, textureOverride), 0.35f));
                            break;
                        case ShadowCasting.DrawnCaster.Cutout:
                            drawnCasters.Add(new DrawnCasterPart(node, _materials.DiffuseImage(mesh, textureOverride), 0.5f));
                            break;
                    }
                }

                // Baked parts are registered at alpha 1 for drawing, but the real part alpha is
                // passed as well.
                var alpha = MaterialFactory.PartAlpha(node);
                animated.AddMesh(
                    bone,
                    instance,
                    !node.Is(MdlNodeFlags.Anim) && !node.Is(MdlNodeFlags.Saber),
                    baked ? 1f : alpha,
                    MaterialFactory.TakesAnimAlpha(material),
                    alpha);
                animated.AddBuiltMesh(node, instance, baked);
                _materials.TrackUser(instance, material);
            }

            var light = BuildLight(node);
            if (light is not null)
            {
                animated.GetAttachment(bone).AddChild(light);
            }

            if (References is not null && node.ReferenceModel is { Length: > 0 } reference)
            {
                // References are queued rather than built now, and attached to the bone's
                // attachment once all nodes are built.
                _pendingReferences.Add((null, animated, bone, reference));
            }

            if (emitters && node.Emitter is not null)
            {
                var emitter = EmitterNode.Create(node, _materials.Textures);
                if (emitter is not null)
                {
                    var attachment = animated.GetAttachment(bone);

                    // Reference children sit beside the emitter as marked placeholder nodes.
                    foreach (var child in node.Children)
                    {
                        if (child.ReferenceModel is { Length: > 0 } childReference)
                        {
                            Node3D placeholder = new() { Name = child.Name, Transform = LocalTransform(child) };
                            placeholder.SetMeta("mdl_reference", childReference);
                            attachment.AddChild(placeholder);
                        }
                    }

                    // The emitter is added after the placeholders.
                    attachment.AddChild(emitter);
                    animated.AddEmitter(bone, emitter);
                }
            }
        }

        // The drawn caster is built first, because whether it exists decides the plain caster's
        // name and shadow levels.
        var drawn = drawnCasters is { Count: > 0 } ? DrawnShadowSkin(model, drawnCasters, boneOf, globalRest) : null;

        if (CastsShadows(model) && ShadowSkin(model, nodes, boneOf, globalRest) is { } shadow)
        {
            // Without a drawn caster, the plain shadow covers all levels. With one, it covers only
            // Low and the drawn caster covers High. "shadow_fallback" names the case where drawn
            // casters were asked for but produced no mesh.
            var caster = ShadowCasterMesh.Create(
                drawnCasters is not null && drawn is null ? "shadow_fallback" : "shadow",
                shadow.Mesh,
                drawn is null ? ShadowCasterLevels.All : ShadowCasterLevels.Low,
                false,
                false,
                shadow.Skin);
            skeleton.AddChild(caster);
            caster.Skeleton = new NodePath("..");
        }

        if (drawn is { } drawnShadow)
        {
            var caster = ShadowCasterMesh.Create("shadow_drawn", drawnShadow.Mesh, ShadowCasterLevels.High, false, false, drawnShadow.Skin);
            skeleton.AddChild(caster);
            caster.Skeleton = new NodePath("..");
        }

        AttachReferences(refMark);
        return animated;
    }

    /// <summary>Builds the reference models queued since <paramref name="mark"/> and hangs each on its
    /// node or bone attachment, then drops them from the queue.</summary>
    private void AttachReferences(int mark)
    {
        // The end is read before any build. The removal below drops exactly this call's range,
        // even if a nested build appended and removed its own entries.
        var end = _pendingReferences.Count;
        if (References is { } references)
        {
            for (var i = mark; i < end; i++)
            {
                var (root, attachment, bone, reference) = _pendingReferences[i];
                // A reference that builds nothing is dropped without a node.
                if (references.Build(reference) is { } built)
                {
                    (root ?? attachment!.GetAttachment(bone)).AddChild(built);
                }
            }
        }

        _pendingReferences.RemoveRange(mark, end - mark);
    }

    /// <summary>Lets every instance of a geometry share one mesh per material key; a dangly mesh gets
    /// its own mesh over cached surface data.</summary>
    private ArrayMesh GetMesh(MdlNode node, MdlMesh mesh, string? textureOverride, bool room, string? envOverride, bool fog, bool alphaOne = false, ObjectShadingScope shading = ObjectShadingScope.None, Vector3? tint = null, ObjectFieldKind _field = ObjectFieldKind.None)
    {
        var key = (mesh, textureOverride, room, envOverride, alphaOne, shading, tint, _field);

        // A dangly mesh is deformed per instance, so its mesh never comes from the shared cache.
        if (mesh.Dangly is not null && !mesh.Saber)
        {
            if (!_danglySurfaces.TryGetValue(key, out var dangly))
            {
                dangly = _danglySurfaces[key] = BuildSurface(node, mesh, textureOverride, room, envOverride, fog, alphaOne, shading, tint, _field);
            }

            // Only the surface arrays and material are shared. Each dangly instance gets a fresh
            // ArrayMesh, so deforming one never moves another.
            using var _ = Profiler.Scope("Model.DanglyMesh");
            ArrayMesh arrayMesh = new();
            arrayMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, dangly.Arrays, flags: dangly.Format);
            arrayMesh.SurfaceSetMaterial(0, dangly.Material);
            return arrayMesh;
        }

        if (_meshes.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var surface = BuildSurface(node, mesh, textureOverride, room, envOverride, fog, alphaOne, shading, tint, _field);
        ArrayMesh created = new();
        created.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, surface.Arrays, flags: surface.Format);
        created.SurfaceSetMaterial(0, surface.Material);
        // Dangly surfaces are not disposed, because their arrays stay cached to build later
        // instances.
        surface.Arrays.Dispose(); // the mesh owns copies now
        return _meshes[key] = created;
    }

    /// <summary>One surface's arrays, its vertex-format flags and its material -- the single body behind
    /// both the shared mesh cache and the per-instance dangly meshes.</summary>
    private (Godot.Collections.Array Arrays, Mesh.ArrayFormat Format, Godot.Material Material) BuildSurface(
        MdlNode node, MdlMesh mesh, string? textureOverride, bool room, string? envOverride, bool fog, bool alphaOne, ObjectShadingScope shading, Vector3? tint, ObjectFieldKind _field)
    {
        using var _ = Profiler.Scope("Model.Mesh");
        Godot.Collections.Array arrays = [];
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = mesh.Positions.Select(GameSpace.V).ToArray();
        if (mesh.Normals is { } normals)
        {
            arrays[(int)Mesh.ArrayType.Normal] = normals.Select(GameSpace.V).ToArray();
        }

        if (mesh.Uv0 is { } uv0)
        {
            arrays[(int)Mesh.ArrayType.TexUV] = uv0.Select(GameSpace.V).ToArray();
        }

        if (mesh.Uv1 is { } uv1)
        {
            arrays[(int)Mesh.ArrayType.TexUV2] = uv1.Select(GameSpace.V).ToArray();
        }

        if (mesh.Skin is { } skin)
        {
            (var bones, var weights) = SkinArrays(skin, mesh.Positions.Length);
            arrays[(int)Mesh.ArrayType.Bones] = bones;
            arrays[(int)Mesh.ArrayType.Weights] = weights;
        }

        // Saber meshes use the fixed strip index table instead of their faces.
        arrays[(int)Mesh.ArrayType.Index] = mesh.Saber ? MdlMesh.SaberStrips : Indices(mesh, 0);
        var mat = Profiler.Scope("Model.Material");
        var matOut = _materials.Get(node, mesh, textureOverride, room, envOverride, fog, alphaOne ? 1f : null, shading, tint, _field);
        mat.Dispose();

        var format = default(Mesh.ArrayFormat);
        // The tangent frame replaces the Normal array and fills custom channels 0 to 2. Island
        // boxes use channel 3, so both can be present at once.
        if (_materials.UsesTangentFrame(matOut))
        {
            format = AddTangentFrame(arrays, mesh);
        }

        if (_materials.HoldsIslands(matOut))
        {
            // Repeats fold back onto their own island (see AddIslandBoxes).
            format |= AddIslandBoxes(arrays, mesh);
        }

        return (arrays, format, matOut);
    }

    /// <summary>Each vertex's UV island box, as four floats in the CUSTOM3 channel, for materials that
    /// wrap texture repeats within their island.</summary>
    private static Mesh.ArrayFormat AddIslandBoxes(Godot.Collections.Array arrays, MdlMesh mesh)
    {
        var boxes = Pelbenia.Core.Formats.Textures.UvIslands.Boxes(mesh.Uv0, mesh.Faces);
        var packed = new float[boxes.Length * 4];
        for (var v = 0; v < boxes.Length; v++)
        {
            (packed[v * 4], packed[v * 4 + 1], packed[v * 4 + 2], packed[v * 4 + 3]) =
                (boxes[v].X, boxes[v].Y, boxes[v].Z, boxes[v].W);
        }

        arrays[(int)Mesh.ArrayType.Custom3] = packed;
        // The format declares channel 3 as four floats per vertex, matching the packed array's
        // layout.
        return (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom3Shift);
    }

    /// <summary>
    /// Adds tangents and bitangents to a surface mesh.
    /// </summary>
    /// <param name="arrays"></param>
    /// <param name="mesh"></param>
    /// <returns>Mesh.ArrayFormat.</returns>
    private static Mesh.ArrayFormat AddTangentFrame(Godot.Collections.Array arrays, MdlMesh mesh)
    {
        // TangentSpace is read as three vectors per vertex, at index v×3. It must be at least
        // three times as long as Positions, and Normals must not be null here.
        var faces = mesh.TangentSpace;
        var normals = mesh.Normals;

        var count = mesh.Positions.Length;
        var tangents = new float[count * 4];
        var binormals = new float[count * 3];
        var flips = new float[count * 3];
        var lightmapNormals = new float[count * 3];
        var faceNormals = new GVector3[count];
        for (var v = 0; v < count; v++)
        {
            // Each vertex's frame comes from its normal and its three tangent-space vectors.
            var (normal, tangentX, binormal, flip, lightmapNormal) = BumpShading.Frame(normals[v], faces[v * 3], faces[v * 3 + 1], faces[v * 3 + 2]);
            faceNormals[v] = GameSpace.V(normal);

            var t = GameSpace.V(tangentX);
            tangents[v * 4] = t.X;
            tangents[v * 4 + 1] = t.Y;
            tangents[v * 4 + 2] = t.Z;
            // The tangent's w is always 1, so the bitangent sign is never flipped.
            tangents[v * 4 + 3] = 1f;

            Put(binormals, v, binormal);
            Put(flips, v, flip);
            Put(lightmapNormals, v, lightmapNormal);

            void Put(float[] array, int v, Vector3 m)
            {
                array[v * 3] = m.X;
                array[v * 3 + 1] = m.Y;
                array[v * 3 + 2] = m.Z;
            }
        }

        // This overwrites the normals BuildSurface set with the ones from BumpShading.Frame.
        arrays[(int)Mesh.ArrayType.Normal] = faceNormals;
        arrays[(int)Mesh.ArrayType.Tangent] = tangents;
        arrays[(int)Mesh.ArrayType.Custom0] = binormals;
        arrays[(int)Mesh.ArrayType.Custom1] = flips;
        arrays[(int)Mesh.ArrayType.Custom2] = lightmapNormals;
        // The three custom channels each hold three floats per vertex, matching the binormal, flip
        // and lightmap-normal arrays.
        const long rgbFloat = (long)Mesh.ArrayCustomFormat.RgbFloat;
        return (Mesh.ArrayFormat)(rgbFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift
            | rgbFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift
            | rgbFloat << (int)Mesh.ArrayFormat.FormatCustom2Shift);
    }

    /// <summary>
    /// Swaps the texture override of an animated model's built meshes. Nothing happens when the
    /// override is unchanged; each instance whose mesh changes is rebound, tracked for its new material,
    /// and refreshed in the stealth pass or its force-sight state.
    /// </summary>
    public void Retexture(AnimatedModel model, string? textureOverride)
    {
        // Compared ignoring case, so a change only in letter case rebuilds nothing.
        if (string.Equals(model.TextureOverride, textureOverride, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        model.TextureOverride = textureOverride; // future builds honor it
        var fog = model.Model.AffectedByFog;

        foreach (var built in model.BuiltMeshes)
        {
            // Freed instances and nodes without a mesh are skipped, not removed.
            if (!GodotObject.IsInstanceValid(built.Instance) || built.Node.Mesh is not { } mesh)
            {
                continue;
            }

            // The same key inputs are passed as at build time except the texture. An instance
            // whose key still maps to the same cached mesh keeps it untouched.
            var arrayMesh = GetMesh(built.Node, mesh, textureOverride, false, model.EnvOverride, fog, built.AlphaOne, model.Shading, model.Tint, model.Field);
            if (!ReferenceEquals(built.Instance.Mesh, arrayMesh))
            {
                built.Instance.Mesh = arrayMesh;
                // The dangly helper rebinds to the new mesh.
                DanglyMeshNode.Of(built.Instance)?.Rebind();
                _materials.TrackUser(built.Instance, arrayMesh.SurfaceGetMaterial(0));
                if (model.StealthDraw)
                {
                    StealthDrawing.SetMesh(built.Instance, true, _materials);
                }
                else
                {
                    model.RefreshForceSight(built.Instance);
                }
            }
        }

        model.RefreshOverlay();
    }

    /// <summary>
    /// Maps nodes to visuals recursively by positional index, counting only children marked as model nodes.
    /// This lets system extensions (such as animation controller) handle the visuals.
    /// </summary>
    /// <param name="model"></param>
    /// <param name="root"></param>
    /// <returns>Dictionary&lt;MdlNode, Node3D&gt;.</returns>
    public static Dictionary<MdlNode, Node3D> MapNodes(MdlModel model, Node3D root)
    {
        Dictionary<MdlNode, Node3D> map = [];

        void Walk(MdlNode node, Node3D built)
        {
            map[node] = built;
            List<Node3D> children = [.. built.GetChildren(false).OfType<Node3D>().Where(c => c.HasMeta(ModelNodeMeta))];
            // Children are paired by order, up to the shorter count. Extra MDL children or extra
            // marked nodes stay unmapped.
            for (var i = 0; i < node.Children.Count && i < children.Count; i++)
            {
                Walk(node.Children[i], children[i]);
            }
        }

        Walk(model.Root, root);
        return map;
    }

    /// <summary>Finds a named hook node -- the heldnode* attachment points.</summary>
    public static Node3D? FindHook(Node3D visual, string name)
    {
        // An animated model is searched by attachment name first, then by a tree search.
        return (visual as AnimatedModel)?.GetAttachment(name) ?? FindNode(visual, name);
    }

    /// <summary>Finds a node under <paramref name="root"/> by <paramref name="name"/>
    /// (<see cref="StringComparison.OrdinalIgnoreCase"/>).</summary>
    public static Node3D? FindNode(Node3D root, string name)
    {
        // Depth-first search that returns the first match, which may be the root itself.
        if (root.Name.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            return root;
        }

        foreach (var child in root.GetChildren(false).OfType<Node3D>())
        {
            if (FindNode(child, name) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds one node of a static model and its subtree.
    /// </summary>
    private Node3D BuildStaticNode(MdlNode node, string? textureOverride, bool collision, bool room, bool casts, bool fog, bool keepHidden = false, bool inPart = false)
    {
        // Matched by reference. Everything below the dynamic part inherits these settings through
        // the recursion.
        if (room && ReferenceEquals(node, _dynamicPart))
        {
            room = false;   // Inside a dynamic part nothing is built as room geometry.
            casts = _dynamicPartCasts;
            inPart = true;
        }

        // A dropped part returns before its children are built, so its whole subtree is replaced
        // by one empty node.
        if (_droppedParts is { } dropped && dropped.Contains(node))
        {
            // Stays hidden: cutscene visibility toggles show it (SetObjectVisible) when the shot wants it.
            Node3D hiddenPart = new() { Name = node.Name, Transform = LocalTransform(node), Visible = false };
            hiddenPart.SetMeta(ModelNodeMeta, true);
            return hiddenPart;
        }

        // A fully transparent mesh that may be shown later is built anyway, hidden.
        var baked = (keepHidden || _fadedIn?.Contains(node.Name) == true)
            && node.Mesh is { } hidden && HasGeometry(node, hidden) && MaterialFactory.PartAlpha(node) <= 0.001f;

        Node3D built;
        if (node.Mesh is { } mesh && (baked || ShouldRender(node, mesh)))
        {
            MeshInstance3D instance = room ? new() : LitMesh.Create();
            instance.Mesh = GetMesh(node, mesh, textureOverride, room, null, fog, baked, _staticShading, _staticTint,
                room ? ObjectFieldKind.None : inPart ? ObjectFieldKind.RoomPart : _staticField);
            _staticMeshes?.Add(instance);
            var material = instance.Mesh.SurfaceGetMaterial(0);
            _materials.TrackUser(instance, material);
            if (baked)
            {
                // Baked parts start invisible. Their animated alpha uniform is also zeroed, so the
                // material agrees until an animation fades them in.
                instance.Transparency = 1f;
                if (MaterialFactory.TakesAnimAlpha(material))
                {
                    InstanceUniforms.Set(instance, MaterialFactory.AnimAlphaParam, 0f);
                }
            }

            if (collision)
            {
                using (Profiler.Scope("Model.Collision"))
                {
                    AddTrimeshCollision(instance, mesh);
                }
            }

            if (_sunCasters && !baked && ShadowCasting.SunCasterMesh(node) && MaterialFactory.CastsFromSun(material))
            {
                instance.AddChild(ShadowCasterMesh.Create(node.Name + "_sunshadow", GetShadowMesh(mesh), ShadowCasterLevels.All, true, false, null));
            }

            if (_heldCasters is { } helds && !baked && helds.Contains(node) && MaterialFactory.CastsFromSun(material))
            {
                instance.AddChild(ShadowCasterMesh.Create(node.Name + "_heldshadow", GetShadowMesh(mesh), ShadowCasterLevels.High, false, true, null));
            }

            if (room)
            {
                // Room meshes go on layer 19 and cast no shadow, the same as ReceiveShadow does
                // for creature and placeable fields.
                instance.Layers |= 1u << 19;
                instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
            else if (!inPart)
            {
                ReceiveShadow(instance, _staticField);
            }

            built = instance;
        }
        else
        {
            built = new Node3D();
        }

        built.Name = node.Name;
        built.Transform = LocalTransform(node);
        built.SetMeta(ModelNodeMeta, true);

        var referencedModel = node.ReferenceModel;
        if (referencedModel is { Length: > 0 })
        {
            built.SetMeta("mdl_reference", referencedModel);
            if (References is not null)
            {
                _pendingReferences.Add((built, null, -1, referencedModel));
            }
        }

        MeshInstance3D? shadowCaster = null;
        // Casting here follows the node's MeshCasts test, even when the node was baked or not
        // drawn.
        if (casts && ShadowCasting.MeshCasts(node))
        {
            // A dangly mesh gets its own caster copy, which its DanglyMeshNode deforms with the drawn mesh.
            var solid = node.Mesh!.Dangly is not null;
            var caster = ShadowCasterMesh.Create(
                node.Name + "_shadow",
                solid ? NewShadowMesh(node.Mesh) : GetShadowMesh(node.Mesh),
                ShadowCasterLevels.All,
                false,
                false,
                null);
            built.AddChild(caster);
            if (solid)
            {
                shadowCaster = caster;
            }
        }

        // Only a drawn mesh gets the dangly helper, and it is given the caster copy so both move
        // together.
        if (built is MeshInstance3D meshHost && node.Mesh!.Dangly is not null)
        {
            meshHost.AddChild(new DanglyMeshNode(node.Mesh, meshHost, null, -1, room, shadowCaster));
        }

        var light = BuildLight(node);
        if (light is not null)
        {
            built.AddChild(light);
        }

        if (node.Emitter is not null)
        {
            var emitter = EmitterNode.Create(node, _materials.Textures);
            if (emitter is not null)
            {
                built.AddChild(emitter);
            }
        }

        foreach (var child in node.Children)
        {
            // The flags after possible dynamic-part changes are passed down, so descendants
            // inherit them.
            built.AddChild(BuildStaticNode(child, textureOverride, collision, room, casts, fog, keepHidden, inPart));
        }

        // Built hidden and left childless: nothing under it needs to be visible.
        if (baked && built.GetChildCount(false) == 0)
        {
            built.Visible = false;
        }

        return built;
    }

    /// <summary>
    /// Converts a node's rest transform to its game-space local transform.
    /// </summary>
    /// <param name="node"></param>
    /// <returns>The rest transform.</returns>
    private static Transform3D LocalTransform(MdlNode node)
    {
        // The orientation is normalized before it becomes the basis, so a slightly off quaternion
        // cannot add scale.
        Basis basis = new(GameSpace.Q(node.Orientation).Normalized());

        // A scale rest value scales the node uniformly.
        if (RestScale(node) is { } rest)
        {
            basis = basis.Scaled(GVector3.One * rest);
        }

        return new Transform3D(basis, GameSpace.V(node.Position));
    }

    /// <param name="node"></param>
    /// <returns>The node's scale rest value from the first row of its scale controller, or null.</returns>
    public static float? RestScale(MdlNode node)
    {
        if (node.GetController(MdlControllerType.Scale) is not ({ RowCount: > 0 } scale))
        {
            return null;
        }

        // Only the first value of row 0 is used. It never falls below MinScale, so the basis is
        // never singular and AffineInverse in the skin code stays defined.
        return Math.Max(scale.Row(0)[0], MinScale);
    }

    private static Godot.Skin BuildSkin(MdlModel model, MdlSkin skin, int meshBone, Dictionary<MdlNode, int> boneOf, Transform3D[] globalRest)
    {
        Godot.Skin BuildSkin = new();
        var meshBind = globalRest[meshBone];
        for (var i = 0; i < skin.BoneNodeNumbers.Length; i++)
        {
            // A skin bone whose node has no bone falls back to the mesh's own bone.
            var bone = model.SkinBoneNode(skin, i) is { } node && boneOf.TryGetValue(node, out var index) ? index : meshBone;
            // The bind maps mesh space into the bone's rest space: inverse global rest of the bone
            // times the mesh bone's global rest.
            BuildSkin.AddBind(bone, globalRest[bone].AffineInverse() * meshBind);
        }

        // The extra bind is the mesh's own bone, which SkinArrays gives to vertices without weights.
        BuildSkin.AddBind(meshBone, Transform3D.Identity);
        return BuildSkin;
    }

    /// <summary>
    /// Whether a model of this classification casts shadows (<see cref="ShadowCasting.ModelCasts" />).
    /// </summary>
    /// <param name="model"></param>
    /// <returns>Whether the model casts shadows.</returns>
    private static bool CastsShadows(MdlModel model) => ShadowCasting.ModelCasts(model.Classification);

    /// <summary>Puts an instance of the placeable field kind on the static room layer, casting no shadow of its
    /// own.</summary>
    private static void ReceiveShadow(GeometryInstance3D instance, ObjectFieldKind field)
    {
        // Only placeable fields change. Other fields keep the default layers and shadow casting.
        if (field is not ObjectFieldKind.Placeable)
        {
            return;
        }

        instance.Layers |= 1u << 19;
        instance.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
    }

    /// <summary>Names of the parts some animation keys to a visible alpha; null when there are none.</summary>
    private static HashSet<string>? AlphaKeyedVisible(MdlModel model)
    {
        HashSet<string>? visible = null;
        foreach (var animation in model.Animations)
        {
            foreach (var part in animation.Root.DescendantsAndSelf())
            {
                if (part.GetController(MdlControllerType.MeshAlpha) is not ({ RowCount: > 0 } alpha))
                {
                    continue;
                }

                for (var k = 0; k < alpha.RowCount; k++)
                {
                    // A part counts if any key in any animation is above 0.001. Names are
                    // collected across all animations, ignoring case.
                    if (alpha.Row(k)[0] > 0.001f)
                    {
                        (visible ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(part.Name);
                        break;
                    }
                }
            }
        }

        return visible;
    }

    // One shared shadow copy per mesh.
    private Godot.ArrayMesh GetShadowMesh(MdlMesh mesh) =>
        _shadowMeshes.TryGetValue(mesh, out var built) ? built : _shadowMeshes[mesh] = NewShadowMesh(mesh);

    /// <summary>The shadow map's copy of a mesh: positions and faces only, in game space.</summary>
    private static ArrayMesh NewShadowMesh(MdlMesh mesh)
    {
        using var _ = Profiler.Scope("Model.ShadowMesh");
        using Godot.Collections.Array arrays = [];
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = mesh.Positions.Select(GameSpace.V).ToArray();
        arrays[(int)Mesh.ArrayType.Index] = Indices(mesh, 0);
        ArrayMesh arrayMesh = new();
        arrayMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return arrayMesh;
    }

    /// <summary>
    /// An animated model's shadow-map copy: every casting mesh's positions in one mesh, each vertex
    /// bound wholly to its node's bone, so a moving part casts where it is. Cached per model; null when
    /// no mesh casts.
    /// </summary>
    private (ArrayMesh Mesh, Godot.Skin Skin)? ShadowSkin(MdlModel model, List<MdlNode> nodes, Dictionary<MdlNode, int> boneOf, Transform3D[] globalRest)
    {
        if (_shadowSkins.TryGetValue(model, out var cached))
        {
            return cached;
        }

        // A dangly mesh shadows through its own caster instead.
        List<GVector3> positions = [];
        List<int> bones = [];
        List<int> faces = [];
        Godot.Skin skin = new();
        foreach (var node in nodes)
        {
            // MeshCasts is taken to imply a mesh, since Mesh is dereferenced unchecked.
            if (!ShadowCasting.MeshCasts(node) || node.Mesh!.Dangly is not null)
            {
                continue;
            }

            var meshHere = node.Mesh;
            var bone = boneOf[node];
            var bindStart = skin.GetBindCount();
            // One bind per node, and each vertex uses slot 0 only. Positions are stored in model
            // rest space, so inverse global rest moves them back to bone space before posing.
            skin.AddBind(bone, globalRest[bone].AffineInverse());
            var offset = positions.Count;
            foreach (var p in meshHere.Positions)
            {
                positions.Add(globalRest[bone] * GameSpace.V(p));
                bones.AddRange([bindStart, 0, 0, 0]);
            }

            faces.AddRange(Indices(meshHere, offset));
        }

        if (positions.Count == 0)
        {
            // Caching null means a model with no casting meshes is not scanned again.
            return _shadowSkins[model] = null;
        }

        var weights = new float[positions.Count * 4];
        for (var i = 0; i < positions.Count; i++)
        {
            // Slot 0 carries all the weight and the other three stay 0. The bone index in slot 0
            // is the node's bind.
            weights[i * 4] = 1; // One full weight per vertex.
        }

        Godot.Collections.Array arrays = [];
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = positions.ToArray();
        arrays[(int)Mesh.ArrayType.Bones] = bones.ToArray();
        arrays[(int)Mesh.ArrayType.Weights] = weights;
        arrays[(int)Mesh.ArrayType.Index] = faces.ToArray();
        ArrayMesh mesh = new();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return _shadowSkins[model] = (mesh, skin);
    }

    /// <summary>The shadow copy of the parts a creature casts as drawn: each skinned like its drawn mesh
    /// and, for a cut-out material, holding only the faces its texture keeps. Cached per model and
    /// caster set.</summary>
    /// <param name="model"></param>
    /// <param name="casters"></param>
    /// <param name="boneOf"></param>
    /// <param name="globalRest"></param>
    /// <returns>The shadow mesh and its skin, or null.</returns>
    private (ArrayMesh Mesh, Godot.Skin Skin)? DrawnShadowSkin(MdlModel model, List<DrawnCasterPart> casters, Dictionary<MdlNode, int> boneOf, Transform3D[] globalRest)
    {
        // A cut-out part adds its blend mode and alpha test to the key, so the same parts with
        // other cut-outs get another mesh.
        var key = (model, string.Join("|", casters.Select(c => c.Cutout is (var blend, _) ? $"{c.Node.Name}/{blend}@{c.AlphaTest}" : c.Node.Name)));
        if (_drawnShadowSkins.TryGetValue(key, out var cached))
        {
            return cached;
        }

        using var _ = Profiler.Scope("Model.ShadowMesh");
        List<GVector3> positions = [];
        List<int> bones = [];
        List<float> weights = [];
        List<int> faces = [];
        Godot.Skin skin = new();
        foreach (var (part, cutout, alphaTest) in casters)
        {
            var meshHere = part.Mesh!;
            var bone = boneOf[part];
            var offset = positions.Count;
            var bindStart = skin.GetBindCount();
            // Positions stay mesh-local; the binds place them as the drawn mesh is placed.
            positions.AddRange(meshHere.Positions.Select(GameSpace.V));
            if (meshHere.Skin is { } dangleSkin)
            {
                var global = globalRest[bone];
                for (var k = 0; k < dangleSkin.BoneNodeNumbers.Length; k++)
                {
                    var node = model.SkinBoneNode(dangleSkin, k);
                    var b = node is not null && boneOf.TryGetValue(node, out var idx) ? idx : bone;
                    // The same bind rule as BuildSkin, offset by bindStart, so each part's binds
                    // are independent within the shared skin.
                    skin.AddBind(b, globalRest[b].AffineInverse() * global);
                }

                skin.AddBind(bone, Transform3D.Identity); // the mesh-bone slot for vertices without weights

                var (boneIndices, boneWeights) = SkinArrays(dangleSkin, meshHere.Positions.Length);
                foreach (var index in boneIndices)
                {
                    // Skin-local indices are shifted by this part's first bind. A vertex without
                    // weights lands on the mesh-bone bind added just above.
                    bones.Add(bindStart + index);
                }

                weights.AddRange(boneWeights);
            }
            else
            {
                skin.AddBind(bone, Transform3D.Identity);
                for (var v = 0; v < meshHere.Positions.Length; v++)
                {
                    // A rigid part binds all four slots to its one identity bind, with slot 0
                    // weighted fully.
                    bones.AddRange([bindStart, bindStart, bindStart, bindStart]);
                    weights.AddRange([1f, 0, 0, 0]);
                }
            }

            if (cutout is (_, var image))
            {
                // Holes get punched the way the surface's alpha test would draw them.
                MdlFace[] keep;
                using (Profiler.Scope("Model.ShadowFaces"))
                {
                    keep = ShadowCasting.CutoutCasterFaces(image, meshHere.Uv0, meshHere.Faces, alphaTest);
                }

                // Only faces the texture keeps survive. If none remain, the part adds vertices but
                // no faces.
                var casterFaces = Indices(keep, offset);
                faces.AddRange(casterFaces);
                // The kept faces also go in with reversed winding, so they cast from either side.
                for (var c = 0; c < casterFaces.Length; c += 3)
                {
                    // The reversed copy swaps the second and third index. Without it, a cut-out
                    // such as a leaf would cast from one side only.
                    faces.AddRange([casterFaces[c], casterFaces[c + 2], casterFaces[c + 1]]);
                }
            }
            else
            {
                faces.AddRange(Indices(meshHere.Faces, offset));
            }
        }

        if (positions.Count == 0)
        {
            // Null is cached for this key too.
            return _drawnShadowSkins[key] = null;
        }

        using Godot.Collections.Array arrays = [];
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = positions.ToArray();
        arrays[(int)Mesh.ArrayType.Bones] = bones.ToArray();
        arrays[(int)Mesh.ArrayType.Weights] = weights.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = faces.ToArray();
        ArrayMesh drawn = new();
        drawn.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return _drawnShadowSkins[key] = (drawn, skin);
    }

    /// <summary>
    /// Cutout is null for solid parts. AlphaTest only matters when Cutout is set.
    /// </summary>
    private readonly record struct DrawnCasterPart(MdlNode Node, (string Texture, TextureData Image)? Cutout, float AlphaTest);

    /// <summary>Triangle indices for one mesh's faces, at <paramref name="offset"/>'s base. Game space
    /// reverses the winding.</summary>
    /// <param name="mesh"></param>
    /// <param name="offset"></param>
    /// <returns>Triangle indices.</returns>
    private static int[] Indices(MdlMesh mesh, int offset) =>
        Indices(mesh.Faces, offset);

    /// <summary>Triangle indices for an arbitrary face set (a cutout shadow keeps only its live faces).</summary>
    private static int[] Indices(MdlFace[] faces, int offset)
    {
        // Every face becomes three indices in the order V0, V2, V1. That reversal is what the
        // summary means by game space reversing the winding.
        int[] indices = new int[faces.Length * 3];
        for (var f = 0; f < faces.Length; f++)
        {
            MdlFace face = faces[f];
            indices[f * 3] = offset + face.V0;
            indices[f * 3 + 1] = offset + face.V2;
            indices[f * 3 + 2] = offset + face.V1;
        }

        return indices;
    }

    /// <summary>
    /// Whether a mesh is drawn: it has geometry (<see cref="HasGeometry"/>) and a visible part alpha.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="mesh"></param>
    /// <returns>Whether the mesh is drawn.</returns>
    internal static bool ShouldRender(MdlNode node, MdlMesh mesh) =>
        HasGeometry(node, mesh) && MaterialFactory.PartAlpha(node) > 0.001f;

    private static bool HasGeometry(MdlNode node, MdlMesh mesh) =>
        mesh.Render && mesh.Faces.Length > 0 && mesh.Positions.Length > 0 && !node.Is(MdlNodeFlags.Aabb);

    /// <summary>
    /// Adds a static trimesh collider to a mesh, its vertices snapped to a 0.1 mm grid. Saber meshes use
    /// Godot's own trimesh collision; a mesh without faces gets none.
    /// </summary>
    /// <param name="instance"></param>
    /// <param name="mesh"></param>
    private static void AddTrimeshCollision(MeshInstance3D instance, MdlMesh mesh)
    {
        if (mesh.Saber)
        {
            // Saber meshes use their strip index table rather than faces, so Godot builds the
            // trimesh from the drawn mesh.
            instance.CreateTrimeshCollision();
            return;
        }

        if (mesh.Faces.Length == 0)
        {
            return;
        }

        static float Snap(float value) =>
            (float)(Math.Floor(value / Step + 0.5) * Step);

        // The vertices are unindexed: three per face, in the same reversed winding as the drawn
        // mesh. They come from the raw positions, snapped; GameSpace.V would copy them unchanged.
        int[] indexArray = Indices(mesh, 0);
        var vertices = new GVector3[indexArray.Length];
        for (var i = 0; i < indexArray.Length; i++)
        {
            Vector3 p = mesh.Positions[indexArray[i]];
            vertices[i] = new GVector3(Snap(p.X), Snap(p.Y), Snap(p.Z));
        }

        ConcavePolygonShape3D shape = new();
        shape.SetFaces(vertices);
        StaticBody3D body = new() { Name = "_col" };
        body.AddChild(new CollisionShape3D { Name = "CollisionShape3D", Shape = shape });
        instance.AddChild(body);
    }

    /// <summary>
    /// The node's light as a <see cref="ModelLight"/>, or null when the node has none.
    /// </summary>
    /// <param name="node"></param>
    private static ModelLight? BuildLight(MdlNode node) =>
        Pelbenia.Core.Lighting.SceneLight.FromNode(node, default) is { } light
            ? new ModelLight { Name = node.Name + "_light", Light = light }
            : null;

    /// <summary>Bone indices and weights packed four per vertex. Valid weights are normalized and
    /// quantized; a vertex without any is bound wholly to the mesh-bone bind past the skin's bones.</summary>
    private static (int[] Bones, float[] Weights) SkinArrays(MdlSkin skin, int vertexCount)
    {
        var bones = new int[vertexCount * 4];
        var weights = new float[vertexCount * 4];
        for (var v = 0; v < vertexCount; v++)
        {
            var sum = 0f;
            for (var slot = 0; slot < 4; slot++)
            {
                var i = v * 4 + slot;
                var local = skin.BoneIndices[i];
                var weight = skin.BoneWeights[i];
                // Slots with out-of-range bone indices or zero or negative weights are skipped and
                // stay bone 0, weight 0.
                if (local < 0 || local >= skin.BoneNodeNumbers.Length || weight <= 0)
                {
                    continue;
                }

                bones[i] = local;
                weights[i] = weight;
                sum += weight;
            }

            if (sum > 0)
            {
                for (var k = 0; k < 4; k++)
                {
                    // Normalization makes the remaining weights sum to 1. For example, 0.3 and 0.3
                    // become 0.5 and 0.5.
                    weights[v * 4 + k] /= sum;
                }

                QuantizeWeights(weights.AsSpan(v * 4, 4));
            }
            else
            {
                // No valid weight: the vertex goes wholly to the extra bind past the skin's bones,
                // at index BoneNodeNumbers.Length.
                bones[v * 4] = skin.BoneNodeNumbers.Length;
                weights[v * 4] = 1;
            }
        }

        return (bones, weights);
    }

    /// <summary>Snaps normalized weights onto a 1/65535 grid, the rounding remainder going to the
    /// heaviest slot.</summary>
    /// <param name="weights"></param>
    internal static void QuantizeWeights(Span<float> weights)
    {
        Span<int> units = stackalloc int[weights.Length];
        var total = 0;
        var dominant = 0;
        for (var slot = 0; slot < weights.Length; slot++)
        {
            // Each weight is rounded to the grid independently. For example, three weights of 1/3
            // give 21845 units each, a total of 65535.
            units[slot] = (int)MathF.Round(weights[slot] * WeightUnits);
            total += units[slot];
            // On a tie, the earlier slot stays dominant.
            if (weights[slot] > weights[dominant])
            {
                dominant = slot;
            }
        }

        // For example, weights 0.5, 0.25 and 0.25 round to 32768, 16384 and 16384, a total of
        // 65536. The dominant slot drops to 32767 so the total is exactly 65535.
        units[dominant] += WeightUnits - total; // grid drift lands on the dominant bone

        for (var slot = 0; slot < weights.Length; slot++)
        {
            // A slot with zero units is written as exactly 0. Any other slot gets a quarter unit
            // added above its grid value.
            weights[slot] = units[slot] > 0 ? (units[slot] + 0.25f) / WeightUnits : 0f;
        }
    }
}
