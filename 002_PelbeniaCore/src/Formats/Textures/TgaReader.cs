/*
 * Turns a Targa byte array into a single-level TextureData. The 18-byte header supplies the size,
 * bits per pixel and origin bits. Pixel bytes are first gathered into a raw buffer, either copied
 * directly or expanded from RLE packets. A second pass then writes each pixel into the output,
 * reversing rows when descriptor bit 0x20 is set and columns when bit 0x10 is set, and reordering
 * colour bytes. Grayscale stays one byte per pixel, while 24- and 32-bit data become Rgb8 or
 * Rgba8.
 */
using System;
using System.IO;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Reads Targa files: image types 2/3/10/11, colour-mapped images excluded. Rows and columns are
/// reoriented by the descriptor's origin bits and colour pixels are converted to RGB(A); 16-bit
/// pixels are not supported.
/// </summary>
public static class TgaReader
{
    private const int HeaderSize = 18;

    public static TextureData Read(byte[] data)
    {
        if (data.Length < HeaderSize) throw new InvalidDataException("TGA data is shorter than its header.");
        int idLength = data[0];
        byte colorMapType = data[1];
        int imageType = data[2];
        // Both dimensions are little-endian 16-bit values.
        int width = data[12] | (data[13] << 8);
        int height = data[14] | (data[15] << 8);
        int bpp = data[16];
        byte descriptor = data[17];
        bool topDown = (descriptor & 0x20) != 0;
        bool rightToLeft = (descriptor & 0x10) != 0;
        if (colorMapType != 0) throw new NotSupportedException("Color-mapped TGA files are not supported.");
        bool rle = imageType is 10 or 11;
        bool gray = imageType is 3 or 11;
        if (imageType is not (2 or 3 or 10 or 11)) throw new NotSupportedException($"TGA image type {imageType} is not supported.");
        if (gray ? bpp != 8 : bpp is not (24 or 32)) throw new NotSupportedException($"TGA with {bpp} bpp (type {imageType}) is not supported.");
        int srcBytes = bpp / 8;
        var raw = new byte[width * height * srcBytes];
        // Pixel data starts after the header and the image ID field, whose length is byte 0.
        int p = HeaderSize + idLength;
        if (!rle)
        {
            if (p + raw.Length > data.Length) throw new InvalidDataException("TGA pixel data is truncated.");
            Buffer.BlockCopy(data, p, raw, 0, raw.Length);
        }
        else
        {
            int written = 0;
            while (written < raw.Length)
            {
                if (p >= data.Length) throw new InvalidDataException("TGA RLE data is truncated.");
                byte packet = data[p++];
                // The low seven bits hold the run length minus one, so one packet covers 1 to 128
                // pixels; for example, 0x83 is a repeat packet of 4 pixels.
                int count = (packet & 0x7F) + 1;
                int bytes = count * srcBytes;
                if (written + bytes > raw.Length) throw new InvalidDataException("TGA RLE packet overruns the image.");
                if ((packet & 0x80) != 0)
                {
                    // In a repeat packet a single pixel follows and is written count times, so the
                    // source advances by only one pixel.
                    for (int i = 0; i < count; i++) Buffer.BlockCopy(data, p, raw, written + i * srcBytes, srcBytes);
                    p += srcBytes;
                }
                else
                {
                    // In a raw packet, count literal pixels follow.
                    Buffer.BlockCopy(data, p, raw, written, bytes);
                    p += bytes;
                }
                written += bytes;
            }
        }
        var format = gray ? TextureFormat.L8 : bpp == 32 ? TextureFormat.Rgba8 : TextureFormat.Rgb8;
        var output = new byte[raw.Length];
        for (int y = 0; y < height; y++)
        {
            int srcY = topDown ? height - 1 - y : y;
            for (int x = 0; x < width; x++)
            {
                int srcX = rightToLeft ? width - 1 - x : x;
                int src = (srcY * width + srcX) * srcBytes;
                int dst = (y * width + x) * srcBytes;
                if (gray)
                {
                    output[dst] = raw[src];
                }
                else
                {
                    // Targa stores colour as blue, green, red (then alpha), so bytes 0 and 2 swap.
                    output[dst] = raw[src + 2];
                    output[dst + 1] = raw[src + 1];
                    output[dst + 2] = raw[src];
                    if (srcBytes == 4) output[dst + 3] = raw[src + 3];
                }
            }
        }
        return new TextureData(width, height, format, [[output]], layout: TextureLayout.Single);
    }
}
