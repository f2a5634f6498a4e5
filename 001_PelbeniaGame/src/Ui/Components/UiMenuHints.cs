/*
 * Wires a prompt bar's press and hover events to menu actions. Pressing a pad prompt for Start or
 * East dispatches a navigation command, and any other prompt runs the pressed callback only when
 * the acts callback accepts its index. While the held check returns true, presses and hover sounds
 * are ignored, yet every entry still reports as active.
 */
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>Makes a menu's prompt strip clickable. A pad prompt for Start or Back dispatches its navigation command. Other prompts act through the menu's own callbacks.</summary>
internal sealed class UiMenuHints
{
    private readonly UiPromptBar _bar;
    private readonly System.Action<UiNavCommand> _dispatch;
    private readonly System.Func<bool> _held;
    private readonly System.Func<int, bool> _acts;
    private readonly System.Action<int> _pressed;

    public UiMenuHints(UiPromptBar bar, System.Action<UiNavCommand> dispatch, System.Func<bool> held, System.Func<int, bool> acts = null, System.Action<int> pressed = null)
    {
        _bar = bar;
        _dispatch = dispatch;
        _held = held;
        _acts = acts;
        _pressed = pressed;
        bar.PromptPressed += OnPressed;
        bar.PromptHovered += OnHovered;
        bar.EntryActive = Acts;
        bar.Clickable = true;
    }

    /// <summary>
    /// Sets Clickable back to true, as the constructor does.
    /// </summary>
    public void Restore() => _bar.Clickable = true;

    /// <summary>
    /// A prompt with a mouse binding never maps to a command, even if it also names a pad button.
    /// East maps to Back.
    /// </summary>
    public static UiNavCommand Command(Prompt prompt) => prompt switch
    {
        _ when prompt.Mouse.HasValue => UiNavCommand.None,
        _ when prompt.Pad == PadButton.Start => UiNavCommand.Start,
        _ when prompt.Pad == PadButton.East => UiNavCommand.Back,
        _ => UiNavCommand.None,
    };

    private bool Acts(int index)
    {
        // While held, every entry counts as active, though OnPressed ignores presses then.
        if (_held())
            return true;
        var prompt = _bar.PromptAt(index);
        return prompt is not null && (Command(prompt) != UiNavCommand.None || (_acts?.Invoke(index) ?? false));
    }

    private void OnPressed(int index)
    {
        if (_held() || _bar.PromptAt(index) is not { } prompt)
            return;
        var command = Command(prompt);
        if (command != UiNavCommand.None)
            _dispatch(command);
        else if (_acts?.Invoke(index) == true)
            _pressed?.Invoke(index);
    }
    private void OnHovered(int index)
    {
        if (!_held())
            GuiControlNode.PlaySound(1);
    }
}
