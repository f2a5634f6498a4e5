/*
 * Keeps open modal prompts in order, newest last; Top drops entries that are freed Godot objects
 * or no longer report open, then returns the newest one left.
 */
using System.Collections.Generic;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Tracks the open custom modal prompts; <see cref="Top"/> is the newest one still open.
/// </summary>
public static class ModalPrompts
{
    private static readonly List<IModalPrompt> Open = [];

    public static void Opened(IModalPrompt prompt)
    {
        UiNav.Interrupt();
        // Removing first keeps one entry per prompt, so reopening a prompt moves it to the top.
        Open.Remove(prompt);
        Open.Add(prompt);
    }

    public static void Closed(IModalPrompt prompt) => Open.Remove(prompt);

    public static IModalPrompt? Top
    {
        get
        {
            for (int i = Open.Count - 1; i >= 0; i--)
            {
                if (Open[i] is GodotObject obj && !GodotObject.IsInstanceValid(obj) || !Open[i].PromptOpen)
                    Open.RemoveAt(i);
                else
                    return Open[i];
            }
            return null;
        }
    }
}
