/*
 * Decides which models, nodes and objects a pick ray considers, and does the segment math.
 * Classify maps an object to Taken, Refused or PassThrough. The segment routines report hits as a
 * fraction along start-to-end, so results from different node spaces compare directly; the posed
 * variants move the segment into each node's space by inverting that node's matrix. Fallback
 * candidates sort by squared distance, then index, and the last helpers decide whether the hover
 * reticle shows.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.World;

public static class WorldPick
{
    public const float RayStart = 0.1f;
    public const float RayEnd = 10000.0f;
    public const float EdgeSlack = -0.00001f;
    public const float FallbackFraction = 0.1f;
    public const float MinAlpha = 0.25f;

    /// <summary>
    /// For 800 by 600, w is 80 and h is 60, giving 6400 + 3600 = 10000, a radius of 100.
    /// </summary>
    public static float FallbackRadiusSquared(float width, float height)
    {
        float w = width * FallbackFraction;
        float h = height * FallbackFraction;
        return w * w + h * h;
    }

    /// <summary>
    /// The classification is treated as flags: Tile is excluded, and so is anything with the
    /// Blocker bit set.
    /// </summary>
    public static bool Tests(MdlClassification classification)
        => classification is not MdlClassification.Tile
           && (classification & MdlClassification.Blocker) == 0;

    /// <summary>
    /// Models whose subclassification has the low bit set are also excluded.
    /// </summary>
    public static bool Tests(MdlModel model)
        => Tests(model.Classification)
           && (model.Subclassification & 1) == 0;

    public static bool TestsInOtherCasts(MdlClassification classification)
        => classification is not (MdlClassification.Item or MdlClassification.Projectile);

    public static bool TestsNode(MdlNode node)
    {
        MdlMesh? mesh = node.Mesh;
        // Skinned meshes and saber nodes are skipped, and so are meshes with no vertices or faces,
        // which keeps PickMesh bounds finite.
        return mesh is not null
               && mesh.Skin is null
               && !node.Is(MdlNodeFlags.Saber)
               && mesh.Positions.Length > 0
               && mesh.Faces.Length > 0;
    }

    /// <summary>
    /// A hit creature whose world has a body bag for it is reported as that bag; otherwise the hit
    /// itself is returned, including when World is null.
    /// </summary>
    public static GameObject PickedObject(GameObject hit)
        => hit is CreatureObject creature
           && hit.World?.BodyBagOf(creature) is { } bag
             ? bag : hit;

    public static PickHit Classify(GameObject obj, bool? selectable, bool ignoreStaticHitcheck)
    {
        if (obj.Destroyed) return PickHit.Refused;

        switch (obj)
        {
            case CreatureObject:
                // For creatures a null selectable counts as selectable, while doors and placeables
                // need an explicit true.
                return selectable == false ? PickHit.Refused : PickHit.Taken;
            case DoorObject door:
                // OpenState 1 or 2 counts as open, and an open door is never taken.
                bool open = door.OpenState is 1 or 2;
                return !open && selectable == true ? PickHit.Taken : PickHit.Refused;
            case PlaceableObject placeable:
                if (placeable.Template.Useable && !placeable.Template.Static && selectable == true)
                {
                    return PickHit.Taken;
                }
                // When static hitchecks are ignored, placeables that are not taken report
                // PassThrough instead of Refused.
                return ignoreStaticHitcheck ? PickHit.PassThrough : PickHit.Refused;
            case TriggerObject trigger:
                // A trap is taken only when it is shown and not explicitly unselectable.
                return trigger.IsTrap && trigger.TrapShown && selectable != false
                    ? PickHit.Taken : PickHit.Refused;
            default:
                return PickHit.Refused;
        }
    }

    public readonly record struct FallbackEntry(int Index, float DistanceSquared);

    // Ordering is nearest DistanceSquared, then smallest index.
    private static readonly Comparison<FallbackEntry> CompareEntries = (a, b) =>
        a.DistanceSquared == b.DistanceSquared
            ? a.Index.CompareTo(b.Index)
            : a.DistanceSquared.CompareTo(b.DistanceSquared);

    /// <summary>
    /// Entries with equal distance end up in ascending Index order.
    /// </summary>
    public static void SortFallback(List<FallbackEntry> entries) =>
        entries.Sort(CompareEntries);

    public static bool SegmentTriangle(
        Vector3 start, Vector3 end,
        Vector3 v0, Vector3 v1, Vector3 v2, Vector3 normal, float planeDistance, out float t)
    {
        // The sign of each edge's cross product against the face normal decides the side; the
        // slightly negative EdgeSlack counts points on an edge, or just past it from rounding, as
        // inside.
        static bool Inside(Vector3 d, Vector3 e, Vector3 p, Vector3 n)
            => Vector3.Dot(Vector3.Cross(e - d, p - d), n) >= EdgeSlack;

        t = 0f;
        float startSide = Vector3.Dot(normal, start) + planeDistance;
        float endSide = Vector3.Dot(normal, end) + planeDistance;
        // Only segments going from the front (start at or above 0) to the back (end at or below 0)
        // count, so back faces, segments wholly in front, and segments parallel to the plane are
        // rejected.
        if (startSide < 0f || endSide > 0f || startSide == endSide)
        {
            return false;
        }

        // For example, startSide 3 and endSide -1 give t = 3 / 4 = 0.75.
        t = startSide / (startSide - endSide);
        Vector3 p = start + (end - start) * t;
        return Inside(v0, v1, p, normal) && Inside(v1, v2, p, normal) && Inside(v2, v0, p, normal);
    }

    public static bool SegmentHitsBox(Vector3 start, Vector3 end, Vector3 min, Vector3 max)
    {
        static float Component(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
        // The slab test starts t at 0 and 1 so that only the segment itself, not the infinite
        // line, can hit.
        Vector3 dir = end - start;
        float tMin = 0f;
        float tMax = 1f;
        for (int axis = 0; axis < 3; axis++)
        {
            float s = Component(start, axis), d = Component(dir, axis);
            float lo = Component(min, axis), hi = Component(max, axis);
            // On an axis the segment runs parallel to, the start must already lie inside the slab.
            if (MathF.Abs(d) < 1e-12f)
            {
                if (s < lo || s > hi)
                {
                    return false;
                }
            }
            else
            {
                float a = (lo - s) / d, b = (hi - s) / d;
                if (a > b)
                {
                    (a, b) = (b, a);
                }
                tMin = MathF.Max(tMin, a);
                tMax = MathF.Min(tMax, b);
                if (tMin > tMax)
                {
                    return false;
                }
            }
        }
        return true;
    }

    public static bool SegmentHitsSphere(Vector3 start, Vector3 end, Vector3 center, float radius)
    {
        Vector3 d = end - start;
        float len2 = d.LengthSquared();
        // The closest point on the segment to the center is clamped to the ends; a zero-length
        // segment uses start.
        float t = len2 > 0f ? Math.Clamp(Vector3.Dot(center - start, d) / len2, 0f, 1f) : 0f;
        return Vector3.DistanceSquared(start + d * t, center) <= radius * radius;
    }

    public static bool Intersect(PickMesh mesh, Vector3 start, Vector3 end, ref float best)
    {
        if (!SegmentHitsBox(start, end, mesh.Min, mesh.Max))
        {
            return false;
        }
        bool hit = false;
        Vector3[] positions = mesh.Positions;
        foreach (MdlFace face in mesh.Faces)
        {
            // Faces with out-of-range vertex indices are skipped; the uint cast also catches
            // negative ones.
            if ((uint)face.V0 >= (uint)positions.Length || (uint)face.V1 >= (uint)positions.Length
                || (uint)face.V2 >= (uint)positions.Length)
            {
                continue;
            }
            // best only shrinks on a strictly nearer t, so a face tied with an earlier hit leaves
            // it as is.
            if (SegmentTriangle(start, end, positions[face.V0], positions[face.V1], positions[face.V2],
                    face.Normal, face.PlaneDistance, out float t) && t < best)
            {
                best = t;
                hit = true;
            }
        }
        return hit;
    }

    /// <summary>
    /// Tests the segment against each mesh's box in the space of its posed node, after
    /// inverting that node's matrix; no triangle test.
    /// </summary>
    public static bool SegmentHitsPosedBoxes(
        ModelPickGeometry geometry, ReadOnlySpan<Matrix4x4> nodes, Vector3 start, Vector3 end)
    {
        foreach (PickMesh mesh in geometry.Meshes)
        {
            // Meshes whose node index is outside the span, or whose matrix cannot be inverted, are
            // skipped.
            if ((uint)mesh.NodeIndex >= (uint)nodes.Length
                || !Matrix4x4.Invert(nodes[mesh.NodeIndex], out Matrix4x4 inverse))
            {
                continue;
            }
            if (SegmentHitsBox(Vector3.Transform(start, inverse), Vector3.Transform(end, inverse),
                    mesh.Min, mesh.Max))
            {
                // Returns at the first box hit without looking for the nearest one.
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tests the segment against each mesh's triangles in the space of its posed node, after
    /// inverting that node's matrix. The segment's fraction is the same in every space, so
    /// <paramref name="best"/> narrows across the meshes and <paramref name="hitMesh"/> is the
    /// nearest one hit; both are left as they were when nothing nearer is hit.
    /// </summary>
    public static bool IntersectPosed(ModelPickGeometry geometry, ReadOnlySpan<Matrix4x4> nodes,
        Vector3 start, Vector3 end, ref float best, ref PickMesh? hitMesh)
    {
        bool hit = false;
        foreach (PickMesh mesh in geometry.Meshes)
        {
            if ((uint)mesh.NodeIndex >= (uint)nodes.Length
                || !Matrix4x4.Invert(nodes[mesh.NodeIndex], out Matrix4x4 inverse))
            {
                continue;
            }
            if (Intersect(mesh, Vector3.Transform(start, inverse), Vector3.Transform(end, inverse), ref best))
            {
                hitMesh = mesh;
                hit = true;
            }
        }
        return hit;
    }

    /// <summary>
    /// Ahead of the eye toward the leader, and within 30 units of the leader in XY.
    /// </summary>
    public static bool FallbackInRange(Vector3 obj, Vector3 eye, Vector3 leader)
    {
        // Only X and Y are used; a dot of exactly zero, such as an object at the eye's XY, still
        // counts as ahead.
        Vector2 toObj = new(obj.X - eye.X, obj.Y - eye.Y);
        Vector2 toLeader = new(leader.X - eye.X, leader.Y - eye.Y);
        return Vector2.Dot(toObj, toLeader) >= 0f
               && Vector2.DistanceSquared(new Vector2(obj.X, obj.Y), new Vector2(leader.X, leader.Y)) <= 30f * 30f;
    }

    /// <summary>
    /// Short-circuiting means Targeting.InRange runs only after both cheaper checks pass.
    /// </summary>
    public static bool HoverReticleShown(GameObject obj, Vector3 eye, GameObject leader)
        => HoverReticleMarks(obj)
           && FallbackInRange(obj.Position, eye, leader.Position)
           && Targeting.InRange(obj, leader);

    /// <summary>
    /// Only dead creatures hide the reticle; every other object marks.
    /// </summary>
    public static bool HoverReticleMarks(GameObject hovered)
        => hovered is not CreatureObject { IsDead: true };
}
