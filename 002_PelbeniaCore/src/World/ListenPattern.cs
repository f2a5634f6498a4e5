using System;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelbenia.Core.World;

/// <summary>
/// A two-letter wildcard grammar: '*' followed by '*', 'a', 'n', 'p' or 'w' names a character class.
/// Matched whole and singleline against the lowercased text.
/// </summary>
public static class ListenPattern
{
    /// <summary>Compiled patterns, never evicted.</summary>
    private static readonly ConcurrentDictionary<string, Regex> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// An empty pattern never matches. The cache is keyed by the raw pattern, so "Hi" and "hi"
    /// compile separately to the same regex.
    /// </summary>
    public static bool Matches(string pattern, string text) =>
        pattern.Length > 0 && Cache.GetOrAdd(pattern, Compile).IsMatch(text.ToLowerInvariant());

    internal static string ToRegex(string pattern)
    {
        pattern = pattern.ToLowerInvariant();
        // Everything is wrapped in one group so each top-level '|' alternative is anchored at both
        // ends.
        var sb = new StringBuilder("^(?:");
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            // A '*' starts a wildcard only when a known class letter follows; otherwise it is literal.
            if (c == '*' && i + 1 < pattern.Length &&
                pattern[i + 1] switch { '*' => ".*?", 'a' => "[a-z]+?", 'n' => "[0-9]+?", 'p' => "[.?!]+?", 'w' => "[ ]+?", _ => null } is { } cls)
            {
                // Lazy quantifiers. "hi *n" becomes "^(?:hi\ ([0-9]+?))\z".
                sb.Append('(').Append(cls).Append(')');
                i++;
            }
            else switch (c)
            {
                // Plain parentheses become non-capturing, so only the wildcards capture.
                case '(': sb.Append("(?:"); break;
                case ')': sb.Append(')'); break;
                case '|': sb.Append('|'); break;
                default: sb.Append(Regex.Escape(c.ToString())); break;
            }
        }
        // \z rather than $, so a trailing newline does not count as a match.
        return sb.Append(")\\z").ToString();
    }

    private static Regex Compile(string pattern)
    {
        try { return new Regex(ToRegex(pattern), RegexOptions.Singleline | RegexOptions.CultureInvariant); }
        catch (ArgumentException) { return new Regex("^" + Regex.Escape(pattern.ToLowerInvariant()) + "\\z", RegexOptions.Singleline | RegexOptions.CultureInvariant); }
    }
}
