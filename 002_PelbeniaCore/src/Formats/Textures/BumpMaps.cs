using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Bump mapping as the engine reads it: a detail layer that turns the rendered surface and its
/// light.
/// </summary>
public static class BumpMaps
{
    /// <summary>How a texture reads as a bump map; <see cref="BumpKind.Invalid" /> for every
    /// requirement that fails.</summary>
    public static BumpKind Classify(TextureData data)
    {
        // A missing txi or missing key counts as zero, which fails every branch below except for
        // neither.
        int bump = data.Txi?.GetInt("isbumpmap") ?? 0;
        // Cube maps and sides that are neither a power of two nor one more than a power of two are
        // rejected before the kind is looked at.
        if (UploadSize(data.Width) is null || UploadSize(data.Height) is null || data.IsCubeMap)
            return BumpKind.Invalid;
        // For TPC any nonzero isbumpmap value is enough; other sources need the value that matches
        // their format exactly.
        if (data.IsTpc)
            return bump != 0
                ? (data.Format == TextureFormat.L8 ? BumpKind.Height : BumpKind.AsStored)
                : BumpKind.Invalid;
        if (bump == 1 && data.Format == TextureFormat.L8) return BumpKind.Height;
        if (bump == 2 && data.Format == TextureFormat.Rgba8) return BumpKind.AsStored;
        return BumpKind.Invalid;
    }

    /// <summary>The side length of an uploaded texture for a disk one, or <c>null</c> when its side
    /// can't be uploaded.</summary>
    public static int? UploadSize(int side)
    {
        // Powers of two upload as they are; side 257 uploads as 256, and side 0 or 3 gives null.
        if (side > 0 && (side & (side - 1)) == 0)
            return side;
        int n = side - 1;
        return n > 0 && (n & (n - 1)) == 0 ? n : null;
    }

    /// <summary>Gradients are scaled by the <c>bumpmapscaling</c> txi key, default 1.</summary>
    public static float Scaling(TxiFile? txi) => txi?.GetFloat("bumpmapscaling") ?? 1f;

    /// <summary>The height of each layer with the animation frames unzipped at the frame list's
    /// exact width.</summary>
    public static List<byte[]> HeightFrames(TextureData data, out int width, out int height)
    {
        var frames = new List<byte[]>();
        int cols = 1, rows = 1;
        // Only a single-layout, non-TPC cycle texture is split into frames; anything else is one
        // frame of the whole image.
        if (!data.IsTpc && data.Layout == TextureLayout.Single
                        && data.Txi?.GetString("proceduretype")?.Equals("cycle",
                               StringComparison.OrdinalIgnoreCase) == true)
        {
            cols = Math.Max(1, data.Txi.GetInt("numx") ?? 1);
            rows = Math.Max(1, data.Txi.GetInt("numy") ?? 1);
            // A grid that doesn't divide the image evenly falls back to one frame, so no frame
            // reads past its neighbour.
            if (data.Width % cols != 0 || data.Height % rows != 0) cols = rows = 1;
        }
        int frameW = data.Width / cols, frameH = data.Height / rows;
        // Each frame is cut to its upload size, so a 129 wide frame copies only its first 128
        // columns.
        width = UploadSize(frameW) ?? frameW;
        height = UploadSize(frameH) ?? frameH;
        foreach (var layer in data.Layers)
        {
            byte[] h = layer[0];
            for (int f = 0; f < cols * rows; f++)
            {
                // Frames run left to right, then top to bottom: with cols 4, frame 5 starts at
                // column 1, row 1 of the grid.
                int fx = f % cols * frameW, fy = f / cols * frameH;
                var frame = new byte[width * height];
                for (int y = 0; y < height; y++)
                    Buffer.BlockCopy(h, (fy + y) * data.Width + fx, frame, y * width, width);
                frames.Add(frame);
            }
        }
        return frames;
    }

    /// <summary>A normal map packed for <see cref="DdsWriter" />: blue up, red and green tilting the
    /// surface toward the texture's down and right, with alpha opaque.</summary>
    public static byte[] ToNormalMap(ReadOnlySpan<byte> heights, int width, int height, float scaling)
    {
        var rgba = new byte[width * height * 4];
        ToNormalMap(heights, width, height, scaling, rgba);
        return rgba;
    }

    /// <summary>Into a pixel span of at least width times height over four bytes.</summary>
    public static void ToNormalMap(ReadOnlySpan<byte> heights, int width, int height, float scaling,
        Span<byte> rgba)
    {
        const float unit = 1f / 255f;
        for (int y = 0; y < height; y++)
        {
            // The bottom row's neighbour wraps to the top row, and below the last column wraps to
            // the first, so the map tiles.
            int row = y * width, down = (y + 1) % height * width;
            for (int x = 0; x < width; x++)
            {
                float here = heights[row + x] * unit;
                float dx = scaling * (here - heights[row + (x + 1) % width] * unit);
                float dy = scaling * (here - heights[down + x] * unit);
                // The unnormalised normal is (dx, dy, 1); inv normalises it, so a flat surface
                // gives 128, 128, 255.
                float inv = 1f / MathF.Sqrt(dx * dx + dy * dy + 1f);
                int at = (row + x) * 4;
                // Red follows the downward slope and green the negated rightward one, packed from
                // -1..1 to 1..255.
                rgba[at + 0] = (byte)(128f + 127f * dy * inv);
                rgba[at + 1] = (byte)(128f - 127f * dx * inv);
                rgba[at + 2] = (byte)(128f + 127f * inv);
                rgba[at + 3] = 255;
            }
        }
    }

    /// <summary>A mip chain of normal maps with every level below the first taken from the one
    /// above it.</summary>
    public static List<byte[]> NormalMapChain(ReadOnlySpan<byte> heights, int width, int height,
        float scaling)
    {
        var chain = new List<byte[]> { ToNormalMap(heights, width, height, scaling) };
        FillChain(chain, width, height);
        return chain;
    }

    /// <summary>Fills each level below the first from the one above it, adding the levels the chain
    /// lacks.</summary>
    public static void FillChain(List<byte[]> chain, int width, int height)
    {
        // Levels beyond the chain's count are appended; existing ones are overwritten in place.
        int levels = TextureData.FullMipCount(width, height);
        for (int level = 1; level < levels; level++)
        {
            int w = TextureData.MipDimension(width, level), h = TextureData.MipDimension(height, level);
            if (chain.Count <= level) chain.Add(new byte[w * h * 4]);
            // Each level reads the level just written, so the loop must run top-down.
            NextLevel(chain[level - 1],
                TextureData.MipDimension(width, level - 1), TextureData.MipDimension(height, level - 1),
                chain[level], w, h);
        }
    }

    /// <summary>One level from the one above it, its reach preserved: where the source's alpha ends
    /// midway through a two-by-two block the result's ends the same way.</summary>
    public static void NextLevel(ReadOnlySpan<byte> src, int srcW, int srcH, Span<byte> dst, int w, int h)
    {
        // Levels this small, including 2 by 2, are set to a flat opaque normal, not averaged.
        if (w == 1 || h == 1 || w == 2 && h == 2)
        {
            for (int t = 0; t < w * h; t++)
            {
                dst[t * 4 + 0] = dst[t * 4 + 1] = 128;
                dst[t * 4 + 2] = 255;
                dst[t * 4 + 3] = 255;
            }
            return;
        }
        // Only at 4 by 4 are the tilts halved before normalising, flattening the second-to-last
        // averaged level.
        bool both = w == 4 && h == 4;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float dy = 0, dx = 0, dz = 0;
                for (int i = 0; i < 2; i++)
                    for (int j = 0; j < 2; j++)
                    {
                        // Clamping repeats the last row or column when the source side is odd.
                        int sx = Math.Min(2 * x + j, srcW - 1), sy = Math.Min(2 * y + i, srcH - 1);
                        int at = (sy * srcW + sx) * 4;
                        // Weighted by its own alpha.
                        float a = src[at + 3] / 255f;
                        dy += (src[at] / 127f - 1f) * a;
                        dx += (src[at + 1] / 127f - 1f) * a;
                        dz += (src[at + 2] / 127f - 1f) * a;
                    }
                float spread = MathF.Sqrt(dy * dy + dx * dx + dz * dz);
                // Alpha records how well the four weighted normals agree: four equal opaque unit
                // normals give length 4 and alpha 255.
                float alpha = 255f * Math.Min(spread / 4f, 1f);
                if (both)
                {
                    dy *= 0.5f;
                    dx *= 0.5f;
                }
                float len = MathF.Sqrt(dy * dy + dx * dx + dz * dz);
                // Normals that cancel out, or four clear pixels, fall back to straight up.
                if (len < 1e-12f) { dy = dx = 0f; dz = 1f; len = 1f; }
                int n = (y * w + x) * 4;
                dst[n + 0] = (byte)(128f + 127f * dy / len);
                dst[n + 1] = (byte)(128f + 127f * dx / len);
                dst[n + 2] = (byte)(128f + 127f * dz / len);
                dst[n + 3] = (byte)alpha;
            }
    }

}
