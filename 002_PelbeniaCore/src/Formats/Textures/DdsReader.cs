/*
 * Parses a DDS byte array into a TextureData with one layer holding every mip level. Read checks
 * the header and then walks the levels in order from just past it. LevelSize gives each level's
 * byte count, and Slice copies it out. Compressed levels are flipped block-wise by FlipBlocks, and
 * uncompressed ones are flipped and re-channelled by Unpack. Level sides halve with a floor of
 * one, so each level's offset depends on every earlier level being sized exactly.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Reads the DDS files the game ships back into pixels: DXT1, DXT5 and 24 and 32 bit RGB, in
/// either channel order. Cubes, arrays and DX10 headers aren't read. DDS stores rows bottom-up;
/// the result is top-down.
/// </summary>
public static class DdsReader
{
    /// <summary>
    /// Four bytes of magic followed by the 124-byte header that the size check requires.
    /// </summary>
    private const int HeaderSize = 128;
    private const uint FlagFourCc = 0x04, FlagRgb = 0x40, FlagAlpha = 0x01, Caps2CubeMap = 0x200;

    /// <include file="../../API.xml" path="doc/member[@name='M:Pelbenia.Core.Formats.Textures.DdsReader.Read(System.Byte[])']/*" />
    public static TextureData Read(byte[] data)
    {
        uint U32(int w) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(w, 4));
        if (data.Length < HeaderSize || data[0] != 'D' || data[1] != 'D' || data[2] != 'S' || data[3] != ' ')
            throw new InvalidDataException("Not a DDS file.");
        // The header must declare its own size as 124 and its pixel-format block as 32, or the
        // file is refused.
        if (U32(4) != 124 || U32(76) != 32) throw new InvalidDataException("A DDS header of the wrong size.");
        int height = (int)U32(12), width = (int)U32(16);
        // A mip count of zero is taken as a single level.
        int mips = Math.Max(1, (int)U32(28));
        if (width <= 0 || height <= 0) throw new InvalidDataException("A DDS image with no size.");
        if ((U32(112) & Caps2CubeMap) != 0) throw new NotSupportedException("DDS cube maps aren't read.");

        uint flags = U32(80);
        var levels = new List<byte[]>();
        int at = HeaderSize;

        // A set four-character-code flag means compressed data, and the code at offset 84 picks
        // the format.
        if ((flags & FlagFourCc) != 0)
        {
            string code = Encoding.ASCII.GetString(data, 84, 4);
            TextureFormat format = code switch
            {
                "DXT1" => TextureFormat.Dxt1,
                "DXT5" => TextureFormat.Dxt5,
                _ => throw new NotSupportedException("DDS format " + code + " isn't read.")
            };
            int blockSize = format == TextureFormat.Dxt1 ? 8 : 16;
            for (int m = 0, w = width, h = height; m < mips; m++)
            {
                // Flipping swaps whole block rows, which only lines up pixel rows when the height
                // is a multiple of four. Heights up to four sit in one block row and are flipped
                // inside it.
                if (h > 4 && h % 4 != 0)
                    throw new NotSupportedException($"A DDS height of {h} can't be flipped by blocks.");
                // Partial blocks round up, so a 6×2 DXT1 level takes 2×1 blocks of 8 bytes, 16 in
                // all. The product is a long so a huge header can't overflow before the bounds
                // check.
                int bytes = LevelSize(data, at, (long)((w + 3) / 4) * ((h + 3) / 4) * blockSize);
                levels.Add(FlipBlocks(Slice(data, at, bytes), w, h, blockSize));
                at += bytes;
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            return new TextureData(width, height, format, [levels], null, TextureLayout.Single);
        }

        if ((flags & FlagRgb) == 0) throw new NotSupportedException("Only DXT1, DXT5 and RGB DDS images are read.");
        int bits = (int)U32(88);
        // The alpha mask is read only when the alpha flag is set; otherwise it stays zero and the
        // result has three channels.
        uint red = U32(92), green = U32(96), blue = U32(100), alpha = (flags & FlagAlpha) != 0 ? U32(104) : 0u;
        if (bits is not (24 or 32) || red == 0 || green == 0 || blue == 0)
            throw new NotSupportedException($"A {bits} bit DDS isn't read.");
        int bpp = bits / 8, channels = alpha != 0 ? 4 : 3;
        for (int m = 0, w = width, h = height; m < mips; m++)
        {
            // Uncompressed levels have no row padding, so a 3×2 level at 24 bits takes 18 bytes.
            int bytes = LevelSize(data, at, (long)w * h * bpp);
            levels.Add(Unpack(Slice(data, at, bytes), w, h, bpp, channels, red, green, blue, alpha));
            at += bytes;
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
        }
        return new TextureData(width, height, channels == 4 ? TextureFormat.Rgba8 : TextureFormat.Rgb8,
            [levels], null, TextureLayout.Single);
    }

    private static byte[] Slice(byte[] data, int at, int size)
    {
        if (size < 0 || at < 0 || size > data.Length - at) throw new InvalidDataException("A DDS file cut short.");
        return data.AsSpan(at, size).ToArray();
    }

    private static int LevelSize(byte[] data, int at, long size)
    {
        // Checked against the bytes left after the offset, so a truncated file throws instead of
        // reading past its end.
        if (size < 0 || size > (long)data.Length - at) throw new InvalidDataException("A DDS file cut short.");
        return (int)size;
    }

    /// <summary>Converts an uncompressed image's rows to top-down and its channels to RGB or
    /// RGBA.</summary>
    private static byte[] Unpack(byte[] source, int width, int height, int bytes, int channels,
        uint red, uint green, uint blue, uint alpha)
    {
        long size = (long)width * height * channels;
        if (size > Array.MaxLength) throw new InvalidDataException("A DDS image too large to read.");
        var pixels = new byte[size];
        for (int y = 0; y < height; y++)
        {
            // Destination row y reads source row height−1−y.
            int sAt = (height - 1 - y) * width * bytes, dAt = y * width * channels;
            for (int x = 0; x < width; x++, sAt += bytes, dAt += channels)
            {
                // Gathers the pixel as a little-endian word; a 24-bit pixel leaves the top byte
                // zero.
                uint p = source[sAt] | (uint)source[sAt + 1] << 8 | (uint)source[sAt + 2] << 16
                         | (bytes == 4 ? (uint)source[sAt + 3] << 24 : 0);
                pixels[dAt + 0] = Channel(p, red);
                pixels[dAt + 1] = Channel(p, green);
                pixels[dAt + 2] = Channel(p, blue);
                if (channels == 4) pixels[dAt + 3] = Channel(p, alpha);
            }
        }
        return pixels;
    }

    /// <summary>
    /// Masks out a channel and shifts it down by the mask's trailing zeros: mask 0x00FF0000 on
    /// pixel 0x00123456 gives 0x12.
    /// </summary>
    private static byte Channel(uint pixel, uint mask)
        => (byte)((pixel & mask) >> BitOperations.TrailingZeroCount(mask));

    /// <summary>Turns a level upside down by reversing the order of its block rows, the pixel rows
    /// of each block's colour indices and the rows of its alpha indices.</summary>
    private static byte[] FlipBlocks(byte[] source, int width, int height, int blockSize)
    {
        // rows limits the in-block flip to the rows a short level really has, so a level two
        // pixels high swaps only its two rows.
        int blocksWide = (width + 3) / 4, blocksHigh = (height + 3) / 4, rows = Math.Min(height, 4);
        var flipped = new byte[source.Length];
        for (int by = 0; by < blocksHigh; by++)
            for (int bx = 0; bx < blocksWide; bx++)
            {
                int from = (by * blocksWide + bx) * blockSize;
                int to = ((blocksHigh - 1 - by) * blocksWide + bx) * blockSize;
                Array.Copy(source, to, flipped, from, blockSize);
                // In DXT5 the alpha is the block's first 8 bytes; in both formats the colour is
                // the last 8.
                if (blockSize == 16) FlipAlpha(flipped, from, rows);
                FlipColours(flipped, from + blockSize - 8, rows);
            }
        return flipped;
    }

    private static void FlipColours(byte[] block, int at, int rows)
    {
        // Colour indices start four bytes into the colour half, one byte per pixel row, so
        // reversing rows swaps whole bytes.
        for (int lo = 0, hi = rows - 1; lo < hi; lo++, hi--)
            (block[at + 4 + lo], block[at + 4 + hi]) = (block[at + 4 + hi], block[at + 4 + lo]);
    }

    private static void FlipAlpha(byte[] block, int at, int rows)
    {
        ulong table = 0;
        // Gathers the 48-bit alpha index table, 3 bits per texel and 12 per pixel row,
        // little-endian into one ulong.
        for (int i = 0; i < 6; i++) table |= (ulong)block[at + 2 + i] << (8 * i);
        ulong kept = table;
        for (int row = 0; row < rows; row++)
        {
            // Moves each row to its mirrored slot within the first rows rows; bits of rows beyond
            // them stay as they were through kept.
            int shift = (rows - 1 - row) * 12;
            kept = (kept & ~(0xFFFUL << shift)) | ((table >> (row * 12) & 0xFFFUL) << shift);
        }
        for (int i = 0; i < 6; i++) block[at + 2 + i] = (byte)(kept >> (8 * i));
    }
}
