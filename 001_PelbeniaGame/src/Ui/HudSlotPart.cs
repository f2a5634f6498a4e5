namespace Pelbenia.Game.Ui;

/// <summary>The part of a <see cref="HudSlot"/> under the pointer: the slot itself, or the arrow above or below it.</summary>
public enum HudSlotPart
{
    Slot,
    Up,
    Down,
}
