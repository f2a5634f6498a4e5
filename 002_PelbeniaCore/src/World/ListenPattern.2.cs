using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Pelbenia.Core.World;

/// <summary>
/// Matches text against the patterns listen handlers are registered for.
/// </summary>
/// <remarks>
/// Patterns are whole-text, case-insensitive globs:
/// <list type="bullet">
/// <item><c>*a</c> one or more letters</item>
/// <item><c>*n</c> one or more digits</item>
/// <item><c>*p</c> one or more punctuation marks or other symbols</item>
/// <item><c>*w</c> one or more whitespace characters</item>
/// <item><c>**</c> anything, including nothing</item>
/// <item><c>(A|B)</c> a group of alternatives</item>
/// </list>
/// Anything else matches its own text, so an ordinary event is listened for exactly as it reads. A pattern that does not
/// compile is matched as the plain text it was written as.
/// </remarks>
public static class ListenPattern
{
    /// <summary>
    /// The cache is keyed on the raw pattern and is never cleared, so each distinct pattern
    /// compiles once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> Cache = new(StringComparer.Ordinal);

    /// <summary>Whether the pattern matches the text.</summary>
    public static bool Matches(string pattern, string text) => pattern.Length != 0 && Cache.GetOrAdd(pattern, Compile).IsMatch(text.ToLowerInvariant());

    internal static string ToRegex(string pattern)
    {
        pattern = pattern.ToLowerInvariant();
        var built = new System.Text.StringBuilder(@"^(?:");
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            // A '*' at the end, or before an unknown letter, falls through and matches a literal
            // '*'.
            if (c == '*' && i + 1 < pattern.Length)
            {
                var body = pattern[i + 1] switch
                {
                    'a' => "[a-z]+",
                    'n' => @"[0-9]+",
                    'p' => @"[\p{P}\p{S}]+",
                    'w' => @"\s+",
                    '*' => ".*",
                    _ => null,
                };
                // Wildcards become capturing groups.
                if (body != null) { built.Append('(').Append(body).Append(')'); i++; continue; }
            }
            // Parentheses written in the pattern are non-capturing, so the wildcard groups keep
            // their numbering.
            if (c == '(') { built.Append("(?:"); continue; }
            if (c == ')') { built.Append(')'); continue; }
            if (c == '|') { built.Append('|'); continue; }
            built.Append(Regex.Escape(c.ToString()));
        }
        // The outer group makes ^ and $ apply to every top-level alternative. Without it, "a|b"
        // would match any text starting with "a" or ending with "b".
        return built.Append(@")$").ToString();
    }

    private static Regex Compile(string pattern)
    {
        try
        {
            // An unbalanced group makes the Regex constructor throw ArgumentException. Singleline
            // lets ** span newlines.
            return new Regex(ToRegex(pattern), RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }
        catch (ArgumentException)
        {
            // The fallback is still lowercased and anchored, so it matches the whole text
            // regardless of case.
            return new Regex("^" + Regex.Escape(pattern.ToLowerInvariant()) + "$", RegexOptions.CultureInvariant | RegexOptions.Singleline);
        }
    }
}
