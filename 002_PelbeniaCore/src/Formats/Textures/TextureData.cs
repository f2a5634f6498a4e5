namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// A decoded game texture: dimensions, its storage format, and the mip levels and
/// cube-map faces it comes with.
///
/// <para>Pixel bytes stay in their native <see cref="TextureFormat"/>, and a color view is
/// derived on demand through <see cref="ToRgba8"/>. <see cref="Layers"/> holds pixel data, not a 3D
/// volume; <see cref="Layout"/> decides whether they are animation frames, the six sides of
/// a cube, or one mip-chained texture.</para>
/// </summary>
public sealed class TextureData
{
    /// <summary>
    /// Cached on first read of AlphaMean; pixels are never re-scanned, so this relies on level 0
    /// not changing after construction.
    /// </summary>
    private float? _pixelAlphaMean;
    private AlphaStats? _levelZeroAlpha;
    private byte[]? _levelZeroAlphaMap;

    public TextureData(int width, int height, TextureFormat format,
        IReadOnlyList<IReadOnlyList<byte[]>> layers, TxiFile? txi = null,
        TextureLayout layout = TextureLayout.Single)
    {
        // Every accessor reads Layers[0][0] without a bounds check, so at least one layer with one
        // level is required up front.
        if (layers.Count == 0 || layers[0].Count == 0)
        {
            throw new ArgumentException("A texture needs at least one layer with one mip level.", nameof(layers));
        }

        // Only the layer count is checked; mip counts per face and byte lengths per level are
        // taken as given.
        if (layout == TextureLayout.CubeMap && layers.Count != 6)
        {
            throw new ArgumentException("A cube map needs exactly 6 layers.", nameof(layers));
        }

        Width = width;
        Height = height;
        Format = format;
        Layers = layers;
        Txi = txi;
        Layout = layout;
    }

    public int Width { get; }

    public int Height { get; }

    public TextureFormat Format { get; }

    /// <summary>What the <see cref="Layers"/> mean: a sequence, the six sides of a cube, or one texture.</summary>
    public TextureLayout Layout { get; }

    /// <summary>
    /// Layers of pixel data, each a mip pyramid (<c>[layer][level]</c>, level 0 full-size).
    /// For a <see cref="TextureLayout.CubeMap"/> there are exactly six layers.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<byte[]>> Layers { get; }

    /// <summary>
    /// Taken from layer 0 alone; other layers are assumed to carry the same number of levels.
    /// </summary>
    public int MipCount => Layers[0].Count;

    public bool IsCubeMap => Layout == TextureLayout.CubeMap;

    /// <summary>
    /// The texture's .TXI metadata; settable so a loader can attach the metadata found
    /// beside the pixel data.
    /// </summary>
    public TxiFile? Txi { get; set; }

    /// <summary>
    /// True when the pixels came from a TPC.
    /// </summary>
    public bool IsTpc { get; init; }

    /// <summary>The alpha mean stated in the texture's header, if any.</summary>
    public float? HeaderAlphaMean { get; init; }

    /// <summary>
    /// Alpha mean, 0..1: the header value wins; the TXI's <c>alphamean</c> is the fallback.
    /// Without either, compressed, procedural and non-RGBA textures count as fully covered,
    /// and a plain RGBA texture derives its mean from its level-0 pixels.
    /// </summary>
    public float AlphaMean
    {
        get
        {
            if (HeaderAlphaMean is { } header)
            {
                return header;
            }

            if (Txi?.GetFloat("alphamean") is { } stated)
            {
                return stated;
            }

            // No stated mean: only a plain RGBA texture is measured from its pixels.
            if (IsCompressed || Txi?.GetString("proceduretype") != null || Format != TextureFormat.Rgba8)
            {
                return 1f;
            }

            // Computed only on the first call that gets this far. An earlier header or TXI value
            // skips the scan entirely.
            return _pixelAlphaMean ??= PixelAlphaMean(Layers[0][0]);
        }
    }

    /// <summary>Mean alpha of <paramref name="rgba"/>'s pixels, 0..1.</summary>
    private static float PixelAlphaMean(byte[] rgba)
    {
        // A long avoids overflow: 255 per pixel overflows an int past roughly 8.4 million pixels.
        long covered = 0;
        for (var index = 3; index < rgba.Length; index += 4)
        {
            covered += rgba[index];
        }

        // Trailing bytes short of a whole pixel are ignored. An empty buffer reads as fully
        // covered (1), not as 0/0.
        var pixelCount = rgba.Length / 4;
        // Example: two pixels with alpha 255 and 0 give 255 / 255 / 2 = 0.5.
        return pixelCount == 0 ? 1f : (float)(covered / 255d / pixelCount);
    }

    /// <summary>
    /// The texture's mip-0 alpha gauges: minimum alpha, mean alpha scaled to 0..1, and the
    /// shares of pixels fully transparent (Zero) and fully opaque (Full).
    /// Opaque and empty textures read (255, 1.0, 0.0, 1.0).
    /// </summary>
    public readonly record struct AlphaStats(byte Min, float Mean, float Zero, float Full);

    /// <summary>
    /// The level-0 minimum and mean alpha.
    /// </summary>
    public (byte Min, float Mean) LevelZeroAlpha => (LevelZeroAlphaStats.Min, LevelZeroAlphaStats.Mean);

    /// <summary>Mip-0 alpha gauges, computed over the DXT blocks where the texture has them.</summary>
    public AlphaStats LevelZeroAlphaStats => _levelZeroAlpha ??= ComputeLevelZeroAlpha();

    /// <summary>
    /// Alpha of every mip-0 pixel, row-major at <see cref="Width"/> x <see cref="Height"/>.
    /// DXT5 yields its interpolated alpha, RGBA8 its stored alpha; other formats read
    /// opaque (255). Computed once, shared by every caller.
    /// </summary>
    public byte[] LevelZeroAlphaMap => _levelZeroAlphaMap ??= ComputeLevelZeroAlphaMap();

    private byte[] ComputeLevelZeroAlphaMap()
    {
        if (Format == TextureFormat.Dxt5)
        {
            // DXT5 alpha is decoded straight from its blocks, without a full RGBA decode.
            return DxtDecoder.Dxt5Alpha(Layers[0][0], Width, Height);
        }

        // Width * Height is unchecked int arithmetic, so very large dimensions would overflow
        // here.
        var map = new byte[Width * Height];
        if (Format != TextureFormat.Rgba8)
        {
            // L8, Rgb8 and DXT1 have no usable alpha channel here, so every pixel reads opaque.
            Array.Fill(map, (byte)255);
            return map;
        }

        var source = Layers[0][0];
        for (var pixel = 0; pixel < map.Length; pixel++)
        {
            // This assumes level 0 holds at least Width * Height * 4 bytes.
            map[pixel] = source[pixel * 4 + 3];
        }

        return map;
    }

    private AlphaStats ComputeLevelZeroAlpha()
    {
        int pixelCount = Width * Height;
        var opaqueStats = new AlphaStats(Min: 255, Mean: 1f, Zero: 0f, Full: 1f);
        // A zero-area texture reads opaque, which also avoids dividing by zero below.
        if (pixelCount == 0)
        {
            return opaqueStats;
        }

        switch (Format)
        {
            case TextureFormat.Rgba8:
            {
                var level0 = Layers[0][0];
                byte min = 255;
                long sum = 0;
                int transparent = 0, opaque = 0;

                // The mean is divided by the stated pixelCount rather than by the buffer length,
                // so a short buffer lowers the mean.
                for (int index = 3; index < level0.Length; index += 4)
                {
                    byte value = level0[index];
                    sum += value;
                    if (value < min)
                    {
                        min = value;
                    }
                    // Pixels with alpha strictly between 0 and 255 count toward neither Zero nor
                    // Full.
                    if (value == 0)
                    {
                        transparent++;
                    }
                    else if (value == 255)
                    {
                        opaque++;
                    }
                }

                return new AlphaStats(min, (float)(sum / 255d / pixelCount), (float)transparent / pixelCount, (float)opaque / pixelCount);
            }

            case TextureFormat.Dxt5:
            {
                var (min, sum, transparent, opaque) = DxtDecoder.Dxt5AlphaStats(Layers[0][0], Width, Height);
                return new AlphaStats(min, (float)(sum / 255d / pixelCount), (float)transparent / pixelCount, (float)opaque / pixelCount);
            }

            default:
                // Formats without alpha, DXT1 included, report the same opaque gauges as an empty
                // texture.
                return opaqueStats;
        }
    }

    /// <summary>True when the pixel data is DXT-compressed rather than directly samplable.</summary>
    public bool IsCompressed => Format is TextureFormat.Dxt1 or TextureFormat.Dxt5;

    /// <summary>
    /// True when the mip chain runs all the way down to 1x1 rather than being truncated.
    /// </summary>
    public bool HasFullMipChain => MipCount == FullMipCount(Width, Height);

    /// <summary>
    /// Mip count of a complete chain down to 1x1 — the floor-log2 of the largest edge,
    /// plus the base level.
    /// </summary>
    public static int FullMipCount(int width, int height)
        => 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height))));

    /// <summary>Dimension of mip level <paramref name="level"/> for a base size <paramref name="size"/>.</summary>
    public static int MipDimension(int size, int level) => Math.Max(1, size >> level);

    /// <summary>Byte size of one mip of <paramref name="format"/> at the given dimensions.</summary>
    public static int MipByteSize(TextureFormat format, int width, int height) => format switch
    {
        TextureFormat.L8 => width * height,
        TextureFormat.Rgb8 => width * height * 3,
        TextureFormat.Rgba8 => width * height * 4,
        TextureFormat.Dxt1 => Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * 8,
        TextureFormat.Dxt5 => Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * 16,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>
    /// Decodes one mip level of one layer to RGBA8 (tightly packed, row-major).
    /// <paramref name="layer"/> indexes <see cref="Layers"/>: animation frames, or
    /// a cube map's faces.
    /// </summary>
    public byte[] ToRgba8(int layer = 0, int level = 0)
    {
        // Example: a base of 256x64 at level 7 gives 2x1; the MipDimension clamp keeps edges from
        // reaching 0.
        var width = MipDimension(Width, level);
        var height = MipDimension(Height, level);
        var mip = Layers[layer][level];

        switch (Format)
        {
            case TextureFormat.Rgba8:
                // The copy lets callers modify the result without touching the stored level.
                return (byte[])mip.Clone();

            case TextureFormat.Rgb8:
            {
                var output = new byte[width * height * 4];
                for (int pixel = 0, source = 0; pixel < width * height; pixel++, source += 3)
                {
                    output[pixel * 4] = mip[source];
                    output[pixel * 4 + 1] = mip[source + 1];
                    output[pixel * 4 + 2] = mip[source + 2];
                    output[pixel * 4 + 3] = 255;
                }

                return output;
            }

            case TextureFormat.L8:
            {
                var output = new byte[width * height * 4];
                for (int pixel = 0; pixel < width * height; pixel++)
                {
                    output[pixel * 4] = output[pixel * 4 + 1] = output[pixel * 4 + 2] = mip[pixel];
                    output[pixel * 4 + 3] = 255;
                }

                return output;
            }

            default:
                // Every format not matched above, namely DXT1 and DXT5, is handed to the block
                // decoder.
                return DxtDecoder.Decode(mip, width, height, Format);
        }
    }
}
