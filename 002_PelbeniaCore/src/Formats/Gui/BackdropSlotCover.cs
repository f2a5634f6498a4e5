namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// Maps a button onto the fill texture of a backdrop control behind it and
/// scans that texture's texels around the button for its matte and bands.
/// </summary>
public static class BackdropSlotCover
{
    /// <summary>Margin around the button, in design units across the fill area's width.</summary>
    public const int MarginDesign = 48;

    /// <summary>Margin around the button, in design units across the fill area's height.</summary>
    public const int ReachDesign = 8;

    /// <summary>Consecutive matte texels of one colour that confirm a match.</summary>
    public const int PlateauRun = 4;

    /// <summary>
    /// Largest distance of a colour from the line between two colours that
    /// still counts as lying on it.
    /// </summary>
    public const float LineTolerance = 12f;

    /// <summary>Smallest colour distance from the backdrop for a texel to be matte.</summary>
    private const float MatteMin = 12f;

    /// <summary>Lowest luma excess over the backdrop a texel may have and still be matte.</summary>
    private const float MatteLumaMin = 8f;

    /// <summary>Largest colour distance from the backdrop for a texel to be matte.</summary>
    private const float MatteMax = 100f;

    /// <summary>Luma rise over the backdrop that stops a matte search.</summary>
    private const float StopBright = 60f;

    /// <summary>Luma drop below the backdrop that stops a matte search.</summary>
    private const float StopDark = 1.5f;

    /// <summary>Luma rise over a texel that marks the edge of the band it lies in.</summary>
    public const float OutlineRise = 20f;

    /// <summary>
    /// Fraction of a slot's side; unused in the code shown.
    /// </summary>
    private const float SlotSide = 0.25f;

    /// <summary>Texels a kept box grows by in <see cref="Cover"/>.</summary>
    private const int SlotGrow = 4;

    /// <summary>The design margins in texels of a fill texture, rounded up.</summary>
    public static (int Horizontal, int Vertical) MarginTexels(GuiRect fillArea, int textureWidth, int textureHeight) =>
        ((int)Math.Ceiling(MarginDesign * (double)textureWidth / Math.Max(1, fillArea.Width)),
         (int)Math.Ceiling(ReachDesign * (double)textureHeight / Math.Max(1, fillArea.Height)));

    /// <summary>
    /// The texels of the fill texture that lie under <paramref name="rect"/>,
    /// clipped to the texture; null when there are none or when the texture is
    /// tiled more than once across the fill area.
    /// </summary>
    public static Box? TexelBox(GuiRect fillArea, int fillStyle, int textureWidth, int textureHeight,
        GuiRect rect)
    {
        // An empty area or texture would divide by zero below.
        if (fillArea.Width <= 0 || fillArea.Height <= 0 || textureWidth <= 0 || textureHeight <= 0)
        {
            return null;
        }

        // Where the texture sits in the area: centred, or stretched over all of it.
        int left = 0;
        int width = fillArea.Width;
        int top = 0;
        int height = fillArea.Height;
        // Only the low two bits pick the style; 1 centres the texture, 0 tiles it, any other value
        // stretches it over the area.
        int style = fillStyle & 3;
        if (style == 1)
        {
            (left, width) = GuiFillLayout.Centred(fillArea.Width, textureWidth);
            (top, height) = GuiFillLayout.Centred(fillArea.Height, textureHeight);
        }
        else if (style == 0 &&
                 (GuiFillLayout.TileCount(fillArea.Width, textureWidth) != 1 ||
                  GuiFillLayout.TileCount(fillArea.Height, textureHeight) != 1))
        {
            // A tiled texture repeats, so one texel box cannot stand for the rect; a single tile
            // maps like a stretch.
            return null;
        }

        // Offset to texels, clipped to the texture.
        left += fillArea.Left;
        top += fillArea.Top;
        // Floor the start and ceil the end so every texel touched even in part is kept; e.g.
        // design 10..30 over a 100-wide area with a 64-texel texture gives texels 6..20.
        int sx = (int)Math.Floor((rect.Left - left) * (double)textureWidth / width);
        int ex = (int)Math.Ceiling((rect.Right - left) * (double)textureWidth / width);
        int sy = (int)Math.Floor((rect.Top - top) * (double)textureHeight / height);
        int ey = (int)Math.Ceiling((rect.Bottom - top) * (double)textureHeight / height);
        // Clip only after scaling, so a rect hanging off the area still keeps its on-texture part.
        sx = Math.Max(0, sx);
        sy = Math.Max(0, sy);
        ex = Math.Min(textureWidth, ex);
        ey = Math.Min(textureHeight, ey);
        // A rect wholly off the texture clips to an empty or inverted box and gives null.
        return ex > sx && ey > sy ? new Box(sx, sy, ex, ey) : null;
    }

    /// <summary>The design Y a texel row of the fill texture is drawn at.</summary>
    public static double DesignY(GuiRect fillArea, int fillStyle, int textureHeight, double texelY)
    {
        int top = 0;
        int height = fillArea.Height;
        if ((fillStyle & 3) == 1)
        {
            (top, height) = GuiFillLayout.Centred(fillArea.Height, textureHeight);
        }

        // Stretched textures scale to the whole area height; e.g. a 100-high area and 50-texel
        // texture puts texel row 10 at Top + 20.
        return fillArea.Top + top + (texelY * height / Math.Max(1, textureHeight));
    }

    /// <summary>
    /// The rows of the band a texel lies in within its column: from just below
    /// the nearest texel above that is brighter by <see cref="OutlineRise"/> to
    /// the nearest such texel below, each searched within
    /// <paramref name="reach"/>; null when either is missing.
    /// </summary>
    public static (int Top, int Bottom)? BandRows(ReadOnlySpan<byte> rgba, int width, int height, int x, int y, int reach)
    {
        // The length check guards Pixel against reading past a short buffer.
        if (x < 0 || x >= width || y < 0 || y >= height || rgba.Length < width * height * 4)
        {
            return null;
        }

        float luma = Luma(Pixel(rgba, width, x, y));
        int top = -1;
        int bottom = -1;
        // Search upward at most reach rows, stopping at the texture's top.
        for (int row = y - 1; row >= Math.Max(0, y - reach); row--)
        {
            if (Luma(Pixel(rgba, width, x, row)) > luma + OutlineRise)
            {
                // The band starts just below the brighter texel, so the edge itself is excluded.
                top = row + 1;
                break;
            }
        }

        for (int row = y + 1; row < Math.Min(height, y + reach + 1); row++)
        {
            if (Luma(Pixel(rgba, width, x, row)) > luma + OutlineRise)
            {
                // Bottom is the brighter texel itself, so the band is bottom-exclusive like Box.
                bottom = row;
                break;
            }
        }

        // A missing edge either side leaves the band unbounded, so no band is reported.
        return top < 0 || bottom <= top ? null : (top, bottom);
    }

    /// <summary>Whether a control with a fill can serve as the backdrop of a button it wholly contains.</summary>
    public static bool CanBackdrop(GuiControl control, GuiRect rect, GuiRect button)
    {
        // Containment is inclusive, so a button sharing an edge with the control still counts as
        // inside it.
        return (control.Type == GuiControlType.Panel ||
                control.Type is GuiControlType.ProtoItem or GuiControlType.Label) &&
               control.Border is { Fill.Length: > 0 } &&
               rect.Left <= button.Left && rect.Top <= button.Top &&
               rect.Right >= button.Right && rect.Bottom >= button.Bottom;
    }

    /// <summary>The area the fill covers: inside the border's dimension when it has corners.</summary>
    public static GuiRect FillArea(GuiBorder border, GuiRect rect)
    {
        // Corners take Dimension on every side, so the fill area shrinks by twice it in width and
        // height.
        return border.Corner.Length > 0
            ? new GuiRect(
                rect.Left + border.Dimension, rect.Top + border.Dimension,
                rect.Width - 2 * border.Dimension, rect.Height - 2 * border.Dimension)
            : rect;
    }

    /// <summary>
    /// Paints the plate under each button out of the fill texture: the backdrop colour is read at
    /// the edge of the button widened by the margins on its centre row, the matte searched from
    /// there toward the button (from the left, then from the right), and every texel of the widened
    /// button whose colour lies on the line from backdrop to matte is set to the backdrop. Texels
    /// in or near <paramref name="keep"/> are left alone. False when nothing was painted.
    /// </summary>
    public static bool Cover(Span<byte> rgba, int width, int height, ReadOnlySpan<Box> buttons,
        int marginX, int marginY, ReadOnlySpan<Box> keep)
    {
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
        {
            return false;
        }

        bool painted = false;
        foreach (Box button in buttons)
        {
            if (!Centre(button, width, height, out _, out int y))
            {
                continue;
            }

            int x0 = Math.Max(0, button.Left - marginX);
            int x1 = Math.Min(width - 1, button.Right - 1 + marginX);
            int y0 = Math.Max(0, button.Top - marginY);
            int y1 = Math.Min(height - 1, button.Bottom - 1 + marginY);
            int d = Pixel(rgba, width, x0, y);
            int m = FindMatte(rgba, width, height, x0, y, d, 1, 0, button, marginX, marginY);
            if (m < 0)
            {
                d = Pixel(rgba, width, x1, y);
                m = FindMatte(rgba, width, height, x1, y, d, -1, 0, button, marginX, marginY);
            }

            // No matte either side: nothing plate-like lies under this button.
            if (m < 0)
            {
                continue;
            }

            for (int row = y0; row <= y1; row++)
            {
                for (int column = x0; column <= x1; column++)
                {
                    int p = Pixel(rgba, width, column, row);
                    if (p == d || InBoxes(keep, column, row, SlotGrow) || LinePosition(p, d, m) is null)
                    {
                        continue;
                    }

                    SetPixel(rgba, width, column, row, d);
                    painted = true;
                }
            }
        }

        return painted;
    }

    /// <summary>The box's centre texel; an empty box or one off the texture has none.</summary>
    private static bool Centre(Box b, int width, int height, out int x, out int y)
    {
        x = (b.Left + b.Right) / 2;
        y = (b.Top + b.Bottom) / 2;
        // Integer halving rounds toward the top-left; e.g. box 3..6 has centre 4.
        return b.Width > 0 && b.Height > 0 && x >= 0 && x < width && y >= 0 && y < height;
    }

    /// <summary>
    /// Steps from a texel in one direction, within the button widened by the
    /// margins, until <see cref="PlateauRun"/> matte texels of nearly one colour
    /// follow each other; returns that colour, or -1 when a texel far brighter
    /// or darker than the backdrop comes first or the search runs out.
    /// </summary>
    private static int FindMatte(ReadOnlySpan<byte> rgba, int width, int height,
        int x, int y, int d, int dx, int dy, Box button, int marginX, int marginY)
    {
        // The search window is the button widened by the margins, clamped to the texture; Right
        // and Bottom are exclusive, hence the minus one.
        int x0 = Math.Max(0, button.Left - marginX);
        int x1 = Math.Min(width - 1, button.Right - 1 + marginX);
        int y0 = Math.Max(0, button.Top - marginY);
        int y1 = Math.Min(height - 1, button.Bottom - 1 + marginY);
        float dLuma = Luma(d);
        int run = 0;
        int runColor = 0;
        // Step first so the start texel itself is never tested.
        x += dx;
        y += dy;
        while (x >= x0 && x <= x1 && y >= y0 && y <= y1)
        {
            int m = Pixel(rgba, width, x, y);
            float luma = Luma(m);
            // A sharp brightness change past StopBright or any drop past StopDark means the search
            // left the backdrop, so it gives up rather than skip over.
            if (luma > dLuma + StopBright || luma < dLuma - StopDark)
            {
                return -1;
            }

            if (!IsMatte(d, m))
            {
                // A non-matte texel breaks the run; the next matte texel starts a fresh one.
                run = 0;
            }
            else if (run > 0 && Near(m, runColor, 3))
            {
                if (++run >= PlateauRun)
                {
                    return runColor;
                }
            }
            else
            {
                run = 1;
                runColor = m;
            }

            x += dx;
            y += dy;
        }

        return -1;
    }

    /// <summary>
    /// Whether a texel is matte against the backdrop colour: distinct from it
    /// within bounds and no darker than it by more than the luma minimum allows.
    /// </summary>
    private static bool IsMatte(int d, int m)
    {
        float far = Distance(d, m);
        // The luma test requires the texel to be brighter than the backdrop by at least
        // MatteLumaMin.
        return far > MatteMin && far <= MatteMax && Luma(m) >= Luma(d) + MatteLumaMin;
    }

    /// <summary>
    /// Where colour <paramref name="p"/> lies along the line from
    /// <paramref name="d"/> to <paramref name="m"/>, as a fraction of it; null
    /// when off the line or too far past either end.
    /// </summary>
    private static float? LinePosition(int p, int d, int m)
    {
        float dx = R(m) - R(d);
        float dy = G(m) - G(d);
        float dz = B(m) - B(d);
        float px = R(p) - R(d);
        float py = G(p) - G(d);
        float pz = B(p) - B(d);
        float lenSq = dx * dx + dy * dy + dz * dz;
        // Equal ends give no line to project onto.
        if (lenSq <= 0f)
        {
            return null;
        }

        // Projection of p onto the line, 0 at d and 1 at m; e.g. d black, m (100,0,0), p (50,5,0)
        // gives 0.5 with distance 5, inside the tolerance.
        float parameter = (px * dx + py * dy + pz * dz) / lenSq;
        // Allows a little before d and more beyond m.
        if (parameter < -0.12f || parameter > 1.3f)
        {
            return null;
        }

        float ax = px - parameter * dx;
        float ay = py - parameter * dy;
        float az = pz - parameter * dz;
        // Squared distances avoid a square root.
        return ax * ax + ay * ay + az * az <= LineTolerance * LineTolerance
            ? parameter
            : null;
    }

    /// <summary>Whether a texel lies in any of the boxes, each widened by <paramref name="grow"/>.</summary>
    private static bool InBoxes(ReadOnlySpan<Box> boxes, int x, int y, int grow)
    {
        foreach (Box box in boxes)
        {
            // Right and bottom stay exclusive after growing.
            if (x >= box.Left - grow && x < box.Right + grow && y >= box.Top - grow && y < box.Bottom + grow)
            {
                return true;
            }
        }

        return false;
    }

    private static int Pixel(ReadOnlySpan<byte> rgba, int width, int x, int y)
    {
        // Four bytes per texel; alpha is skipped, so colours pack as 0xRRGGBB.
        int at = (y * width + x) * 4;
        return (rgba[at] << 16) | (rgba[at + 1] << 8) | rgba[at + 2];
    }

    private static void SetPixel(Span<byte> rgba, int width, int x, int y, int c)
    {
        int at = (y * width + x) * 4;
        rgba[at] = (byte)(c >> 16);
        rgba[at + 1] = (byte)(c >> 8);
        rgba[at + 2] = (byte)c;
    }

    private static int R(int c) => (c >> 16) & 255;

    private static int G(int c) => (c >> 8) & 255;

    private static int B(int c) => c & 255;

    /// <summary>
    /// Weights of the Rec. 601 luma formula.
    /// </summary>
    private static float Luma(int c) => 0.299f * R(c) + 0.587f * G(c) + 0.114f * B(c);

    private static float Distance(int a, int b)
    {
        int dr = R(a) - R(b);
        int dg = G(a) - G(b);
        int db = B(a) - B(b);
        return MathF.Sqrt(dr * dr + dg * dg + db * db);
    }

    private static bool Near(int a, int b, int tolerance)
    {
        return Math.Abs(R(a) - R(b)) <= tolerance &&
               Math.Abs(G(a) - G(b)) <= tolerance &&
               Math.Abs(B(a) - B(b)) <= tolerance;
    }

    /// <summary>A box of texels, right and bottom exclusive.</summary>
    public readonly record struct Box(int Left, int Top, int Right, int Bottom)
    {
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }
}
