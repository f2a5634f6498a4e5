using System.Text;

namespace Pelbenia.Core.Automation;

/// A blocking modal UI the DAO opened on us - picker, colour or date
/// picker, message prompt, confirm dialog. One open prompt stops the main
/// thread: the next command dies in the main-door watchdog with no UI
/// exception, leaving a bare listener fault two probes later. Reported here once, at
/// the dispatch that opened it. Kind is the DAO enum member ("ePickerRequested",
/// "eMessagePromptRequested", ...); Text is the feeder's caption(title) + head or
/// body/ html, newlines flattened, capped; Close is the way/s that dismiss it.
/// A modal OPEN in the hook is an engine-backed GuiItem the DAO pushed; the close lines
/// come from DAO PopRequest.
public sealed record OpenPrompt(string Kind, string Text, string Close);

/// <summary>
/// Builds the prompt log lines and summaries; in every list the last entry is the top of the stack.
/// </summary>
public static class PromptText
{
    /// The cap on text a log line carries - neighbours (an expired-voucher BODY in
    /// the production repro) run ~550 chars, but a single head string (a date
    /// picker's "5 Jan 04 12:00:00 GMT") must not blow up a log line.
    public const int MaxText = 80;

    /// Flattens the caption and body into one log-safe string: whitespace runs -
    /// newlines included - collapse to single spaces, control characters are
    /// dropped, double quotes become single (the line format wraps the text in
    /// them), and the result caps at MaxText with "..." standing in.
    public static string Short(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Sized for the capped text plus the three-character ellipsis.
        var sb = new StringBuilder(Math.Min(text.Length, MaxText + 3));
        var pendingSpace = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // Leading whitespace sets no pending space, and trailing whitespace is never
                // written because a space is only added before the next visible character.
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(c == '"' ? '\'' : c);
            // Stopping one past MaxText is enough to know truncation is needed without scanning
            // the rest.
            if (sb.Length > MaxText) break;
        }
        // A 100-character body keeps 80 characters plus "...", 83 in all; exactly 80 is left
        // unmarked.
        if (sb.Length > MaxText)
        {
            sb.Length = MaxText;
            sb.Append("...");
        }
        return sb.ToString();
    }

    /// The "opened" log line - kind-led so `logcontains "opened"` gates on any
    /// prompt, or `logcontains "opened ePickerReq"` on one kind.
    public static string OpenedLine(OpenPrompt prompt)
        => $"prompt: opened {prompt.Kind} \"{prompt.Text}\" (close: {prompt.Close})";

    /// The "closed" line for a prompt that was open and is no longer on top of the
    /// set.
    public static string ClosedLine(string kind) => $"prompt: closed {kind}";

    /// The kind + text of one prompt the way the error cluster shows it:
    /// ePickerRequested "5 Jan 04 12:00:00 GMT"; close: way/s.
    public static string Describe(OpenPrompt prompt)
        => $"{prompt.Kind} \"{prompt.Text}\"; close: {prompt.Close}";

    /// What the errors cluster reports about a command that died with a prompt
    /// open: " (prompt open: ePickerRequested "5 Jan 04 12:00:00 GMT"; close: way/s)"
    /// - top of the stack plus a count of what sits underneath. Empty when nothing
    /// is open, so the caller appends unconditionally.
    public static string FailureHint(IReadOnlyList<OpenPrompt> open)
    {
        if (open.Count == 0) return "";
        var under = open.Count > 1
            ? "; under it: " + string.Join(", ", open.Take(open.Count - 1).Reverse().Select(p => p.Kind))
            : "";
        return $" (prompt open: {Describe(open[^1])}{under})";
    }

    /// The shared body of the `prompt` query (the CLI command and the action file's
    /// `query prompt`): the open set and, while any prompt is open, its top entry.
    public static void Query(IReadOnlyList<OpenPrompt> open, List<string> lines)
    {
        lines.Add("prompts=" + (open.Count == 0
            ? "none"
            : string.Join(",", open.Select(p => p.Kind))));
        // With nothing open only "prompts=none" is written, with no top or close lines.
        if (open.Count == 0) return;
        lines.Add(
            $"prompt_top={open[^1].Kind} \"{open[^1].Text}\"");
        lines.Add("prompt_close=" + open[^1].Close);
    }
}
