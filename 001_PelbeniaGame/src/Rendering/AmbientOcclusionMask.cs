namespace Pelbenia.Game.Rendering;

using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.World;
using Pelbenia.Game.World;
using Godot;

/// <summary>A viewport of the ambient occlusion pass: it renders one class of
/// tagged objects to a mask. The object mask (<c>ao-object</c>) takes doors,
/// creatures and placeables; the light mask (<c>ao-light</c>) takes emissive
/// surfaces and, when the pass asks for it, creature heads.
///
/// Tagging adds the mask's layer to the meshes under the area's roots; the
/// capture camera sees only that layer and follows the scene's current camera.
/// Roots come from the loaded area, and meshes the scene tree adds later are
/// picked up through <see cref="SceneTree.NodeAdded"/>.</summary>
public partial class AmbientOcclusionMask : SubViewport
{
    /// <summary>The layer the object mask tags meshes with, and the only one its
    /// capture camera sees.</summary>
    public const uint ObjectLayer = 1024;

    /// <summary>The light mask's layer.</summary>
    public const uint EmissiveLayer = 1 << 9;

    /// <summary>The instance uniform that carries a tagged mesh's class code.</summary>
    internal const string ClassUniform = "instance uniform float pelbenia_ao_class : instance_index(15) = 0.0;";

    /// <summary>The colour the class code is written as.</summary>
    internal const string ClassColour = "vec3(pelbenia_ao_class, 10.0 - pelbenia_ao_class, 20.0)";

    /// <summary>How long a mesh added without a known root is kept waiting for one.</summary>
    private const ulong PendingMs = 2000;

    /// <summary>How long after a build the roots may be rebuilt for waiting meshes.</summary>
    private const ulong RootRebuildMs = 150;

    /// <summary>The uniform <see cref="Tag"/> sets each mesh by its class code.</summary>
    public static readonly StringName ClassParam = "pelbenia_ao_class";

    /// <summary>True while a shader draws for the object mask's camera.</summary>
    internal static readonly string InView = $"CAMERA_VISIBLE_LAYERS == {ObjectLayer}u";

    /// <summary>The line a shader uses to drop itself from the object mask.</summary>
    internal static readonly string DiscardInView = $"if ({InView}) discard;";

    /// <summary>What the viewport idles at while nothing is tagged.</summary>
    private static readonly Vector2I IdleSize = new(2, 2);

    private readonly AmbientOcclusionPass _pass;

    /// <summary>Which mask this is: the light mask, or the object mask.</summary>
    private readonly bool _emissive;

    private readonly uint _layer;
    private readonly Func<LoadedArea?> _area;
    private readonly Camera3D _camera;
    private readonly SceneTree.NodeAddedEventHandler _onNodeAdded;

    /// <summary>The tree whose added nodes are watched.</summary>
    private SceneTree? _watched;

    /// <summary>Which area the tags are for.</summary>
    private LoadedArea? _taggedArea;

    /// <summary>Whether the roots were tagged for the current area.</summary>
    private bool _lightsTagged;

    /// <summary>Whether the area's creature heads are tagged.</summary>
    private bool _headsTagged;

    /// <summary>When the roots were built.</summary>
    private ulong _rootsBuiltMs;

    /// <summary>Whether the sync is subscribed to the frame pre-draw.</summary>
    private bool _hooked;

    /// <summary>The scene camera's cull mask without the two mask layers.</summary>
    private uint _worldLayers = uint.MaxValue;

    /// <summary>Meshes tagged through the roots and the area walk.</summary>
    private readonly HashSet<GeometryInstance3D> _tagged = [];

    /// <summary>Memoed <see cref="MeasureLight"/> per mesh and paint.</summary>
    private readonly Dictionary<(GeometryInstance3D Geometry, bool Painted), bool> _lights = new();

    /// <summary>Door visuals the area walk skips.</summary>
    private readonly HashSet<Node> _doors = [];

    /// <summary>Creature head meshes tagged on the light mask.</summary>
    private readonly HashSet<GeometryInstance3D> _heads = [];

    /// <summary>Tagged meshes per class.</summary>
    private readonly int[] _classCounts = new int[3];

    /// <summary>The roots the tags are found under, with their kinds.</summary>
    private readonly Dictionary<Node, (Role Role, CreatureView? View)> _roots = new();

    /// <summary>Meshes added to the tree since the last sync, with the time they arrived.</summary>
    private readonly List<(GeometryInstance3D Geometry, ulong Added)> _pending = [];

    /// <summary>Pending meshes whose root was not found yet.</summary>
    private readonly List<(GeometryInstance3D Geometry, ulong Added)> _waiting = [];

    /// <summary>Roots retagged in this pass.</summary>
    private readonly HashSet<Node> _changed = [];

    public AmbientOcclusionMask(AmbientOcclusionPass pass, bool emissive, Func<LoadedArea?> area)
    {
        _pass = pass;
        _emissive = emissive;
        // The object mask's camera sees exactly ObjectLayer. InView relies on that equality to
        // tell its draws apart.
        _layer = emissive ? EmissiveLayer : ObjectLayer;
        _area = area;
        PipelineViews.Register(this, emissive ? "ao-light" : "ao-object");
        _onNodeAdded = OnNodeAdded;

        // The viewport idles at 2×2 and is resized to the window only while the pass is active.
        Size = IdleSize;
        TransparentBg = true;

        Msaa3D = Msaa.Disabled;

        // The mask draws no lights.
        PositionalShadowAtlasSize = 0;

        GuiDisableInput = true;

        // Renders only while the sync turns it on.
        RenderTargetUpdateMode = UpdateMode.Disabled;
        RenderTargetClearMode = ClearMode.Always;

        // No lights or skies: the mask is black where nothing is tagged.
        _camera = new Camera3D
        {
            Name = "AmbientOcclusionMaskCamera",
            CullMask = _layer,
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = Colors.Black,
            },
            Compositor = new Compositor
            {
                CompositorEffects = [new AmbientOcclusionMaskCapture(pass, emissive)],
            },
            Current = true,
        };
        AddChild(_camera);
    }

    /// <summary>Meshes currently tagged. Diagnostics only.</summary>
    public int Tagged => _tagged.Count;

    /// <summary>How many tagged meshes belong to a class: emissive ones count
    /// only on the light mask, the other kinds by their class.</summary>
    public int TaggedOf(AmbientOcclusionObject kind) =>
        kind == AmbientOcclusionObject.Emissive
            ? (_emissive ? _tagged.Count : 0)
            : _classCounts[(int)kind];

    /// <summary>Creature head meshes currently tagged. Diagnostics only.</summary>
    public int Heads => _heads.Count;

    public override void _Ready()
    {
        // _hooked records the subscription so _ExitTree removes the handler only once.
        _hooked = true;
        RenderingServer.FramePreDraw += Sync;
    }

    public override void _ExitTree()
    {
        if (_hooked)
            RenderingServer.FramePreDraw -= Sync;
        _hooked = false;
        // Leaving the tree removes the mask layer from every tagged mesh, so the meshes do not
        // keep it afterwards.
        Untag();
    }

    private void Sync()
    {
        var area = _area();
        // Outside the tree there is no camera, so target is false. That makes root non-null
        // wherever it is used below.
        var root = IsInsideTree() ? GetTree().Root : null;
        var camera = root?.GetCamera3D();
        var lights = !_emissive || _pass.ExemptLights;
        var heads = _emissive && _pass.HeadsExempt;
        var target = _pass.Enabled && area != null && camera != null && (lights || heads);
        // A change of area or of the lights setting drops every tag. That sets _taggedArea to
        // null, so the branch below rebuilds the roots and retags from scratch in the same frame.
        if (!target || area != _taggedArea || lights != _lightsTagged)
            Untag();
        if (!target)
        {
            // Setters are called only on change, so an idle frame writes nothing to the viewport.
            if (RenderTargetUpdateMode != UpdateMode.Disabled)
                RenderTargetUpdateMode = UpdateMode.Disabled;
            if (Size != IdleSize)
                Size = IdleSize;
            return;
        }

        using var scope = Profiler.Scope("AmbientOcclusionMask");

        // The world view's layers, without the two mask layers.
        _worldLayers = camera!.CullMask & ~(ObjectLayer | EmissiveLayer);

        // _taggedArea is null only after Untag, so this branch runs once per area and lights
        // setting. Later frames only handle meshes added to the tree since then.
        if (_taggedArea == null)
        {
            _taggedArea = area;
            _lightsTagged = lights;
            Watch();
            BuildRoots(area!);

            if (lights)
            {
                if (_emissive)
                {
                    // On the light mask the whole area root is walked. Door visuals are skipped
                    // there, because doors get their own pass through TagRoot with painted false.
                    _doors.Clear();
                    foreach (var door in area!.Doors)
                        _doors.Add(door.Visual);
                    Tag(area.Root, true);
                    // The door set is emptied again so that the TagRoot calls below, and later
                    // ones, do not skip door visuals.
                    _doors.Clear();
                }

                foreach (var (node, (role, _)) in _roots)
                    TagRoot(node, role);
            }
        }
        else if (_pending.Count > 0)
            TagAdded(area!, lights, heads && _headsTagged);
        if (heads && !_headsTagged)
            TagHeads(area!);
        else if (!heads && _headsTagged)
            UntagHeads();

        var size = root!.Size;
        if (Size != size)
            Size = size;
        // HalfObjects halves only the object mask. The light mask stays at full scale.
        var scale = _pass.MaskResolution switch
        {
            AmbientOcclusionMaskResolution.Full => 1f,
            AmbientOcclusionMaskResolution.HalfObjects when _emissive => 1f,
            _ => 0.5f,
        };
        if (Scaling3DScale != scale)
            Scaling3DScale = scale;
        if (_camera.KeepAspect != camera.KeepAspect)
            _camera.KeepAspect = camera.KeepAspect;

        var rid = _camera.GetCameraRid();
        // The capture camera copies the scene camera's transform and projection every frame before
        // drawing, so both masks line up with the world view.
        RenderingServer.CameraSetTransform(rid, camera.GetCameraTransform());
        RenderingServer.CameraSetPerspective(rid, camera.Fov, camera.Near, camera.Far);

        if (RenderTargetUpdateMode != UpdateMode.Always)
            RenderTargetUpdateMode = UpdateMode.Always;
    }

    /// <summary>A node joined the watched tree: meshes are kept for the next sync.</summary>
    private void OnNodeAdded(Node node)
    {
        if (node is GeometryInstance3D geometry)
            _pending.Add((geometry, Time.GetTicksMsec()));
    }

    private void Watch()
    {
        if (_watched != null || !IsInsideTree())
            return;
        _watched = GetTree();
        _watched.NodeAdded += _onNodeAdded;
    }

    private void Unwatch()
    {
        if (_watched != null && GodotObject.IsInstanceValid(_watched))
            _watched.NodeAdded -= _onNodeAdded;
        _watched = null;
        _pending.Clear();
    }

    private void BuildRoots(LoadedArea area)
    {
        _roots.Clear();
        _rootsBuiltMs = Time.GetTicksMsec();
        foreach (var door in area.Doors)
            _roots[door.Visual] = (Role.Door, null);
        foreach (var view in area.Creatures)
            _roots[view.Visual.Visual] = (Role.Creature, view);
        foreach (var child in area.World.Objects)
            if (child is PlaceableObject)
            {
                var visual = area.Loader.PlaceableVisual(child);
                if (visual != null)
                    _roots[visual] = (Role.Placeable, null);
            }
    }

    private void TagAdded(LoadedArea area, bool lights, bool heads)
    {
        _changed.Clear();
        _waiting.Clear();
        var now = Time.GetTicksMsec();
        foreach (var (geometry, added) in _pending)
        {
            if (!GodotObject.IsInstanceValid(geometry) || !geometry.IsInsideTree())
                continue;
            // A result of -1 drops the mesh. It is neither tagged nor kept waiting.
            switch (FindRoot(geometry, area.Root, out var found))
            {
                case 1:
                    _changed.Add(found!);
                    break;
                case 0:
                    // A mesh under no known root is kept for at most PendingMs. One added at 1000
                    // ms is still kept at 2999 ms and dropped at 3000 ms.
                    if (now - added < PendingMs)
                        _waiting.Add((geometry, added));
                    break;
            }
        }
        _pending.Clear();
        // Meshes under no known root may belong to a root added since the
        // roots were built, so the roots are rebuilt once and searched again.
        if (_waiting.Count > 0 && now - _rootsBuiltMs >= RootRebuildMs)
        {
            BuildRoots(area);
            for (var i = _waiting.Count - 1; i >= 0; i--)
            {
                // A result of -1 (under an emitter or outside the area) leaves found null. Such a
                // mesh is still removed from the waiting list without being tagged.
                if (FindRoot(_waiting[i].Geometry, area.Root, out var found) == 0)
                    continue;
                if (found != null)
                    _changed.Add(found);
                _waiting.RemoveAt(i);
            }
        }
        // Meshes still waiting go back to the pending list, so the next sync searches for them
        // again until PendingMs runs out.
        _pending.AddRange(_waiting);
        _waiting.Clear();

        // Roots can be freed between the mesh's arrival and this point, and the rebuild may have
        // dropped them from _roots, so both are checked.
        foreach (var node in _changed)
            if (GodotObject.IsInstanceValid(node) && _roots.TryGetValue(node, out var entry))
            {
                if (lights)
                    TagRoot(node, entry.Role);
                if (heads && entry.View != null)
                    TagHeads(entry.View);
            }
        _changed.Clear();
    }

    /// <summary>The nearest root at or above the mesh: 1 with the root found,
    /// 0 if the walk reached the area root first, -1 under an emitter or
    /// outside the area.</summary>
    private int FindRoot(GeometryInstance3D mesh, Node areaRoot, out Node? found)
    {
        found = null;
        for (var node = (Node?)mesh; node != null; node = node.GetParent())
        {
            // A mesh under an emitter never counts, even if a root sits higher up.
            if (node is EmitterNode)
                return -1;
            if (_roots.ContainsKey(node))
            {
                found = node;
                return 1;
            }
            if (node == areaRoot)
                return 0;
        }
        return -1;
    }

    private static AmbientOcclusionObject ClassOf(Role role)
        => role switch
        {
            Role.Door => AmbientOcclusionObject.Door,
            Role.Creature => AmbientOcclusionObject.Creature,
            _ => AmbientOcclusionObject.Placeable,
        };

    private void TagRoot(Node root, Role role)
    {
        if (!GodotObject.IsInstanceValid(root))
            return;
        // On the light mask, a placeable with any emitting mesh gets its whole subtree tagged, not
        // only the emitting meshes.
        if (_emissive && role == Role.Placeable && HasLight(root))
            TagAll(root);
        else
            Tag(root, role != Role.Door, _emissive ? 0 : (int)ClassOf(role) + 1);
    }

    /// <summary>
    /// Tags the <see cref="GeometryInstance3D"/>s in the world view under a node —
    /// on the light mask only those that emit light — and sets their class code.
    /// </summary>
    /// <param name="painted">Whether the node's light counts even under a tone-level material.</param>
    /// <param name="code">The class code: 0 for none, else class plus one.</param>
    private void Tag(Node node, bool painted, int code = 0)
    {
        var count = node.GetChildCount();
        for (var i = 0; i < count; i++)
        {
            var child = node.GetChild(i);
            // Emitter subtrees and listed door visuals are skipped whole, children included.
            if (child is EmitterNode || _doors.Contains(child))
                continue;
            if (child is GeometryInstance3D geometry && InWorldView(geometry)
                && (!_emissive || EmitsLight(geometry, painted)) && _tagged.Add(geometry))
            {
                geometry.Layers |= _layer;
                if (code > 0)
                {
                    InstanceUniforms.Set(geometry, ClassParam, (float)code);
                    // The index is code minus one, which matches the class numbering in ClassOf.
                    // TaggedOf reads it by (int)kind.
                    _classCounts[code - 1]++;
                }
            }
            Tag(child, painted, code);
        }
    }

    /// <summary>Whether anything in the subtree, outside emitters, emits light.</summary>
    private bool HasLight(Node node)
    {
        var count = node.GetChildCount();
        for (var i = 0; i < count; i++)
        {
            var child = node.GetChild(i);
            if (child is EmitterNode)
                continue;
            if ((child is GeometryInstance3D geometry && EmitsLight(geometry, true)) || HasLight(child))
                return true;
        }
        return false;
    }

    /// <summary>Tags every mesh in the world view under the node, without a light test.</summary>
    private void TagAll(Node node)
    {
        var count = node.GetChildCount();
        for (var i = 0; i < count; i++)
        {
            var child = node.GetChild(i);
            if (child is EmitterNode)
                continue;
            if (child is GeometryInstance3D geometry && InWorldView(geometry) && _tagged.Add(geometry))
                geometry.Layers |= _layer;
            TagAll(child);
        }
    }

    /// <summary>Whether the geometry is on a layer the scene camera draws.</summary>
    private bool InWorldView(GeometryInstance3D geometry) =>
        (geometry.Layers & _worldLayers) != 0;

    /// <summary>Memoed <see cref="MeasureLight"/>.</summary>
    private bool EmitsLight(GeometryInstance3D geometry, bool painted)
    {
        // The memo is keyed by mesh and paint, because the same mesh can be tested both ways.
        // Untag empties it.
        if (_lights.TryGetValue((geometry, painted), out var lit))
            return lit;
        return _lights[(geometry, painted)] = MeasureLight(geometry, painted);
    }

    /// <summary>Whether a mesh emits light through its override or its first
    /// surface's material; unless painted, tone-level materials do not count.</summary>
    private static bool MeasureLight(GeometryInstance3D geometry, bool painted)
    {
        var over = geometry.MaterialOverride;
        Material? mesh = null;
        if (geometry is MeshInstance3D instance)
        {
            if (instance.Mesh is { } asset && asset.GetSurfaceCount() > 0)
            {
                mesh = asset.SurfaceGetMaterial(0);
                // With no instance override, the first surface's override material is tested in
                // its place, alongside the mesh's own material.
                over ??= instance.GetSurfaceOverrideMaterial(0);
            }
        }

        if (!MaterialFactory.EmitsLight(mesh) && !MaterialFactory.EmitsLight(over))
            return false;
        // When painted, any emitting material counts. Otherwise a tone-level material on either
        // side rules the mesh out.
        return painted || (!MaterialFactory.IsToneLevel(over)
            && !MaterialFactory.IsToneLevel(mesh));
    }

    /// <summary>Tags the heads of the area's creatures.</summary>
    private void TagHeads(LoadedArea area)
    {
        _headsTagged = true;
        foreach (var view in area.Creatures)
            TagHeads(view);
    }

    /// <summary>Tags a creature's head: its head model whole, or else the head
    /// parts of its visual.</summary>
    private void TagHeads(CreatureView view)
    {
        var visual = view.Visual;
        if (visual.Head is { } head)
        {
            if (GodotObject.IsInstanceValid(head))
                TagHead(head, true);
        }
        else if (GodotObject.IsInstanceValid(visual.Visual))
            TagHead(visual.Visual, false);
    }

    /// <summary>Tags the meshes in the world view under a node: all of them, or
    /// only head parts.</summary>
    private void TagHead(Node node, bool all)
    {
        if (node is GeometryInstance3D geometry && InWorldView(geometry)
            && (all || LitMesh.IsHeadPart(geometry)) && _heads.Add(geometry))
            geometry.Layers |= _layer;
        var count = node.GetChildCount();
        for (var i = 0; i < count; i++)
        {
            var child = node.GetChild(i);
            if (child is EmitterNode)
                continue;
            TagHead(child, all);
        }
    }

    private void UntagHeads()
    {
        foreach (var geometry in _heads)
            if (GodotObject.IsInstanceValid(geometry) && !_tagged.Contains(geometry))
                geometry.Layers &= ~_layer;
        _heads.Clear();
        _headsTagged = false;
    }

    private void Untag()
    {
        // Unwatch also empties the pending list, so meshes that arrived for the old area are never
        // tagged for the next one.
        Unwatch();
        UntagHeads();
        foreach (var geometry in _tagged)
            if (GodotObject.IsInstanceValid(geometry))
                geometry.Layers &= ~_layer;
        _tagged.Clear();
        // The class counts must be reset together with _tagged, or TaggedOf would report counts
        // from the old area.
        Array.Clear(_classCounts);
        _lights.Clear();
        _roots.Clear();
        _taggedArea = null;
    }

    /// <summary>Tagged meshes the world view does not draw. Diagnostics only.</summary>
    public int OutsideWorldView()
    {
        var outside = 0;
        foreach (var geometry in _tagged)
            if (GodotObject.IsInstanceValid(geometry) && !InWorldView(geometry))
                outside++;
        foreach (var geometry in _heads)
            if (GodotObject.IsInstanceValid(geometry) && !_tagged.Contains(geometry) && !InWorldView(geometry))
                outside++;
        return outside;
    }

    /// <summary>
    /// The materials of tagged, visible meshes that do not carry the
    /// <see cref="InView"/> marker, counted by shader or material class.
    /// Slow — resources and GetParent walks.
    /// </summary>
    public List<string> UnmarkedShaders()
    {
        var found = new Dictionary<string, int>();
        var checkedShaders = new Dictionary<ulong, bool>();
        var marker = InView;
        void Walk(Material? material)
        {
            for (var next = material; next != null; next = next.NextPass)
            {
                string? missing = null;
                switch (next)
                {
                    case ShaderMaterial { Shader: { } shader }:
                    {
                        var id = shader.GetInstanceId();
                        if (!checkedShaders.TryGetValue(id, out var marked))
                            checkedShaders[id] = marked = shader.Code.Contains(marker, StringComparison.Ordinal);
                        if (!marked)
                            missing = "shader " + ShaderHead(shader.Code);
                    }
                        break;
                    default:
                        missing = next.GetClass();
                        break;
                }
                if (missing is not null)
                    found[missing] = found.GetValueOrDefault(missing) + 1;
            }
        }

        // First three non-empty lines of the code.
        static string ShaderHead(string code) =>
            string.Join(" | ", code.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(3));

        foreach (var geometry in _tagged)
        {
            // Shadow-only meshes are not drawn to the camera, so their materials are not checked.
            if (!GodotObject.IsInstanceValid(geometry) || !geometry.Visible || geometry.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
                continue;
            Walk(geometry.MaterialOverride);
            Walk(geometry.MaterialOverlay);
            // No override: count what the renderer draws — the mesh's own materials.
            if (geometry.MaterialOverride == null && geometry is MeshInstance3D mesh && mesh.Mesh is { } array)
                for (var i = 0; i < array.GetSurfaceCount(); i++)
                {
                    // an overridden slot draws its override, not the mesh's
                    var material = mesh.GetSurfaceOverrideMaterial(i) ?? array.SurfaceGetMaterial(i);
                    if (material is null)
                    {
                        var name = $"(no material) {geometry.GetClass()} {geometry.Name} in {geometry.GetParent()?.Name}";
                        found[name] = found.GetValueOrDefault(name) + 1;
                    }
                    else
                        Walk(material);
                }
        }
        var result = new List<string>();
        foreach (var (name, count) in found)
            result.Add($"{count} x {name}");
        return result;
    }

    /// <summary>The kind of a root.</summary>
    private enum Role : byte
    {
        Door,
        Creature,
        Placeable,
    }
}
