using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Automation;

/// <summary>How an <c>automate replies=...</c> selector picks an offered reply.</summary>
public enum ReplySelectorKind
{
    /// <summary>The nth shown reply of the control (1-based).</summary>
    Position,
    /// <summary>The last shown reply.</summary>
    Last,
    /// <summary>The shown reply with this script index.</summary>
    ReplyIndex,
    /// <summary>The shown reply whose rendered text matches the regex, case-insensitively.</summary>
    Text,
    /// <summary>An absolute node: a route the router picks toward every update.</summary>
    Route,
}

/// <summary>
/// One <c>replies=</c> queue entry: an <see cref="ReplyQueue"/> selector in the config and
/// log notation - <c>N</c> (1-based shown position), <c>last</c>, <c>R&lt;n&gt;</c> (a
/// script reply index), <c>"REGEX"</c> (a shown reply's rendered text matches the
/// expression, case-insensitively; <c>\"</c> writes a quote inside it), or
/// <c>route:...</c> (a target in the notation <see cref="DialogTarget.Parse"/> reads).
/// </summary>
public sealed record ReplySelector(
    ReplySelectorKind Kind,
    int Number = 0,
    Regex Pattern = null,
    DialogTarget Target = null)
{
    public const string Usage = "N (1-based) | last | R<reply index> | \"REGEX\" | route:E<entry>|R<reply>|SCRIPT";

    /// <summary>
    /// Reads one selector. The regex is unanchored, case-insensitive and
    /// culture-invariant: a player types what the reply says and expects it to work.
    /// </summary>
    public static ReplySelector Parse(string text)
    {
        text = text.Trim();
        if (text.StartsWith('"'))
        {
            // The escape skip means a quote preceded by a backslash does not close the pattern.
            var close = ClosingQuote(text, 0);
            if (close < 0) throw new FormatException("reply selector: unterminated quote in " + text);
            if (close != text.Length - 1) throw new FormatException("reply selector: text after the closing quote in " + text);
            // The backslash before an escaped quote stays in the pattern, where the regex reads it
            // as a literal quote.
            var pattern = text.Substring(1, close - 1);
            if (pattern.Length == 0) throw new FormatException("reply selector: empty REGEX");
            try
            {
                return new ReplySelector(ReplySelectorKind.Text, 0,
                    new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), null);
            }
            catch (ArgumentException e)
            {
                throw new FormatException("reply selector: bad REGEX '" + pattern + "': " + e.Message);
            }
        }
        // Checked before the numeric and reply-index forms so "last" is never read as anything
        // else.
        if (text.Equals("last", StringComparison.OrdinalIgnoreCase)) return new ReplySelector(ReplySelectorKind.Last);
        if (text.StartsWith("route:", StringComparison.OrdinalIgnoreCase))
            return new ReplySelector(ReplySelectorKind.Route, 0, null, DialogTarget.Parse(text[6..]));
        // Entry references such as E<n> fall through to the numeric check and then fail there with
        // the usage text.
        if (DialogNodeRef.TryParse(text, out var reference) && !reference.IsEntry)
            return new ReplySelector(ReplySelectorKind.ReplyIndex, reference.Index);
        // NumberStyles.None rejects signs, spaces and separators, and zero is refused because
        // positions are 1-based.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number >= 1)
            return new ReplySelector(ReplySelectorKind.Position, number);
        throw new FormatException($"reply selector: expected {Usage}, got '{text}'");
    }

    /// <summary>
    /// Splits a <c>replies=</c> queue at the commas outside quoted regexes (<c>\"</c>
    /// writes a quote inside one) and reads each non-empty selector.
    /// </summary>
    public static List<ReplySelector> ParseList(string text)
    {
        var selectors = new List<ReplySelector>();
        var start = 0;
        // Running one index past the end flushes the last field without needing a trailing comma.
        for (var i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] == '"')
            {
                var close = ClosingQuote(text, i);
                if (close < 0) throw new FormatException("reply selectors: unterminated quote in " + text);
                // Jumping to the closing quote keeps commas inside a regex from splitting the
                // field; the loop's increment then moves past the quote.
                i = close;
            }
            else if (i >= text.Length || text[i] == ',')
            {
                var field = text[start..i].Trim();
                // Empty fields, as in "1,,2" or a trailing comma, are skipped rather than
                // rejected.
                if (field.Length > 0) selectors.Add(Parse(field));
                start = i + 1;
            }
        }
        return selectors;
    }

    private static int ClosingQuote(string text, int open)
    {
        for (var i = open + 1; i < text.Length; i++)
        {
            // A backslash skips the next character, so a trailing backslash just runs out of text
            // and leaves the quote unterminated.
            if (text[i] == '\\') i++;
            else if (text[i] == '"') return i;
        }
        return -1;
    }

    public override string ToString() => Kind switch
    {
        ReplySelectorKind.Position => Number.ToString(CultureInfo.InvariantCulture),
        ReplySelectorKind.Last => "last",
        ReplySelectorKind.ReplyIndex => "R" + Number.ToString(CultureInfo.InvariantCulture),
        ReplySelectorKind.Text => $"\"{Pattern}\"",
        _ => $"route:{Target}",
    };

    /// <summary>
    /// Picks among the replies shown now. A route asks its router for the shown reply
    /// that leads toward the target.
    /// </summary>
    /// <param name="router">
    /// The router of a <see cref="ReplySelectorKind.Route">route</see> in progress. When
    /// null, a route is computed by a transient <see cref="DialogRouter"/> through
    /// <paramref name="dialog"/>, starting at <paramref name="entry"/> when given.
    /// </param>
    public ReplyPick Resolve(IReadOnlyList<ConversationReply> shown, Formats.Dialog.DialogFile dialog = null, int? entry = null, DialogRouter router = null)
    {
        var position = -1;
        switch (Kind)
        {
            case ReplySelectorKind.Position:
                // A position beyond the shown count becomes -1 and ends up in the "not shown"
                // error; Number is at least 1 when parsed.
                position = Number - 1 < shown.Count ? Number - 1 : -1;
                break;
            case ReplySelectorKind.Last:
                // With no replies shown, this gives -1 and the "not shown" error.
                position = shown.Count - 1;
                break;
            case ReplySelectorKind.ReplyIndex:
                // The first match in shown order wins when several replies share an index.
                for (var i = 0; i < shown.Count && position < 0; i++)
                    if (shown[i].Index == Number) position = i;
                break;
            case ReplySelectorKind.Text:
                // The first shown reply whose text matches wins, even if later ones also match.
                for (var i = 0; i < shown.Count && position < 0; i++)
                    if (Pattern.IsMatch(shown[i].Text)) position = i;
                break;
            case ReplySelectorKind.Route:
                if (router is null)
                {
                    if (dialog is null) return new ReplyPick(-1, null, $"reply {this}: no dialogue to route through");
                    // A transient router lives only for this call, so it keeps no progress between
                    // calls.
                    router = new DialogRouter(new DialogRoutes(dialog, Target), entry is { } e ? DialogNodeRef.Entry(e) : null);
                }
                var routed = router.Choose(entry, shown);
                return routed.Ok ? new ReplyPick(routed.Position, routed.Reply, null) : new ReplyPick(-1, null, routed.Error);
        }
        if (position < 0) return new ReplyPick(-1, null, $"reply {this}: not shown; shown: {Describe(shown)}");
        return new ReplyPick(position, shown[position], null);
    }

    /// <summary>Picks among the current replies of the offered entry (see the rendered-replies overload).</summary>
    public ReplyPick Resolve(Conversation talk, DialogRouter router = null) =>
        Resolve(talk.Replies, talk.Dialog, talk.Entry?.Index, router);

    /// <summary>The offered replies as the log shows them: <c>1. R12 "Do you have the pass?"; 2. R30 (inactive) ...</c> — position, script index, flag, text.</summary>
    public static string Describe(IReadOnlyList<ConversationReply> shown)
    {
        if (shown.Count == 0) return "none";
        var sb = new StringBuilder();
        for (var i = 0; i < shown.Count; i++)
        {
            if (i > 0) sb.Append("; ");
            // The invariant culture keeps the numbers in the log the same on every machine.
            sb.Append(CultureInfo.InvariantCulture,
                $"{i + 1}. R{shown[i].Index}{(shown[i].Active ? "" : " (inactive)")} \"{OneLine(shown[i].Text)}\"");
        }
        return sb.ToString();
    }

    /// <summary>Reply text rendered onto one log line.</summary>
    public static string OneLine(string text) => text.Replace("\r", "").Replace("\n", "\\n");
}

/// <summary>
/// A dialogue route's target, state and message, as the log and read lines show them.
/// </summary>
public sealed record DialogRouteStatus(DialogTarget Target, DialogRouteState State, string Message)
{
    /// <summary>A one-line digest: <c>route=&lt;state&gt; target=&lt;target&gt; message=&lt;message&gt;</c>.</summary>
    public override string ToString() => $"route={State.ToLowerStateName()} target={Target} message={Message}";

    /// <summary>Appends the route keys to a <c>log=&lt;tag&gt;</c>/<c>read</c> line list.</summary>
    public void AddLines(List<string> lines)
    {
        lines.Add("route=" + State.ToLowerStateName());
        lines.Add($"route_target={Target}");
        // The message is flattened so each route key stays on a single line.
        lines.Add("route_message=" + ReplySelector.OneLine(Message));
    }
}

file static class RouteStateText
{
    /// <summary>
    /// The enum name is lowercased, so the logged state follows the member's name.
    /// </summary>
    public static string ToLowerStateName(this DialogRouteState state) => state.ToString().ToLowerInvariant();
}
