using System.Numerics;

namespace Pelbenia.Core.Formats.Walkmesh;

public sealed partial class AreaWalkmesh
{
    /// <summary>
    /// A route for a creature of the radius, the start left out: across the linked room faces,
    /// cut short wherever a line walks clear. The <paramref name="passThrough"/> objects are off the
    /// mesh meanwhile. A straight line where either end is off the floor; none where the floor does
    /// not join the two.
    /// </summary>
    public List<Vector3> FindPath(Vector3 from, Vector3 to, float radius, IEnumerable<int> passThrough)
    {
        Prepare();
        using var lifted = WithoutObjects(passThrough);
        Vector3 start = LineStart(from), end = LineStart(to);
        if (LineWalkable(start, Flat(end), radius)) return [end];
        int first = RoomFloor(Flat(start), start.Z, out _), last = RoomFloor(Flat(end), end.Z, out _);
        if (first < 0 || last < 0) return [end];
        if (Root(first) != Root(last)) return [];

        // A* over the faces, each reached at the edge point it was entered by.
        var cost = new Dictionary<int, float> { [first] = 0f };
        var came = new Dictionary<int, (int Face, Vector3 Via)>();
        var open = new PriorityQueue<int, float>();
        open.Enqueue(first, 0f);
        while (open.TryDequeue(out int face, out _) && face != last)
        {
            Vector3 at = face == first ? start : came[face].Via;
            foreach (var (next, via) in _links![face] ?? [])
            {
                float reached = cost[face] + Vector3.Distance(at, via);
                if (cost.TryGetValue(next, out float known) && known <= reached) continue;
                cost[next] = reached;
                came[next] = (face, via);
                open.Enqueue(next, reached + Vector3.Distance(via, end));
            }
        }
        if (!came.ContainsKey(last)) return [];

        var corners = new List<Vector3> { end };
        for (int face = last; face != first; face = came[face].Face) corners.Add(came[face].Via);
        corners.Reverse();

        // Each leg runs to the furthest corner in a clear line.
        var path = new List<Vector3>();
        Vector3 anchor = start;
        for (int i = 0; i < corners.Count;)
        {
            int j = corners.Count - 1;
            while (j > i && !LineWalkable(anchor, Flat(corners[j]), radius)) j--;
            path.Add(corners[j]);
            anchor = corners[j];
            i = j + 1;
        }
        return path;
    }

    /// <summary>The floor height of the face under the point, in plan; false off the face or for an upright face.</summary>
    private static bool HeightAt(in Face face, Vector2 point, out float z)
    {
        z = 0f;
        if (!Barycentric(face, point, out float s, out float t)) return false;
        z = face.A.Z + s * (face.B.Z - face.A.Z) + t * (face.C.Z - face.A.Z);
        return true;
    }

    private static bool Barycentric(in Face face, Vector2 point, out float s, out float t)
    {
        const float Slack = 1e-4f;
        Vector2 a = Flat(face.A), u = Flat(face.B) - a, v = Flat(face.C) - a, w = point - a;
        float area = u.X * v.Y - v.X * u.Y;
        s = t = 0f;
        if (MathF.Abs(area) < 1e-8f) return false;
        s = (w.X * v.Y - v.X * w.Y) / area;
        t = (u.X * w.Y - w.X * u.Y) / area;
        return s >= -Slack && t >= -Slack && s + t <= 1f + Slack;
    }

    private static float PointSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 d = b - a;
        float length = d.LengthSquared();
        float t = length > 0f ? Math.Clamp(Vector2.Dot(point - a, d) / length, 0f, 1f) : 0f;
        return Vector2.Distance(point, a + d * t);
    }

    private static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;

    private static float SegmentSegment(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        Vector2 r = b - a, s = d - c;
        float den = Cross(r, s);
        if (MathF.Abs(den) > 1e-12f)
        {
            float t = Cross(c - a, s) / den, u = Cross(c - a, r) / den;
            if (t >= 0f && t <= 1f && u >= 0f && u <= 1f) return 0f;
        }
        return MathF.Min(MathF.Min(PointSegment(a, c, d), PointSegment(b, c, d)), MathF.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
    }

    /// <summary>How far the line lies from the face, in plan; 0 where they overlap.</summary>
    private static float SegmentTriangle(Vector2 from, Vector2 to, in Face face)
    {
        if (Barycentric(face, from, out _, out _) || Barycentric(face, to, out _, out _)) return 0f;
        Vector2 a = Flat(face.A), b = Flat(face.B), c = Flat(face.C);
        return MathF.Min(SegmentSegment(from, to, a, b), MathF.Min(SegmentSegment(from, to, b, c), SegmentSegment(from, to, c, a)));
    }

    /// <summary>Where along <paramref name="direction"/>, from 0 to 1, the ray from the origin meets the face, either side.</summary>
    private static bool RayTriangle(Vector3 origin, Vector3 direction, in Face face, out float t)
    {
        t = 0f;
        Vector3 e1 = face.B - face.A, e2 = face.C - face.A;
        Vector3 p = Vector3.Cross(direction, e2);
        float det = Vector3.Dot(e1, p);
        if (MathF.Abs(det) < 1e-9f) return false;
        float inverse = 1f / det;
        Vector3 o = origin - face.A;
        float u = Vector3.Dot(o, p) * inverse;
        if (u < 0f || u > 1f) return false;
        Vector3 q = Vector3.Cross(o, e1);
        float v = Vector3.Dot(direction, q) * inverse;
        if (v < 0f || u + v > 1f) return false;
        t = Vector3.Dot(e2, q) * inverse;
        return t >= 0f && t <= 1f;
    }
}
