namespace Pelbenia.Game.Gui;

/// <summary>A modal prompt that takes pad input while it is the top one.</summary>
public interface IModalPadPrompt
{
    /// <summary>Handles a pad button or stick event; returns whether the prompt used it.</summary>
    public bool PromptPad(Godot.InputEvent e);
}
