using System;

namespace Pelbenia.Core.Game;

/// <summary>The 32px hover margin inside a covering UI panel: over such a panel the hover
/// reticle draws only within the panel shrunk by the margin.</summary>
public static class ReticleMargin
{
    /// <summary>
    /// In unscaled pixels; callers multiply by the HUD scale.
    /// </summary>
    public const float Inset = 32;

    /// <summary>
    /// Edges are inclusive, and an inset larger than half the frame leaves no point inside.
    /// </summary>
    public static bool Contains(float x, float y, ScreenRect frame, float inset) =>
        x >= frame.X + inset && x <= frame.Right - inset &&
        y >= frame.Y + inset && y <= frame.Bottom - inset;

    /// <summary>Whether the hover reticle draws at a point: the whole screen when nothing covers
    /// it, else only inside the covering panel shrunk by <see cref="Inset"/>, scaled with the
    /// HUD.</summary>
    public static bool AllowsHoverReticle(float x, float y, ScreenRect? frame, float hudScale) =>
        frame is { } f ? Contains(x, y, f, Inset * hudScale) : true;

    /// <summary>The scale the inset takes: the HUD scale, except 1 in TSL outside the Pelbenia
    /// view.</summary>
    public static float InsetScale(GameKind game, float hudScale, bool pelbeniaView) =>
        pelbeniaView || game != GameKind.TSL ? hudScale : 1f;

    /// <summary>Half of the reticle has left the screen below the point.</summary>
    public static bool OffBottom(float y, float size, float screenBottom) => y + size / 2 > screenBottom;

    /// <summary>
    /// A 32px reticle at y = 10 with the screen top at 0 reaches -6, so it is off the top.
    /// </summary>
    public static bool OffTop(float y, float size, float screenTop) => y - size / 2 < screenTop;

    /// <summary>The Pelbenia-view hover reticle's full test: it hides off the top or bottom of the
    /// screen, and over a covering panel only the panel's sides are narrowed by the margin. A
    /// missing frame keeps the reticle.</summary>
    public static bool AllowsPelbeniaHoverReticle(float x, float y, ScreenRect? frame, float hudScale,
        float size, float screenTop, float screenBottom) =>
        !OffTop(y, size, screenTop) && !OffBottom(y, size, screenBottom) &&
        (frame is not { } f || (x >= f.X + Inset * hudScale && x <= f.Right - Inset * hudScale));
}
