namespace Pelbenia.Core.Formats.Gui;

/// <summary>
/// The hit tests behind input focus and highlight: which controls a hovered widget lights, which
/// one a click pulls focus to, and how a focused control is picked out of the set. All pure
/// hierarchy walks over control references; the controls supply their own parent, child and
/// predicate lookups.
/// </summary>
public static class GuiHover
{
    /// <summary>
    /// <paramref name="hovered"/> and every ancestor walking up through <paramref name="parent"/>,
    /// nearest first, skipping any the <paramref name="selectable"/> test rejects. Empty for null.
    /// </summary>
    /// <remarks>
    /// A transform cycle would otherwise loop forever, so each control is walked once.
    /// </remarks>
    public static IEnumerable<T> LitChain<T>(T? hovered, Func<T, T?> parent, Func<T, bool> selectable)
        where T : class
    {
        if (hovered is null)
        {
            yield break;
        }

        var seen = new HashSet<T>(ReferenceEqualityComparer.Instance);
        // seen.Add failing ends the walk, so a control reached twice through a parent cycle is
        // yielded at most once.
        for (T? candidate = hovered; candidate is not null && seen.Add(candidate); candidate = parent(candidate))
        {
            if (selectable(candidate))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// The panel-parent walk for focus and clicks: from the hovered control, up through parents
    /// (cycle-bounded), return the first control whose selectable flag is set, else
    /// <see langword="null"/>.
    /// </summary>
    public static T? SelectableAncestor<T>(T control, Func<T, T?> parent, Func<T, bool> selectable)
        where T : class
    {
        // Seeding the set with the start control stops a cycle that leads back to it, and the
        // start itself is never returned.
        var seen = new HashSet<T>(ReferenceEqualityComparer.Instance) { control };
        for (T? candidate = parent(control); candidate is not null; candidate = parent(candidate))
        {
            if (!seen.Add(candidate))
            {
                break;                                     // A transform cycle would never reach a panel
            }

            if (selectable(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The control a click pulls input focus to: the selectable, focusable walk (the control
    /// itself, else its panel), or <see langword="null"/> — a non-focusable hit changes nothing,
    /// so the click does not pass through to the window beneath.
    /// </summary>
    public static T? FocusTarget<T>(T? hovered, Func<T, T?> parent, Func<T, bool> selectable,
        Func<T, bool> focusable)
        where T : class
    {
        if (hovered is null)
        {
            return null;
        }

        if (selectable(hovered) && focusable(hovered))
        {
            return hovered;
        }

        // Only the nearest selectable ancestor is tried; if it is not focusable the result is null
        // even when a higher one is.
        return SelectableAncestor(hovered, parent, selectable) is { } panel && focusable(panel)
            ? panel
            : null;
    }

    /// <summary>
    /// The control a primary click runs: the hit itself when it is selectable, else the nearest
    /// selectable ancestor, or the hit itself where it is enabled. <see langword="null"/> for a hit
    /// over a non-enabled control without a selectable ancestor — it swallows the click.
    /// </summary>
    public static T? ClickTarget<T>(T? hovered, Func<T, T?> parent, Func<T, bool> selectable,
        Func<T, bool> enabled)
        where T : class
    {
        if (hovered is null || selectable(hovered))
        {
            return hovered;
        }

        // An ancestor wins over the hit's own enabled state, so a disabled child inside a
        // selectable panel still clicks the panel.
        return SelectableAncestor(hovered, parent, selectable) ?? (enabled(hovered) ? hovered : null);
    }

    /// <summary>
    /// Whether <paramref name="control"/> is lit: it is selectable and it or some descendant is
    /// hovered. Over a diamond-shared subtree already-visited controls are skipped, so the walk
    /// never repeats a shared branch.
    /// </summary>
    public static bool IsLit<T>(T control, Func<T, IEnumerable<T>> children, Func<T, bool> hovered,
        Func<T, bool> selectable) where T : class
    {
        if (!selectable(control))
        {
            return false;
        }

        if (hovered(control))
        {
            return true;
        }

        // Childless is the steady answer (and the common one), so skip the visited set then.
        if (children(control) is ICollection<T> { Count: 0 })
        {
            return false;
        }

        // The pooled set is taken and the slot nulled, so a nested IsLit call from a callback gets
        // its own set instead of clearing this one.
        HashSet<T> seen = Visited<T>.Free ?? new(ReferenceEqualityComparer.Instance);
        Visited<T>.Free = null;
        try
        {
            return Pointed(control, seen, children, hovered);
        }
        finally
        {
            // The set is cleared before it goes back so the next call starts empty, even when a
            // callback threw.
            seen.Clear();
            Visited<T>.Free = seen;
        }
    }

    private static bool Pointed<T>(T c, HashSet<T> seen, Func<T, IEnumerable<T>> children,
        Func<T, bool> hovered) where T : class
    {
        if (!seen.Add(c))
        {
            return false;
        }

        if (hovered(c))
        {
            return true;
        }

        // Index the children when a list offers it, avoiding the enumerator.
        IEnumerable<T> list = children(c);
        // The indexed loop and the foreach visit in the same order, so the result does not depend
        // on which path runs.
        if (list is IList<T> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (Pointed(items[i], seen, children, hovered))
                {
                    return true;
                }
            }

            return false;
        }

        foreach (T child in list)
        {
            if (Pointed(child, seen, children, hovered))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any of a group's controls lit.
    /// </summary>
    public static bool AnyLit<T>(IEnumerable<T> group, Func<T, IEnumerable<T>> children,
        Func<T, bool> hovered, Func<T, bool> selectable) where T : class
    {
        return group.Any(control => IsLit(control, children, hovered, selectable));
    }

    private static class Visited<T> where T : class
    {
        [ThreadStatic] public static HashSet<T>? Free;
    }
}
