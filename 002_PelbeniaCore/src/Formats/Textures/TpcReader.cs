using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Reads the TPC texture container: a 128-byte header (data size, alpha mean, width, height,
/// encoding, mip count, reserved), then the layers' mip chains and an optional trailing TXI.
/// A nonzero data size marks compressed (DXT1/DXT5) data. Cube maps store six layers; swizzled
/// (Xbox) textures are rejected.
/// </summary>
public static class TpcReader
{
    private const int HeaderSize = 128;
    private const byte EncodingGray = 1;
    private const byte EncodingRgb = 2;
    private const byte EncodingRgba = 4;
    private const byte EncodingSwizzledBgra = 12;

    /// <summary>The header's alpha mean, the float at offset 4.</summary>
    private static float HeaderAlphaMean(byte[] data) => BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(4));

    public static TextureData Read(byte[] data)
    {
        if (data.Length < HeaderSize) throw new InvalidDataException("TPC data is shorter than its header.");
        uint dataSize = BinaryPrimitives.ReadUInt32LittleEndian(data);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10));
        byte encoding = data[12];
        // A mip count of 0 is read as 1 so level 0 is always read.
        int mipCount = Math.Max((int)data[13], 1);
        bool compressed = dataSize != 0;
        TextureFormat format = encoding switch
        {
            EncodingGray when !compressed => TextureFormat.L8,
            EncodingRgb when !compressed => TextureFormat.Rgb8,
            EncodingRgba when !compressed => TextureFormat.Rgba8,
            EncodingRgb when compressed => TextureFormat.Dxt1,
            EncodingRgba when compressed => TextureFormat.Dxt5,
            EncodingSwizzledBgra => throw new NotSupportedException("Swizzled (Xbox) TPC textures are not supported."),
            _ => throw new InvalidDataException($"Unknown TPC encoding {encoding} (compressed: {compressed})."),
        };
        if (width == 0 || height == 0) throw new InvalidDataException("TPC has zero dimensions.");
        if (TryReadAnimated(data, format, width, height, dataSize) is { } animated) return animated;
        var layout = TextureLayout.Single;
        int layerCount = 1;
        // A height of six times the width marks a cube map; each face is then square.
        if (height == width * 6) // cube map: six faces stacked vertically
        {
            layout = TextureLayout.CubeMap;
            layerCount = 6;
            height = width;
        }
        int pos = HeaderSize;
        var layers = ReadLayers(data, ref pos, format, width, height, layerCount, mipCount, allowShortChain: true);
        return new TextureData(width, height, format, layers, ReadTxi(data, pos), layout) { HeaderAlphaMean = HeaderAlphaMean(data), IsTpc = true };
    }

    /// <summary>
    /// Frame sheets: a texture whose embedded TXI has proceduretype "cycle" with numx/numy is split
    /// into numx x numy equal frames, stored one after another each with its own mip chain. It is
    /// recognised when the data size is not a single full-size level but equals the frame count
    /// times some frame mip chain.
    /// </summary>
    private static TextureData? TryReadAnimated(byte[] data, TextureFormat format, int width, int height, uint dataSize)
    {
        // An uncompressed texture (data size 0) or a size past the end is never a frame sheet.
        if (dataSize == 0 || HeaderSize + dataSize > data.Length) return null;
        // A data size equal to one full-size level is an ordinary compressed texture, not a frame
        // sheet.
        if (dataSize == TextureData.MipByteSize(format, width, height)) return null;
        var txi = ReadTxi(data, HeaderSize + (int)dataSize);
        if (txi?.GetString("proceduretype")?.Equals("cycle", StringComparison.OrdinalIgnoreCase) != true) return null;
        int numx = txi.GetInt("numx") ?? 0, numy = txi.GetInt("numy") ?? 0;
        int cells = numx * numy;
        // At least two frames are required and the sheet must divide evenly; the product is
        // checked first, so a zero numx or numy returns before any division.
        if (cells <= 1 || width % numx != 0 || height % numy != 0) return null;
        int tileW = width / numx, tileH = height / numy;
        // The first chain length whose per-frame size times the frame count equals the data size
        // is taken, from the shortest chain up.
        for (int extras = 1; extras <= TextureData.FullMipCount(tileW, tileH); extras++)
        {
            long bytesPerCell = 0;
            for (int level = 0; level < extras; level++)
                bytesPerCell += TextureData.MipByteSize(format, TextureData.MipDimension(tileW, level), TextureData.MipDimension(tileH, level));
            if (bytesPerCell * cells != dataSize) continue;
            int startPos = HeaderSize;
            var layers = ReadLayers(data, ref startPos, format, tileW, tileH, cells, extras, allowShortChain: false);
            return new TextureData(tileW, tileH, format, layers, txi, TextureLayout.Frames) { HeaderAlphaMean = HeaderAlphaMean(data), IsTpc = true };
        }
        return null;
    }

    /// <summary>
    /// Reads <paramref name="layerCount"/> layers of <paramref name="mipCount"/> mip levels each from the TPC
    /// body. When <paramref name="allowShortChain"/> is set, a chain cut short by the end of the data
    /// keeps the levels read so far; all layers are then trimmed to the shortest chain.
    /// </summary>
    private static List<IReadOnlyList<byte[]>> ReadLayers(byte[] data, ref int pos, TextureFormat format, int width, int height, int layerCount, int mipCount, bool allowShortChain)
    {
        var layers = new List<IReadOnlyList<byte[]>>(layerCount);
        for (int layer = 0; layer < layerCount; layer++)
        {
            var mips = new List<byte[]>(mipCount);
            for (int level = 0; level < mipCount; level++)
            {
                int w = TextureData.MipDimension(width, level), h = TextureData.MipDimension(height, level);
                int size = TextureData.MipByteSize(format, w, h);
                if (pos + size > data.Length)
                {
                    // Level 0 must always be present; only later levels may be cut short.
                    if (level != 0 && allowShortChain) break;
                    throw new InvalidDataException("TPC pixel data is truncated.");
                }
                mips.Add(data.AsSpan(pos, size).ToArray());
                pos += size;
            }
            layers.Add(mips);
        }
        int minMips = layers.Min(l => l.Count);
        // Layers are trimmed to a common count so every face or frame has the same number of mip
        // levels.
        if (layers.Any(l => l.Count != minMips))
            layers = layers.Select(l => (IReadOnlyList<byte[]>)l.Take(minMips).ToList()).ToList();
        return layers;
    }

    /// <summary>The TPC stores its TXI as ASCII text after the pixel data, up to the first NUL.</summary>
    private static TxiFile? ReadTxi(byte[] data, int pos)
    {
        if (pos >= data.Length) return null;
        ReadOnlySpan<byte> rest = data.AsSpan(pos);
        int nul = rest.IndexOf((byte)0);
        // Text stops at the first NUL, so trailing padding is not parsed.
        if (nul >= 0) rest = rest[..nul];
        return rest.IsEmpty ? null : TxiFile.Parse(System.Text.Encoding.ASCII.GetString(rest));
    }
}
