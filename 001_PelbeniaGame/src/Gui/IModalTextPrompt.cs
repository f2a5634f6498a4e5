namespace Pelbenia.Game.Gui;

/// <summary>A modal prompt that takes the printable keys while no text field has focus.</summary>
public interface IModalTextPrompt
{
    /// <summary>Handles a pressed key; returns whether the prompt used it.</summary>
    public bool PromptKey(Godot.InputEventKey key);
}
