using System.Numerics;

namespace Pelbenia.Core.Formats.Mdl;

// Per-particle motion: the spawn spread, the birth axes, the Newtonian step and the bounce.

public static class EmitterMotion
{
    /// <summary>How long a simulation step may be. A slower frame is clamped, so a hitch is not taken
    /// as one enormous step.</summary>
    public const float MaxStep = 0.1f;
    /// <summary>Acceleration per unit of mass the update step applies.</summary>
    public const float Gravity = 9.81f;
    /// <summary>How much speed a bounce keeps.</summary>
    public const float BounceKeep = 0.75f;
    /// <summary>Below this the particle stops rather than bouncing forever.</summary>
    public const float StickSpeedSquared = 0.5f;
    /// <summary>How far a resting particle is held off the surface, along its normal.</summary>
    public const float StickLift = 0.02f;
    /// <summary>How far out of the plane a bouncing particle is pushed.</summary>
    public const float BounceClearance = 0.0001f;
    /// <summary>The largest value of a die roll.</summary>
    public const int RandMax = 32767;
    /// <summary>Half the width of the area a weather particle's position wraps within.</summary>
    public const float WeatherWrapHalf = 5f;

    /// <summary>The step a frame of <paramref name="dt"/> advances, clamped to <see cref="MaxStep"/>.</summary>
    public static float Step(float dt)
    {
        // Negative frame times clamp to 0, so time never runs backwards.
        return Math.Clamp(dt, 0f, MaxStep);
    }

    /// <summary>How far from its origin a particle is kicked at spawn, from two die rolls, within half
    /// the scaled size.</summary>
    public static float SpawnOffset(float size, float scale, int randA, int randB, bool negative)
    {
        // The range is measured in hundredths of a unit. It is truncated before halving and again
        // after.
        int range = (int)((int)(size * 100f * scale) * 0.5f);
        if (range < 1)
        {
            return 0f;
        }

        // randA * randB can reach about 2^30, which still fits in an int when both rolls are at
        // most RandMax. The result is scaled back by 0.0001, not by 0.01.
        float along = (randA * randB % range) * 0.0001f;
        return negative ? -along : along;
    }

    /// <summary>How far off the emitter's axis a particle is tilted at birth, in radians.</summary>
    public static float ConeTilt(float spread, int rand)
    {
        // The spread is in radians. A spread of 1 allows tilts from 0 to 0.50 in 0.01 steps.
        return rand % (1 + (int)(spread * 50f)) * 0.01f;
    }

    /// <summary>The direction within that cone, in radians.</summary>
    public static float ConeTurn(int rand)
    {
        // Turns run from 0 to 6.27, just under 2π.
        return rand % 628 * 0.01f;
    }

    /// <summary>The unit vector a particle launched with that tilt and turn flies along.</summary>
    public static Vector3 Direction(Vector3 axisX, Vector3 axisY, Vector3 axisZ,
        float tilt, float turn)
    {
        float sin = MathF.Sin(tilt);
        // At tilt 0 the direction is exactly axisZ. The minus on Y sets which way the turn goes.
        return (axisX * (sin * MathF.Sin(turn)))
            - (axisY * (sin * MathF.Cos(turn)))
            + (axisZ * MathF.Cos(tilt));
    }

    /// <summary>A particle's axes at birth: the emitter's, turned then tilted.</summary>
    public static EmitterAxes BirthAxes(in EmitterAxes emitter, float tilt, float turn)
    {
        float sinTilt = MathF.Sin(tilt);
        float cosTilt = MathF.Cos(tilt);
        float sinTurn = MathF.Sin(turn);
        float cosTurn = MathF.Cos(turn);
        // The turn rotates X and Y about Z first; the tilt then rotates Y and Z about the new X.
        Vector3 x = (emitter.X * cosTurn) + (emitter.Y * sinTurn);
        Vector3 y = (emitter.Y * cosTurn) - (emitter.X * sinTurn);
        return new EmitterAxes(
            emitter.Origin,
            x,
            (y * cosTilt) + (emitter.Z * sinTilt),
            (emitter.Z * cosTilt) - (y * sinTilt));
    }

    /// <summary>Velocity inherited from the emitter's movement over <paramref name="dt"/>: its
    /// translation plus the swing of its Z axis at the spawn point's distance.</summary>
    public static Vector3 InheritedVelocity(Vector3 position, Vector3 previousPosition,
        Vector3 axisZ, Vector3 previousAxisZ, Vector3 spawnPoint, float dt)
    {
        // A zero step uses 0.01 rather than an infinite rate.
        float rate = dt > 0f ? 1f / dt : 0.01f;
        return ((position - previousPosition) * rate)
            + ((axisZ - previousAxisZ) * (Vector3.Distance(position, spawnPoint) * rate));
    }

    /// <summary>The emitter's previous position, shifted by the model's own movement when the
    /// emitter follows the model origin.</summary>
    public static Vector3 PreviousPosition(Vector3 lastPosition, Vector3 modelShift, uint flags)
    {
        return (flags & 256u) != 0
            ? lastPosition + modelShift
            : lastPosition;
    }

    /// <summary>How much of the emitter's past velocity each particle carries, decayed by
    /// <paramref name="dt"/> and never negative.</summary>
    public static float DecayInherited(float speed, float dt)
    {
        // A dt above 1 would flip the sign; taking the magnitude keeps the result non-negative.
        speed *= 1f - dt;
        return speed < 0f ? -speed : speed;
    }

    /// <summary>The axes turned away from the view until the Y axis is at least the dead-space angle
    /// off it.</summary>
    public static EmitterAxes DeadSpace(in EmitterAxes birth, Vector3 view, float deadSpace)
    {
        float d = view.Length();
        if (d == 0f)
        {
            return birth;
        }

        Vector3 target = view / d;
        // The limit compares against the dot product, which is the sine of Y's angle from the
        // plane normal to the view.
        float limit = MathF.Sin(deadSpace);
        EmitterAxes result = birth;
        // The loop stops after 8 passes so a rotation that never meets the limit cannot spin
        // forever.
        for (int pass = 0; pass < 8; pass++)
        {
            float discrepancy = Vector3.Dot(target, result.Y);
            if (MathF.Abs(discrepancy) >= limit)
            {
                break;
            }

            Vector3 axis = Vector3.Cross(target, result.Y);
            float length = axis.Length();
            // If Y is parallel to the view there is no unique axis to rotate about, so the loop
            // stops.
            if (length < 0.000001f)
            {
                break;
            }

            axis /= length;
            float signed = discrepancy >= 0f
                ? discrepancy - (MathF.PI / 2f) + deadSpace
                : deadSpace + (MathF.PI / 2f) - discrepancy;
            Quaternion quaternion = Quaternion.CreateFromAxisAngle(axis, signed);
            result = new EmitterAxes(
                result.Origin,
                Vector3.Transform(result.X, quaternion),
                Vector3.Transform(result.Y, quaternion),
                Vector3.Transform(result.Z, quaternion));
        }

        return result;
    }

    /// <summary>Advance a particle's rotation by its spin rate, wrapped to the two-pi range.</summary>
    public static float Spin(float rotation, float particleRotation, float dt)
    {
        rotation += dt * particleRotation;
        // Looping instead of using a remainder keeps exact values for small overshoots. A huge dt
        // makes many passes.
        for (; rotation > MathF.PI * 2f; rotation -= MathF.PI * 2f)
        {
        }

        for (; rotation < -(MathF.PI * 2f); rotation += MathF.PI * 2f)
        {
        }

        return rotation;
    }

    /// <summary>A particle's launch speed: <paramref name="velocity"/> plus or minus a die roll of up
    /// to <paramref name="randomVelocity"/>.</summary>
    public static float Speed(float velocity, float randomVelocity, int rand, bool negative)
    {
        // The span is in hundredths, so a randomVelocity of 0.5 gives offsets from 0 to 0.49.
        int span = (int)(randomVelocity * 100f);
        float offset = span > 0 ? (rand % span) * 0.01f : 0f;
        return velocity + (negative ? -offset : offset);
    }

    /// <summary>Carry a velocity across a coordinate change by its three components along the previous
    /// frame's axes.</summary>
    public static Vector3 Turn(Vector3 v, in EmitterAxes previous, in EmitterAxes current)
    {
        // This assumes the previous axes are orthonormal; otherwise the components are distorted.
        return (current.X * Vector3.Dot(v, previous.X))
            + (current.Y * Vector3.Dot(v, previous.Y))
            + (current.Z * Vector3.Dot(v, previous.Z));
    }

    /// <summary>Re-express a point through a change of coordinate system: its offset from the previous
    /// origin, turned the same way.</summary>
    public static Vector3 Carry(Vector3 point, in EmitterAxes previous, in EmitterAxes current)
    {
        return current.Origin + Turn(point - previous.Origin, previous, current);
    }

    /// <summary>One step of the parabola: ahead by the velocity, falling by gravity.</summary>
    public static void Move(ref Vector3 position, ref Vector3 velocity, float dt, float mass)
    {
        position += velocity * dt;
        // This adds the gravity displacement but measures it against a 1/30 s frame, so a step of
        // exactly 1/30 s adds none.
        position.Z += GravityLag(dt, mass);
        // Velocity is reduced only after the position uses the old velocity.
        velocity.Z -= dt * mass * Gravity;
    }

    /// <summary>The gravity term of a step of <paramref name="dt"/>, measured against a 1/30 s frame.</summary>
    public static float GravityLag(float dt, float mass)
    {
        // Example: with mass 1 and dt 0.1, the term is -9.81 × 0.1 × 0.0667 × 0.5, about -0.0327.
        return -mass * Gravity * dt * (dt - (1f / 30f)) * 0.5f;
    }

    /// <summary>Bounce damping: <c>0.033 / dt</c> clamped to <c>[0.5, 1]</c>.</summary>
    public static float OriginalBounceDamping(float dt)
    {
        return dt <= 0f ? 1f : Math.Clamp(0.033f / dt, 0.5f, 1f);
    }

    /// <summary>Reflect a particle's velocity off the surface it struck. Returns
    /// <see langword="true"/> when it should stop dead instead — the remaining speed had fallen below
    /// <see cref="StickSpeedSquared"/>, or the bounce coefficient is zero.</summary>
    public static bool Bounce(ref Vector3 velocity, Vector3 normal, float bounceCoefficient)
    {
        if (bounceCoefficient == 0f)
        {
            velocity = Vector3.Zero;
            return true;
        }

        velocity = (velocity - (2f * Vector3.Dot(velocity, normal) * normal)) * BounceKeep;
        // Damping is fixed at the 1/30 s value (0.99), so frame rate does not change the bounce
        // height.
        velocity.Z *= OriginalBounceDamping(1f / 30f) * bounceCoefficient;

        // Squared speed below 0.5, or about 0.707 units/s.
        return velocity.LengthSquared() < StickSpeedSquared;
    }

    /// <summary>The whole of one particle's motion for a frame: the parabola, then anything it crossed.
    /// <paramref name="collider"/> casts the ray the move replaced and reports the wall it struck;
    /// <see langword="null"/> leaves the particle where the move put it.</summary>
    public static bool Advance(ref Vector3 position, ref Vector3 velocity, float dt, float mass,
        float bounceCoefficient, IParticleCollider collider)
    {
        // The cast covers the segment the move actually travelled, from where the particle started
        // this frame.
        Vector3 castStart = position;
        Move(ref position, ref velocity, dt, mass);
        return Collide(ref position, ref velocity, castStart, bounceCoefficient, collider, out _);
    }

    /// <summary>The bounce a particle takes once <paramref name="collider"/> says its path out of
    /// <paramref name="castStart"/> has crossed a wall. Returns <see langword="true"/> when the particle
    /// came to rest.</summary>
    public static bool Collide(ref Vector3 position, ref Vector3 velocity, Vector3 castStart,
        float bounceCoefficient, IParticleCollider collider, out Vector3 normal)
    {
        normal = Vector3.Zero;
        // On a miss the normal is reset, because Cast may have written a value before returning
        // false.
        if (collider == null || !collider.Cast(castStart, position, out float fraction, out normal))
        {
            normal = Vector3.Zero;
            return false;
        }

        // The particle is put back at the hit point before it is reflected.
        position = castStart + ((position - castStart) * fraction);
        if (Bounce(ref velocity, normal, bounceCoefficient))
        {
            velocity = Vector3.Zero;
            // A resting particle is lifted off the surface so the next cast does not start inside
            // the wall.
            position += normal * StickLift;
            return true;
        }

        position += normal * BounceClearance;
        return false;
    }

    /// <summary>Wrap a particle's horizontal position into a square of half-width
    /// <paramref name="half"/> centred on the camera.</summary>
    public static Vector3 Wrap(Vector3 particle, Vector3 camera, float half = WeatherWrapHalf)
    {
        return new Vector3(
            camera.X + WrapAxis(particle.X - camera.X, half),
            camera.Y + WrapAxis(particle.Y - camera.Y, half),
            particle.Z);
    }

    public static float WrapAxis(float d, float half)
    {
        float span = 2f * half;
        // C# % keeps the sign of the dividend, so negative offsets are shifted up by one span.
        float wrapped = (d + half) % span;
        if (wrapped < 0f)
        {
            wrapped += span;
        }

        // Rounding after adding the span can land exactly on span; this folds that back to 0.
        if (wrapped >= span)
        {
            wrapped -= span;
        }

        return wrapped - half;
    }
}

/// <summary>How each caller supplies the surfaces a particle bounces off.</summary>
public interface IParticleCollider
{
    /// <summary>The wall nearest <paramref name="start"/> along the segment to <paramref name="end"/>:
    /// how far along it the hit sits and the wall's own normal, or <see langword="false"/> for open
    /// space.</summary>
    bool Cast(Vector3 start, Vector3 end, out float fraction, out Vector3 normal);

    /// <summary>Restrict the queries to the given box.</summary>
    void Narrow(Vector3 min, Vector3 max) { }

    /// <summary>Lift the restriction.</summary>
    void Widen() { }
}
