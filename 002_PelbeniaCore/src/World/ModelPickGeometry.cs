/*
 * Builds and caches, for each model, the meshes that ray picks test plus a bounding sphere around
 * them. The constructor keeps each node that passes WorldPick.TestsNode and is not excluded by the
 * optional predicate, but only when the model itself passes WorldPick.Tests. It then takes bounds
 * either from supplied pose bounds or by walking the node tree and transforming every kept mesh's
 * vertices into model space. Three weak tables hold one instance per model (plain, non-transition
 * door, posed), and each entry lives as long as its model key is alive.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>
/// Ray-test geometry of one model, derived on first use.
/// </summary>
public sealed class ModelPickGeometry
{
    private static readonly ConditionalWeakTable<MdlModel, ModelPickGeometry> Cache = new();
    private static readonly ConditionalWeakTable<MdlModel, ModelPickGeometry> NonTransitionDoorCache = new();
    /// <summary>
    /// Because GetValue builds only once per model, the posed entry keeps the bounds from the first
    /// ForPose call, and bounds passed later are ignored.
    /// </summary>
    private static readonly ConditionalWeakTable<MdlModel, ModelPickGeometry> PosedCache = new();

    private ModelPickGeometry(MdlModel model, Func<MdlNode, bool>? removed = null,
        (Vector3 Min, Vector3 Max)? poseBounds = null)
    {
        List<PickMesh> meshes = [];
        if (WorldPick.Tests(model))
        {
            IReadOnlyList<MdlNode> nodes = model.NodeList;
            for (int i = 0; i < nodes.Count; i++)
            {
                MdlNode node = nodes[i];
                if (WorldPick.TestsNode(node) && (removed is null || !removed(node)))
                {
                    meshes.Add(new PickMesh(i, node.Mesh!));
                }
            }
        }
        Meshes = meshes.ToArray();

        // Starting min at MaxValue and max at MinValue lets the first vertex set both; if no
        // vertex is seen, min.X stays above max.X and the check below catches it.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        var tested = new HashSet<MdlNode>(Meshes.Select(m => model.NodeList[m.NodeIndex]));
        if (poseBounds is { } bounds)
        {
            (min, max) = bounds;
        }
        else
        {
            void Walk(MdlNode node, Matrix4x4 parent)
            {
                // System.Numerics uses row vectors, so local rotation, then translation, then the
                // parent's matrix, carries the node's points into model space.
                Matrix4x4 m = Matrix4x4.CreateFromQuaternion(node.Orientation)
                              * Matrix4x4.CreateTranslation(node.Position) * parent;
                if (tested.Contains(node))
                {
                    foreach (Vector3 p in node.Mesh!.Positions)
                    {
                        Vector3 w = Vector3.Transform(p, m);
                        min = Vector3.Min(min, w);
                        max = Vector3.Max(max, w);
                    }
                }
                foreach (MdlNode child in node.Children)
                {
                    Walk(child, m);
                }
            }
            Walk(model.Root, Matrix4x4.Identity);
        }

        // With nothing tested or no vertices, RestCenter and RestRadius stay zero; for min (0,0,0)
        // and max (2,2,1) the center is (1,1,0.5) and the radius 1.5.
        if (tested.Count > 0 && min.X <= max.X)
        {
            RestCenter = (min + max) / 2f;
            RestRadius = Vector3.Distance(min, max) / 2f;
        }
    }

    public PickMesh[] Meshes { get; }

    public Vector3 RestCenter { get; }

    public float RestRadius { get; }

    /// <summary>Ball test radius for the posed path: half diagonal times 1.5 plus 1</summary>
    public float PoseRadius => RestRadius * 1.5f + 1f;

    public static ModelPickGeometry For(MdlModel model)
        => Cache.GetValue(model, m => new ModelPickGeometry(m));

    public static ModelPickGeometry ForNonTransitionDoor(MdlModel model)
        => NonTransitionDoorCache.GetValue(model,
            m => new ModelPickGeometry(m, DoorModel.InTransSubtree));

    public static ModelPickGeometry ForPose(MdlModel model, (Vector3 Min, Vector3 Max) bounds)
        => PosedCache.GetValue(model, m => new ModelPickGeometry(m, null, bounds));

    /// <summary>
    /// Doors that are not area transitions use the variant without nodes matched by
    /// DoorModel.InTransSubtree; every other object uses the plain variant.
    /// </summary>
    public static ModelPickGeometry For(MdlModel model, GameObject obj)
        => obj is DoorObject { IsAreaTransition: false }
            ? ForNonTransitionDoor(model)
            : For(model);
}
