using System;
using System.Numerics;
using Pelbenia.Core.Animation;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// One animated-node controller. A controller is either linear (one value
/// per key frame) or Bezier (three values per key frame: key, in-tangent,
/// out-tangent).
/// </summary>
public sealed class MdlController
{
    /// <summary>What the controller animates.</summary>
    public required MdlControllerType Type { get; init; }

    /// <summary>
    /// Values per key frame - 3 for position, 4 for orientation, 1 for
    /// every scalar.
    /// </summary>
    public required int Columns { get; init; }

    /// <summary><c>true</c> when <see cref="Values"/> carry in/out tangents.</summary>
    public required bool Bezier { get; init; }

    /// <summary>Time of key frame <c>i</c>, in seconds from the clip start.</summary>
    public required float[] Times { get; init; }

    /// <summary>
    /// <c>key frames * <see cref="Stride"/></c> floats. Linear: key <c>i</c>
    /// at <c>i * Columns</c>. Bezier: key, in-tangent, out-tangent.
    /// </summary>
    public required float[] Values { get; init; }

    /// <summary>Number of key frames.</summary>
    public int RowCount => Times.Length;

    /// <summary>Floats per key frame: <see cref="Columns"/>, or three times that for Bezier.</summary>
    public int Stride => Bezier ? Columns * 3 : Columns;

    /// <summary>Key frame <paramref name="row"/> - the time column is carried separately.</summary>
    public ReadOnlySpan<float> Row(int row)
        => Values.AsSpan(row * Stride, Columns);

    /// <summary>Key frame <paramref name="row"/> as a position.</summary>
    public Vector3 RowVector3(int row)
    {
        var f = Row(row);
        return new(f[0], f[1], f[2]);
    }

    /// <summary>Key frame <paramref name="row"/> as an orientation.</summary>
    public Quaternion RowQuaternion(int row)
    {
        var f = Row(row);
        return new(f[0], f[1], f[2], f[3]);
    }

    /// <summary>
    /// The position at <paramref name="time"/>, between the bracketing
    /// frames. Out of range clamps; a single key frame holds.
    /// </summary>
    public Vector3 SampleVector3(float time)
    {
        // a and b are the bracketing key rows and t is the fraction between them; a equals b when
        // the time is clamped or there is only one key.
        var (a, b, t) = NodeTrack.Locate(Times, time);

        var v0 = RowVector3(a);
        var v1 = RowVector3(b);

        // Linear keys, or a held key, interpolate straight; when a equals b this returns v0.
        if (!Bezier || a == b)
            return v0 + (v1 - v0) * t;

        // Tangents are stored relative to their key, so each is added to its key to give an
        // absolute control point.
        return CubicBezier(v0, v0 + OutTangent3(a), v1 + InTangent3(b), v1, t);
    }

    /// <summary>The scalar at <paramref name="time"/> - the same sampling over one column.</summary>
    public float SampleScalar(float time)
    {
        var (a, b, t) = NodeTrack.Locate(Times, time);

        float v0 = Row(a)[0], v1 = Row(b)[0];

        if (!Bezier || a == b)
            return v0 + (v1 - v0) * t;

        // The out-tangent sits two column blocks into the row and the in-tangent one block in,
        // matching OutTangent3 and InTangent3.
        var out0 = v0 + Values[a * Stride + 2 * Columns];
        var in1 = v1 + Values[b * Stride + Columns];

        // The same cubic Bezier as CubicBezier, written out for a single float.
        var k = 1f - t;
        return k * k * k * v0 + 3f * k * k * t * out0 + 3f * k * t * t * in1 + t * t * t * v1;
    }

    /// <summary>The in-tangent of key frame <paramref name="row"/>.</summary>
    public Vector3 InTangent3(int row)
    {
        // Layout per Bezier row is key, in-tangent, out-tangent, each Columns floats wide; this
        // reads only three of them.
        var i = row * Stride + Columns;
        return new(Values[i], Values[i + 1], Values[i + 2]);
    }

    /// <summary>The out-tangent of key frame <paramref name="row"/>.</summary>
    public Vector3 OutTangent3(int row)
    {
        var i = row * Stride + 2 * Columns;
        return new(Values[i], Values[i + 1], Values[i + 2]);
    }

    /// <summary>
    /// Standard cubic Bernstein form; t of 0 returns p0 and t of 1 returns p3.
    /// </summary>
    public static Vector3 CubicBezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        var u = 1f - t;
        return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
    }
}
