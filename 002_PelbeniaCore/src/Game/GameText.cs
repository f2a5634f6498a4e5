namespace Pelbenia.Core.Game;

/// <summary>A game string as the game's dialogs present it: comments removed and TSL tokens applied.</summary>
public static class GameText
{
    /// <summary>
    /// The text as displayed: parsed for TSL, with comments stripped for other games.
    /// </summary>
    public static string Display(GameKind game, string text) => game == GameKind.TSL
        ? ParseTsl(text, token: null)
        : StripComments(text);

    /// <summary>
    /// Either marker triggers a full parse; text with neither is returned as is.
    /// </summary>
    private static readonly char[] Markers = { '{', '<' };

    /// <summary>Removes brace comments; a doubled opening brace stands for a literal brace.</summary>
    public static string StripComments(string text)
    {
        // Fast path: text without a brace is returned unchanged without allocation.
        var open = text.IndexOf('{');
        if (open < 0)
        {
            return text;
        }
        var builder = new System.Text.StringBuilder(text.Length);
        builder.Append(text, 0, open);
        var i = open;
        while (i < text.Length)
        {
            if (text[i] == '{')
            {
                Brace(text, ref i, builder);
            }
            else
            {
                builder.Append(text[i]);
                i++;
            }
        }
        return builder.ToString();
    }

    private static void Brace(string text, ref int i, System.Text.StringBuilder output)
    {
        // "{{" emits one literal brace and consumes both characters.
        if (i + 1 < text.Length && text[i + 1] == '{')
        {
            output.Append('{');
            i += 2;
            return;
        }
        var close = text.IndexOf('}', i + 1);
        // An unclosed brace drops the rest of the text.
        i = close < 0 ? text.Length : close + 1;
    }

    /// <summary>
    /// The TSL dialog parse: comments are removed and tokens in angle brackets are replaced
    /// by <paramref name="token"/>'s value; unknown tokens stay as written.
    /// </summary>
    public static string ParseTsl(string text, Func<string, string?>? token)
    {
        if (text.IndexOfAny(Markers) < 0)
        {
            return text;
        }

        var builder = new System.Text.StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            var symbol = text[i];
            if (symbol == '{')
            {
                Brace(text, ref i, builder);
            }
            else if (symbol == '<')
            {
                // "<<" emits one literal angle bracket.
                if (i + 1 < text.Length && text[i + 1] == '<')
                {
                    builder.Append('<');
                    i += 2;
                    continue;
                }
                var close = text.IndexOf('>', i + 1);
                // Needs at least one character between the brackets; "<>" and an unclosed "<" are
                // copied literally.
                if (close > i + 1)
                {
                    var name = text.Substring(i + 1, close - i - 1);
                    // A null callback or a null result keeps the token exactly as written,
                    // brackets included.
                    var value = token?.Invoke(name);
                    if (value is not null)
                    {
                        builder.Append(value);
                    }
                    else
                    {
                        builder.Append(text, i, close - i + 1);
                    }
                    i = close + 1;
                    continue;
                }
                builder.Append(symbol);
                i++;
            }
            else
            {
                builder.Append(symbol);
                i++;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// The TSL reading text: parsed when it holds markers, then trimmed of spaces. Other games'
    /// text is returned unchanged.
    /// </summary>
    public static string ReadingText(GameKind game, string raw, Func<string, string> parse) =>
        game != GameKind.TSL ? raw
        : (raw.IndexOfAny(Markers) >= 0 ? parse(raw) : raw).Trim(' ');
}
