namespace Pelbenia.Core.Lighting;

/// <summary>
/// The renderer's glow light, the addition the resonance effects rely on.
/// </summary>
/// <remarks>
/// <para>
/// Each frame the frame buffer's bright part is reduced into a 512x512 target
/// through three per-channel tables, then blurred over a 64x64 source by a 5x5
/// convolution whose taps are added back in groups of four.
/// </para>
/// <para>
/// The bright part is the three tables below applied to how close each channel
/// is to pure: red at half weight, green weighted by how near blue sits to the
/// middle, blue by how near green does.
/// </para>
/// <para>
/// Every group of taps is rounded to the eight bits a real texture's texel
/// could hold.
/// </para>
/// </remarks>
public static class FrameBufferGlow
{
    /// <summary>The frame buffer's square brightness target.</summary>
    public const int BrightSize = 512;

    /// <summary>The blur's source size.</summary>
    public const int BlurSourceSize = 64;

    /// <summary>The blurred result's size, and the tables' length.</summary>
    public const int BlurTargetSize = 256;

    /// <summary>The red table's threshold, offset calibrated.</summary>
    public const int RedThreshold = 234;

    /// <summary>The green and blue table's threshold.</summary>
    public const int GreenBlueThreshold = 216;

    /// <summary>The red table's scale, though the offset calibrated into the table dims it.</summary>
    public const float RedScale = 1f / 21f;

    /// <summary>The green and blue table's scale.</summary>
    public const float GreenBlueScale = 1f / 39f;

    /// <summary>The amount the red axis keeps of its own weight.</summary>
    public const float RedAxisWeight = 0.5f;

    /// <summary>The tables' gain.</summary>
    public const float TableGain = 178.5f;

    /// <summary>The weight each group of taps is added back with over unlit black, the shader's alpha of 0x59.</summary>
    public const float GroupAlpha = 0.35f;

    /// <summary>The taps a group draws together.</summary>
    public const int TapsPerGroup = 4;

    /// <summary>The convolution's 5x5 weights.</summary>
    public static readonly float[] Weights = new float[]
    {
        0.12f, 0.25f, 0.29f, 0.25f, 0.12f,
        0.25f, 0.49f, 0.58f, 0.49f, 0.25f,
        0.29f, 0.58f, 0.67f, 0.58f, 0.29f,
        0.25f, 0.49f, 0.58f, 0.49f, 0.25f,
        0.12f, 0.25f, 0.29f, 0.25f, 0.12f,
    };

    /// <summary>The convolution's group count, four taps apiece in 5x5 order.</summary>
    public static int GroupCount => (Weights.Length + TapsPerGroup - 1) / TapsPerGroup;

    /// <summary>
    /// Tap <paramref name="k"/>'s offset from the centre, in 5x5 order.
    /// </summary>
    public static (int X, int Y) TapOffset(int k) => (k % 5 - 2, k / 5 - 2);

    /// <summary>The red channel's table's byte at an input.</summary>
    public static int RedTable(int x) =>
        x >= RedThreshold ? (int)((x - RedThreshold) * RedScale * TableGain) : 0;

    /// <summary>The green and blue channels' table's byte at an input.</summary>
    public static int GreenBlueTable(int x) =>
        x >= GreenBlueThreshold ? (int)((x - GreenBlueThreshold) * GreenBlueScale * TableGain) : 0;

    /// <summary>The three channels' tables, 256 bytes each from input zero.</summary>
    public static int[][] Tables() => new[]
    {
        Enumerable.Range(0, BlurTargetSize).Select(RedTable).ToArray(),
        Enumerable.Range(0, BlurTargetSize).Select(GreenBlueTable).ToArray(),
        Enumerable.Range(0, BlurTargetSize).Select(GreenBlueTable).ToArray(),
    };

    /// <summary>A channel's table's answer at a fraction of full scale, interpolated between its two nearest steps the way the filtered source is sampled off it.</summary>
    public static float Lookup(int[] table, float v)
    {
        const float step = BlurTargetSize;
        // The -0.5 places samples at texel centres; clamping keeps the index inside the table, so
        // 0 and 1 map to its ends.
        var position = Math.Clamp((v * step) - 0.5f, 0.0f, step - 0.5f);
        var index = (int)position;
        // Past the last entry the next step is taken as zero, so an input near full falls towards
        // black rather than holding the top value.
        var next = index < step - 1 ? table[index + 1] : 0.0f;
        return table[index] + ((next - table[index]) * (position - index));
    }

    /// <summary>The tent the remaining channels' tables' weight falls on, peaking at the middle answer and halving at either end.</summary>
    public static float EdgeWeight(float y) =>
        1.0f - MathF.Abs(Math.Clamp(y, 0.0f, 1.0f) - 0.5f);

    /// <summary>A fragment's bright channels off the frame buffer's colour.</summary>
    public static (float R, float G, float B) Bright(int[][] tables, float r, float g, float b) =>
        (Lookup(tables[0], r) * RedAxisWeight, Lookup(tables[1], g) * EdgeWeight(b), Lookup(tables[2], b) * EdgeWeight(g));

    /// <summary>Whether the raster pass axis-filters its mirror of a scene buffer that size, past twice the brightness target.</summary>
    public static bool FootprintAxis(int size) => size > 2 * BrightSize;

    /// <summary>The source texels a brightness target texel reads.</summary>
    public static (int Base, int Count) Footprint(int size, int texel)
    {
        // Integer spans in units of size*BrightSize: with a width of 1280, texel 0 covers 0..1280,
        // which is source pixels 0 to 2, three in all.
        var start = texel * size;
        var end = (texel + 1) * size;
        var baseIndex = start / BrightSize;
        var last = (end - 1) / BrightSize;
        return (baseIndex, last - baseIndex + 1);
    }

    /// <summary>The source rows' share of a target texel's width.</summary>
    public static float FootprintWeight(int size, int texel, int pixel)
    {
        var start = Math.Max(texel * size, pixel * BrightSize);
        var end = Math.Min((texel + 1) * size, (pixel + 1) * BrightSize);
        // A share of a texel's whole footprint, so the shares across one footprint add up to one.
        return end > start ? (end - start) / (float)size : 0.0f;
    }

    /// <summary>The bright channels one target texel's sample carries.</summary>
    public static (float R, float G, float B) BrightTexel(
        int[][] tables, Func<int, int, (float R, float G, float B)> frame, int width, int height, int x, int y, bool steady)
    {
        (float R, float G, float B) Sample(int px, int py) =>
            frame(Math.Clamp(px, 0, width - 1), Math.Clamp(py, 0, height - 1));

        // Box filtering is used only when steady and the source is more than twice the target;
        // otherwise a single bilinear sample is taken.
        var axisX = steady && FootprintAxis(width);
        var axisY = steady && FootprintAxis(height);
        // Maps target texel centres to source pixel centres, so the x0/tx pair is a standard
        // bilinear fraction.
        var fx = ((x + 0.5f) * width / BrightSize) - 0.5f;
        var fy = ((y + 0.5f) * height / BrightSize) - 0.5f;
        var x0 = (int)MathF.Floor(fx);
        var y0 = (int)MathF.Floor(fy);
        var tx = fx - x0;
        var ty = fy - y0;
        var (left, width0) = axisX ? Footprint(width, x) : (x0, 1);
        var (top, height0) = axisY ? Footprint(height, y) : (y0, 1);
        var r = 0.0f;
        var g = 0.0f;
        var b = 0.0f;
        for (var sy = top; sy < top + height0; sy++)
        {
            // The names are crossed: accX carries the row weight from the height and accY the
            // column weight from the width. Their product is the same.
            var accX = axisY ? FootprintWeight(height, y, sy) : 1.0f;
            for (var sx = left; sx < left + width0; sx++)
            {
                var accY = axisX ? FootprintWeight(width, x, sx) : 1.0f;
                var across = axisX
                    ? Sample(sx, sy)
                    : Lerp(Sample(sx, sy), Sample(sx + 1, sy), tx);
                var pixel = across;
                if (!axisY)
                {
                    pixel = Lerp(
                        across,
                        axisX ? Sample(sx, sy + 1) : Lerp(Sample(sx, sy + 1), Sample(sx + 1, sy + 1), tx),
                        ty);
                }

                // The tables are applied per sample before the weighting, so the bright pass is
                // not the bright part of the averaged colour.
                var (br, bg, bb) = Bright(tables, pixel.R, pixel.G, pixel.B);
                r += accX * accY * br;
                g += accX * accY * bg;
                b += accX * accY * bb;
            }
        }

        return (r, g, b);
    }

    /// <summary>One fragment's bright frame buffer sampled bilinearly over its 64x64 source, an out of image footprint counting as black the way the renderer's own image clamp treats it.</summary>
    public static float BlurAt(Func<int, int, float> source64, float u, float v)
    {
        var bright = 0.0f;
        for (var g = 0; g < GroupCount; g++)
        {
            var group = 0.0f;
            // 25 taps in groups of four leave a last group of one, so Min keeps k inside the
            // weights.
            for (var k = g * TapsPerGroup; k < Math.Min((g + 1) * TapsPerGroup, Weights.Length); k++)
            {
                var (dx, dy) = TapOffset(k);
                group += Weights[k] * Bilinear(source64, BlurSourceSize, u + (dx / 64.0f), v + (dy / 64.0f));
            }

            // Every group is rounded before and after adding, like an 8-bit target blended into
            // repeatedly, and the sum saturates at one.
            bright = Quantize(Math.Min(bright + (GroupAlpha * Quantize(Math.Clamp(group, 0.0f, 1.0f))), 1.0f));
        }

        return bright;
    }

    /// <summary>Puts a fraction of one onto the nearest of the frame buffer's 256 grey values, the narrowest a real texture's texel stores it.</summary>
    public static float Quantize(float x) => MathF.Round(x * 255.0f) / 255.0f;

    /// <summary>Bilinear sampling over a size square whose texels are held at their real texel centres, out of range texels textured black like the renderer's image clamp.</summary>
    public static float Bilinear(Func<int, int, float> texel, int size, float u, float v)
    {
        float At(int tx, int ty) =>
            tx >= 0 && ty >= 0 && tx < size && ty < size ? texel(tx, ty) : 0.0f;

        // Clamping UV keeps the edge texel centres in reach; the half texel past them still fades
        // to black through At.
        var fx = (Math.Clamp(u, 0.0f, 1.0f) * size) - 0.5f;
        var fy = (Math.Clamp(v, 0.0f, 1.0f) * size) - 0.5f;
        var x0 = (int)MathF.Floor(fx);
        var y0 = (int)MathF.Floor(fy);
        var tx = fx - x0;
        var ty = fy - y0;
        var top = (At(x0, y0) * (1.0f - tx)) + (At(x0 + 1, y0) * tx);
        var bottom = (At(x0, y0 + 1) * (1.0f - tx)) + (At(x0 + 1, y0 + 1) * tx);
        return (top * (1.0f - ty)) + (bottom * ty);
    }

    internal static (float R, float G, float B) Lerp((float R, float G, float B) a, (float R, float G, float B) b, float f) =>
        (a.R + ((b.R - a.R) * f), a.G + ((b.G - a.G) * f), a.B + ((b.B - a.B) * f));
}
