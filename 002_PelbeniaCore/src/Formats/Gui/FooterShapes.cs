namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// Shapes drawn behind a menu footer's untextured buttons: each button in the
/// footer band is clipped to the band and kept clear of its neighbours.
/// </summary>
public static class FooterShapes
{
    /// <summary>Gap kept between a shape and the band's edges and other controls.</summary>
    public const int Gap = 2;

    /// <summary>Whether a control takes a footer shape: a button or check box without border textures.</summary>
    public static bool TakesShape(GuiControl control)
    {
        return control.Type is GuiControlType.Button or GuiControlType.CheckBox &&
               control.Border is not { HasTextures: true };
    }

    /// <summary>A border dimension clipped to half the shape's shorter side, and at least 1.</summary>
    public static int Dimension(GuiRect shape, int dimension)
    {
        return Math.Max(1, Math.Min(dimension, Math.Min(shape.Width, shape.Height) / 2));
    }

    /// <summary>The shape of each button, in the order given.</summary>
    /// <returns>
    /// For a button whose centre lies in the band, its rect clipped to the band,
    /// split from the band's other buttons it overlaps and kept clear of the
    /// other controls, when at least 4 wide and high; else the button's own rect.
    /// </returns>
    public static GuiRect[] Layout(IReadOnlyList<GuiRect> buttons, IReadOnlyList<GuiRect> others,
        double bandTop, double bandBottom)
    {
        // Round inward so the gap is at least Gap on both band edges.
        int clipTop = (int)Math.Ceiling(bandTop + Gap);
        int clipBottom = (int)Math.Floor(bandBottom - Gap);
        int count = buttons.Count;
        int[] left = new int[count];
        int[] top = new int[count];
        int[] right = new int[count];
        int[] bottom = new int[count];
        bool[] band = new bool[count];
        for (int i = 0; i < count; i++)
        {
            GuiRect at = buttons[i];
            (left[i], top[i], right[i], bottom[i]) = (at.Left, at.Top, at.Right, at.Bottom);
            double center = at.Top + (at.Height / 2.0);
            // The centre must lie strictly inside the band.
            band[i] = center > bandTop && center < bandBottom;
            if (band[i])
            {
                top[i] = Math.Max(top[i], clipTop);
                bottom[i] = Math.Min(bottom[i], clipBottom);
            }
        }

        // Band buttons that overlap or come within the gap of each other are
        // split at the middle, across the axis where the overlap is thinner.
        for (int i = 0; i < count; i++)
        {
            for (int j = i + 1; j < count; j++)
            {
                if (!band[i] || !band[j])
                {
                    continue;
                }

                int width = Math.Min(right[i], right[j]) - Math.Max(left[i], left[j]);
                int height = Math.Min(bottom[i], bottom[j]) - Math.Max(top[i], top[j]);
                // Pairs whose gap is Gap or more on either axis are already clear.
                if (width <= -Gap || height <= -Gap)
                {
                    continue;
                }

                // Split across the thinner overlap so each side loses as little as possible.
                if (width > height)
                {
                    int first = top[i] <= top[j] ? i : j;
                    int second = first == i ? j : i;
                    double crossing = (bottom[first] + top[second]) / 2.0;
                    // Cutting one unit either side of the crossing leaves a gap of at least 2,
                    // matching Gap.
                    bottom[first] = (int)Math.Floor(crossing - 1);
                    top[second] = (int)Math.Ceiling(crossing + 1);
                }
                else
                {
                    int first = left[i] <= left[j] ? i : j;
                    int second = first == i ? j : i;
                    double crossing = (right[first] + left[second]) / 2.0;
                    right[first] = (int)Math.Floor(crossing - 1);
                    left[second] = (int)Math.Ceiling(crossing + 1);
                }
            }
        }

        // A band button is pulled in from each other control it comes near,
        // on the side that control's centre lies on.
        for (int i = 0; i < count; i++)
        {
            if (!band[i])
            {
                continue;
            }

            foreach (GuiRect other in others)
            {
                // Near means overlapping or closer than Gap on both axes.
                bool high = Math.Min(bottom[i], other.Bottom) - Math.Max(top[i], other.Top) > -Gap;
                bool wide = Math.Min(right[i], other.Right) - Math.Max(left[i], other.Left) > -Gap;
                if (!high || !wide)
                {
                    continue;
                }

                // Only one side is pulled in, so a control straddling the middle may still cover
                // part of the shape.
                if (other.Left + (other.Width / 2.0) < ((left[i] + right[i]) / 2.0))
                {
                    left[i] = Math.Max(left[i], other.Right + Gap);
                }
                else
                {
                    right[i] = Math.Min(right[i], other.Left - Gap);
                }
            }
        }

        var shapes = new GuiRect[count];
        for (int i = 0; i < count; i++)
        {
            // A shape squeezed below 4 falls back to the whole button rather than vanish.
            shapes[i] = band[i] && right[i] - left[i] >= 4 && bottom[i] - top[i] >= 4
                ? new GuiRect(left[i], top[i], right[i] - left[i], bottom[i] - top[i])
                : buttons[i];
        }

        return shapes;
    }

    /// <summary>The border a footer shape is drawn with.</summary>
    public static readonly GuiBorder Frame = new("boxline1", "boxline2", "", 2, 6, 0,
        new System.Numerics.Vector3(0.97f, 1f, 0.97f), false);

    /// <summary>The border a highlighted footer shape is drawn with.</summary>
    public static readonly GuiBorder Hilight = new("boxline3", "boxline4", "", 2, 6, 0,
        new System.Numerics.Vector3(0.96f, 1f, 0.96f), false);
}
