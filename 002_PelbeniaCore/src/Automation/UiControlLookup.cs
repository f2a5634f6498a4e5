namespace Pelbenia.Core.Automation;

/// <summary>
/// One control with its path (topmost first) and whether it is shown - what
/// <see cref="UiControlLookup.Pick"/> works over.
/// </summary>
public readonly record struct UiControlEntry<T>(IReadOnlyList<string> Path, bool Shown, T Control);

/// <summary>Which of a form's controls a <see cref="UiControlName"/> names.</summary>
public static class UiControlLookup
{
    /// <summary>
    /// The entry the name means, or <c>null</c> with <paramref name="error"/> why not.
    /// A hidden match is taken only with <paramref name="allowHidden"/> and no <c>#K</c> past 0,
    /// and only when nothing shown matches; otherwise it is an error naming where it sits.
    /// </summary>
    /// <param name="matches">The shown matches counted - for the error text about a <c>#K</c> past them.</param>
    public static UiControlEntry<T>? Pick<T>(UiControlName name, IReadOnlyList<UiControlEntry<T>> topmostFirst,
                                             bool allowHidden, out int matches, out string? error)
    {
        error = null;
        matches = 0;
        UiControlEntry<T>? picked = null;
        UiControlEntry<T>? hidden = null;
        // Without #K the first shown match is wanted.
        var wanted = name.Index ?? 0;
        foreach (var entry in topmostFirst)
        {
            if (!name.Matches(entry.Path)) continue;
            // Only the first hidden match is kept, and hidden ones never count toward #K.
            if (!entry.Shown) { hidden ??= entry; continue; }
            // The loop runs to the end so that matches ends up as the full shown count for the
            // error text.
            if (matches == wanted) picked = entry;
            matches++;
        }
        if (picked is not null) return picked;
        // There are shown matches but too few for #K. A hidden one is not taken then, even with
        // allowHidden.
        if (matches > 0)
        {
            error = $"control {name.ControlText}: only {matches} shown (#0-#{matches - 1})";
            return null;
        }
        if (hidden is { } at)
        {
            // A hidden control is only taken as the first occurrence.
            if (allowHidden && (name.Index is null or 0)) return at;
            error = $"control {name.ControlText} is hidden (at {string.Join("/", at.Path)})";
            return null;
        }
        error = "no Pelbenia control " + name.ControlText + " (query gui ui lists the shown ones)";
        return null;
    }
}
