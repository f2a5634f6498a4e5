using System.Globalization;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// STUNT GHOSTS: an actor that reads as a translucent ghost. It is data driven
/// off the <c>brotorghosts</c> side table keyed by appearance label, and opt
/// in: a body with no entry keeps its surface.
/// </summary>
public static class GhostLook
{
    /// <summary>The built-in ghost appearance.</summary>
    public const string AppearanceLabel = "Unique_Sith_Ghost";

    /// <summary>The side table: appearance keyed, one haze column.</summary>
    public const string TableName = "brotorghosts";

    /// <summary>
    /// The first of the <c>ShieldProgFX</c> range a body swaps wholesale under
    /// ghosting.
    /// </summary>
    public const int FirstShieldProgFx = 1413;

    /// <summary>Inclusive.</summary>
    public const int LastShieldProgFx = 1421;

    /// <summary>
    /// Whether this actor ghosts, and the haze to apply: the last matching
    /// <c>brotorghosts</c> row's, else zero for the built-in ghost appearance,
    /// else none.
    /// </summary>
    public static float? Haze(TwoDATable appearance, TwoDATable? ghosts, int row)
    {
        // An out-of-range row or a missing or empty label means no ghost.
        var label = row >= 0 && row < appearance.RowCount ? appearance.GetString(row, "label") : null;
        if (label is not { Length: > 0 })
        {
            return null;
        }

        if (ghosts is not null && ghosts.ColumnIndex("appearance") >= 0)
        {
            // Searches from the last row, so a later row for the same label overrides earlier
            // ones.
            for (var i = ghosts.RowCount - 1; i >= 0; i--)
            {
                if (string.Equals(ghosts.GetString(i, "appearance"), label, StringComparison.OrdinalIgnoreCase))
                {
                    // A matching row always ghosts: unreadable haze gives 0 and readable haze is
                    // clamped to 0..1.
                    return float.TryParse(
                        ghosts.GetString(i, "haze"), NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var hazeValue)
                            ? Math.Clamp(hazeValue, 0f, 1f)
                            : 0f;
                }
            }
        }

        // The built-in appearance is reached only when the table lacks a match, so a table row can
        // set its haze.
        if (string.Equals(label, AppearanceLabel, StringComparison.OrdinalIgnoreCase))
        {
            return 0f;
        }

        return null;
    }

    /// <summary>The chrome family range a body swaps wholesale under ghosting.</summary>
    public static bool ReplacesVisual(int progFxDuration) =>
        progFxDuration is >= FirstShieldProgFx and <= LastShieldProgFx;

    /// <summary>Whether ghosting is on at all.</summary>
    public static bool Enabled { get; set; } = true;
}
