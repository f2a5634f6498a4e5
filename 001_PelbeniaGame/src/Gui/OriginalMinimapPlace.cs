using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Where the minimap sits: sized from the pad design's view when there is one, else from the pc panel's,
/// and hugged to the top-right safe-area margin with a small per-game column offset.
/// </summary>
internal static class OriginalMinimapPlace
{
    /// <summary>The tags that make up the minimap, in placement order.</summary>
    public static readonly string[] Tags = ["LBL_MAPBORDER", "LBL_MAPVIEW", "BTN_MINIMAP", "LBL_MAP", "LBL_ARROW"];

    /// <summary>
    /// The pad design's map view, grown inside its border so it matches the pc panel's view on the same
    /// screen height, together with the scale it was grown by.
    /// </summary>
    public static (GuiRect, float)? PadView(GuiFile pad, GuiFile pc)
    {
        // A zero-width pad view is rejected since its width divides the scale.
        if (pad.Find("LBL_MAPVIEW") is not { Extent.Width: > 0 } view || pad.Find("LBL_MAPBORDER") is not { } border ||
            pc.Find("LBL_MAPVIEW") is not { } panel)
        {
            return null;
        }
        // Pc view width is rescaled to the pad screen's height, then divided by the pad view
        // width; e.g. pc view 200 on 600 high, pad 720 high, pad view 160 gives 200*720/600/160 =
        // 1.5.
        float coverScale = (float)(panel.Extent.Width * pad.Root.Extent.Height) / pc.Root.Extent.Height / view.Extent.Width;
        return (Grown(view.Extent, border.Extent, coverScale, resize: true), coverScale);
    }

    /// <summary>
    /// Scales a rectangle by <paramref name="k"/> about its frame's top-right corner; its size grows only
    /// when <paramref name="resize"/> is set.
    /// </summary>
    public static GuiRect Grown(GuiRect e, GuiRect frame, float k, bool resize)
        => new((int)MathF.Round(frame.Right - (frame.Right - e.Left) * k), (int)MathF.Round(frame.Top + (e.Top - frame.Top) * k),
            resize ? (int)MathF.Round(e.Width * k) : e.Width, resize ? (int)MathF.Round(e.Height * k) : e.Height);

    /// <summary>The map view's rectangle on a window of the given size, in whole pixels.</summary>
    public static Rect2? ViewRect(GuiFile? pad, GuiFile pc, Vector2 window, bool tsl)
    {
        if (window.X <= 0 || window.Y <= 0)
        {
            return null;
        }
        Vector2 size;
        if (pad is not null && PadView(pad, pc) is { } padView)
        {
            GuiRect root = pad.Root.Extent;
            // Uniform fit to the tighter axis, so the layout keeps its aspect on any window.
            float fit = Mathf.Min(window.X / root.Width, window.Y / root.Height);
            size = new Vector2(padView.Item1.Width, padView.Item1.Height) * fit;
        }
        else if (pc.Find("LBL_MAPVIEW") is { } panel)
        {
            GuiRect root = pc.Root.Extent;
            size = new Vector2(panel.Extent.Width, panel.Extent.Height) * Mathf.Min(window.X / root.Width, window.Y / root.Height);
        }
        else
        {
            return null;
        }
        // The column offset is given for a 216-pixel-wide view and scales with the actual width,
        // so at width 108 the non-tsl offset is 3.5 by 5.
        Vector2 column = (tsl ? new Vector2(27, 6) : new Vector2(7, 10)) * (size.X / 216f);
        float margin = OriginalHudGutter.Margin(window);
        return Whole(new Rect2(window.X - margin - column.X - size.X, margin + column.Y, size.X, size.Y));
    }

    /// <summary>
    /// Places the minimap's controls around the view rectangle: the arrow centred at its own size, the
    /// others stretched with the view.
    /// </summary>
    public static void Place(GuiView view, Rect2 viewRect, float scale)
    {
        if (view.Find("LBL_MAPVIEW") is not { } mapView)
        {
            return;
        }
        GuiRect viewExtent = mapView.Definition.Extent;
        // Max guards against a zero-width view in the layout.
        float stretch = viewRect.Size.X / Math.Max(1, viewExtent.Width);
        foreach (string tag in Tags)
        {
            if (view.Find(tag) is not { } node)
            {
                continue;
            }
            GuiRect extent = node.Definition.Extent;
            Rect2 rect;
            // The view itself takes the given rectangle exactly so the others line up to it.
            if (ReferenceEquals(node, mapView))
            {
                rect = viewRect;
            }
            else if (tag == "LBL_ARROW")
            {
                // The arrow follows the passed scale, not the view's stretch, so it keeps its own
                // size whatever the view grows to.
                Vector2 size = new Vector2(extent.Width, extent.Height) * scale;
                rect = Whole(new Rect2(viewRect.GetCenter() - size / 2, size));
            }
            else
            {
                // Other parts keep their layout offset from the view, scaled by the same stretch
                // as the view.
                rect = Whole(new Rect2(viewRect.Position + new Vector2(extent.Left - viewExtent.Left, extent.Top - viewExtent.Top) * stretch,
                    new Vector2(extent.Width, extent.Height) * stretch));
            }
            view.PlaceOnScreen(node, rect, scale);
        }
    }

    /// <summary>Rounds a rectangle's corners to whole pixels.</summary>
    public static Rect2 Whole(Rect2 r)
    {
        // Both corners are rounded, not position and size, so neighbouring rectangles share edges
        // without gaps.
        Vector2 position = r.Position.Round();
        return new Rect2(position, r.End.Round() - position);
    }
}
