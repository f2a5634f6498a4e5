namespace Pelbenia.Game.Gui;

/// <summary>
/// The guisounds rows the interface plays by name, through <see cref="GuiControlNode.PlaySound"/>: a press,
/// the pointer or the focus moving onto a control, and a check box.
/// </summary>
public static class GuiSound
{
    public const int Click = GuiControlNode.GuiSoundClicked;
    public const int Default = Click;
    public const int Select = Click;
    public const int ButtonDown = Click;
    public const int ButtonSelected = Click;
    public const int ButtonReady = Click;
    public const int PartyChange = Click;

    public const int Focus = GuiControlNode.GuiSoundEntered;
    public const int Mouseover = Focus;
    public const int ButtonHover = Focus;
    public const int Sample2 = Focus;
    public const int SelChange = Focus;

    public const int Checkbox = GuiControlNode.GuiSoundCheck;
}
