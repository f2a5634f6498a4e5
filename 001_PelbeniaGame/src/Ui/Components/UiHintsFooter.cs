using Godot;
using System;
using System.Collections.Generic;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A band of hints at the bottom of a window. The window's bottom content is laid out again by
/// the band's height, so the band covers nothing.
/// </summary>
public sealed class UiHintsFooter
{
    /// <summary>The band's padding above and below.</summary>
    public const float Padding = 14f;

    /// <summary>The height up to which a child of the window counts as a rule line.</summary>
    private const float RuleHeight = 4f;

    /// <summary>The tolerance when comparing the children's bottom edges with the content's bottom edge.</summary>
    private const float Tolerance = 2f;

    private readonly Control _box;
    private readonly UiPromptBar _bar;
    private readonly float _height;
    private readonly float _contentBottom;
    private readonly List<(Control Node, float Top, float Bottom, bool Move)> _parts = [];

    /// <summary>The height of the band for the window's hints.</summary>
    public static float Band(UiPromptBar bar)
        => (bar == null ? 0f : MathF.Ceiling(bar.GetCombinedMinimumSize().Y)) + Padding * 2f;

    /// <summary>
    /// Like Band, but no more than fullBand.
    /// </summary>
    public static float Band(UiPromptBar bar, float fullBand) => MathF.Min(Band(bar), fullBand);

    private UiHintsFooter(Control window, Control box, UiPromptBar bar, float contentBottom)
    {
        _box = box;
        _bar = bar;
        // The window height is read once from its offsets; later resizes of the window are not
        // picked up.
        _height = window.OffsetBottom - window.OffsetTop;
        _contentBottom = contentBottom;
    }

    /// <summary>The band's current height.</summary>
    public float Height { get; private set; }

    /// <summary>How far the content's bottom edge is moved from its place in the scene.</summary>
    public float Grow { get; private set; }

    /// <summary>The content's bottom edge after the layout, in window coordinates.</summary>
    public float ContentBottom => _contentBottom + Grow;

    /// <summary>Raised after every new layout of the content.</summary>
    public event Action Laid;

    /// <summary>
    /// Adds the hints to a window. The window's children that are anchored to the top and reach
    /// the content's bottom edge are laid out again; own leaves children out of the layout, and
    /// move shifts them whole.
    /// </summary>
    public static UiHintsFooter Attach(Control window, Control box, UiPromptBar bar,
        Control[] move = null, Control[] own = null)
    {
        // Content bottom is the lowest bottom among top-anchored children other than the hint box;
        // with none it stays 0.
        float contentBottom = 0f;
        for (int i = 0; i < window.GetChildCount(); i++)
        {
            if (window.GetChild(i) is Control child && child != box && FromTop(child))
            {
                contentBottom = MathF.Max(contentBottom, child.OffsetBottom);
            }
        }

        UiHintsFooter footer = new(window, box, bar, contentBottom);
        for (int i = 0; i < window.GetChildCount(); i++)
        {
            // Only children reaching within Tolerance of the content bottom are laid out; higher
            // ones keep their place.
            if (window.GetChild(i) is not Control child || child == box || !FromTop(child)
                || child.OffsetBottom < contentBottom - Tolerance)
            {
                continue;
            }
            if (own != null && Array.IndexOf(own, child) >= 0)
            {
                continue;
            }

            // Rule lines and the children listed in move shift whole; the rest stretch at their
            // bottom edge.
            bool shiftsWhole = child.OffsetBottom - child.OffsetTop <= RuleHeight
                              || move != null && Array.IndexOf(move, child) >= 0;
            // Original offsets are kept so every Lay starts from scene positions and shifts never
            // add up.
            footer._parts.Add((child, child.OffsetTop, child.OffsetBottom, shiftsWhole));
        }

        // The bar's size can change with its hints, so the layout is redone each time.
        bar.MinimumSizeChanged += footer.Lay;
        footer.Lay();
        return footer;
    }

    private static bool FromTop(Control c) => c.AnchorTop == 0f && c.AnchorBottom == 0f;

    private void Lay()
    {
        // The band is capped by the space under the content, so Grow is never positive: content
        // only shrinks or moves up, never past the window bottom.
        float height = Band(_bar, _height - _contentBottom);
        Height = height;
        // Example: height 400, content bottom 380, band 50 gives Height 20 when capped; uncapped
        // band 30 gives Grow -10.
        Grow = _height - _contentBottom - height;
        foreach ((Control node, float top, float bottom, bool move) in _parts)
        {
            node.OffsetTop = move ? top + Grow : top;
            node.OffsetBottom = bottom + Grow;
        }

        // The hint box fills the band at the window bottom.
        _box.OffsetTop = _height - height;
        _box.OffsetBottom = _height;
        Laid?.Invoke();
    }
}
