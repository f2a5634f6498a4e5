namespace Pelbenia.Game.Ui.Components;

/// <summary>How a <see cref="UiPartyPicker"/> slot shows its member: normal, chosen for the party, or
/// unavailable (faint, borderless, not focusable).</summary>
public enum UiPartySlotLook
{
    Normal,
    Chosen,
    Unavailable,
}
