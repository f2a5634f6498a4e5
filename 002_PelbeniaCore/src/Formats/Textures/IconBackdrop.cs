using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// Replaces the solid colour an icon plate ships every pixel outside its rounded outline with by
/// making a background of it, cleaning the edge the outline is drawn with — mipmapping mixed the
/// backdrop into everything near it as a dark halo at a distance.
/// </summary>
public static class IconBackdrop
{
    // The icons' dark navy plate.
    private const int WellR = 15, WellG = 19, WellB = 45;

    // How far off the plate's an unclipped pixel still reads as that background.
    private const int Tolerance = 8;

    // Alpha a pixel needs to count as part of the artwork.
    private const int Solid = 128;

    // The share of its bounding rectangle the artwork has to fill.
    private const float RectangleFill = 0.9f;

    // Backdrop pixels surrounded five by five by backdrop that a plate has at least.
    private const int MinCore = 64;

    /// <summary>The rgba with its backdrop cleaned; null when there is none to speak of or it is not
    /// the plate colour.</summary>
    public static byte[]? Without(byte[] rgba, int width, int height)
    {
        // No plate colour among clear pixels, or artwork short of filling its bounds, leaves the
        // icon unchanged.
        if (Matte(rgba, width * height) is not var (r, g, b)
            || !FillsRectangle(rgba, width, height))
            return null;
        var backdrop = Reach(rgba, width, height, (r, g, b));
        // A thin backdrop, under 64 fully surrounded pixels, is taken as no plate at all.
        if (SolidCore(backdrop, width, height) < MinCore) return null;

        var result = (byte[])rgba.Clone();
        for (int i = 0; i < backdrop.Length; i++)
        {
            // Backdrop turns clear; only solid pixels bordering it are unmixed, since they hold
            // the halo.
            if (backdrop[i]) result[i * 4 + 3] = 0;
            else if (result[i * 4 + 3] >= Solid && Touches(backdrop, width, height, i))
                Unmix(result, i, (r, g, b));
        }
        // Bleed runs after unmixing so it averages the cleaned rim colours.
        Bleed(result, backdrop, width, height);
        return result;
    }

    /// <summary>The most common wholly-clear pixel colour, near enough the plate's its own.</summary>
    private static (int R, int G, int B)? Matte(byte[] rgba, int pixels)
    {
        var counts = new Dictionary<int, int>();
        for (int i = 0; i < pixels; i++)
        {
            if (rgba[i * 4 + 3] != 0) continue;
            int colour = rgba[i * 4] << 16 | rgba[i * 4 + 1] << 8 | rgba[i * 4 + 2];
            counts[colour] = counts.GetValueOrDefault(colour) + 1;
        }
        if (counts.Count == 0) return null;
        // Ties between equally common colours go to whichever MaxBy meets first.
        int best = counts.MaxBy(c => c.Value).Key;
        var matte = (best >> 16, best >> 8 & 255, best & 255);
        return Near(matte.Item1, matte.Item2, matte.Item3, (WellR, WellG, WellB)) ? matte : null;
    }

    private static bool Near(int r, int g, int b, (int R, int G, int B) colour)
        => Math.Abs(r - colour.R) <= Tolerance && Math.Abs(g - colour.G) <= Tolerance
                                               && Math.Abs(b - colour.B) <= Tolerance;

    /// <summary>Whether the artwork fills its bounds: the corners of an icon's plate are the only
    /// background, the whole rest of it the drawing.</summary>
    private static bool FillsRectangle(byte[] rgba, int width, int height)
    {
        int left = width, right = -1, top = height, bottom = -1, opaque = 0;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (rgba[(y * width + x) * 4 + 3] < Solid) continue;
                opaque++;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        // With 0.9, a 10 by 10 bounding box needs at least 90 solid pixels.
        return opaque > 0
               && opaque >= RectangleFill * (right - left + 1) * (bottom - top + 1);
    }

    /// <summary>Every pixel of the matte's colour reachable from the see-through ones: seeded by
    /// the pixels below solid alpha and grown through neighbours of the matte's own colour.</summary>
    private static bool[] Reach(byte[] rgba, int width, int height, (int R, int G, int B) matte)
    {
        var reached = new bool[width * height];
        var seen = new bool[width * height];
        var open = new Stack<int>();
        void Visit(int i)
        {
            if (seen[i] || !Near(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], matte)) return;
            seen[i] = reached[i] = true;
            open.Push(i);
        }
        // Every see-through pixel seeds the fill but is backdrop only if its colour is near the
        // matte.
        for (int i = 0; i < seen.Length; i++)
            if (rgba[i * 4 + 3] < Solid)
            {
                seen[i] = true;
                reached[i] = Near(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], matte);
                open.Push(i);
            }
        while (open.TryPop(out int i))
        {
            int x = i % width, y = i / width;
            if (x > 0) Visit(i - 1);
            if (x < width - 1) Visit(i + 1);
            if (y > 0) Visit(i - width);
            if (y < height - 1) Visit(i + width);
        }
        return reached;
    }

    /// <summary>The pixels whose whole five-by-five neighbourhood is backdrop.</summary>
    private static int SolidCore(bool[] backdrop, int width, int height)
    {
        int count = 0;
        for (int y = 2; y < height - 2; y++)
            for (int x = 2; x < width - 2; x++)
            {
                bool surrounded = true;
                for (int dy = -2; dy <= 2 && surrounded; dy++)
                    for (int dx = -2; dx <= 2 && surrounded; dx++)
                        surrounded = backdrop[(y + dy) * width + x + dx];
                if (surrounded) count++;
            }
        return count;
    }

    private static bool Touches(bool[] backdrop, int width, int height, int i)
    {
        int x = i % width, y = i / width;
        for (int dy = Math.Max(y - 1, 0); dy <= Math.Min(y + 1, height - 1); dy++)
            for (int dx = Math.Max(x - 1, 0); dx <= Math.Min(x + 1, width - 1); dx++)
                if (backdrop[dy * width + dx]) return true;
        return false;
    }

    /// <summary>Pulls the matte back out of a rim pixel: set to what the pixel was over it, which
    /// alpha compositing puts it back.</summary>
    private static void Unmix(byte[] rgba, int i, (int R, int G, int B) matte)
    {
        int at = i * 4;
        // A finite alpha cannot lift a channel by as much as the matte subtracted, so the
        // brightest one's alpha caps this pixel at what it can faithfully be.
        float cover = MathF.Max(Cover(rgba[at], matte.R),
            MathF.Max(Cover(rgba[at + 1], matte.G), Cover(rgba[at + 2], matte.B)));
        // A pixel exactly the matte colour has nothing left over it and turns clear.
        if (cover <= 0f)
        {
            rgba[at + 3] = 0;
            return;
        }
        rgba[at] = Lifted(rgba[at], matte.R, cover);
        rgba[at + 1] = Lifted(rgba[at + 1], matte.G, cover);
        rgba[at + 2] = Lifted(rgba[at + 2], matte.B, cover);
        rgba[at + 3] = (byte)MathF.Round(rgba[at + 3] * cover);
    }

    private static float Cover(int value, int matte)
    {
        // Darker than the matte: cover is the share of the way to black, so 0 over a matte of 15
        // gives 1.
        if (value <= matte) return matte <= 0 ? 0f : (float)(matte - value) / matte;
        // Brighter than the matte: cover is the share of the way to white.
        return (value - matte) / (float)(255 - matte);
    }

    private static byte Lifted(int value, int matte, float cover)
        => (byte)Math.Clamp(MathF.Round(matte + (value - matte) / cover), 0f, 255f);

    /// <summary>Gives each backdrop pixel the averaged colour of its non-clear neighbours, so
    /// magnification blends from the icon's colours and not its corners'.</summary>
    private static void Bleed(byte[] rgba, bool[] backdrop, int width, int height)
    {
        // Neighbours are read from a copy so bled pixels don't feed each other.
        var source = (byte[])rgba.Clone();
        for (int i = 0; i < backdrop.Length; i++)
        {
            if (!backdrop[i]) continue;
            int x = i % width, y = i / width;
            int r = 0, g = 0, b = 0, n = 0;
            for (int dy = Math.Max(y - 1, 0); dy <= Math.Min(y + 1, height - 1); dy++)
                for (int dx = Math.Max(x - 1, 0); dx <= Math.Min(x + 1, width - 1); dx++)
                {
                    int at = (dy * width + dx) * 4;
                    // Clear neighbours, including other backdrop pixels, don't count toward the
                    // average.
                    if (source[at + 3] == 0) continue;
                    r += source[at];
                    g += source[at + 1];
                    b += source[at + 2];
                    n++;
                }
            // Backdrop pixels with no non-clear neighbour keep their colour.
            if (n == 0) continue;
            rgba[i * 4] = (byte)(r / n);
            rgba[i * 4 + 1] = (byte)(g / n);
            rgba[i * 4 + 2] = (byte)(b / n);
        }
    }
}
