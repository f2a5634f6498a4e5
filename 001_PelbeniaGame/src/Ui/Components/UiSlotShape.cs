namespace Pelbenia.Game.Ui.Components;

/// <summary>The outline of a <see cref="UiSlot"/>: a rounded box, or a circle.</summary>
public enum UiSlotShape
{
    Rounded,
    Oval,
}
