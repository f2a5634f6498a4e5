/*
 * Measures the flat clearance between a polygon footprint and a point or a segment. The result is
 * zero when the point or either endpoint lies inside, or when the segment crosses an edge;
 * otherwise it is the least distance to any edge. MineField compares these values with each mine's
 * kept margin.
 */
using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// Flat distances between a mine's footprint and a point or a segment: the distance to the
/// outline by segment, zero inside the footprint or where a segment crosses it.
/// </summary>
public static class MineGeometry
{
    public static float Distance(ReadOnlySpan<Vector2> polygon, Vector2 point)
    {
        if (Transitions.PolygonContains(polygon, point))
            return 0;
        var best = float.MaxValue;
        // Pairing j with the previous i walks every edge, including the closing one from the last
        // vertex back to the first.
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            best = MathF.Min(best, ToSegment(point, polygon[j], polygon[i]));
        return best;
    }

    public static float Distance(ReadOnlySpan<Vector2> polygon, Vector2 a, Vector2 b)
    {
        if (Transitions.PolygonContains(polygon, a) || Transitions.PolygonContains(polygon, b))
            return 0;
        var best = float.MaxValue;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var c = polygon[j];
            var d = polygon[i];
            if (Intersect(a, b, c, d))
                return 0;
            // Without a crossing, the nearest approach of two segments always involves an endpoint
            // of one of them, so these four distances cover it.
            best = MathF.Min(best, MathF.Min(
                MathF.Min(ToSegment(a, c, d), ToSegment(b, c, d)),
                MathF.Min(ToSegment(c, a, b), ToSegment(d, a, b))));
        }
        return best;
    }

    private static float ToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var length2 = ab.LengthSquared();
        // Clamping t projects onto the segment itself. For example, point (2,1) against
        // (0,0)–(1,0) gives t=2, clamped to 1, so the distance is 1. A zero-length segment uses a.
        var t = length2 > 0 ? Math.Clamp(Vector2.Dot(point - a, ab) / length2, 0, 1) : 0;
        return Vector2.Distance(point, a + ab * t);
    }

    private static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        var d1 = Cross(d - c, a - c);
        var d2 = Cross(d - c, b - c);
        var d3 = Cross(b - a, c - a);
        var d4 = Cross(b - a, d - a);
        // Each segment's endpoints must fall on opposite sides of the other's line; a zero cross
        // product counts with the non-positive side.
        return (d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0);
    }

    private static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;
}
