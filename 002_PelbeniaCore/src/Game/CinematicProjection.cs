namespace Pelbenia.Core.Game;

/// <summary>
/// A widescreen frame's vertical projection under a cinematic camera mode.
/// </summary>
public static class CinematicProjection
{
    /// <summary>The 4:3 aspect ratio.</summary>
    public const float Aspect4By3 = 4f / 3f;

    /// <summary>Band share at <see cref="Aspect4By3"/>: 40 of 70 rows.</summary>
    public const float BandShareAt4By3 = 40f / 70f;

    /// <summary>
    /// The horizontal field of view a 4:3 projection shows for <paramref name="verticalFov"/>.
    /// </summary>
    public static float HorizontalFovAt4By3(float verticalFov)
    {
        // Example: 55° vertical gives tan 27.5° ≈ 0.521, times 4/3 ≈ 0.694, and atan doubled ≈
        // 69.6° horizontal.
        return Degrees(2.0 * Math.Atan(Math.Tan(Radians(verticalFov) / 2.0) * Aspect4By3));
    }

    /// <summary>
    /// The vertical projection that keeps the band's height in view: <paramref name="verticalFov"/> itself on a
    /// 4:3 or narrower frame, otherwise the field that covers the band at its height, capped at 179°.
    /// </summary>
    public static float VerticalFov(float verticalFov, float width, float height, float bandHeight)
    {
        // The threshold sits just above 4/3, so an exact 4:3 frame keeps the given field despite
        // float rounding. A zero height or band would divide by zero below.
        if (height <= 0f || width / height <= 1.3334334f || bandHeight <= 0f)
        {
            return verticalFov;
        }

        // The band's half-extent at the given field, scaled up by the frame-to-band height ratio
        // in the next line.
        double halfWidth43 = Math.Tan(Radians(verticalFov) / 2.0) * BandShareAt4By3;
        float maximised = Degrees(2.0 * Math.Atan(halfWidth43 * height / bandHeight));
        // The cap stays below 180°, where the projection's tangent grows without bound.
        return Math.Min(179f, maximised);
    }

    static double Radians(float degrees) => degrees * Math.PI / 180.0;

    static float Degrees(double radians) => (float)(radians * 180.0 / Math.PI);
}
