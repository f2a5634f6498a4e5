using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A control with a tooltip per part rather than one attached by <see cref="UiTooltip.Set(Control, string)"/>.
/// </summary>
public interface IUiTooltipParts
{
    /// <summary>The part under a point in local coordinates, or -1 when there is none with a tooltip.</summary>
    int TooltipPartAt(Vector2 local);

    /// <summary>The tooltip text of a part.</summary>
    string TooltipText(int part);
}
