using System;
using System.Numerics;

namespace Pelbenia.Core.Formats.Walkmesh;

/// <summary>
/// Float operations in the order the original executable performs them.
/// Each operation is evaluated in double precision and its result rounded
/// back to single precision, so the intermediates match the executable's
/// rather than those of plain System.Numerics arithmetic.
/// </summary>
public static class OriginalFloat
{
    /// <summary>fn @ 0x4126e0.</summary>
    public static float Dot(Vector3 a, Vector3 b) => (float)((double)a.X * b.X + (double)a.Y * b.Y + (double)a.Z * b.Z);

    /// <summary>Used by fn @ 0x416d50.</summary>
    public static float Sub(float a, float b) => (float)((double)a - b);

    public static Vector3 Sub(Vector3 a, Vector3 b) => new(Sub(a.X, b.X), Sub(a.Y, b.Y), Sub(a.Z, b.Z));

    public static Vector3 Add(Vector3 a, Vector3 b) => new((float)((double)a.X + b.X), (float)((double)a.Y + b.Y), (float)((double)a.Z + b.Z));

    public static Vector3 Scale(Vector3 v, float s) => new((float)((double)v.X * s), (float)((double)v.Y * s), (float)((double)v.Z * s));

    public static Vector3 Normalize(Vector3 v)
    {
        // The sum of squares is rounded to single before the square root, then rounded again.
        float length = (float)Math.Sqrt((float)((double)v.X * v.X + (double)v.Y * v.Y + (double)v.Z * v.Z));
        // A near-zero vector falls back to the unit X axis instead of dividing by zero.
        if (length < 1e-9f)
        {
            return new Vector3(1f, 0f, 0f);
        }
        float invLength = (float)(1.0 / length);
        return Scale(v, invLength);
    }

    /// <summary>
    /// The short-walk replacement, reached from movement fn @ 0x004140c0
    /// (around 0x0041428f) and fn @ 0x0040bfe0 at 0x0040c1da inlines the
    /// same rule. The destination is pulled back towards the start by the
    /// measured distance when it lies within range, otherwise by
    /// range - 0.001.
    /// </summary>
    public static Vector2 ShortenedDestination(Vector2 start, Vector2 destination, float range)
    {
        // Written as a negation so a NaN range also returns the destination unchanged.
        if (!(range > 0.001f))
        {
            return destination;
        }
        var a = new Vector3(start, 0f);
        var b = new Vector3(destination, 0f);
        Vector3 rule = Sub(b, a);
        float distance = Dot(rule, rule);
        // A zero-length walk has no direction to pull back along, so the destination is kept
        // unchanged.
        if (distance < 9.999999e-9f)
        {
            return destination;
        }
        Vector3 along = Normalize(Sub(a, b));
        // The range is squared in double so the comparison uses the unrounded square; Math.Sqrt on
        // the squared distance gives the measured length, e.g. start (0,0), destination (3,4),
        // range 10 gives 5 and the result lands on the start.
        float length = distance <= (double)range * range ? (float)Math.Sqrt(distance) : (float)((double)range - 0.001f);
        Vector3 result = Add(b, Scale(along, length));
        return new Vector2(result.X, result.Y);
    }
}
