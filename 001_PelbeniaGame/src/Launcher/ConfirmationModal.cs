using System;
using Godot;
using Pelbenia.Core.Localization;

namespace Pelbenia.Game.Launcher;

/// <summary>The launcher's confirm window: one message, Cancel and a gold confirm.
/// Answer runs as the window closes; the host passes its own callbacks per question.</summary>
public sealed class ConfirmationModal : ActionModal
{
    readonly Label _text;
    System.Action? _onYes, _onNo;

    public Button Yes { get; }
    public Button No { get; }

    public ConfirmationModal(string name, int width) : base(name, width)
    {
        _text = LauncherTheme.Label("", 14, LauncherTheme.Text, true, 0);
        Content.AddChild(_text);
        No = AddAction(Strings.T("launcher.common.cancel"), () => Answer(false));
        Yes = AddAction("", () => Answer(true), primary: true);
    }

    public string Text => _text.Text;

    public void Ask(string text, string confirm, System.Action onYes, System.Action? onNo = null, string? cancel = null)
    {
        _text.Text = text;
        Yes.Text = confirm;
        // Each question resets the cancel text, so a custom label from an earlier question does
        // not carry over.
        No.Text = cancel ?? Strings.T("launcher.common.cancel");
        _onYes = onYes;
        _onNo = onNo;
        Open();
    }

    public void Answer(bool yes)
    {
        if (!Visible)
            return;
        // Callbacks are cleared before closing so a second press during the fade-out does nothing;
        // the Visible guard also returns once the window is hidden.
        var callback = yes ? _onYes : _onNo;
        _onYes = _onNo = null;
        Close();
        // The callback runs after Close, so it may call Ask again; Open then kills the closing
        // tween and shows the new question.
        callback?.Invoke();
    }
}
