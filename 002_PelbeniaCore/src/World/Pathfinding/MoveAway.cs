using System.Numerics;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// Picks a point to move away from a threat among eight directions, each
/// weighted by its angle from the direction of the threat.
/// </summary>
public static class MoveAway
{
    private const float MinScale = 0.005f;

    private static readonly float[] Weights = { 1, 4, 16, 64, 256, 64, 16, 4 };

    /// <summary>
    /// The move-away waypoint, evaluating the eight angles by distance to
    /// the threat.
    /// </summary>
    public static Vector3 ComputeAwayVector(Vector3 p, Vector3 t, float d, Func<Vector3, Vector3, bool> walkable)
    {
        var r = new Vector2(t.X - p.X, t.Y - p.Y);
        // With the threat directly above or below, no direction exists and the current position is
        // returned.
        if (r.LengthSquared() == 0) return p;
        var normalized = Vector2.Normalize(r);
        float distToSq = Vector3.DistanceSquared(t, p);
        // A candidate closer to the threat than d is pushed out to twice the distance.
        float dThreshold = d * d;

        float maxScore = 0;
        Vector3? bestV = null;
        for (int k = 0; k < 8; k++)
        {
            float ang = k * MathF.PI / 4;
            float cos = MathF.Cos(ang), sin = MathF.Sin(ang);
            var rotated = new Vector2(normalized.X * cos + normalized.Y * sin,
                normalized.Y * cos - normalized.X * sin);

            var v = At(p, rotated, d);
            // The doubled point is not rechecked against the threshold.
            if (Vector3.DistanceSquared(t, v) < dThreshold) v = At(p, rotated, 2 * d);

            if (!walkable(p, v))
            {
                Vector3? found = null;
                // Halves the distance down to 0.005 of d, about eight tries, keeping the farthest
                // walkable point.
                for (float scale = 1; scale >= MinScale; scale /= 2)
                {
                    var tmpScaled = At(p, rotated, scale * d);
                    if (walkable(p, tmpScaled)) { found = tmpScaled; break; }
                }
                if (found is not { } f) continue;
                // A shortened fallback is dropped if it ends nearer the threat than the mover
                // stands now.
                if (Vector3.DistanceSquared(t, f) < distToSq) continue;
                v = f;
            }

            // Weights peak at index 4, the angle of pi, straight away from the threat, and fall
            // off toward it.
            float score = Vector3.Distance(v, t) * Weights[k];
            // Ties go to the later direction; a zero score still wins because maxScore starts at
            // 0.
            if (score >= maxScore) { maxScore = score; bestV = v; }
        }
        return bestV ?? p;
    }

    private static Vector3 At(Vector3 p, Vector2 r, float distance) => new(p.X + distance * r.X, p.Y + distance * r.Y, p.Z);
}
