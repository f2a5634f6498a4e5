using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

// Point-to-point emitters: a target pulls the particle in, along a Bezier curve or at a constant
// acceleration.

public static class EmitterP2P
{
    /// <summary>Whether a particle is drawn at all: every particle in a normal emitter, and only the
    /// ones bound to a target in a P2P one.</summary>
    public static bool IsDrawn(bool p2p, bool hasTarget)
    {
        // A non-short-circuit OR; both are plain bools, so the result is the same as ||.
        return !p2p | hasTarget;
    }

    /// <summary>Whether a particle is held at its newborn point: all of the flags in 387 must be set.</summary>
    public static bool HoldsNewborn(uint flags)
    {
        // Every flag bit in 387 must be set, not just one of them.
        return (flags & 387u) == 387u;
    }

    /// <summary>A cubic Bezier through four control points.</summary>
    public static Vector3 Bezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float oneMinusT = 1f - t;
        return (p0 * (oneMinusT * oneMinusT * oneMinusT)) + (p1 * (3f * oneMinusT * oneMinusT * t))
            + (p2 * (3f * oneMinusT * t * t)) + (p3 * (t * t * t));
    }

    /// <summary>Where a Bezier P2P particle sits: its natural position blended toward the curve from
    /// the emitter to the target, with the weight <c>((age / life)^3)^combineTime</c>.</summary>
    public static Vector3 BezierPosition(Vector3 natural, float age, float life,
        Vector3 emitter, Vector3 emitterZ, Vector3 target, Vector3 targetZ,
        float bezier2, float bezier3, float combineTime)
    {
        // A zero life starts at t = 0, so the particle stays at its natural position.
        float t = life > 0f ? Math.Min(age / life, 1f) : 0f;
        Vector3 curve = Bezier(emitter, emitter + emitterZ * bezier2,
            target + targetZ * bezier3, target, t);
        // Weights sit near 0 for most of life and reach 1 only at the end. Example: t 0.5,
        // combineTime 1 gives 0.125.
        float weight = MathF.Pow(t * t * t, combineTime);
        return (natural * (1f - weight)) + (curve * weight);
    }

    /// <summary>One step of a Gravity P2P particle toward its target at constant acceleration, with the
    /// velocity bled away by <paramref name="drag"/>. <b>KilledStop</b> when the base position is
    /// already within the threshold of the target, <b>Killed</b> when the particle's path has come
    /// within it.</summary>
    public static GravityOutcome Gravity(ref Vector3 position, ref Vector3 velocity,
        ref Vector3 direction, Vector3 basePosition, Vector3 target,
        float dt, float grav, float drag, float threshold)
    {
        Vector3 restAxis = target - basePosition;
        float distanceSquared = restAxis.LengthSquared();
        // The threshold is checked against the base position before any motion, so a particle
        // spawned at the target dies before moving.
        if (distanceSquared < threshold * threshold)
        {
            return GravityOutcome.KilledStop;
        }

        // Drag is a per-second factor: a drag of 0.5 over dt 0.1 keeps 0.5^0.1, about 0.933, of
        // the velocity.
        velocity *= MathF.Pow(drag, dt);
        if (distanceSquared > 0f)
        {
            Vector3 acceleration = (restAxis / MathF.Sqrt(distanceSquared)) * grav;
            // The position term uses dt + 1/30, the mirror of the lag in EmitterMotion.GravityLag.
            position += acceleration * (dt * (dt + (1f / 30f)) * 0.5f);
            velocity += acceleration * dt;
        }

        Vector3 travelled = position - basePosition;
        if (travelled.LengthSquared() > 0f)
        {
            direction = Vector3.Normalize(travelled);
        }

        // Testing the whole path from the base means a fast particle that passes the target is
        // still caught.
        return DistanceToSegment(target, basePosition, position) < threshold
            ? GravityOutcome.Killed
            : GravityOutcome.Moved;
    }

    /// <summary>The distance from a point to the segment between two points.</summary>
    public static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector3 segment = b - a;
        float lengthSquared = segment.LengthSquared();
        // If both ends of the segment coincide, the distance is measured to that single point.
        float along = lengthSquared > 0f
            ? Math.Clamp(Vector3.Dot(point - a, segment) / lengthSquared, 0f, 1f)
            : 0f;
        return Vector3.Distance(point, a + (segment * along));
    }

    /// <summary>What a Gravity P2P particle's step produced.</summary>
    public enum GravityOutcome
    {
        /// <summary>Still in flight; keep drawing.</summary>
        Moved,

        /// <summary>Reached the target.</summary>
        Killed,

        /// <summary>Started within the threshold of the target.</summary>
        KilledStop,
    }

    /// <summary>The jitter of a P2P particle's target point along one axis, from a die roll within the
    /// target's size; negated when <paramref name="negative"/> is set.</summary>
    public static float TargetJitter(float targetSize, int rand, bool negative)
    {
        // The span is in hundredths, so jitter is up to half the target size. A negative size
        // still works through Abs.
        int span = (int)(targetSize * 50f);
        if (span == 0)
        {
            return 0f;
        }

        float offset = rand % Math.Abs(span) * 0.01f;
        return negative ? -offset : offset;
    }
}
