using System.Numerics;
using System.Runtime.InteropServices;

namespace Pelbenia.Core.Formats.Bink;

/// <summary>
/// Bink video's YUV to RGBA, <see cref="BinkVideoDecoder.ToRgba"/> vectorized: a row's luma
/// widened into <see cref="Vector{Int32}"/> registers, the scaling, the rounding shift and the
/// clamps 32 bits wide at a time.
/// </summary>
/// <remarks>
/// One instance per frame width: it holds one chroma row's red, green and blue terms, spread to
/// the pixels they cover.
///
/// Each pixel is written as one int with red in the low byte, then green, blue and an opaque
/// alpha, through <see cref="System.Runtime.InteropServices.MemoryMarshal"/>; on a little-endian
/// host that is RGBA in memory. Other hosts take the scalar path.
/// </remarks>
public sealed class BinkRgbaConverter
{
    // One chroma row's red, green and blue terms, repeated for both pixels each chroma sample covers.
    private readonly int[] _red, _green, _blue;

    public int Width { get; }

    public BinkRgbaConverter(int width)
    {
        Width = width;

        // Padded so that the writes for an odd width and the vector reads stay inside.
        int padded = width + Vector<int>.Count * 4;
        _red = new int[padded];
        _green = new int[padded];
        _blue = new int[padded];
    }

    /// <summary>The whole of <paramref name="video"/>'s current frame into RGBA.</summary>
    public void Convert(BinkVideoDecoder video, Span<byte> rgba) => Convert(video, rgba, 0, video.Height);

    /// <summary>
    /// <paramref name="video"/>'s rows [<paramref name="firstRow"/>, <paramref name="endRow"/>),
    /// still its current frame's data.
    /// </summary>
    public void Convert(BinkVideoDecoder video, Span<byte> rgba, int firstRow, int endRow)
        => Convert(video.GetPlane(0), video.GetPlane(1), video.GetPlane(2), rgba, firstRow, endRow);

    /// <summary>
    /// The given planes' rows [<paramref name="firstRow"/>, <paramref name="endRow"/>): the same
    /// rows only, so a caller can convert those as they come in and upload the earliest ones while
    /// the rest of the frame is still being decoded.
    /// </summary>
    public void Convert(BinkPlane yPlane, BinkPlane uPlane, BinkPlane vPlane, Span<byte> rgba, int firstRow, int endRow)
    {
        // The chroma term arrays were sized for Width.
        if (yPlane.Width != Width)
            throw new ArgumentException($"converter for width {Width}, frame {yPlane.Width}", nameof(yPlane));
        int width = yPlane.Width;
        // Checked against the whole frame, so any row range fits.
        if (rgba.Length < width * yPlane.Height * 4)
            throw new ArgumentException("RGBA buffer too small", nameof(rgba));

        // Packing pixels as ints gives RGBA byte order only on little-endian hosts.
        if (!BitConverter.IsLittleEndian || !Vector.IsHardwareAccelerated)
        {
            ConvertScalar(yPlane, uPlane, vPlane, rgba, firstRow, endRow);
            return;
        }

        var yData = yPlane.Data;
        var uData = uPlane.Data;
        var vData = vPlane.Data;
        Span<int> pixels = MemoryMarshal.Cast<byte, int>(rgba);
        var term = BinkVideoDecoder.LumaTerm;

        // Whole vectors of luma bytes first, widened to four vectors of ints each; the rest of a
        // row one pixel at a time.
        int vector = Vector<byte>.Count;
        int lanes = Vector<int>.Count;
        // With 32-byte vectors and a width of 100, mask is 96 and the last 4 pixels take the
        // per-pixel loop.
        int widthDrift = width % vector;
        int mask = width - widthDrift;

        // Starting at -1 makes the first row fill the chroma terms, even when firstRow is odd.
        int filledChroma = -1;
        for (int row = firstRow; row < endRow; row++)
        {
            if (row >> 1 != filledChroma)
            {
                // Two luma rows share one chroma row.
                filledChroma = row >> 1;
                SpreadChroma(uData, vData, filledChroma * uPlane.Stride, width);
            }

            int row0 = row * yPlane.Stride;
            // The output has no padding: each row is exactly width pixels.
            int run = row * width;

            int offset = 0;
            while (offset < mask)
            {
                // Reads Vector<byte>.Count luma bytes; offset < mask keeps them inside the row.
                // Each byte widens into four int vectors in order.
                Vector.Widen(new Vector<byte>(yData, row0 + offset), out var halfOne, out var halfTwo);

                Vector.Widen(halfOne, out var quartOne, out var quartTwo);
                Vector.Widen(halfTwo, out var quartThree, out var quartFour);

                var row1 = pixels.Slice(run);

                Pixels(Vector.AsVectorInt32(quartOne), offset, row1);
                Pixels(Vector.AsVectorInt32(quartTwo), offset + lanes, row1);
                Pixels(Vector.AsVectorInt32(quartThree), offset + 2 * lanes, row1);
                Pixels(Vector.AsVectorInt32(quartFour), offset + 3 * lanes, row1);

                offset += vector;
            }

            for (; offset < width; offset++)
            {
                int luma = term[yData[row0 + offset]];
                pixels[run + offset] = Pack(luma + _red[offset], luma + _green[offset], luma + _blue[offset]);
            }
        }
    }

    /// <summary>One vector of luma samples into pixels, from <paramref name="at"/> on in <paramref name="row"/>.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void Pixels(Vector<int> samples, int at, Span<int> row)
    {
        var zero = Vector<int>.Zero;
        var max = new Vector<int>(255);

        // The luma's share of each channel, scaled and shifted back down.
        var level = Vector.ShiftRightArithmetic(
            (Vector.ShiftLeft(samples, 3) - new Vector<int>(128)) * new Vector<int>(9539), 16);

        var red = Vector.Min(Vector.Max(level + new Vector<int>(_red, at), zero), max);
        var green = Vector.Min(Vector.Max(level + new Vector<int>(_green, at), zero), max);
        var blue = Vector.Min(Vector.Max(level + new Vector<int>(_blue, at), zero), max);

        // Red in the low byte, then green, blue and an opaque alpha.
        (red | Vector.ShiftLeft(green, 8) | Vector.ShiftLeft(blue, 16) | new Vector<int>(unchecked((int) 0xff000000))
        ).CopyTo(row.Slice(at, Vector<int>.Count));
    }

    /// <summary>
    /// <paramref name="width"/> entries of the red, green and blue terms for one chroma row, each
    /// written for both pixels its sample covers, so the inner loop never gathers by computed index.
    /// </summary>
    private void SpreadChroma(byte[] us, byte[] vs, int row, int width)
    {
        var redV = BinkVideoDecoder.RedV;
        var greenU = BinkVideoDecoder.GreenU;
        var greenV = BinkVideoDecoder.GreenV;
        var blueU = BinkVideoDecoder.BlueU;

        // chroma starts at the chroma row's offset and steps once per two pixels. With an odd
        // width, the last x + 1 write lands in the padding.
        for (int x = 0, chroma = row; x < width; x += 2, chroma++)
        {
            int u = us[chroma];
            int v = vs[chroma];

            int red = redV[v];
            int green = greenU[u] + greenV[v];
            int blue = blueU[u];

            _red[x] = red;
            _red[x + 1] = red;
            _green[x] = green;
            _green[x + 1] = green;
            _blue[x] = blue;
            _blue[x + 1] = blue;
        }
    }

    /// <summary>
    /// One pixel at a time through <see cref="BinkVideoDecoder.LumaTerm"/> and the chroma tables:
    /// the path for big-endian hosts and where vectors aren't hardware accelerated.
    /// </summary>
    private static void ConvertScalar(
        BinkPlane yPlane, BinkPlane uPlane, BinkPlane vPlane, Span<byte> rgba, int firstRow, int endRow)
    {
        int width = yPlane.Width;
        for (int y = firstRow; y < endRow; y++)
        {
            int row0 = y * yPlane.Stride;
            // Chroma is half resolution both ways: pixel (x, y) uses chroma sample (x/2, y/2).
            int row1 = y / 2 * uPlane.Stride;
            int run = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int luma = BinkVideoDecoder.LumaTerm[yPlane.Data[row0 + x]];
                int u = uPlane.Data[row1 + x / 2];
                int v = vPlane.Data[row1 + x / 2];

                rgba[run] = Clamp(luma + BinkVideoDecoder.RedV[v]);
                rgba[run + 1] = Clamp(luma + BinkVideoDecoder.GreenU[u] + BinkVideoDecoder.GreenV[v]);
                rgba[run + 2] = Clamp(luma + BinkVideoDecoder.BlueU[u]);
                rgba[run + 3] = 0xff;
                run += 4;
            }
        }
    }

    /// <summary>
    /// Same byte layout as the vector path: red in the low byte, then green, blue and an opaque
    /// alpha.
    /// </summary>
    private static int Pack(int r, int g, int b) => Clamp(r) | Clamp(g) << 8 | Clamp(b) << 16 | unchecked((int) 0xff000000);

    private static byte Clamp(int v) => (byte) (v < 0 ? 0 : v > 255 ? 255 : v);
}
