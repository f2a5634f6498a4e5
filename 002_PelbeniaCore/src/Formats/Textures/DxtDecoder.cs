/*
 * Decodes DXT1 and DXT5 block data whose 4×4 texel blocks run left to right, then top to bottom.
 * Each public method decodes one block at a time into a 64-byte stack scratch of RGBA texels,
 * using DecodeColor and DecodeAlpha. It then copies out only the texels inside the image, so edge
 * blocks of sizes not divisible by four are clipped. Block counts never drop below one, so 1×1 and
 * 2×2 levels still read their single block.
 */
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
        int blocksWide = Math.Max(1, (width + 3) / 4), blocksHigh = Math.Max(1, (height + 3) / 4);
        Span<byte> texels = stackalloc byte[16 * 4];
        for (int by = 0; by < blocksHigh; by++)
            for (int bx = 0; bx < blocksWide; bx++)
            {
                // Only the first 8 bytes of each 16-byte block are alpha, and only the alpha byte
                // of each scratch texel is written and read.
                DecodeAlpha(data.AsSpan(((by * blocksWide) + bx) * 16, 8), texels);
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
        int blocksWide = Math.Max(1, (width + 3) / 4), blocksHigh = Math.Max(1, (height + 3) / 4);
        Span<byte> texels = stackalloc byte[16 * 4];
        // Starts at the top so any texel lowers it; with a zero width or height no texel is
        // visited, min stays 255 and the counts stay zero.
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
                        // Texels with alpha strictly between 0 and 255 count toward neither total,
                        // though all of them add to sum.
                        if (a == 0) clear++;
                        else if (a == 255) solid++;
                    }
            }
        return (min, sum, clear, solid);
    }

    /// <summary>A DXT1 or DXT5 image as RGBA, four bytes a texel.</summary>
    public static byte[] Decode(byte[] data, int width, int height, TextureFormat format)
    {
        var rgba = new byte[width * height * 4];
        int blockSize = format == TextureFormat.Dxt1 ? 8 : 16;
        int blocksWide = Math.Max(1, (width + 3) / 4), blocksHigh = Math.Max(1, (height + 3) / 4);
        Span<byte> texels = stackalloc byte[16 * 4];
        for (int by = 0; by < blocksHigh; by++)
            for (int bx = 0; bx < blocksWide; bx++)
            {
                // DXT1 texels take their alpha from the colour palette: 255, or 0 for index 3 in
                // three-colour mode.
                var block = data.AsSpan(((by * blocksWide) + bx) * blockSize, blockSize);
                // DXT5 keeps its colour in the block's second half, always in four-colour mode.
                DecodeColor(block[(blockSize - 8)..], texels, format == TextureFormat.Dxt1);
                if (format != TextureFormat.Dxt1) DecodeAlpha(block[..8], texels);
                for (int y = 0; y < 4 && by * 4 + y < height; y++)
                    for (int x = 0; x < 4 && bx * 4 + x < width; x++)
                        texels.Slice((y * 4 + x) * 4, 4).CopyTo(rgba.AsSpan(((by * 4 + y) * width + bx * 4 + x) * 4));
            }
        return rgba;
    }

    /// <summary>Decodes a colour block: two 565 endpoints and a two-bit index per texel. A DXT1
    /// block whose first endpoint is not the larger has three colours and transparent black.</summary>
    private static void DecodeColor(ReadOnlySpan<byte> src, Span<byte> block, bool dxt1)
    {
        Span<byte> palette = stackalloc byte[16];
        // The endpoints are compared as raw 16-bit values, and that comparison alone picks the
        // DXT1 mode.
        ushort c0 = (ushort)(src[0] | src[1] << 8), c1 = (ushort)(src[2] | src[3] << 8);
        Unpack565(c0, palette);
        Unpack565(c1, palette[4..]);
        bool four = !dxt1 || c0 > c1;
        for (int i = 0; i < 3; i++)
        {
            // Four-colour mode puts thirds between the endpoints, so channels of 255 and 0 give
            // 170 and 85. Three-colour mode puts their midpoint, 127, at index 2 and black at
            // index 3.
            palette[8 + i] = (byte)(four ? (2 * palette[i] + palette[4 + i]) / 3 : (palette[i] + palette[4 + i]) / 2);
            palette[12 + i] = (byte)(four ? (palette[i] + 2 * palette[4 + i]) / 3 : 0);
        }
        palette[11] = 255;
        palette[15] = (byte)(four ? 255 : 0);
        uint indices = (uint)(src[4] | src[5] << 8 | src[6] << 16 | src[7] << 24);
        // Texel i, in row-major order, takes the two bits at position 2i of the little-endian
        // index word.
        for (int i = 0; i < 16; i++) palette.Slice((int)(indices >> (2 * i) & 3) * 4, 4).CopyTo(block[(i * 4)..]);
    }

    /// <summary>Decodes a DXT5 block's sixteen alpha values into the alpha byte of each
    /// texel.</summary>
    private static void DecodeAlpha(ReadOnlySpan<byte> src, Span<byte> block)
    {
        Span<byte> palette = stackalloc byte[8];
        palette[0] = src[0];
        palette[1] = src[1];
        // With the first endpoint larger, indices 2 to 7 are six evenly spaced steps, so 255 and 0
        // give 218 at index 2. Otherwise four steps lie between them and indices 6 and 7 are fixed
        // at 0 and 255.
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
        // Texel i takes the 3-bit index at bit 3i of the 48-bit table.
        for (int i = 0; i < 16; i++) block[i * 4 + 3] = palette[(int)(table >> (3 * i) & 7)];
    }

    private static void Unpack565(ushort c, Span<byte> rgba)
    {
        int r = c >> 11 & 31, g = c >> 5 & 63, b = c & 31;
        // Copies each channel's top bits into its low bits so the range reaches 0 to 255: red 31
        // becomes 255 and 16 becomes 132.
        rgba[0] = (byte)(r << 3 | r >> 2);
        rgba[1] = (byte)(g << 2 | g >> 4);
        rgba[2] = (byte)(b << 3 | b >> 2);
        rgba[3] = 255;
    }
}
