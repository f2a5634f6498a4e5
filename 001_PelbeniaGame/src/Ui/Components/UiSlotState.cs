namespace Pelbenia.Game.Ui.Components;

/// <summary>The state a <see cref="UiSlot"/> draws; an empty slot shows no picture.</summary>
public enum UiSlotState
{
    Rest,
    Focused,
    Selected,
    Disabled,
    Empty,
}
