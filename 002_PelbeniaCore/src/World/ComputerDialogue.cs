using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The terminal dialog's backdrop: the <c>comptypes.2da</c> row's
/// <c>ComputerBackground</c>, the 800x600 gui widget it places, and the security-camera
/// feed's transient video effect.
/// </summary>
public static class ComputerDialogue
{
    /// <summary>The conversation type of a computer dialog.</summary>
    public const int ConversationType = 1;

    /// <summary>The stringref the dialog returns to.</summary>
    public const int ReturnStrRef = 48226;

    /// <summary>The video effect a feed's <c>-1</c> maps to.</summary>
    public const int SecurityCameraEffect = 0;

    /// <summary>
    /// The row's <c>ComputerBackground</c>, out-of-table types falling back to row 0, or
    /// <c>null</c> when the table is missing or empty or the value is empty.
    /// </summary>
    public static string? Background(TwoDATable? table, int computerType)
    {
        if (table == null || table.RowCount == 0) return null;
        // Out-of-range types use row 0 instead of failing; RowCount is known to be positive here.
        int row = (computerType >= 0 && computerType < table.RowCount) ? computerType : 0;
        string? background = table.GetString(row, "ComputerBackground");
        // An empty cell is reported as null, the same result as a missing table.
        return string.IsNullOrEmpty(background) ? null : background;
    }

    /// <summary>
    /// The 800x600 gui widget the backdrop is laid over, out-of-table types clamped to 0
    /// when the table has rows.
    /// </summary>
    public static string BackdropName(int computerType, int rows)
    {
        // The clamp applies only when rows > 0; with no table (rows 0) any computerType passes
        // through unchanged, so -3 gives "800x600comp-3".
        int t = (rows > 0 && (computerType < 0 || computerType >= rows)) ? 0 : computerType;
        return "800x600comp" + t.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The sized dialog's scale (the <c>min</c> of the width and height ratios against its 800x600) and the centred terminal picture rect and 640x480 detail rect within the width x height window.</summary>
    public static (float Scale, (float X, float Y, float W, float H) Terminal, (float X, float Y, float W, float H) Detail) Placement(float width, float height)
    {
        // The smaller ratio keeps the 4:3 picture inside the window; for 1600x900, 1600/800 = 2
        // and 900/600 = 1.5, so scale is 1.5.
        float scale = MathF.Min(width / 800f, height / 600f);
        float picW = 800f * scale, picH = 600f * scale;
        float detailW = 640f * scale, detailH = 480f * scale;
        // Both rects are centred on the window; at scale 1.5 in 1600x900 the terminal is 1200x900
        // at (200, 0) and the detail is 960x720 at (320, 90).
        return (scale,
            ((width - picW) / 2f, (height - picH) / 2f, picW, picH),
            ((width - detailW) / 2f, (height - detailH) / 2f, detailW, detailH));
    }

    /// <summary>
    /// <see cref="Background(TwoDATable?, int)"/> above the data's <c>comptypes</c>, or <c>null</c>
    /// when it is absent.
    /// </summary>
    public static string? Background(GameData data, int computerType) => Background(CompTypes(data), computerType);

    /// <summary><see cref="BackdropName(int, int)"/> above the data's <c>comptypes</c> row count (0 when absent).</summary>
    public static string BackdropName(GameData data, int computerType) => BackdropName(computerType, CompTypes(data)?.RowCount ?? 0);

    private static TwoDATable? CompTypes(GameData data)
    {
        try
        {
            // Only missing-file, missing-key and bad-data errors become null; any other exception
            // still propagates to the caller.
            return data.Get2DA("comptypes");
        }
        catch (Exception ex) when (ex is FileNotFoundException || ex is KeyNotFoundException || ex is InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// A feed's <c>ConvVidEffect</c> as a transient video effect to play for its line
    /// (-1 maps to <see cref="SecurityCameraEffect"/>), or <c>null</c> for -2.
    /// </summary>
    public static int? FeedVideoEffect(int camVidEffect) => camVidEffect switch
    {
        -2 => null,                 // no effect set
        -1 => SecurityCameraEffect,
        _ => camVidEffect,
    };
}
