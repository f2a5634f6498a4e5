namespace Pelbenia.Game.Ui.Components;

/// <summary>A face by its part in the interface; <see cref="UiStyle.Font(UiFontRole)"/> picks it from <see cref="UiFonts"/>.</summary>
public enum UiFontRole
{
    Title,
    Body,
    Mono,
    Race,
    Conversation,
}
