using System;
using System.Numerics;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// Per-area linear distance fog toward the area's fog <see cref="Color"/>.
/// </summary>
public readonly record struct AreaFog(bool On, float Start, float End, Vector3 Color)
{
    /// <summary>
    /// Off, so Factor is always 1 and Start and End have no effect.
    /// </summary>
    public static readonly AreaFog None = new(false, 5, 40, Vector3.Zero);

    /// <summary>
    /// Fraction of the original colour kept at <paramref name="distance"/>: 1 when fog is off,
    /// otherwise <c>(End − distance) / (End − Start)</c> clamped to [0, 1].
    /// </summary>
    /// <remarks>
    /// When <c>End &lt;= Start</c> the fog is a hard step: 1 below <see cref="End"/>, 0 from there on.
    /// </remarks>
    public float Factor(float distance)
    {
        if (!On) return 1f;
        // Avoids dividing by zero or a negative span when End is not beyond Start.
        if (End <= Start) return distance < End ? 1f : 0f;
        // With Start 5 and End 40, distance 12 keeps (40 − 12) / 35 = 0.8 of the colour.
        return Math.Clamp((End - distance) / (End - Start), 0f, 1f);
    }

    /// <summary>
    /// With f = 0.25 the result is a quarter of rgb plus three quarters of the fog colour.
    /// </summary>
    public Vector3 Apply(Vector3 rgb, float distance) { float f = Factor(distance); return f * rgb + (1f - f) * Color; }
}
