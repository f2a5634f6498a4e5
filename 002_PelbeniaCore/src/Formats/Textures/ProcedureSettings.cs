using System.Globalization;
using System.Text;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>
/// The TXI procedure block's effect parameters for water and arturo procedural textures.
/// </summary>
public sealed record ProcedureSettings(
    bool Water,          // arturo otherwise — selects waterwidth/arturowidth and waterheight/arturoheight
    int Distort,
    int DistortAngle,
    float Amplitude,     // distortionamplitude
    float Speed,
    int GridWidth,
    int GridHeight,
    float ForceCycleSpeed,
    float AngleCycleSpeed)
{
    /// <summary>
    /// The effect parameters, or null when the block is absent/not procedural.
    /// Keys read after the <c>proceduretype</c> line; a missing or unparsable key takes
    /// its default. Grid sizes are at least 2.
    /// </summary>
    public static ProcedureSettings? From(TxiFile? txi)
    {
        var procedure = txi?.GetString("proceduretype")?.ToLowerInvariant();
        // The null-forgiving txi is sound because a non-null procedure implies txi was non-null.
        if (procedure is not ("water" or "arturo") || txi!.Lines.Count == 0)
        {
            return null;
        }

        // Re-read rather than reusing the lowered value; both tests ignore case and give the same
        // answer.
        bool water = txi.GetString("proceduretype")!.Equals("water", StringComparison.OrdinalIgnoreCase);
        // Only keys after the proceduretype line count, so the same names placed earlier in the
        // file are ignored.
        var keys = txi.ValuesAfter("proceduretype");

        float F(string key, float fallback) =>
            keys.TryGetValue(key, out var value)
            && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : fallback;

        // An optional sign, then the longest leading digit run; no digits falls back to the default.
        int I(string key, int fallback) =>
            keys.TryGetValue(key, out var value) && LeadingInt(value) is { } parsed
                ? parsed
                : fallback;

        return new ProcedureSettings(
            Water: water,
            Distort: I("distort", 0),
            DistortAngle: I("distortangle", 1),
            Amplitude: F("distortionamplitude", 5f),
            Speed: F("speed", 1f),
            GridWidth: Math.Max(2, water ? I("waterwidth", 31) : I("arturowidth", 15)),
            GridHeight: Math.Max(2, water ? I("waterheight", 31) : I("arturoheight", 15)),
            ForceCycleSpeed: F("forcecyclespeed", 57.2958f),
            AngleCycleSpeed: F("anglecyclespeed", 2.8648f));
    }

    /// <summary>Optional '+'/'-', then the longest leading digit prefix, parsed as an int
    /// (no digits or out of range -> null).</summary>
    internal static int? LeadingInt(string value)
    {
        int index = 0;
        // Only one sign is consumed, so "--5" has no digit run and returns null.
        if (index < value.Length && (value[index] == '+' || value[index] == '-'))
        {
            index++;
        }

        int digitsStart = index;
        while (index < value.Length && char.IsAsciiDigit(value[index]))
        {
            index++;
        }

        // Example: "-12px" parses "-12"; "99999999999" overflows int and returns null, so the
        // caller's default applies.
        return index > digitsStart && int.TryParse(value[..index], out var parsed)
            ? parsed
            : null;
    }
}
