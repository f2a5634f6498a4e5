namespace Pelbenia.Game.Ui.Components;

/// <summary>The way an arrow or chevron drawn by <see cref="UiDraw"/> points.</summary>
public enum UiArrowDirection
{
    Up,
    Down,
    Left,
    Right,
}
