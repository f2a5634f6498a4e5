using System;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Decodes the alpha of DXT5 blocks.
/// </summary>
public static class DxtDecoder
{
    /// <include file="../../API.xml" path="doc/member[@name='M:Pelbenia.Core.Formats.Textures.DxtDecoder.Dxt5Alpha(System.Byte[],System.Int32,System.Int32)']/*" />
    public static byte[] Dxt5Alpha(byte[] data, int width, int height)
    {
        var alpha = new byte[width * height];
        // Images under four pixels still decode one block.
        int blocksWide = Math.Max(1, (width + 3) / 4), blocksHigh = Math.Max(1, (height + 3) / 4);
        Span<byte> texels = stackalloc byte[16 * 4];
        for (int by = 0; by < blocksHigh; by++)
            for (int bx = 0; bx < blocksWide; bx++)
            {
                // Only the first eight bytes of each 16-byte block hold alpha.
                DecodeAlpha(data.AsSpan(((by * blocksWide) + bx) * 16, 8), texels);
                // Texels past the image edge are decoded but dropped.
                for (int y = 0; y < 4 && by * 4 + y < height; y++)
                    for (int x = 0; x < 4 && bx * 4 + x < width; x++)
                        alpha[(by * 4 + y) * width + bx * 4 + x] = texels[(y * 4 + x) * 4 + 3];
            }
        return alpha;
    }

    /// <include file="../../API.xml" path="doc/member[@name='M:Pelbenia.Core.Formats.Textures.DxtDecoder.Dxt5AlphaStats(System.Byte[],System.Int32,System.Int32)']/*" />
    public static (byte Min, long Sum, int Clear, int Solid) Dxt5AlphaStats(byte[] data, int width,
        int height)
    {
        // Counts only texels inside the image, so partial edge blocks don't skew the sum.
        int blocksWide = Math.Max(1, (width + 3) / 4), blocksHigh = Math.Max(1, (height + 3) / 4);
        Span<byte> texels = stackalloc byte[16 * 4];
        byte min = 255;
        long sum = 0;
        int clear = 0, solid = 0;
        for (int by = 0; by < blocksHigh; by++)
            for (int bx = 0; bx < blocksWide; bx++)
            {
                DecodeAlpha(data.AsSpan(((by * blocksWide) + bx) * 16, 8), texels);
                for (int y = 0; y < 4 && by * 4 + y < height; y++)
                    for (int x = 0; x < 4 && bx * 4 + x < width; x++)
                    {
                        byte a = texels[(y * 4 + x) * 4 + 3];
                        sum += a;
                        if (a < min) min = a;
                        if (a == 0) clear++;
                        else if (a == 255) solid++;
                    }
            }
        return (min, sum, clear, solid);
    }

    /// <summary>Decodes a DXT5 block's sixteen alpha values into the alpha byte of each
    /// texel.</summary>
    private static void DecodeAlpha(ReadOnlySpan<byte> src, Span<byte> block)
    {
        Span<byte> palette = stackalloc byte[8];
        palette[0] = src[0];
        palette[1] = src[1];
        // With the first endpoint larger there are six blended values; otherwise four, plus fixed
        // 0 and 255.
        if (palette[0] > palette[1])
            for (int i = 1; i < 7; i++) palette[1 + i] = (byte)(((7 - i) * palette[0] + i * palette[1]) / 7);
        else
        {
            for (int i = 1; i < 5; i++) palette[1 + i] = (byte)(((5 - i) * palette[0] + i * palette[1]) / 5);
            palette[6] = 0;
            palette[7] = 255;
        }
        ulong table = 0;
        for (int i = 0; i < 6; i++) table |= (ulong)src[2 + i] << (8 * i);
        // Each texel takes a three-bit index, least significant bits first.
        for (int i = 0; i < 16; i++) block[i * 4 + 3] = palette[(int)(table >> (3 * i) & 7)];
    }

    private static void Unpack565(ushort c, Span<byte> rgba)
    {
        int r = c >> 11 & 31, g = c >> 5 & 63, b = c & 31;
        // Copying the top bits into the low ones maps 31 to 255 and 0 to 0.
        rgba[0] = (byte)(r << 3 | r >> 2);
        rgba[1] = (byte)(g << 2 | g >> 4);
        rgba[2] = (byte)(b << 3 | b >> 2);
        rgba[3] = 255;
    }
}
