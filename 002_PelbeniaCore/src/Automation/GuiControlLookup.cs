/*
 * Resolves a named GUI control from candidates ordered topmost first, and checks where a click on
 * a rect would land. Pick prefers shown matches by index, falls back to the first hidden match
 * only when allowed, and otherwise explains the miss. ClickPoint checks a rect's centre against
 * the window size.
 */
using System.Globalization;

namespace Pelbenia.Core.Automation;

public static class GuiControlLookup
{
    public static GuiControlEntry<T>? Pick<T>(GuiControlName name,
        IReadOnlyList<GuiControlEntry<T>> topmostFirst, bool allowHidden,
        out int matches, out string? error)
    {
        error = null;
        matches = 0;
        GuiControlEntry<T>? occurrence = null;
        GuiControlEntry<T>? hidden = null;
        // Shown matches are numbered from 0 in list order, so index 2 picks the third shown match,
        // and no index picks the topmost.
        var want = name.Index ?? 0;
        var hiddenGuis = new List<string>();
        foreach (var candidate in topmostFirst)
        {
            if (!name.Matches(candidate.Gui, candidate.Tag)) continue;
            if (!candidate.Shown)
            {
                hidden ??= candidate;
                if (!hiddenGuis.Contains(candidate.Gui, StringComparer.OrdinalIgnoreCase))
                    hiddenGuis.Add(candidate.Gui);
                continue;
            }
            if (matches == want) occurrence = candidate;
            matches++;
        }
        if (occurrence != null) return occurrence;
        // Shown matches exist but are too few for the index: index 2 with two shown matches gives
        // "#0-#1".
        if (matches > 0)
        {
            error = $"control {name}: only {matches} shown (#0-#{matches - 1})";
            return null;
        }
        // A hidden match is returned only when no shown match exists and the index is absent or 0.
        if (hidden != null && allowHidden && name.Index is null or 0) return hidden;
        if (hidden != null)
        {
            error = $"control {name} is hidden (in {string.Join(", ", hiddenGuis)})";
            return null;
        }
        var shown = topmostFirst.Where(e => e.Shown).Select(e => e.Gui).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        error = $"no control {name} (shown GUIs: {(shown.Count == 0 ? "none" : string.Join(", ", shown))})";
        return null;
    }

    /// The point a click lands on: the rect centre, which must be inside the window.
    public static (float X, float Y)? ClickPoint(ScreenRect rect, float viewWidth, float viewHeight, out string? error)
    {
        error = null;
        // Width or height below one pixel leaves nothing to click.
        if (rect.Width < 1 || rect.Height < 1)
        {
            error = $"zero-size (rect {rect})";
            return null;
        }
        var x = rect.CentreX;
        var y = rect.CentreY;
        if (x < 0 || y < 0 || x >= viewWidth || y >= viewHeight)
        {
            error = string.Create(CultureInfo.InvariantCulture,
                $"off-screen (rect {rect}, window {viewWidth:0}x{viewHeight:0})");
            return null;
        }
        return (x, y);
    }
}
