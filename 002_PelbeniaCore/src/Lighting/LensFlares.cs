using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The lens flare, the screen space overlay a light's own flares entry is
/// rendered through.
/// </summary>
/// <remarks>
/// <para>
/// A flare's elements are placed around the point where the light's direction
/// strikes the view-space plane two units in front of the camera, each at its
/// location times that point.
/// </para>
/// <para>
/// An element's colour is the flare's shift colour plus the light's, faded by
/// the flare's intensity, its facing and its distance across the flare's
/// radius.
/// </para>
/// </remarks>
public static class LensFlares
{
    /// <summary>The rate the overlay's change constant runs at, per second.</summary>
    public const float FadeRate = 3f;

    /// <summary>The depth of the plane the ring is swept around, in view space units.</summary>
    public const float PlaneDepth = 2f;

    /// <summary>The engine's billboard size scale, on top of the flare's own size over its dimensions.</summary>
    public const float SizeScale = 0.1f;

    /// <summary>Whether a surface a distance away is inside a flare's radius.</summary>
    public static bool InRange(float distance, float flareRadius) => distance <= flareRadius;

    /// <summary>One step of a flare's change constant towards its target, clamped between nothing and full.</summary>
    public static float StepIntensity(float intensity, bool blocked, float dt) =>
        blocked
            ? MathF.Max(0.0f, intensity - (FadeRate * dt))
            : MathF.Min(1.0f, intensity + (FadeRate * dt));

    /// <summary>How squarely a set of flares is held towards the camera, reaching none from behind it.</summary>
    public static float Facing(Vector3 direction)
    {
        // A light behind the camera (positive view z) gives no facing; half-on at z = -0.707 gives
        // 0.5.
        var viewZ = MathF.Max(0.0f, -direction.Z);
        return viewZ * viewZ;
    }

    /// <summary>The point on the overlay plane a direction strikes, off its view space z.</summary>
    public static Vector2 PlanePoint(Vector3 direction)
    {
        // Only meaningful for negative z; z = 0 divides by zero, and PlaneDepth 2 with z = -1
        // doubles x and y.
        var scale = PlaneDepth / -direction.Z;
        return new Vector2(direction.X * scale, direction.Y * scale);
    }

    /// <summary>An element's centre, the plane point scaled by its position.</summary>
    public static Vector2 ElementCentre(Vector2 planePoint, float position) => planePoint * position;

    /// <summary>An element's half size, its size over the flare's radius shrinking as the distance nears that radius.</summary>
    public static float HalfSize(float size, float flareRadius, float distance) =>
        size / flareRadius * (flareRadius - distance) * SizeScale;

    /// <summary>
    /// One flare's element colour over its own shift colour and the light's
    /// facing and distance, clamped between black and full.
    /// </summary>
    public static Vector3 ElementColor(
        Vector3 colorShift, Vector3 lightColor, float intensity, float facing, float flareRadius, float distance)
    {
        // Fades linearly to zero at the flare's radius; at half the radius with full intensity and
        // facing, the colour is halved.
        var vary = intensity * facing * (flareRadius - distance) / flareRadius;
        return Vector3.Clamp((colorShift + lightColor) * vary, Vector3.Zero, Vector3.One);
    }

    /// <summary>Whether a flare would draw an element that rounds to black in all three channels.</summary>
    public static bool RoundsToBlack(Vector3 color) =>
        MathF.Max(color.X, MathF.Max(color.Y, color.Z)) * 255.0f < 0.5f;
}
