using Pelbenia.Core.Game;
using System.Numerics;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Animation;

/// <summary>
/// Orients the body model's head node toward a look target, restricted to a maximum yaw/pitch arc.
/// </summary>
public static class HeadLook
{
    public const float EaseSeconds = 0.25f;
    public const float FadeSeconds = 0.125f;

    public const float MaxArc = 89.0f;

    /// <summary>
    /// The head bone used when the model names none.
    /// </summary>
    public const string DefaultBone = "hturn_g";

    public const float DefaultArcV = 30f;

    /// <summary>
    /// The hook aimed at on the look target.
    /// </summary>
    public const string TargetHook = "camerahook";

    /// <summary>
    /// The range a follower looks at its target within.
    /// </summary>
    public const float FollowerRange = 8f;

    /// <summary>
    /// The range the player looks at a target within.
    /// </summary>
    public const float TargetRange = 10f;

    /// <summary>
    /// The conversation's range for its participants.
    /// </summary>
    public const float DialogueRange = 10f;

    /// <summary>
    /// Clamps an arc to the cap (<see cref="MaxArc"/>).
    /// </summary>
    public static float Arc(float degrees) => MathF.Min(MathF.Abs(degrees), MaxArc);

    /// <summary>
    /// The yaw-only quaternion that brings a bone axis (<paramref name="from"/>) onto a target direction
    /// (<paramref name="to"/>) by the shortest path about the Z axis. Near-antiparallel inputs rotate by pi
    /// about X.
    /// </summary>
    public static Quaternion YawBetween(Vector2 from, Vector2 to)
    {
        from = Vector2.Normalize(from);
        to = Vector2.Normalize(to);
        var dot = Vector2.Dot(from, to);
        // For directions that are almost exactly opposite the cross product gives no usable sign,
        // so a half-turn is returned instead.
        if (dot <= -0.9999999f) return Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI);
        var cross = from.X * to.Y - from.Y * to.X;
        return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.Atan2(cross, dot));
    }

    /// <summary>
    /// A vector's XY heading in degrees, measured the way the engine measures yaw.
    /// </summary>
    public static float Heading(Vector3 v) => GameGeometry.HeadingDegrees(v);

    /// <summary>
    /// The local (yaw, pitch) pair in degrees that orients the body model's head node toward the target,
    /// which is what the <c>rad</c>-arc clamp bounds.
    /// </summary>
    /// <remarks>
    /// The yaw comes from the bone's local orientation corrected by the turn between the bone's world heading
    /// and the direction to the target; the pitch is the altitude of the target seen from the bone.
    /// </remarks>
    public static (float Yaw, float Pitch) Angles(
        Quaternion local, Quaternion boneWorld, Vector3 bonePosition, Vector3 target)
    {
        var heading = Vector3.Transform(Vector3.UnitY, boneWorld);
        var direction = target - bonePosition;
        var h0 = new Vector2(heading.X, heading.Y);
        var h1 = new Vector2(direction.X, direction.Y);
        // When either heading is degenerate (vertical or zero length) no correction is applied.
        var correction = h0.LengthSquared() > 1e-12f && h1.LengthSquared() > 1e-12f
            ? YawBetween(h0, h1)
            : Quaternion.Identity;
        var yaw = Heading(Vector3.Transform(Vector3.UnitY, correction * local));
        var dist = direction.Length();
        // The ratio is clamped because rounding can push it just past 1, and Asin would then
        // return NaN.
        var altitude = dist > 0f ? MathF.Asin(Math.Clamp(direction.Z / dist, -1f, 1f)) * (180f / MathF.PI) : 0f;
        return (yaw, altitude);
    }

    /// <summary>
    /// A yaw/pitch look orientation with each angle clamped into its arc: <paramref name="yaw"/> degrees about
    /// the model Z axis applied first, then <paramref name="pitch"/> about the model X axis.
    /// </summary>
    public static Quaternion Orientation(float yaw, float pitch, float arcH, float arcV)
    {
        // Each angle is clamped to its own arc before the quaternions are built; yaw about Z is
        // applied first, then pitch about X.
        yaw = Math.Clamp(yaw, -arcH, arcH);
        pitch = Math.Clamp(pitch, -arcV, arcV);
        return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw * (MathF.PI / 180f))
            * Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitch * (MathF.PI / 180f));
    }

    /// <summary>
    /// One frame's step of the ease: the orientation is eased toward the look orientation by a fixed
    /// fraction rescaled to the frame.
    /// </summary>
    public static Quaternion Ease(Quaternion q0, Quaternion qt, float dt) =>
        Quaternion.Normalize(Quaternion.Slerp(q0, qt, EaseFactor(dt)));

    /// <summary>
    /// The per-frame share is rescaled from the original frame rate, so the ease runs at the same
    /// speed at any dt.
    /// </summary>
    public static float EaseFactor(float dt) => OriginalFrameRate.EaseShare(0.13333334f, dt);

    /// <summary>
    /// Partial facing: turns the facing vector toward the partner by only the overshoot past
    /// <paramref name="headArc"/> degrees (the portion not coverable by the head look), about the model
    /// Z axis.
    /// </summary>
    public static Vector3 PartialFacing(Vector3 facing, Vector3 toPartner, float headArc)
    {
        var angle = MathF.Acos(Math.Clamp(Vector3.Dot(facing, toPartner), -1f, 1f)) * (180f / MathF.PI);
        // This guards against NaN coming from non-finite inputs.
        if (float.IsNaN(angle)) angle = 0f;
        if (angle <= headArc) return facing;

        // The turn stops one degree short of bringing the partner to the arc's edge, so the
        // partner stays inside the head's reach.
        var rhs = (angle - (headArc + 1.0f)) * (MathF.PI / 180f);
        // The sign follows which side of the facing the partner is on, so the turn always takes
        // the shorter way about Z.
        if (Vector3.Dot(toPartner, Vector3.Cross(facing, Vector3.UnitZ)) > 0f) rhs = -rhs;

        return Vector3.Transform(facing, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, rhs));
    }
}
