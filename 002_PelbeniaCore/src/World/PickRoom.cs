using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

/// <summary>
/// One room's look-pick geometry (<c>BWBD_File.c</c> Load_Trigger_Box /
/// Room_Mouse_Pick / Walk_Room_Mouse_Pick): the faces of the room's AABB node, in
/// that node's own space. Built once when the level loads — the data is static,
/// which is what makes the picks repeatable.
/// </summary>
public sealed class PickRoom
{
    /// <summary>
    /// A trigger face's material (<c>BWBD_File.c</c> <c>Load_Trigger_Box</c>);
    /// such faces are left out of the pick.
    /// </summary>
    public const int TriggerMaterial = 30;

    /// <summary>Leaf size of the triangle tree (<see cref="BuildTree"/>).</summary>
    private const int LeafSize = 4;

    /// <summary>Extra half-extent on tree boxes, guarding float rounding at the edges.</summary>
    private const float BoxPadding = 0.001f;

    private readonly Vector3[] _v0;
    private readonly Vector3[] _v1;
    private readonly Vector3[] _v2;
    /// <summary>A face's plane, as the MDL stores it.</summary>
    private readonly Vector3[] _normal;
    private readonly float[] _distance;

    // The triangle set is laid out as a balanced BVH (median split on the longest
    // axis): _order holds face indices so each leaf is a contiguous range, and
    // _tree the nodes, starting at 0, the whole set.
    private readonly int[] _order;
    private readonly BoxNode[] _tree;

    // World space -> the AABB node's space, and its inverse back.
    private readonly Matrix4x4 _toNode;
    private readonly Matrix4x4 _toArea;

    private PickRoom(
        string name,
        Vector3 boxMin,
        Vector3 boxMax,
        Matrix4x4 toNode,
        List<MdlFace> faces,
        Vector3[] positions)
    {
        this.Name = name;
        this.BoxMin = boxMin;
        this.BoxMax = boxMax;
        this._toNode = toNode;
        // The inverse only turns face normals back to world space; Build already checked that
        // toNode inverts, so this call is taken to succeed.
        Matrix4x4.Invert(toNode, out this._toArea);
        int count = faces.Count;
        this._v0 = new Vector3[count];
        this._v1 = new Vector3[count];
        this._v2 = new Vector3[count];
        this._normal = new Vector3[count];
        this._distance = new float[count];
        for (int i = 0; i < count; i++)
        {
            MdlFace face = faces[i];
            (this._v0[i], this._v1[i], this._v2[i]) = (positions[face.V0], positions[face.V1], positions[face.V2]);
            (this._normal[i], this._distance[i]) = (face.Normal, face.PlaneDistance);
        }

        // Starts as the identity order; BuildTree then sorts slices of it in place, so leaf ranges
        // index faces through it.
        this._order = Enumerable.Range(0, count).ToArray();
        List<BoxNode> tree = new();
        // With no kept faces the tree stays empty, and Intersect rejects at once on the zero
        // length.
        if (count > 0)
        {
            this.BuildTree(tree, 0, count);
        }

        this._tree = tree.ToArray();
    }

    public string Name { get; }

    /// <summary>Lower corner of the room's box, in world space.</summary>
    public Vector3 BoxMin { get; }

    /// <summary>Upper corner of the room's box, in world space.</summary>
    public Vector3 BoxMax { get; }

    /// <summary>The number of pick faces kept — zero means the room has no pick geometry.</summary>
    public int FaceCount => this._v0.Length;

    /// <summary>
    /// Build a room's pick geometry from its parsed MDL, the model placed at the
    /// room's world position — or <c>null</c> when the room has none: no AABB node
    /// with positions, no room geometry, or an AABB transform that cannot be inverted.
    /// </summary>
    /// <remarks>
    /// Faces with the <see cref="TriggerMaterial"/> and faces whose indices fall
    /// outside the mesh's positions stay out. Anim nodes and background geometry do
    /// not count towards the room's box.
    /// </remarks>
    public static PickRoom? Build(string name, MdlModel model, Vector3 roomPosition)
    {
        (Matrix4x4 aabbWorld, MdlNode? aabb) = (default, null);
        // Starts inverted, so a room where no mesh adds a point keeps min.X > max.X, and Build
        // returns null.
        Vector3 boxMin = new(float.MaxValue);
        Vector3 boxMax = new(float.MinValue);
        void Walk(MdlNode node, Matrix4x4 parent)
        {
            // Node rotation, then its translation, then the parent's: row-vector order in
            // System.Numerics, so the parent's transform applies last.
            Matrix4x4 transform = Matrix4x4.CreateFromQuaternion(node.Orientation)
                * Matrix4x4.CreateTranslation(node.Position) * parent;
            MdlMesh? mesh = node.Mesh;
            if (mesh is not null && mesh.Positions.Length > 0)
            {
                // Taken before the anim and background checks, so an AABB node sets the pick space
                // even if its points stay out of the box; with several, the last one walked wins.
                if (node.Is(MdlNodeFlags.Aabb))
                {
                    (aabb, aabbWorld) = (node, transform);
                }

                /* the room's walls — anim nodes are the moving doors and
                   dressing, left out. Background geometry does not count
                   towards the box either */
                if (!node.Is(MdlNodeFlags.Anim) && !mesh.BackgroundGeometry)
                {
                    foreach (Vector3 position in mesh.Positions)
                    {
                        Vector3 world = Vector3.Transform(position, transform);
                        boxMin = Vector3.Min(boxMin, world);
                        boxMax = Vector3.Max(boxMax, world);
                    }
                }
            }

            foreach (MdlNode child in node.Children)
            {
                Walk(child, transform);
            }
        }

        Walk(model.Root, Matrix4x4.CreateTranslation(roomPosition));
        // Pick geometry needs an AABB node, a box with at least one point, and an invertible AABB
        // transform, since traces are carried into that node's space.
        if (aabb is null || boxMin.X > boxMax.X || !Matrix4x4.Invert(aabbWorld, out Matrix4x4 toNode))
        {
            return null;
        }

        MdlMesh aabbMesh = aabb.Mesh!;
        /* Load_Trigger_Box's copy: the mesh's positions, the faces cut by
         * material and off-range indices */
        Vector3[] positions = aabbMesh.Positions;
        List<MdlFace> faces = new(aabbMesh.Faces.Length);
        foreach (MdlFace face in aabbMesh.Faces)
        {
            // The uint casts also reject negative indices, so a bad face can never index outside
            // positions in the constructor.
            if (face.Material != TriggerMaterial
                && (uint)face.V0 < (uint)positions.Length
                && (uint)face.V1 < (uint)positions.Length
                && (uint)face.V2 < (uint)positions.Length)
            {
                faces.Add(face);
            }
        }

        return new PickRoom(name, boxMin, boxMax, toNode, faces, positions);
    }

    /// <summary>Flight entry: see the <c>out face</c> overload.</summary>
    public bool Intersect(Vector3 start, Vector3 end, ref float best) =>
        this.Intersect(start, end, ref best, out _);

    /// <summary>
    /// The world-space normal of a face a trace's <see cref="Intersect"/> hit — the
    /// node frame's face normal through <c>_toArea</c> (the exact inverse of
    /// <c>_toNode</c>).
    /// </summary>
    public Vector3 AreaNormal(int face) =>
        Vector3.Normalize(Vector3.TransformNormal(this._normal[face], this._toArea));

    /// <summary>
    /// The look line's trace through this room: the nearest face hit nearer than
    /// <paramref name="best"/> wins the trace and lowers <paramref name="best"/>.
    /// <paramref name="face"/> is the winning index among the kept faces, -1 when
    /// nothing hits inside <paramref name="best"/>.
    /// </summary>
    public bool Intersect(Vector3 start, Vector3 end, ref float best, out int face)
    {
        face = -1;
        /* cheap rejection: the flight segment against the room's world box,
         * before anything runs per triangle — most rooms of a level a look ray misses */
        if (this._tree.Length == 0 || !WorldPick.SegmentHitsBox(start, end, this.BoxMin, this.BoxMax))
        {
            return false;
        }

        // The box test above ran in world space; the tree and faces live in the AABB node's space,
        // so the segment is carried there.
        Vector3 start2 = Vector3.Transform(start, this._toNode);
        Vector3 end2 = Vector3.Transform(end, this._toNode);
        bool hitAny = false;

        /* tree walk: intersect box -> descend, intersect leaf -> test faces,
         * pruned by the trace's current best. Children are tested when they are
         * popped; a median-split tree stays far shallower than the stack. */
        Span<int> stack = stackalloc int[64];
        int top = 0;
        stack[top++] = 0;
        while (top > 0)
        {
            ref BoxNode node = ref this._tree[stack[--top]];
            // The best so far is the exit limit, so boxes wholly beyond the current hit are pruned
            // and the walk shortens as hits are found.
            if (!SegmentHitsBox(start2, end2, node.Min, node.Max, best))
            {
                continue;
            }

            if (node.Count > 0)
            {
                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    /* first found wins ties */
                    int tri = this._order[i];
                    // param < best is strict, so an equal-distance face found later never replaces
                    // the first.
                    if (WorldPick.SegmentTriangle(
                        start2,
                        end2,
                        this._v0[tri], this._v1[tri], this._v2[tri],
                        this._normal[tri], this._distance[tri],
                        out float param) && param < best)
                    {
                        best = param;
                        hitAny = true;
                        face = tri;
                    }
                }
            }
            else
            {
                /* interior: push both children */
                if (top + 2 <= stack.Length)
                {
                    stack[top++] = node.Left;
                    stack[top++] = node.Right;
                }
            }
        }

        return hitAny;
    }

    /// <summary>
    /// Median-split a triangle range into a balanced BVH: each node's box bounds its
    /// triangles, padded by <see cref="BoxPadding"/>, and the range is split at its
    /// middle along the box's longest axis. Returns the node's index.
    /// </summary>
    private int BuildTree(List<BoxNode> tree, int start, int count)
    {
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);
        for (int i = start; i < start + count; i++)
        {
            int f = this._order[i];
            min = Vector3.Min(min, Vector3.Min(this._v0[f], Vector3.Min(this._v1[f], this._v2[f])));
            max = Vector3.Max(max, Vector3.Max(this._v0[f], Vector3.Max(this._v1[f], this._v2[f])));
        }

        // Padding keeps flat or edge-on triangles from giving a zero-thickness box that rounding
        // could miss.
        min -= new Vector3(BoxPadding);
        max += new Vector3(BoxPadding);

        int nodeIndex = tree.Count;
        if (count <= LeafSize)
        {
            tree.Add(new BoxNode(min, max, -1, -1, start, count));
            return nodeIndex;
        }

        // The slot is reserved first so this node's index comes before its children's, keeping the
        // root at 0.
        tree.Add(default); // placeholder, filled in after children are built

        Vector3 extent = max - min;
        int axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
        Array.Sort(this._order, start, count, Comparer<int>.Create((a, b) =>
            this.Centroid(a, axis).CompareTo(this.Centroid(b, axis))));

        // For 9 faces: left gets 4 and becomes a leaf, right gets 5 and splits again into 2 and 3.
        int half = count / 2;
        int left = this.BuildTree(tree, start, half);
        int right = this.BuildTree(tree, start + half, count - half);
        tree[nodeIndex] = new BoxNode(min, max, left, right, 0, 0);
        return nodeIndex;
    }

    private float Centroid(int face, int axis)
    {
        // The sum is three times the centroid; only the order matters for the sort, so the
        // division is left out.
        Vector3 centroid = this._v0[face] + this._v1[face] + this._v2[face];
        return axis == 0 ? centroid.X : axis == 1 ? centroid.Y : centroid.Z;
    }

    /// <summary>Slab test: does the segment hit this inflated box within <paramref name="limit"/>?</summary>
    private static bool SegmentHitsBox(Vector3 start, Vector3 end, Vector3 min, Vector3 max, float limit)
    {
        Vector3 dir = end - start;
        // The parameter runs 0 at start to 1 at end; limit caps the exit at the trace's current
        // best.
        float enter = 0f, exit = limit;
        for (int axis = 0; axis < 3; axis++)
        {
            float origin = axis == 0 ? start.X : axis == 1 ? start.Y : start.Z;
            float delta = axis == 0 ? dir.X : axis == 1 ? dir.Y : dir.Z;
            float boxMin = axis == 0 ? min.X : axis == 1 ? min.Y : min.Z;
            float boxMax = axis == 0 ? max.X : axis == 1 ? max.Y : max.Z;
            // A segment parallel to this slab can only hit if its origin already lies between the
            // planes.
            if (MathF.Abs(delta) < 1e-12f)
            {
                if (origin < boxMin || origin > boxMax)
                {
                    return false;
                }
            }
            else
            {
                float t0 = (boxMin - origin) / delta;
                float t1 = (boxMax - origin) / delta;
                if (t0 > t1)
                {
                    (t0, t1) = (t1, t0);
                }

                enter = MathF.Max(enter, t0);
                exit = MathF.Min(exit, t1);
                if (enter > exit)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <param name="Left">Child node index; -1 on leaves.</param>
    /// <param name="Right">Child node index; -1 on leaves.</param>
    /// <param name="Start">First face index in <c>_order</c>; count 0 on interior nodes.</param>
    private readonly record struct BoxNode(Vector3 Min, Vector3 Max, int Left, int Right, int Start, int Count);
}
