using System;
using System.Buffers.Binary;

namespace Pelbenia.Core.Formats.Pe;

/// <summary>
/// A decoded cursor image with its hotspot and RGBA pixels.
/// </summary>
public sealed record WindowsCursor(int Width, int Height, int HotspotX, int HotspotY, byte[] Rgba)
{
    /// <summary>Returns the largest image in a RT_GROUP_CURSOR.</summary>
    public static WindowsCursor FromGroup(PeResources resources, int groupId)
    {
        // Type 12 is RT_GROUP_CURSOR; its entries name RT_CURSOR images, type 1, fetched below.
        var group = resources.Get(12, groupId);
        if (group is null || group.Length < 6)
            return null;

        // Six-byte header: reserved, type, then the entry count at offset 4.
        int count = BinaryPrimitives.ReadUInt16LittleEndian(group.AsSpan(4));
        WindowsCursor best = null;

        // Each group entry is 14 bytes; the loop stops at the last whole entry even if the count
        // claims more.
        for (int i = 0; i < count && 6 + 14 * (i + 1) <= group.Length; i++)
        {
            // The image id is the last field of the 14-byte entry, at offset 12.
            int imageId = BinaryPrimitives.ReadUInt16LittleEndian(group.AsSpan(6 + 14 * i + 12));
            var dib = resources.Get(1, imageId);
            if (dib is null)
                continue;

            var cursor = Decode(dib);
            // Ties keep the earlier image, as only a strictly wider one replaces it.
            if (cursor is not null && (best is null || cursor.Width > best.Width))
                best = cursor;
        }

        return best;
    }

    /// <summary>
    /// Returns the largest image in a Windows .cur file. Each 16-byte
    /// directory entry holds the hotspot where an icon holds planes and bit
    /// count; it is put in front of the image, as in an RT_CURSOR resource.
    /// </summary>
    public static WindowsCursor FromCurFile(byte[] file)
    {
        // 22 bytes is the 6-byte header plus one 16-byte entry; type 2 marks a cursor, where an
        // icon has 1.
        if (file.Length < 22 || BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(2)) != 2)
            throw new System.IO.InvalidDataException("Not a cursor file.");

        int count = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(4));
        WindowsCursor best = null;

        for (int i = 0; i < count && 6 + 16 * (i + 1) <= file.Length; i++)
        {
            var entry = file.AsSpan(6 + 16 * i, 16);
            // The image size and file offset sit at 8 and 12 in the entry.
            int dataSize = BinaryPrimitives.ReadInt32LittleEndian(entry[8..]);
            int offset = BinaryPrimitives.ReadInt32LittleEndian(entry[12..]);

            // The sum is taken in long so a large offset plus size cannot wrap past the check.
            if (dataSize <= 0 || offset < 0 || (long)offset + dataSize > file.Length)
                throw new System.IO.InvalidDataException("Cursor image outside the file.");

            // Four extra bytes take the hotspot copied from entry offset 4, giving the RT_CURSOR
            // layout Decode expects.
            var dib = new byte[4 + dataSize];
            entry.Slice(4, 4).CopyTo(dib);
            file.AsSpan(offset, dataSize).CopyTo(dib.AsSpan(4));

            var cursor = Decode(dib);
            // Unlike FromGroup, Decode here never yields null, so no null test is needed; a bad
            // image throws instead.
            if (best is null || cursor.Width > best.Width)
                best = cursor;
        }

        return best ?? throw new System.IO.InvalidDataException("Cursor file without images.");
    }

    /// <summary>Decodes one cursor image: the hotspot, then a DIB (palettised, monochrome, 24- or 32-bpp).</summary>
    public static WindowsCursor Decode(byte[] data)
    {
        // 44 is the 4-byte hotspot plus a 40-byte BITMAPINFOHEADER.
        if (data.Length < 44)
            throw new System.IO.InvalidDataException("Cursor image too short.");

        int hotX = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan());
        int hotY = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2));

        // A BITMAPINFOHEADER follows the hotspot.
        var bmp = data.AsSpan(4);
        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(bmp);
        // biWidth then biHeight: the image carries the XOR image and the AND
        // mask stacked, so its DIB height is twice a single cursor.
        int width = BinaryPrimitives.ReadInt32LittleEndian(bmp[4..]);
        // A 32x64 DIB is a 32x32 cursor; a negative (top-down) height fails the size check below.
        int height = BinaryPrimitives.ReadInt32LittleEndian(bmp[8..]) / 2;
        int depth = BinaryPrimitives.ReadUInt16LittleEndian(bmp[14..]);
        int colors = BinaryPrimitives.ReadInt32LittleEndian(bmp[32..]);

        if (width <= 0 || height <= 0 || width > 256 || height > 256)
            throw new System.IO.InvalidDataException($"Bad cursor size {width}x{height}.");

        // Depths up to 8 use a palette: biClrUsed entries, or 2^depth when it is zero, e.g. 16 for
        // 4 bpp.
        int paletteSize = depth <= 8 ? (colors > 0 ? colors : 1 << depth) : 0;
        var palette = bmp.Slice(headerSize, paletteSize * 4);

        // Rows are padded to a whole number of 32-bit words.
        int xorStride = (width * depth + 31) / 32 * 4;
        // The AND mask is always 1 bpp, so a 32-wide cursor has a 4-byte mask stride.
        int maskStride = (width + 31) / 32 * 4;
        var xorData = bmp.Slice(headerSize + paletteSize * 4, xorStride * height);
        // The mask follows the XOR rows directly; a short buffer makes Slice throw.
        var maskData = bmp.Slice(headerSize + paletteSize * 4 + xorStride * height, maskStride * height);

        var rgba = new byte[width * height * 4];
        bool hasAlpha = false;

        for (int row = 0; row < height; row++)
        {
            // The image is stored bottom-up.
            var line = xorData.Slice((height - 1 - row) * xorStride, xorStride);
            for (int col = 0; col < width; col++)
            {
                // Output is top-down, row 0 first, while the source row is taken from the bottom.
                int o = (row * width + col) * 4;

                byte r = 0, g = 0, b = 0, a = 255;
                switch (depth)
                {
                    case 32:
                        // The fourth byte is alpha.
                        (b, g, r, a) = (line[col * 4], line[col * 4 + 1], line[col * 4 + 2], line[col * 4 + 3]);
                        // An all-zero alpha channel counts as none, so the mask supplies
                        // transparency instead.
                        hasAlpha |= a != 0;
                        break;

                    case 24:
                        (b, g, r) = (line[col * 3], line[col * 3 + 1], line[col * 3 + 2]);
                        break;

                    default:
                        int index = depth switch
                        {
                            8 => line[col],
                            4 => (line[col / 2] >> ((col & 1) == 0 ? 4 : 0)) & 0x0f,
                            1 => (line[col >> 3] >> (7 - (col & 7))) & 1,
                            _ => throw new System.IO.InvalidDataException($"Unsupported cursor depth {depth}."),
                        };
                        (b, g, r) = (palette[index * 4], palette[index * 4 + 1], palette[index * 4 + 2]);
                        break;
                }

                rgba[o] = r;
                rgba[o + 1] = g;
                rgba[o + 2] = b;
                rgba[o + 3] = a;
            }
        }

        // Where the image carries no alpha of its own, the AND mask supplies
        // it: a set bit is transparent.
        if (!hasAlpha)
            for (int row = 0; row < height; row++)
            {
                var line = maskData.Slice((height - 1 - row) * maskStride, maskStride);
                for (int col = 0; col < width; col++)
                    rgba[(row * width + col) * 4 + 3] = (byte)((line[col >> 3] >> (7 - (col & 7)) & 1) != 0 ? 0 : 255);
            }

        return new WindowsCursor(width, height, hotX, hotY, rgba);
    }
}
