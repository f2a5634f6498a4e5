using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Flat distances to a mine's polygon: from a point, and from the straight line between two points.
/// </summary>
public static class MineGeometry
{
    /// <summary>Meters from a point to the polygon, zero inside it.</summary>
    public static float Distance(ReadOnlySpan<Vector2> polygon, Vector2 point)
    {
        // Inside or not is settled before any edge is measured.
        if (Transitions.PolygonContains(polygon, point))
        {
            return 0f;
        }

        float best = float.MaxValue;
        // j trails i, so the closing edge (last, first) is measured too. With no vertices the loop
        // never runs, and float.MaxValue is returned if the containment test failed.
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            best = MathF.Min(best, ToSegment(point, polygon[j], polygon[i]));
        }

        return best;
    }

    /// <summary>Meters from the straight line between two points to the polygon, zero in the polygon or across an edge.</summary>
    public static float Distance(ReadOnlySpan<Vector2> polygon, Vector2 a, Vector2 b)
    {
        // With both ends outside, the line can still cross the polygon, and the edge test below
        // catches that.
        if (Transitions.PolygonContains(polygon, a) || Transitions.PolygonContains(polygon, b))
        {
            return 0f;
        }

        float best = float.MaxValue;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            Vector2 c = polygon[j];
            Vector2 d = polygon[i];
            if (Intersect(a, b, c, d))
            {
                return 0f;
            }

            // Segments that don't cross are nearest at an endpoint of one of them, so these four
            // terms are enough.
            best = MathF.Min(best, MathF.Min(MathF.Min(ToSegment(a, c, d), ToSegment(b, c, d)), MathF.Min(ToSegment(c, a, b), ToSegment(d, a, b))));
        }

        return best;
    }

    private static float ToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 axis = b - a;
        float length = axis.LengthSquared();
        // A zero-length edge measures to its single point.
        float t = length > 0f ? Math.Clamp(Vector2.Dot(point - a, axis) / length, 0f, 1f) : 0f;
        return Vector2.Distance(point, a + (axis * t));
    }

    private static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        float c1 = Cross(d - c, a - c);
        float c2 = Cross(d - c, b - c);
        float c3 = Cross(b - a, c - a);
        float c4 = Cross(b - a, d - a);
        // A zero cross product counts as not positive, so exact touches fail this test. They still
        // come out as zero from the endpoint distances.
        return c1 > 0f != c2 > 0f && c3 > 0f != c4 > 0f;
    }

    private static float Cross(Vector2 u, Vector2 v) => (u.X * v.Y) - (u.Y * v.X);
}
