using Pelbenia.Core.World;
using Godot;
using Pelbenia.Game.Ui;
using System;

namespace Pelbenia.Game.Gui.CharGen;

/// scrname.cpp over the `name` GUI: one edit box, a roll-a-random, end,
/// back.
public sealed class NameScreen
{
    private readonly CharGenContext _context;
    private readonly CharGenSession _session;
    private readonly GuiView? _view;
    private Action<bool>? _done;

    /// <summary>
    /// 18 visible cells in name.gui.
    /// </summary>
    public const int MaxLength = 18;

    public NameScreen(CharGenContext context, CharGenSession session)
    {
        _context = context;
        _session = session;
        _view = context.View("name", true);
        CharGenContext.OnClick(_view, "BTN_RANDOM", () =>
        {
            // Without a name entry the click only redraws the box.
            session.Name?.Generate();
            Refresh();
        });
        CharGenContext.OnClick(_view, "END_BTN", Accept);
        CharGenContext.OnClick(_view, "BTN_BACK", () => Finish(false));
    }

    public bool IsOpen => _view?.Visible ?? false;
    /// <summary>The validation dialogs above it (scrname.cpp's children).</summary>
    internal GuiView? View => _view;

    public void Open(NewCharacter character, Action<bool> done)
    {
        _done = done;
        _session.OpenName();
        if (_view is not null) _view.Visible = true;
        Refresh();
    }

    /// <summary>The name entry's edit filter.</summary>
    public static bool Accepts(int c) => NameEntry.Accepts(c);

    /// <summary>
    /// Named-key editing: erase, accept and leave; any other key is
    /// typed into the box.
    /// </summary>
    public bool HandleKey(InputEventKey key)
    {
        // Keys go elsewhere while the confirm dialog is open or when no name entry exists.
        if (!IsOpen || _context.Confirm.IsOpen || _session.Name is not { } entry) return false;
        switch (key.Keycode)
        {
            // Backspace or Delete: back one letter.
            case Key.Backspace or Key.Delete:
                entry.Erase();
                break;
            // Enter: accept — through the same checks the click uses.
            case Key.Enter or Key.KpEnter:
                Accept();
                return true;
            // Escape leaves the screen as the back button does.
            case Key.Escape:
                Finish(false);
                return true;
            // Any other key goes to the box.
            default:
                // A character the entry rejects is still consumed if printable (code 32 or above),
                // so only control keys fall through.
                if (!entry.Type((int)key.Unicode)) return key.Unicode >= 32;
                break;
        }
        Refresh();
        return true;
    }

    /// <summary>
    /// Done: when the session rejects the name, the reason is told
    /// and the box stays up; otherwise the screen ends accepted.
    /// </summary>
    private void Accept()
    {
        // A non-null result is the rejection reason; the screen stays open and the typed name is
        // kept.
        if (_session.AcceptName() is { } clue)
            _context.Tell(clue);
        else Finish(true);
    }

    /// <summary>
    /// Done and back both leave the same way: the box hidden, then
    /// the parent's continuation.
    /// </summary>
    private void Finish(bool accepted)
    {
        // Only a cancel undoes the name; an accepted name is left as the session set it.
        if (!accepted) _session.CancelName();
        if (_view is not null) _view.Visible = false;
        // The continuation is cleared before it is invoked, so a second Finish, or one it triggers
        // itself, finds nothing to call.
        var done = _done;
        _done = null;
        done?.Invoke(accepted);
    }

    private void Refresh()
    {
        // The edit box's text with a caret glyph after it.
        CharGenContext.SetText(_view, "NAME_BOX_EDIT", _session.Name?.Text + "_");
    }
}
