using System;
using System.Numerics;

namespace Pelbenia.Core.Game;

/// <summary>
/// The death camera's state and the bearings it moves between. Pure
/// maths: the host runtimes gather the corpse and wall facts and draw what
/// this returns.
/// </summary>
public sealed class DeathCamera
{
    /// <summary>
    /// The orbit, in degrees per second.
    /// </summary>
    public const float OrbitSpeed = 30f;

    /// <summary>
    /// The distance backed off the corpse.
    /// </summary>
    public const float WantedDistance = 3f;

    /// <summary>
    /// The look point's starting height over the corpse's root.
    /// </summary>
    public const float StartLookHeight = 0.75f;

    /// <summary>
    /// The yaw's per-second ease.
    /// </summary>
    public const float YawEase = .5f;

    /// <summary>
    /// The pitch's per-second ease.
    /// </summary>
    public const float PitchEase = .01f;

    /// <summary>
    /// The distance's per-second ease toward <see cref="WantedDistance"/>.
    /// </summary>
    public const float DistanceEase = .5f;

    /// <summary>
    /// The look point's per-second rise to
    /// <see cref="StartLookHeight"/>.
    /// </summary>
    public const float LookHeightEase = .01f;

    /// <summary>
    /// Clearance from the first wall along the back axis, model units.
    /// </summary>
    public const float WallMargin = .25f;

    public DeathCamera(Vector3 eye, float yaw, float pitch, Vector3 targetRoot)
    {
        // The orbit starts at the bearing from the eye to the corpse root; a zero offset falls
        // back to yaw 0.
        Orbit = Heading(targetRoot - eye, 0f);
        Eye = eye;
        // The yaw is wrapped into (-180,180] so the ease toward the orbit follows the short way
        // round.
        Yaw = WrapHalf(yaw);
        Pitch = pitch;
        // The look point is lifted along Z, which is the up axis in this model space.
        LookPoint = targetRoot + new Vector3(0f, 0f, StartLookHeight);
    }

    /// <summary>
    /// The orbit's running yaw, degrees in (-180,180].
    /// </summary>
    public float Orbit { get; private set; }

    /// <summary>
    /// The pursuing camera's actual yaw.
    /// </summary>
    public float Yaw { get; private set; }

    /// <summary>
    /// The pursuing camera's actual pitch.
    /// </summary>
    public float Pitch { get; private set; }

    /// <summary>
    /// The pursuing camera's eye, model space.
    /// </summary>
    public Vector3 Eye { get; private set; }

    /// <summary>
    /// The pursuing camera's look point, model space (root + height).
    /// </summary>
    public Vector3 LookPoint { get; private set; }

    /// <summary>
    /// The look point's current height over the root; eases toward
    /// <see cref="StartLookHeight"/>.
    /// </summary>
    public float LookHeight { get; private set; } = StartLookHeight;

    /// <summary>
    /// Whether the per-frame wall shorten fired.
    /// </summary>
    public bool WallHit { get; private set; }

    /// <summary>
    /// One frame of the wipe: the orbit runs on, the yaw eases after it, the
    /// look point follows the corpse's root and eases back to its height, the
    /// pitch eases toward the one the eye sees the look point at, and the eye
    /// backs off to <see cref="WantedDistance"/> along the back axis, kept
    /// <see cref="WallMargin"/> short of the first wall there.
    /// </summary>
    public void Update(float dt, Vector3 targetRoot, ICameraWallCast walls)
    {
        Orbit = WrapHalf(Orbit + OrbitSpeed * dt);
        Yaw = WrapHalf(Yaw + WrapHalf(Orbit - Yaw) * Ease(YawEase, dt));
        float height = LookPoint.Z - targetRoot.Z;
        LookHeight = height + (StartLookHeight - height) * Ease(LookHeightEase, dt);
        LookPoint = targetRoot + new Vector3(0f, 0f, LookHeight);
        Vector3 offset = Eye - LookPoint;
        float distance = offset.Length();
        // An eye on the look point has no pitch to see, so the pitch holds.
        if (distance > 1e-6f)
        {
            float seen = MathF.Acos(Math.Clamp(offset.Z / distance, -1f, 1f)) * 57.2957764f;
            Pitch += (seen - Pitch) * Ease(PitchEase, dt);
        }
        distance += (WantedDistance - distance) * Ease(DistanceEase, dt);
        Vector3 back = BackAxis(Yaw, Pitch);
        WallHit = walls.Cast(LookPoint, LookPoint + back * (distance + WallMargin), out Vector3 hit, out _);
        Eye = LookPoint + back * (WallHit ? Math.Max(0f, Vector3.Distance(LookPoint, hit) - WallMargin) : distance);
    }

    /// <summary>The share of the gap a per-second ease closes in <paramref name="dt"/>.</summary>
    private static float Ease(float perSecond, float dt) => Math.Clamp(perSecond * dt, 0f, 1f);

    /// <summary>
    /// The back axis from a camera yaw/pitch in degrees.
    /// </summary>
    public static Vector3 BackAxis(float yaw, float pitch)
    {
        // The constant is pi/180, so 90 degrees becomes about 1.5708 radians.
        float y = yaw * .0174532924f;
        float p = pitch * .0174532924f;
        // The pitch's sine sets the horizontal reach, so pitch 0 points straight up along Z and
        // pitch 90 lies flat.
        float cp = MathF.Sin(p);

        // Yaw 0 with pitch 90 gives (0,-1,0), the negative Y direction.
        return new Vector3(cp * MathF.Sin(y), -cp * MathF.Cos(y), MathF.Cos(p));
    }

    /// <summary>
    /// A horizontal direction's yaw in degrees; a degenerate direction gives
    /// <paramref name="fallback"/>.
    /// </summary>
    public static float Heading(Vector3 direction, float fallback)
    {
        // A direction whose horizontal length is near zero has no usable heading, so the fallback
        // is returned.
        if (direction.X * direction.X + direction.Y * direction.Y < 1e-12f)
        {
            return fallback;
        }

        // Atan2(-X, Y) measures the angle from +Y, so the direction (0,1,0) gives 0 degrees.
        return WrapHalf(MathF.Atan2(-direction.X, direction.Y) * 57.2957764f);
    }

    /// <summary>
    /// Wrap into (-180,180].
    /// </summary>
    public static float WrapHalf(float degrees)
    {
        // The C# % operator keeps the dividend's sign, so -540 becomes -180 here and then +180
        // below.
        degrees %= 360f;
        if (degrees > 180f)
        {
            degrees -= 360f;
        }
        else if (degrees <= -180f)
        {
            degrees += 360f;
        }

        return degrees;
    }
}
