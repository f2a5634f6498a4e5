using Pelbenia.Core.Game;

namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// Backdrop frames that borrow a footer band from a donor texture of the same size. The donor's
/// band, between its two outline rows, is composited over the frame; the frame's own plates are
/// found against the fill's content art, so each can be painted back out where nothing covers it.
/// </summary>
public static class BackdropDonor
{
    /// <summary>Smallest colour distance from the content art for a frame texel to be plate.</summary>
    private const int PlateDistance = 24;

    /// <summary>Plates of fewer texels are specks, not plates.</summary>
    private const int MinPlateTexels = 16;

    /// <summary>
    /// The families of each game, by fill. None is recorded: which frames take which donor, their
    /// content art and band rows are data of the games' own art, to be listed here.
    /// </summary>
    private static readonly Dictionary<GameKind, Family[]> Families = new();

    /// <summary>
    /// A frame fill, the donor texture whose band it takes, the content art its plates are found
    /// against (null where there is none), and the band's outline rows as fractions of the height.
    /// </summary>
    public sealed record Family(string Fill, string Donor, string? Content, double Top, double Bottom)
    {
        /// <summary>The texel rows of the band's top and bottom outline in a texture this high.</summary>
        public (int Top, int Bottom) Outlines(int height) =>
            ((int)Math.Round(Top * height), (int)Math.Round(Bottom * height));
    }

    /// <summary>A plate of the frame: its bounding box and its texels, row-major indices.</summary>
    public sealed class Plate
    {
        internal Plate(BackdropSlotCover.Box bounds, int[] texels, int width)
        {
            Bounds = bounds;
            Texels = texels;
            _width = width;
        }

        private readonly int _width;

        public BackdropSlotCover.Box Bounds { get; }

        public IReadOnlyList<int> Texels { get; }

        /// <summary>Whether any of the plate's texels lies in <paramref name="box"/>.</summary>
        public bool Touches(BackdropSlotCover.Box box)
        {
            foreach (int texel in Texels)
            {
                int x = texel % _width;
                int y = texel / _width;
                if (x >= box.Left && x < box.Right && y >= box.Top && y < box.Bottom)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>The family whose frame <paramref name="fill"/> is, or null.</summary>
    public static Family? FamilyOf(GameKind game, string fill) =>
        Families.TryGetValue(game, out Family[]? families)
            ? families.FirstOrDefault(f => f.Fill.Equals(fill, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>
    /// The frame's plates: groups of touching texels that differ from the content art, outside the
    /// donor's band and outside the exempt boxes widened by the pads, in the order their first
    /// texel is met, row by row.
    /// </summary>
    public static List<Plate> Plates(ReadOnlySpan<byte> frame, byte[] reference, int width, int height, Family family,
        IReadOnlyList<BackdropSlotCover.Box> exempt, int padX, int padY)
    {
        var plates = new List<Plate>();
        int count = width * height;
        if (width <= 0 || height <= 0 || frame.Length < count * 4 || reference.Length < count * 4)
        {
            return plates;
        }

        (int top, int bottom) = family.Outlines(height);
        var candidate = new bool[count];
        for (int y = 0; y < height; y++)
        {
            // The band is the donor's; what the frame had there is composited over.
            if (y >= top && y <= bottom)
            {
                continue;
            }

            for (int x = 0; x < width; x++)
            {
                if (!Exempt(exempt, x, y, padX, padY) && Distance(frame, reference, (y * width) + x) >= PlateDistance)
                {
                    candidate[(y * width) + x] = true;
                }
            }
        }

        var stack = new Stack<int>();
        for (int start = 0; start < count; start++)
        {
            if (!candidate[start])
            {
                continue;
            }

            // Flood through the eight neighbours, clearing each texel as it is taken.
            var texels = new List<int>();
            candidate[start] = false;
            stack.Push(start);
            int left = width, right = 0, upper = height, lower = 0;
            while (stack.Count > 0)
            {
                int at = stack.Pop();
                texels.Add(at);
                int x = at % width;
                int y = at / width;
                left = Math.Min(left, x);
                right = Math.Max(right, x + 1);
                upper = Math.Min(upper, y);
                lower = Math.Max(lower, y + 1);
                for (int ny = Math.Max(0, y - 1); ny <= Math.Min(height - 1, y + 1); ny++)
                {
                    for (int nx = Math.Max(0, x - 1); nx <= Math.Min(width - 1, x + 1); nx++)
                    {
                        int next = (ny * width) + nx;
                        if (candidate[next])
                        {
                            candidate[next] = false;
                            stack.Push(next);
                        }
                    }
                }
            }

            if (texels.Count >= MinPlateTexels)
            {
                texels.Sort();
                plates.Add(new Plate(new BackdropSlotCover.Box(left, upper, right, lower), texels.ToArray(), width));
            }
        }

        return plates;
    }

    /// <summary>
    /// The donor's band, outline rows included, laid over the frame by the donor's alpha. False,
    /// and the frame untouched, where a buffer is short or the band has no rows.
    /// </summary>
    public static bool Composite(byte[] frame, byte[] donor, int width, int height, Family family)
    {
        (int top, int bottom) = family.Outlines(height);
        top = Math.Max(0, top);
        bottom = Math.Min(height - 1, bottom);
        if (width <= 0 || frame.Length < width * height * 4 || donor.Length < width * height * 4 || bottom < top)
        {
            return false;
        }

        for (int at = top * width * 4; at < (bottom + 1) * width * 4; at += 4)
        {
            int alpha = donor[at + 3];
            for (int channel = 0; channel < 3; channel++)
            {
                frame[at + channel] = (byte)(((donor[at + channel] * alpha) + (frame[at + channel] * (255 - alpha)) + 127) / 255);
            }

            frame[at + 3] = Math.Max(frame[at + 3], donor[at + 3]);
        }

        return true;
    }

    /// <summary>Paints the plate out: its texels take the content art's back.</summary>
    public static void Remove(byte[] pixels, byte[] reference, int width, Plate plate)
    {
        foreach (int texel in plate.Texels)
        {
            Array.Copy(reference, texel * 4, pixels, texel * 4, 4);
        }
    }

    private static bool Exempt(IReadOnlyList<BackdropSlotCover.Box> boxes, int x, int y, int padX, int padY)
    {
        foreach (BackdropSlotCover.Box box in boxes)
        {
            if (x >= box.Left - padX && x < box.Right + padX && y >= box.Top - padY && y < box.Bottom + padY)
            {
                return true;
            }
        }

        return false;
    }

    private static int Distance(ReadOnlySpan<byte> a, byte[] b, int texel)
    {
        int at = texel * 4;
        return Math.Abs(a[at] - b[at]) + Math.Abs(a[at + 1] - b[at + 1]) + Math.Abs(a[at + 2] - b[at + 2]);
    }
}
