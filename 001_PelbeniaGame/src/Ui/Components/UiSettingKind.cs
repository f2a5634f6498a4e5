namespace Pelbenia.Game.Ui.Components;

/// <summary>What a <see cref="UiSettingRow"/> shows on its right: a toggle, a slider, a choice between arrows,
/// an action that opens a page, a button, a key binding, or nothing (a section header).</summary>
public enum UiSettingKind
{
    Toggle,
    Slider,
    Choice,
    Action,
    Button,
    Key,
    Header,
}
