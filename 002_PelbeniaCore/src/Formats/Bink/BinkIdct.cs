using System.Numerics;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// Bink's integer inverse DCT.
///
/// An 8-point IDCT along columns then rows, all in integers, its constants as fractions of 2048.
/// The coefficients are dequantized on the way in: each is multiplied by its quantizer entry and
/// shifted down by 11, so the dequantization and the first pass are one.
/// </summary>
/// <remarks>
/// The first pass writes its columns into <c>temp</c>; the second pass runs along its rows into
/// <c>output</c>, and every value is then scaled back down as <c>(x + 127) >> 8</c>.
/// </remarks>
internal static class BinkIdct
{
    public static void Transform(
        ReadOnlySpan<int> coefficients, ReadOnlySpan<int> quant, Span<int> output, Span<int> temp)
    {
        // Column pass: entries i, i+8, … i+56 form column i and are dequantized as they're read.
        // The results land in column i of temp.
        for (int i = 0; i < 8; i++)
        {
            Butterfly(
                coefficients[i] * quant[i] >> 11, coefficients[i + 8] * quant[i + 8] >> 11,
                coefficients[i + 16] * quant[i + 16] >> 11, coefficients[i + 24] * quant[i + 24] >> 11,
                coefficients[i + 32] * quant[i + 32] >> 11, coefficients[i + 40] * quant[i + 40] >> 11,
                coefficients[i + 48] * quant[i + 48] >> 11, coefficients[i + 56] * quant[i + 56] >> 11,
                temp, start: i, step: 8);
        }

        // Row pass over temp, writing output one row at a time.
        for (int i = 0; i < 64; i += 8)
        {
            Butterfly(
                temp[i], temp[i + 1], temp[i + 2], temp[i + 3],
                temp[i + 4], temp[i + 5], temp[i + 6], temp[i + 7],
                output, start: i, step: 1);
        }

        // Scale back down, with a bias of 127.
        for (int i = 0; i < 64; i++)
            output[i] = output[i] + 127 >> 8;
    }

    /// <summary>
    /// One 8-point pass, written <paramref name="step"/> apart from <paramref name="start"/> on,
    /// so a column and a row are the same code.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Butterfly(
        int x0, int x1, int x2, int x3, int x4, int x5, int x6, int x7,
        Span<int> output, int start, int step)
    {
        // Even inputs first: x0 with x4, then x2 with x6.
        int c = x0 + x4;
        int d = x0 - x4;

        int e = x2 + x6;
        // 2896/2048 is about 1.414.
        int r = (x2 - x6) * 2896 >> 11;
        int f = r - e;

        int g = c + e;
        int j = c - e;
        int h = d + f;
        int i = d - f;

        int l = x5 + x3;
        int k = x5 - x3;

        int m = x1 + x7;
        int n = x1 - x7;

        int p = l + m;
        // The odd half's constants are 3784/2048 (about 1.848), -5352/2048 (about -2.613),
        // 2896/2048 and 2217/2048 (about 1.083). Each product is shifted down by 11 straight away.
        int o = (n + k) * 3784 >> 11;
        int q = (k * -5352 >> 11) - p + o;
        int s = ((m - l) * 2896 >> 11) - q;
        int t = (n * 2217 >> 11) - o + s;

        // Outputs pair up as n and 7 - n: the sum and difference of one even term and one odd
        // term.
        output[start] = g + p;
        output[start + 7 * step] = g - p;

        output[start + 1 * step] = h + q;
        output[start + 6 * step] = h - q;
        output[start + 2 * step] = i + s;
        output[start + 5 * step] = i - s;
        output[start + 4 * step] = j + t;
        output[start + 3 * step] = j - t;
    }
}
