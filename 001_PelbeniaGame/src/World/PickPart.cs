using System.Numerics;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.World;
using Pelbenia.Game.Rendering;
using Godot;
using Vector3 = Godot.Vector3;

namespace Pelbenia.Game.World;

// ---------------------------------------------------------------
// One drawn unit of a scene that a pick can test: its root node,
// its model and the pick geometry built for it, with the node
// transforms the tests need, cached when the root never moves.
// ---------------------------------------------------------------
public sealed class PickPart
{
    private readonly AnimatedModel? _animated;
    // Each mesh's node in the plain (non-animated) build; a mesh
    // maps to none when the build did not draw its node.
    private readonly Node3D?[] _nodes;
    // A fixed root: its transform does not follow its owner. Read
    // once; the owner never moves.
    private bool _fixedRoot;
    private Transform3D? _rootTransform;
    private Matrix4x4[]? _nodeWorld;

    private PickPart(Node3D root, MdlModel model, ModelPickGeometry geometry)
    {
        Root = root;
        Model = model;
        Geometry = geometry;
        _animated = root as AnimatedModel;
        // This array is filled only for a plain build. For an animated root every entry stays
        // null, and the posed bone globals are used instead.
        _nodes = new Node3D[geometry.Meshes.Length];
        if (_animated == null)
        {
            var map = ModelBuilder.MapNodes(model, root);
            var nodes = model.NodeList;
            for (int m = 0; m < geometry.Meshes.Length; m++)
            {
                _nodes[m] = map.GetValueOrDefault(nodes[geometry.Meshes[m].NodeIndex]);
            }
        }
    }

    // A unit for the drawn model under root, or null when its
    // geometry has no meshes to pick.
    public static PickPart? Of(Node3D root, MdlModel model, bool fixedRoot = false, GameObject owner = null!, ModelPickGeometry? geometry = null)
    {
        // Passed in when the caller already holds one, built here
        // otherwise.
        geometry ??= owner == null
            ? ModelPickGeometry.For(model)
            : ModelPickGeometry.For(model, owner);
        // The initializer sets _fixedRoot after the constructor, so the constructor must not read
        // it.
        return geometry.Meshes.Length > 0 ? new(root, model, geometry)
        {
            _fixedRoot = fixedRoot
        } : null;
    }

    public Node3D Root { get; }
    public MdlModel Model { get; }
    public ModelPickGeometry Geometry { get; }

    // Whether the other casts test this unit's model.
    public bool InOtherCasts => WorldPick.TestsInOtherCasts(Model.Classification);

    public PickMesh? LastHit { get; private set; }

    // The nearest triangle hit along the segment, narrowing best.
    // Tests only what is shown. The segment comes in Godot's
    // coordinates and is mapped into the game's for the geometry.
    public bool Intersect(Vector3 start, Vector3 end, ref float best, bool coarse = true)
    {
        if (!GodotObject.IsInstanceValid(Root))
        {
            return false;
        }
        // The posed bounding sphere answers before any per-mesh
        // geometry is tested.
        if (coarse)
        {
            var (sphereCenter, radius) = PoseSphere();
            if (!WorldPick.SegmentHitsSphere(
                GameSpace.N(start), GameSpace.N(end),
                GameSpace.N(sphereCenter), radius))
            {
                return false;
            }
        }
        // The sphere test comes first, and a root hidden other than by room culling is never hit.
        if (!RoomCullNode.ShownIgnoringCull(Root))
        {
            return false;
        }
        bool hit;
        PickMesh? hitMesh = null;
        var animated = _animated;
        if (animated != null)
        {
            // The segment in the skeleton's local space, tested
            // against the posed bone globals.
            var inverse = GameSpace.M(animated.Skeleton.GlobalTransform);
            // A skeleton with a singular transform cannot take the segment into local space, so it
            // counts as no hit.
            if (!Matrix4x4.Invert(inverse, out inverse))
            {
                return false;
            }
            hit = WorldPick.IntersectPosed(
                Geometry, animated.PosedBoneGlobals(),
                System.Numerics.Vector3.Transform(GameSpace.N(start), inverse),
                System.Numerics.Vector3.Transform(GameSpace.N(end), inverse),
                ref best, ref hitMesh);
        }
        else
        {
            hit = WorldPick.IntersectPosed(
                Geometry, NodeWorld(), GameSpace.N(start), GameSpace.N(end), ref best, ref hitMesh);
        }
        // LastHit keeps the previous mesh when this test misses.
        if (hit)
        {
            LastHit = hitMesh;
        }
        return hit;
    }

    // Each mesh's owning node's world transform in the game's
    // coordinates; refreshed for a non-fixed root, whose transform
    // follows its owner.
    private Matrix4x4[] NodeWorld()
    {
        // Only a fixed root reuses the matrices. Any other root recomputes them on each call.
        if (_nodeWorld != null && _fixedRoot)
        {
            return _nodeWorld;
        }
        // This is indexed by node index, not mesh index, so it is sized by the model's node count.
        _nodeWorld ??= new Matrix4x4[Model.NodeList.Count];
        var meshes = Geometry.Meshes;
        for (var m = 0; m < meshes.Length; m++)
        {
            // A mesh whose node is absent or freed gets the all-zero matrix.
            _nodeWorld[meshes[m].NodeIndex] = _nodes[m] is { } node && GodotObject.IsInstanceValid(node)
                ? GameSpace.M(node.GlobalTransform)
                : default;
        }
        return _nodeWorld;
    }

    // Whether the segment crosses the unit's posed boxes, for a
    // model the pick tests.
    public bool BoxHit(Vector3 start, Vector3 end)
    {
        if (!GodotObject.IsInstanceValid(Root) || !WorldPick.Tests(Model))
        {
            return false;
        }
        var (sphereCenter, radius) = PoseSphere();
        if (!WorldPick.SegmentHitsSphere(
            GameSpace.N(start), GameSpace.N(end),
            GameSpace.N(sphereCenter), radius))
        {
            return false;
        }
        if (_animated is { } animated)
        {
            var inverse = GameSpace.M(animated.Skeleton.GlobalTransform);
            if (!Matrix4x4.Invert(inverse, out inverse))
            {
                return false;
            }
            return WorldPick.SegmentHitsPosedBoxes(
                Geometry, animated.PosedBoneGlobals(),
                System.Numerics.Vector3.Transform(GameSpace.N(start), inverse),
                System.Numerics.Vector3.Transform(GameSpace.N(end), inverse));
        }
        return WorldPick.SegmentHitsPosedBoxes(
            Geometry, NodeWorld(), GameSpace.N(start), GameSpace.N(end));
    }

    // The geometry's rest center placed by the root, with a radius
    // scaled by the root's largest axis scale.
    public (Vector3 Center, float Radius) PoseSphere()
    {
        var xform = RootTransform();
        var basis = xform.Basis;
        // The largest column length is the root's largest axis scale. For example, a root scaled
        // (2, 1, 1) turns a 0.5 pose radius into 1.
        var scale = MathF.Max(basis.Column0.Length(),
            MathF.Max(basis.Column1.Length(), basis.Column2.Length()));
        return (xform * GameSpace.V(Geometry.RestCenter), Geometry.PoseRadius * scale);
    }

    // A fixed root's transform is cached: its owner never moves.
    private Transform3D RootTransform() =>
        !_fixedRoot ? Root.GlobalTransform : _rootTransform ??= Root.GlobalTransform;
}
