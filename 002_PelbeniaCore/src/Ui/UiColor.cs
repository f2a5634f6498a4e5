using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbenia.Core.Ui;

/// <summary>An RGBA colour; channels 0..1.</summary>
/// <remarks>
///   UI-layer values (fills, borders, text colours), read from and written to JSON as
///   <c>#rrggbb</c> or <c>#rrggbbaa</c> text.
/// </remarks>
[JsonConverter(typeof(UiColorJsonConverter))]
public readonly record struct UiColor(float R, float G, float B, float A = 1f)
{
    /// <summary>Parse <c>#rrggbb</c> or <c>#rrggbbaa</c> (the '#' optional).</summary>
    /// <exception cref="FormatException">The text is not a valid colour.</exception>
    public static UiColor Parse(string text)
    {
        var hex = text.Trim().TrimStart('#');
        // Only 6 or 8 digits pass; 3-digit shorthand and text that is not hex both throw.
        if (hex.Length is not (6 or 8)
            || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw new FormatException($"'{text}' is not a #rrggbb or #rrggbbaa colour.");
        // Six digits gain an opaque alpha byte, so both forms decode with the same shifts.
        if (hex.Length == 6)
            value = (value << 8) | 0xFFu;
        return new UiColor(
            ((value >> 24) & 0xFFu) / 255f,
            ((value >> 16) & 0xFFu) / 255f,
            ((value >> 8) & 0xFFu) / 255f,
            (value & 0xFFu) / 255f);
    }

    /// <summary>The same colour at a given alpha.</summary>
    public UiColor WithAlpha(float alpha) => this with { A = alpha };

    /// <summary><c>#rrggbb</c>, or <c>#rrggbbaa</c> when not fully opaque.</summary>
    public override string ToString()
    {
        // Out-of-range channels are clamped before conversion, so the text always holds two digits
        // per channel.
        int Byte(float c) => (int)MathF.Round(Math.Clamp(c, 0f, 1f) * 255f);
        var rgb = $"#{Byte(R):x2}{Byte(G):x2}{Byte(B):x2}";
        // Only alpha at or above 1 drops the alpha pair, so an opaque colour writes back as six
        // digits and parses to the same value.
        return A >= 1f ? rgb : rgb + $"{Byte(A):x2}";
    }
}

/// <summary>System.Text.Json adapter for UiColor — a colour is its "#rrggbb[aa]" text.</summary>
internal sealed class UiColorJsonConverter : JsonConverter<UiColor>
{
    public override UiColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("A colour is a \"#rrggbb\" or \"#rrggbbaa\" string.");
        // Format errors are rethrown as JsonException so the serializer reports a bad colour like
        // any other invalid JSON value.
        try { return UiColor.Parse(reader.GetString()!); }
        catch (FormatException e) { throw new JsonException(e.Message, e); }
    }

    public override void Write(Utf8JsonWriter writer, UiColor value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
