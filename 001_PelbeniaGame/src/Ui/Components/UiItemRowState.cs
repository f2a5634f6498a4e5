namespace Pelbenia.Game.Ui.Components;

/// <summary>How a <see cref="UiItemRow"/> shows its item: at rest, unusable (drawn disabled), or new.</summary>
public enum UiItemRowState
{
    Rest,
    CantUse,
    New,
}
