using Pelbenia.Game.Ui;

namespace Pelbenia.Game.Gui;

/// <summary>
/// What a screen supplies to its pad cursor: the focusable GUI, the keys the pad sends it, the hints each
/// command shows, and how a command with no control of its own acts.
/// </summary>
public interface IOriginalPadHost
{
    /// <summary>The screen's focusable GUI, or <c>null</c> with no dialogue on screen.</summary>
    public GuiView? PadView { get; }

    /// <summary>Send the screen a key press on the pad's behalf; returns whether the screen handled it.</summary>
    public bool PadKey(Godot.InputEventKey key);

    /// <summary>
    /// A command for the screen to handle itself before the pad does. Returns <c>false</c> to let the pad
    /// act on it itself.
    /// </summary>
    public bool PadCommand(UiNavCommand command) => false;

    /// <summary>The list a trigger scrolls: by default the focusable GUI's own description list.</summary>
    public GuiListBox? PadScrollList => PadView is { } view ? OriginalPadInput.DescriptionList(view) : null;

    /// <summary>The label a command's hint button carries, or <c>null</c>.</summary>
    public string? PadHint(UiNavCommand command) => null;

    /// <summary>The order the hint buttons are laid out in.</summary>
    public ReadOnlySpan<UiNavCommand> PadHintOrder => OriginalPadHints.DefaultOrder;

    /// <summary>A command's string reference, or -1 for none.</summary>
    public int PadHintStrRef(UiNavCommand command) => -1;

    /// <summary>Whether a command's hint button carries a label.</summary>
    public bool PadHintLabelled(UiNavCommand command) => true;

    /// <summary>
    /// The labels a trigger's previous and next moves show when the dialogue itself has nothing to scroll,
    /// or <c>null</c> on a dialogue that owns none.
    /// </summary>
    public (string Previous, string Next)? PadMove => null;

    /// <summary>Whether a command's hint button stays drawn regardless of the dialogue's visible controls.</summary>
    public bool PadHintKeepsButton(UiNavCommand command) => false;

    /// <summary>The tag of a switcher an indicator rides on, and the command it switches, or <c>null</c>.</summary>
    public (string Tag, UiNavCommand Command)? PadSwitcher => null;

    /// <summary>The GUI the hint bar is drawn over; the focusable GUI by default.</summary>
    public GuiView? PadHintView => PadView;

    /// <summary>
    /// The control a dialogue's empty pad cursor starts on (<see cref="OriginalPadInput.FirstControl"/> for the
    /// first focusable one), or <c>null</c> to leave it empty.
    /// </summary>
    public string? PadEntryFocus(GuiView view) => null;
}
