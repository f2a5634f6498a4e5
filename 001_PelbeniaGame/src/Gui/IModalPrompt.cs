namespace Pelbenia.Game.Gui;

/// <summary>
/// A custom modal prompt that <see cref="ModalPrompts"/> tracks: Escape cancels it and Enter accepts it
/// while it is the newest one open.
/// </summary>
public interface IModalPrompt
{
    /// <summary>Whether the prompt is still on screen; a closed one is dropped from the open list.</summary>
    public bool PromptOpen { get; }

    public void PromptAccept();

    public void PromptCancel();
}
