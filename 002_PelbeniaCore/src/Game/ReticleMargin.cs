namespace Pelbenia.Core.Game;

/// <summary>
/// Where the cursor reticle is allowed: an inset off a frame's edges, scaled by HudScale, and the
/// screen's top and bottom walls the reticle's centre must keep within.
/// </summary>
public static class ReticleMargin
{
    /// <summary>The margin off a frame's edges, before HudScale.</summary>
    public const float Inset = 32.0f;

    /// <summary>
    /// The bounds are inclusive, so a point exactly inset from an edge is inside. A frame narrower
    /// than twice the inset contains no point.
    /// </summary>
    public static bool Contains(float x, float y, ScreenRect frame, float inset) =>
        x >= frame.X + inset
        && x <= frame.Right - inset
        && y >= frame.Y + inset
        && y <= frame.Bottom - inset;

    /// <summary>Whether the hover reticle is allowed: inside the frame's margin, or anywhere without a frame.</summary>
    public static bool AllowsHoverReticle(float x, float y, ScreenRect? frame, float hudScale) => frame switch
    {
        { } f => Contains(x, y, f, Inset * hudScale),
        _ => true,
    };

    /// <summary>The inset scale: 1 for TSL outside Pelbenia's view, else HudScale.</summary>
    public static float InsetScale(GameKind game, float hudScale, bool pelbeniaView) =>
        !pelbeniaView && game == GameKind.TSL ? 1f : hudScale;

    /// <summary>Whether the reticle of <paramref name="size"/> centred at <paramref name="y"/> crosses the bottom wall.</summary>
    public static bool OffBottom(float y, float size, float screenBottom) =>
        y + size / 2 > screenBottom;

    /// <summary>Whether the reticle of <paramref name="size"/> centred at <paramref name="y"/> crosses the top wall.</summary>
    public static bool OffTop(float y, float size, float screenTop) =>
        y - size / 2 < screenTop;

    /// <summary>
    /// Pelbenia's hover reticle: refused past the top or bottom wall; with a frame, allowed only
    /// within the frame's horizontal margin.
    /// </summary>
    public static bool AllowsPelbeniaHoverReticle(float x, float y, ScreenRect? frame, float hudScale,
        float size, float screenTop, float screenBottom) =>
        !OffTop(y, size, screenTop)
        && !OffBottom(y, size, screenBottom)
        && (frame is not { } f
            || x >= f.X + Inset * hudScale && x <= f.Right - Inset * hudScale);
}
