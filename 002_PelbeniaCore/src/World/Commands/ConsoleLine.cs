using System.Text;

namespace Pelbenia.Core.World.Commands;

/// <summary>
/// A console input line, split on its punctuation: a target, optionally quoted, an optional
/// member after a dot, the argument words, and the value after an '='.
/// </summary>
public sealed record ConsoleLine(string Target,
    string? Member,
    bool ForceTag,
    bool Quoted,
    IReadOnlyList<string> Args,
    string Rest,
    string? Assigned)
{
    public static ConsoleLine Parse(string line)
    {
        string rest = line.Trim();
        bool forceTag = false;

        // The prefix is matched without case, so "TAG:" also forces a tag.
        if (rest.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
        {
            forceTag = true;
            rest = rest[4..];
        }

        string target;
        string? member = null;
        bool quoted = false;

        if (rest.StartsWith('"'))
        {
            // Quotes cannot be escaped; the first later quote ends the target.
            int close = rest.IndexOf('"', 1);
            if (close < 0)
            {
                throw new ConsoleException("unclosed quote");
            }

            quoted = true;
            target = rest[1..close];
            // Only a dot straight after the closing quote starts a member; any other text falls to
            // the arguments.
            rest = rest[(close + 1)..];

            // A member after a quoted target.
            if (rest.StartsWith('.'))
            {
                int end = HeadEnd(rest, 1);
                member = rest[1..end];
                rest = rest[end..];
            }
        }
        else
        {
            int end = HeadEnd(rest, 0);
            string head = rest[..end];
            rest = rest[end..];

            // The head splits at its first dot into target and member.
            int dot = head.IndexOf('.');
            if (dot >= 0)
            {
                target = head[..dot];
                member = head[(dot + 1)..];
            }
            else
            {
                target = head;
            }
        }

        rest = rest.Trim();

        string? assigned = null;
        if (rest.StartsWith('='))
        {
            // After '=' the whole remainder is the value, and no argument words are produced.
            assigned = rest[1..].Trim();
            rest = "";
        }

        var tokens = Tokenize(rest);
        // Rest keeps the raw argument text beside the split words.
        return new ConsoleLine(target, member, forceTag, quoted, tokens, rest, assigned);
    }

    /// <summary>End of the head at <paramref name="from"/>: the next blank or '='.</summary>
    private static int HeadEnd(string text, int from)
    {
        int end = from;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '=')
        {
            end++;
        }

        return end;
    }

    /// <summary>
    /// Blank-separated words, a quoted run kept whole without its quotes. A quoted
    /// empty word is a word.
    /// </summary>
    public static List<string> Tokenize(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false, quoted = false;

        foreach (char ch in text)
        {
            if (ch == '"')
            {
                // Quotes may sit mid-word: a"b c"d is one word, ab cd.
                inQuotes = !inQuotes;
                quoted = true;
            }
            else if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                // Only a word that had content or quotes is kept, so runs of blanks add nothing
                // while "" adds an empty word.
                if (quoted)
                {
                    words.Add(current.ToString());
                }

                current.Clear();
                quoted = false;
            }
            else
            {
                current.Append(ch);
                quoted = true;
            }
        }

        if (quoted)
        {
            words.Add(current.ToString());
        }

        return words;
    }
}
