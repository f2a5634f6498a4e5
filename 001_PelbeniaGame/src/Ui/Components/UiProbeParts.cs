/*
 * Builds zero-based index range labels such as "row:0-2" for three items, and clips a rectangle to
 * a view, discarding clips narrower or shorter than one unit.
 */
namespace Pelbenia.Game.Ui.Components;

public static class UiProbeParts
{
    public static string Range(string kind, int count)
    {
        return count <= 0
            ? ""
            : count == 1 ? $"{kind}:0" : FormattableString.Invariant($"{kind}:0-{count - 1}");
    }

    public static Godot.Rect2? Within(Godot.Rect2 rect, Godot.Rect2 view)
    {
        var visible = rect.Intersection(view);
        // The negated comparisons also reject NaN sizes.
        return !(visible.Size.X >= 1f) || !(visible.Size.Y >= 1f) ? null : visible;
    }
}
