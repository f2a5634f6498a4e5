/*
 * Defines edits to talk-table strings, addressed by string number. ApplyAll runs every
 * ModStringReplace first and then the other edits, each working on the previous result.
 * ModStringReplace substitutes text only in the string whose number it holds. ModStringEdit
 * ignores the number and prunes " or "-separated alternatives from the lines under a heading line.
 * Both return the input instance itself when nothing changed.
 */
using System.Linq;

namespace Pelbenia.Core.Mods;

/// A change to TLK text.
public abstract record ModTextEdit
{
    /// <summary>
    /// Returns text unchanged for strings the edit does not touch.
    /// </summary>
    public abstract string Apply(uint strRef, string text);

    /// Replacements run first, so the other edits see the text as the replacements left it.
    public static string ApplyAll(System.Collections.Generic.IReadOnlyList<ModTextEdit> edits, uint strRef, string text)
    {
        foreach (var edit in edits)
            if (edit is ModStringReplace)
                text = edit.Apply(strRef, text);
        foreach (var edit in edits)
            if (edit is not ModStringReplace)
                text = edit.Apply(strRef, text);
        return text;
    }
}

/// Replaces text wherever it occurs in one string, ordinal and case-sensitive.
public sealed record ModStringReplace(uint StrRef, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> Pairs) : ModTextEdit
{
    public override string Apply(uint strRef, string text)
    {
        if (strRef != StrRef)
            return text;
        var rewritten = text;
        foreach (var (find, replaceWith) in Pairs)
            rewritten = rewritten.Replace(find, replaceWith, System.StringComparison.Ordinal);
        // Returns the original instance, not an equal copy, when no pair matched.
        return string.Equals(rewritten, text, System.StringComparison.Ordinal) ? text : rewritten;
    }
}

/// Edits the lines listed under a heading: named alternatives are removed from each line, a line whose
/// alternatives are all named is dropped, and a heading left with no lines goes too.
public sealed record ModStringEdit(string Heading, System.Collections.Generic.IReadOnlyList<string> Names) : ModTextEdit
{
    private const string Or = " or ";

    public override string Apply(uint strRef, string text)
    {
        return Apply(text);
    }

    public string Apply(string text)
    {
        if (text.IndexOf(Heading, System.StringComparison.OrdinalIgnoreCase) < 0)
            return text;
        // Splits on '\n' only, so each line may keep a trailing '\r', which EditLine preserves.
        var lines = text.Split('\n');
        var kept = new System.Collections.Generic.List<string>(lines.Length);
        var changed = false;
        for (var n = 0; n < lines.Length; n++)
        {
            kept.Add(lines[n]);
            if (!string.Equals(lines[n].Trim(), Heading, System.StringComparison.OrdinalIgnoreCase))
                continue;

            // Index of the heading in kept, so it can be removed if every line under it goes.
            var at = kept.Count - 1;
            var answers = 0;
            var left = 0;
            // A heading's lines run until the next blank or whitespace-only line, or the end of
            // the text.
            while (n + 1 < lines.Length && lines[n + 1].Trim().Length > 0)
            {
                var answer = lines[++n];
                answers++;
                var edited = EditLine(answer);
                if (edited == null)
                {
                    changed = true;
                    continue;
                }

                // EditLine returns the same instance when it changed nothing, so a reference check
                // detects an edit.
                if (!ReferenceEquals(edited, answer))
                    changed = true;
                kept.Add(edited);
                left++;
            }

            if (answers == 0 || left != 0)
                continue;
            kept.RemoveAt(at);
            // Also skips the blank line after the removed block; "Hdr\nA\n\nNext" with A named
            // becomes "Next".
            if (n + 1 < lines.Length && lines[n + 1].Trim().Length == 0)
                n++;
        }

        return changed ? string.Join('\n', kept) : text;
    }

    private string EditLine(string line)
    {
        var ending = line.EndsWith('\r') ? "\r" : "";
        // "Sith or Jedi, light\r" with Names ["Jedi"] gives alternatives "Sith" and "Jedi, light";
        // the second is named, so the result is "Sith\r". An edited line loses its leading and
        // trailing spaces.
        var alternatives = line[..^ending.Length].Trim().Split(Or);
        var keep = alternatives.Where(a => !IsNamed(a)).ToList();
        // An untouched line comes back as the same instance with its original spacing.
        if (keep.Count == alternatives.Length)
            return line;
        return keep.Count == 0 ? null : string.Join(Or, keep) + ending;
    }

    private bool IsNamed(string alternative)
    {
        var clean = alternative.Trim();
        foreach (var name in Names)
        {
            if (!clean.StartsWith(name, System.StringComparison.OrdinalIgnoreCase))
                continue;
            // A name matches the whole alternative or its part before a comma, so "Jedi" does not
            // match "Jedi Master".
            if (clean.Length == name.Length || clean[name.Length] == ',')
                return true;
        }

        return false;
    }
}
