using System.Numerics;

namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// Plain segment tests, against a box and a triangle.
/// </summary>
/// <remarks>
/// Everything is done in whichever space the two endpoints are given in; transforming both into a
/// model's space is how a hook part is used.
/// </remarks>
public static class MiniGameGeometry
{
    /// <summary>The closest approach of two segments, measured along the largest axis.</summary>
    public static float SegmentSegmentDistance(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1)
    {
        Vector3 d1 = p1 - p0;
        Vector3 d2 = q1 - q0;
        Vector3 r = p0 - q0;
        float a = Vector3.Dot(d1, d1);
        float e = Vector3.Dot(d1, d2);
        float f = Vector3.Dot(d2, d2);
        float c = Vector3.Dot(d1, r);
        float b = Vector3.Dot(d2, r);

        // Denom is zero or near it when the segments are parallel. In that case s is pinned to
        // zero and t is found against that start point.
        float denom = a * f - e * e;
        float s, t, sDen, tDen;
        if (denom < 1e-8F)
        {
            s = 0F; sDen = 1F;        // parallel — any s will do
            t = b; tDen = f;
        }
        else
        {
            s = e * b - f * c;
            t = a * b - e * c;
            sDen = tDen = denom;

            // s and t are kept as numerators over their denominators, and are only divided out at
            // the end.
            if (s < 0F) { s = 0F; t = b; tDen = f; }
            else if (s > sDen) { s = sDen; t = b + e; tDen = f; }
        }

        if (t < 0F)
        {
            t = 0F;
            s = Math.Clamp(-c, 0F, a);
            sDen = a;
        }
        else if (t > tDen)
        {
            t = tDen;
            s = Math.Clamp(-c + e, 0F, a);
            sDen = a;
        }

        // A numerator at zero skips the division, which also avoids dividing by a zero denominator
        // when a segment is a single point.
        float sc = MathF.Abs(s) < 1e-8F ? 0F : s / sDen;
        float tc = MathF.Abs(t) < 1e-8F ? 0F : t / tDen;

        Vector3 delta = r + sc * d1 - tc * d2;
        // The result is the largest axis of the gap, not its straight-line length. For example, a
        // gap of (3, 4, 0) gives 4, not 5.
        return MathF.Max(MathF.Abs(delta.X), MathF.Max(MathF.Abs(delta.Y), MathF.Abs(delta.Z)));
    }


    /// <summary>Whether the segment comes within the radius of the origin.</summary>
    public static bool SegmentNearOrigin(Vector3 from, Vector3 to, float radius)
    {
        Vector3 d = to - from;
        float length = d.LengthSquared();
        // A segment this short is treated as never near the origin, even if it lies on it.
        if (length < 1e-9F)
            return false;

        float t = Math.Clamp(-Vector3.Dot(from, d) / length, 0F, 1F);
        return (from + d * t).LengthSquared() <= radius * radius;
    }

    /// <summary>Where an object had got to and is going relative to another is what its segment is over.</summary>
    public static bool RelativeMotionInBox(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, float half)
    {
        // Taking one object's start and end from the other's makes the second object stand still
        // at the origin.
        Vector3 from = p0 - q0;
        Vector3 to = p1 - q1;
        return SegmentInBox(from, to, Vector3.Zero, half);
    }

    /// <summary>
    /// Whether the segment meets the axis-aligned cube of half-width
    /// <paramref name="half"/> about <paramref name="centre"/>.
    /// </summary>
    public static bool SegmentInBox(Vector3 from, Vector3 to, Vector3 centre, float half)
    {
        Vector3 p = from - centre;
        Vector3 d = to - from;

        float tMin = float.NegativeInfinity;
        float tMax = float.PositiveInfinity;

        for (int axis = 0; axis < 3; axis++)
        {
            float origin = axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
            float delta = axis == 0 ? d.X : axis == 1 ? d.Y : d.Z;

            // A segment running along an axis outside the slab misses it.
            if (delta == 0F)
            {
                // Touching a face exactly counts as outside here, to match the strict comparison
                // at the end.
                if (MathF.Abs(origin) >= half)
                    return false;
                continue;
            }

            float t1 = (-half - origin) / delta;
            float t2 = (half - origin) / delta;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = MathF.Max(tMin, t1);
            tMax = MathF.Min(tMax, t2);
        }

        // Strict comparisons, so a segment that only grazes an edge, or ends exactly on the box,
        // does not count. The box's interval has to overlap 0 to 1.
        return tMin < tMax && tMin < 1F && tMax > 0F;
    }

    /// <summary>
    /// Where along the segment it meets the triangle, as a fraction of its length, or
    /// <see langword="null"/> if it does not. Both windings are taken, so a face stands whichever
    /// way it is facing; whether it is the front of it is for the caller to say.
    /// </summary>
    public static float? SegmentTriangleT(Vector3 from, Vector3 to, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 d = to - from;
        Vector3 e1 = b - a;
        Vector3 e2 = c - a;
        Vector3 p = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, p);
        // A determinant near zero means the segment lies in the triangle's plane or runs parallel
        // to it, and that counts as a miss.
        if (MathF.Abs(det) < 1e-12F)
            return null;

        float inv = 1F / det;
        Vector3 s = from - a;
        float u = Vector3.Dot(s, p) * inv;
        if (u < 0F || u > 1F)
            return null;

        Vector3 q = Vector3.Cross(s, e1);
        float v = Vector3.Dot(d, q) * inv;
        if (v < 0F || u + v > 1F)
            return null;

        float t = Vector3.Dot(e2, q) * inv;
        // Only crossings between the two endpoints are kept, with both ends included.
        return t is >= 0F and <= 1F ? t : null;
    }
}
