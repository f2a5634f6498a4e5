namespace Pelbenia.Core.Ui;

/// <summary>
/// The resolution factor the UI drawing primitives scale themselves by.
/// </summary>
/// <remarks>
///   <para>
///   <b>Every drawing primitive is authored at a 1920x1080 reference.</b> The preset factor is
///   the smaller of the width and height ratios to that reference, so on a 16:9 window
///   everything matches the reference exactly.
///   </para>
///   <para>
///   A settings percent multiplies the preset factor, clamped between <c>MinPercent</c> and
///   <c>MaxPercent</c>, so no settings value can collapse a panel to zero.
///   </para>
/// </remarks>
public static class UiScale
{
    /// <summary>The authoring resolution, in reference pixels.</summary>
    public const float ReferenceWidth = 1920f;
    /// <summary>The authoring resolution, in reference pixels.</summary>
    public const float ReferenceHeight = 1080f;

    /// <summary>
    /// The floor for a scale percent, so a settings value can never scale a panel to zero.
    /// </summary>
    public const int MinPercent = 80;
    /// <summary>
    /// The ceiling for a scale percent.
    /// </summary>
    public const int MaxPercent = 150;
    /// <summary>The neutral scale percent — 100, i.e. the reference sizes.</summary>
    public const int DefaultPercent = 100;

    /// <summary>
    /// On a window SMALLER than the reference (<c>min(w/1920,h/1080) &lt; 1</c>) the shortfall
    /// of the preset factor is scaled by <see cref="SmallWindowShrink"/> instead of using the
    /// raw ratio, so panels shrink less than the window does.
    /// </summary>
    public const float SmallWindowShrink = 0.6f;

    /// <summary>
    /// The default safe-area inset as a fraction of the real surface height, applied on each side.
    /// </summary>
    public const float DefaultInset = 0.03f;

    /// <summary>
    /// The preset factor for a surface <paramref name="width"/> by <paramref name="height"/>:
    /// <c>min(width/1920, height/1080)</c>, with its shortfall below 1 scaled by
    /// <see cref="SmallWindowShrink"/> on a window smaller than the reference; <c>0</c> for a
    /// degenerate surface.
    /// </summary>
    public static float Preset(float width, float height)
    {
        // A zero or negative size yields 0 rather than a division result, so every scale derived
        // from it is also 0.
        if (width <= 0f || height <= 0f)
            return 0f;
        // Taking the smaller ratio keeps a panel inside both axes; a 2560x1080 window scales by 1,
        // not 1.33.
        var preset = MathF.Min(width / ReferenceWidth, height / ReferenceHeight);
        // Below the reference only 60% of the shortfall applies: a 960x540 window gives a raw
        // ratio of 0.5, and 1 - 0.5 * 0.6 = 0.7. Above the reference the raw ratio is kept, so
        // 3840x2160 gives 2.
        return preset < 1f ? 1f - (1f - preset) * SmallWindowShrink : preset;
    }

    /// <summary>
    /// The unclamped scale of one widget kind at a surface: the preset factor times the
    /// settings percent clamped into range. <c>0</c> for a degenerate surface.
    /// </summary>
    public static float Factor(float width, float height, int percent = DefaultPercent) =>
        Preset(width, height) * Math.Clamp(percent, MinPercent, MaxPercent) / 100f;

    /// <summary>
    /// <see cref="Factor"/> shrunk so the widget's reference width and height each fit the
    /// surface.
    /// </summary>
    public static float FitFactor(float width, float height, int percent,
                                  float needWidth, float needHeight)
    {
        var scale = Factor(width, height, percent);
        // A non-positive need means that axis sets no limit. Fitting can push the result below the
        // percent floor: a 1000-wide need on an 800-wide surface caps the scale at 0.8.
        if (needWidth > 0f) scale = MathF.Min(scale, width / needWidth);
        if (needHeight > 0f) scale = MathF.Min(scale, height / needHeight);
        return scale;
    }

    /// <summary>
    /// A minimum-line thickness: at least 1 whole pixel, so a small surface cannot blur a
    /// frame, divider, tick, crosshair or outline away; <c>0</c> when
    /// <paramref name="referencePixels"/> is not positive.
    /// </summary>
    public static int Stroke(float referencePixels, float scale)
    {
        if (referencePixels <= 0f) return 0;
        // Positive reference sizes never round to 0 here; 1 reference pixel at scale 0.3 still
        // draws 1 pixel.
        return Math.Max(1, (int)MathF.Round(referencePixels * scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Snap a scaled size to whole pixels, rounding halves away from zero.
    /// </summary>
    public static float Snap(float referencePixels, float scale) =>
        MathF.Round(referencePixels * scale, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The full-window centred "safe area" the panels lay out inside: the surface, optionally
    /// clamped horizontally to a <paramref name="maxAspect"/> frame, then inset on each side by
    /// <paramref name="inset"/> of the REAL surface height. The horizontal offset of the clamped
    /// frame is floored so the safe area centres with no half-pixel.
    /// </summary>
    public static UiRect SafeArea(float width, float height,
                                  float inset = DefaultInset, float? maxAspect = null)
    {
        if (width <= 0f || height <= 0f)
            return new UiRect(0f, 0f, 0f, 0f);

        var safeWidth = width;
        // The frame is narrowed only when the surface is wider than the aspect allows; a missing
        // or non-positive aspect keeps the full width.
        if (maxAspect is { } aspect && aspect > 0f && width > height * aspect)
            safeWidth = MathF.Round(height * aspect);

        // Flooring keeps the left edge whole: (2560 - 1920) / 2 = 320 is unchanged, and an odd
        // leftover of 7 gives 3.
        var left = MathF.Floor((width - safeWidth) / 2f);
        // The margin comes from the full height on both axes, so insets match on all sides. A
        // negative inset counts as 0. At 1080 high the default gives round(32.4) = 32.
        var margin = MathF.Round(height * Math.Max(0f, inset));
        // Widths clamp at 0, so an inset of 0.5 or more yields an empty rectangle, never a
        // negative one.
        return new UiRect(
            left + margin,
            margin,
            Math.Max(0f, safeWidth - 2f * margin),
            Math.Max(0f, height - 2f * margin));
    }
}
