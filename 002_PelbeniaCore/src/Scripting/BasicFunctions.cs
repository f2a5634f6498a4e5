using System.Globalization;
using System.Numerics;

namespace Pelbenia.Core.Scripting;

/// <summary>
/// The language and maths engine functions: output, the dice, the RNG, floats, strings, vectors.
/// All are safe: bad arguments clamp or zero rather than throw.
/// </summary>
public static class BasicFunctions
{
    /// <summary>
    /// <paramref name="random"/> is the run's RNG; <paramref name="print"/>, the module log.
    /// <paramref name="forcedRolls"/> is the player's dice ledger: while it holds totals, each dice call
    /// takes the next one in order instead of rolling.
    /// </summary>
    public static EngineFunctionRegistry RegisterBasics(this EngineFunctionRegistry r,
        Random random, Action<string> print, Queue<int>? forcedRolls = null)
    {
        r.Register("PrintString", c =>
        {
            print(c.GetString(0));
            return EngineResult.Void;
        });
        r.Register("PrintInteger", c =>
        {
            print(c.GetInt(0).ToString(CultureInfo.InvariantCulture));
            return EngineResult.Void;
        });
        r.Register("PrintFloat", c =>
        {
            print(FormatFloat(c.GetFloat(0), c.GetInt(1), c.GetInt(2), newline: false));
            return EngineResult.Void;
        });

        r.Register("Random", c => EngineResult.Of(RandomBelow(random, c.GetInt(0))));

        // Each listed side count becomes a script function dN, so adding a size here also adds a
        // script name and must not clash with another registration.
        foreach (int sides in new[] { 2, 3, 4, 6, 8, 10, 12, 20, 100 })
        {
            // Copied per iteration so each lambda holds its own side count.
            int side = sides;
            // A forced total replaces the whole roll, whatever count the script asked for; an
            // empty or null ledger rolls normally.
            r.Register($"d{side}", c => EngineResult.Of(forcedRolls is { Count: > 0 }
                ? forcedRolls.Dequeue()
                : Roll(random, c.GetInt(0), side)));
        }

        // int.MinValue has no positive counterpart, so its negation overflows back to
        // int.MinValue.
        r.Register("abs", c => EngineResult.Of(c.GetInt(0) < 0 ? -c.GetInt(0) : c.GetInt(0)));
        r.Register("fabs", c => EngineResult.Of(MathF.Abs(c.GetFloat(0))));
        r.Register("cos", c => EngineResult.Of(MathF.Cos(Deg(c.GetFloat(0)))));
        r.Register("sin", c => EngineResult.Of(MathF.Sin(Deg(c.GetFloat(0)))));
        r.Register("tan", c => EngineResult.Of(MathF.Tan(Deg(c.GetFloat(0)))));
        // Arguments outside -1..1 give 0 rather than NaN; the result is in degrees.
        r.Register("acos", c => EngineResult.Of(MathF.Abs(c.GetFloat(0)) > 1f ? 0f : Rad(MathF.Acos(c.GetFloat(0)))));
        r.Register("asin", c => EngineResult.Of(MathF.Abs(c.GetFloat(0)) > 1f ? 0f : Rad(MathF.Asin(c.GetFloat(0)))));
        r.Register("atan", c => EngineResult.Of(Rad(MathF.Atan(c.GetFloat(0)))));
        // Zero or negative input gives 0 instead of negative infinity or NaN.
        r.Register("log", c => EngineResult.Of(c.GetFloat(0) > 0f ? MathF.Log(c.GetFloat(0)) : 0f));
        // Zero to a negative power gives 0 instead of infinity.
        r.Register("pow", c => EngineResult.Of(c.GetFloat(0) == 0f && c.GetFloat(1) < 0f ? 0f
            : MathF.Pow(c.GetFloat(0), c.GetFloat(1))));
        r.Register("sqrt", c => EngineResult.Of(c.GetFloat(0) > 0f ? MathF.Sqrt(c.GetFloat(0)) : 0f));

        r.Register("IntToFloat", c => EngineResult.Of((float)c.GetInt(0)));
        // Truncates toward zero: -2.7 becomes -2.
        r.Register("FloatToInt", c => EngineResult.Of((int)c.GetFloat(0)));
        r.Register("IntToString", c => EngineResult.Of(c.GetInt(0).ToString(CultureInfo.InvariantCulture)));
        r.Register("FloatToString", c => EngineResult.Of(FormatFloat(c.GetFloat(0), c.GetInt(1), c.GetInt(2))));
        r.Register("StringToInt", c => EngineResult.Of(ParseLeadingInt(c.GetString(0))));
        r.Register("StringToFloat", c => EngineResult.Of(ParseLeadingFloat(c.GetString(0))));
        // Always eight upper-case hex digits, so -1 gives 0xFFFFFFFF.
        r.Register("IntToHexString", c => EngineResult.Of($"0x{c.GetInt(0):X8}"));
        r.Register("FeetToMeters", c => EngineResult.Of(c.GetFloat(0) * 0.3048f));
        r.Register("YardsToMeters", c => EngineResult.Of(c.GetFloat(0) * 0.9144f));

        r.Register("GetStringLength", c => EngineResult.Of(c.GetString(0).Length));
        r.Register("GetStringUpperCase", c => EngineResult.Of(c.GetString(0).ToUpperInvariant()));
        r.Register("GetStringLowerCase", c => EngineResult.Of(c.GetString(0).ToLowerInvariant()));
        r.Register("GetStringRight", c =>
        {
            string s = c.GetString(0);
            // Clamping keeps the slice in range: a count past the length returns the whole string,
            // a negative one returns "".
            int n = Math.Clamp(c.GetInt(1), 0, s.Length);
            return EngineResult.Of(s[(s.Length - n)..]);
        });
        r.Register("GetStringLeft", c =>
        {
            string s = c.GetString(0);
            return EngineResult.Of(s[..Math.Clamp(c.GetInt(1), 0, s.Length)]);
        });
        r.Register("InsertString", c =>
        {
            string s = c.GetString(0);
            // The position is the third argument, after the text to insert; it is clamped to the
            // ends of the string.
            int at = Math.Clamp(c.GetInt(2), 0, s.Length);
            return EngineResult.Of(s.Insert(at, c.GetString(1)));
        });
        r.Register("GetSubString", c =>
        {
            string s = c.GetString(0);
            int start = c.GetInt(1), count = c.GetInt(2);
            // A start outside the string or a count of zero or less gives ""; a count past the end
            // is cut to the tail.
            return EngineResult.Of(start >= 0 && start < s.Length && count > 0
                ? s.Substring(start, Math.Min(count, s.Length - start)) : "");
        });
        // Ordinal search; -1 when absent, 0 for an empty needle.
        r.Register("FindSubString", c => EngineResult.Of(c.GetString(0).IndexOf(c.GetString(1), StringComparison.Ordinal)));

        r.Register("Vector", c => EngineResult.Of(new Vector3(c.GetFloat(0), c.GetFloat(1), c.GetFloat(2))));
        r.Register("VectorMagnitude", c => EngineResult.Of(c.GetVector(0).Length()));
        r.Register("VectorNormalize", c =>
        {
            var v = c.GetVector(0);
            // Normalizing the zero vector would give NaN components, so it is returned as is.
            return EngineResult.Of(v == Vector3.Zero ? v : Vector3.Normalize(v));
        });
        r.Register("AngleToVector", c =>
        {
            float a = Deg(c.GetFloat(0));
            return EngineResult.Of(new Vector3(MathF.Cos(a), MathF.Sin(a), 0f));
        });
        r.Register("VectorToAngle", c =>
        {
            var v = c.GetVector(0);
            // Atan2 yields -180..180; negative angles are shifted so the result lies in 0..360,
            // e.g. (0,-1) gives 270.
            float a = Rad(MathF.Atan2(v.Y, v.X));
            return EngineResult.Of(a < 0f ? a + 360f : a);
        });
        return r;
    }

    /// <summary>One draw in the C library rand()'s range, 0 to 32767.</summary>
    public static int CrtRand(Random random) => random.Next(32768);

    /// <summary>A draw below abs(<paramref name="n"/>), carrying the sign of <paramref name="n"/>; 0 when <paramref name="n"/> is 0.</summary>
    public static int RandomBelow(Random random, int n)
    {
        if (n == 0) return 0;
        // The long cast keeps Math.Abs from overflowing on int.MinValue; since draws stay below
        // 32768, n of -5 gives 0 to -4.
        int v = (int)(CrtRand(random) % Math.Abs((long)n));
        return n >= 0 ? v : -v;
    }

    /// <summary>The sum of <paramref name="count"/> dice of <paramref name="sides"/> sides, the count at least 1 and kept to a byte.</summary>
    public static int Roll(Random random, int count, int sides)
    {
        // Counts of zero or less roll one die; the mask keeps the low byte, so 256 becomes 0 dice
        // and a total of 0.
        int n = Math.Max(1, count) & 0xFF, total = 0;
        // Modulo bias is accepted: each die is 1..sides from a 0..32767 draw.
        for (int i = 0; i < n; i++) total += CrtRand(random) % sides + 1;
        return total;
    }

    private static float Deg(float degrees) => degrees * float.Pi / 180f;
    private static float Rad(float radians) => radians * 180f / float.Pi;

    /// <summary>
    /// Right-justifies <paramref name="value"/> in <paramref name="width"/> chars (at most 18) with
    /// <paramref name="decimals"/> decimals (0 to 9); <paramref name="newline"/> appends "\n".
    /// </summary>
    public static string FormatFloat(float value, int width, int decimals, bool newline = true)
    {
        // Formatted as double so the "F" digits are not rounded through float's shorter text.
        string text = ((double)value).ToString("F" + Math.Clamp(decimals, 0, 9), CultureInfo.InvariantCulture);
        width = Math.Clamp(width, 0, 18);
        // Wider text is never cut; padding only widens.
        if (width > text.Length) text = text.PadLeft(width);
        return newline ? text + "\n" : text;
    }

    /// <summary>
    /// StringToInt skips leading whitespace and reads an optional sign followed by digits,
    /// stopping at the first character that is not one. A bare sign or a leading letter converts
    /// to 0; a value past the int range saturates.
    /// </summary>
    private static int ParseLeadingInt(string s)
    {
        s = s.TrimStart();
        int i = 0;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
        // Rejects an empty string and a bare sign, both of which stop with no digit before i.
        if (i == 0 || !char.IsAsciiDigit(s[i - 1])) return 0;
        // Parsing fails only on overflow of long, so the sign of the input picks the saturated
        // end.
        if (!long.TryParse(s.AsSpan(0, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
            return s[0] == '-' ? int.MinValue : int.MaxValue;
        return (int)Math.Clamp(value, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// StringToFloat: optional sign, one run of decimal digits split at an optional dot, then an
    /// exponent only when digits follow it. No digits converts to 0.
    /// </summary>
    private static float ParseLeadingFloat(string s)
    {
        s = s.TrimStart();
        int i = 0, digits = 0;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        while (i < s.Length && char.IsAsciiDigit(s[i]))
        {
            i++;
            digits++;
        }
        if (i < s.Length && s[i] == '.')
        {
            i++;
            while (i < s.Length && char.IsAsciiDigit(s[i]))
            {
                i++;
                digits++;
            }
        }
        // A lone sign or dot has no digits and converts to 0.
        if (digits == 0) return 0f;
        if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
        {
            // An exponent marker without digits after it is left out of the parsed span, so "1e"
            // reads as 1.
            int expEnd = i + 1;
            if (expEnd < s.Length && (s[expEnd] == '-' || s[expEnd] == '+')) expEnd++;
            if (expEnd < s.Length && char.IsAsciiDigit(s[expEnd]))
            {
                i = expEnd;
                while (i < s.Length && char.IsAsciiDigit(s[i])) i++;
            }
        }
        // Values past float range become infinity when narrowed from double.
        return double.TryParse(s.AsSpan(0, i), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) ? (float)v : 0f;
    }
}
