using System;
using System.Diagnostics.CodeAnalysis;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// Portable cosine and sine of rational multiples of PI, without using the platform
/// `cos` and `sin`.
/// </summary>
/// <remarks>
/// The platform routines may round the last bit differently across runtimes, which would
/// make results built from them not reproducible. Here the angle is reduced to the first
/// octant exactly in integer arithmetic, and both components there come from the same
/// truncated series, so the results are bit-identical wherever this library is used.
/// </remarks>
public static class PortableTrig
{
    /// <summary>
    /// Returns <c>(cos(theta), sin(theta))</c> for <c>theta = PI * p / q</c>. The angle is
    /// reduced to <c>m = p mod 2q</c> and then to an octant <c>k</c> and an offset within it;
    /// the components are the series values in that octant, swapped and negated by <c>k</c>.
    /// </summary>
    public static (double Cos, double Sin) CosSinPi(long p, long q)
    {
        if (q <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(q));
        }

        // m = p mod 2q, in [0, 2q): theta = PI * m / q.
        long m = ((p % (2 * q)) + (2 * q)) % (2 * q);

        // theta = (PI/4) * 4m / q. 4m = k*q + r exactly, so the octant k and the offset r
        // are error-free; odd octants are measured from their far end.
        long t = 4L * m;
        int k = (int)(t / q);
        // When k is odd, v = q - r measures from the far end of the octant, so the series argument
        // stays in [0, PI/4]; the switch then swaps and negates the components for each octant.
        long r = t - (k * q);
        bool mirrored = (k & 1) != 0;
        long v = mirrored ? q - r : r;
        (double cosV, double sinV) = CosSinSmall((Math.PI / 4) * v / q);

        double cos = cosV;
        double sin = sinV;

        return k switch
        {
            0 => (cos, sin),
            1 => (sin, cos),
            2 => (-sin, cos),
            3 => (-cos, sin),
            4 => (-cos, -sin),
            5 => (-sin, -cos),
            6 => (sin, -cos),
            _ => (cos, -sin),
        };
    }

    /// <summary>Cosine and sine of a small angle, <c>|a| &lt;= PI/4</c>, by a truncated Taylor series.</summary>
    private static (double Cos, double Sin) CosSinSmall(double a)
    {
        double z = a * a;
        double cos = 1.0;
        double sin = 1.0;
        // The Horner evaluation unrolls nine terms of each series, from the innermost term
        // outwards, always in the same order so the rounding is the same on every machine.
        for (int n = 9; n >= 1; n--)
        {
            cos = 1.0 - ((z / ((2 * n - 1) * (2 * n))) * cos);
            sin = 1.0 - ((z / (2 * n * (2 * n + 1))) * sin);
        }

        return (cos, a * sin);
    }
}
