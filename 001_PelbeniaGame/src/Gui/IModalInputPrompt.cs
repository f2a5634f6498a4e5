namespace Pelbenia.Game.Gui;

/// <summary>A modal prompt that can hold back the input meant for what lies behind it.</summary>
public interface IModalInputPrompt
{
    /// <summary>Whether pad input and keys other than the console key, Escape and Enter stop at the prompt.</summary>
    public bool BlocksInput { get; }

    /// <summary>Claims an event as the prompt's own pause handling before any other rule; returns whether it did.</summary>
    public bool PromptPause(Godot.InputEvent e);
}
