using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Godot;
using System;

namespace Pelbenia.Game.Gui.CharGen;

/// <summary>
/// scrport.cpp over the `portcust` GUI: the creature's face plane,
/// its model above it, foreword/backword over the portrait list,
/// accept and back.
/// </summary>
public sealed class PortraitScreen
{
    private readonly CharGenContext _context;
    private readonly GuiView? _view;
    private readonly CharacterPreview? _head;
    private readonly CharGenSession _session;
    private NewCharacter? _character;
    private IdleDriver? _idle;
    private Action<bool>? _done;

    public PortraitScreen(CharGenContext context, CharGenSession session)
    {
        _context = context;
        _session = session;
        _view = context.View("portcust", true);
        if (_view is not null)
        {
            _head = context.Preview(_view, "LBL_HEAD", "cghead_light");
            if (_head is not null)
            {
                _head.RaiseAlongHook = true;
                // Near and far clip planes for the head preview, as given to the preview.
                _head.Clip = (0.1f, 10000f);
            }
        }
        CharGenContext.OnClick(_view, "BTN_ARRL", () => Step(-1));
        CharGenContext.OnClick(_view, "BTN_ARRR", () => Step(1));
        CharGenContext.OnClick(_view, "BTN_ACCEPT", () => Finish(true));
        CharGenContext.OnClick(_view, "BTN_BACK", () => Finish(false));
    }

    public bool IsOpen => _view?.Visible ?? false;
    /// <summary>The near-back-plane confirm that rides over it (scrport.cpp's accept childs).</summary>
    internal GuiView? View => _view;

    /// <summary>
    /// The open screen's own keyboard while the pad dispatches —
    /// left/right click the arrow buttons exactly as the mouse
    /// would; all four arrows are swallowed.
    /// </summary>
    public bool HandleKey(InputEventKey key)
    {
        // Keys are handled only while the pad input is dispatching; otherwise they all pass
        // through.
        if (!IsOpen || !OriginalPadInput.Dispatching) return false;
        switch (key.Keycode)
        {
            case Key.Left when _view?.Find("BTN_ARRL") is { } back:
                back.Click();
                return true;
            case Key.Right when _view?.Find("BTN_ARRR") is { } forward:
                forward.Click();
                return true;
        }
        // Any arrow not handled above, including Left or Right with a missing button, is still
        // swallowed.
        return key.Keycode is Key.Up or Key.Down or Key.Left or Key.Right;
    }

    /// <summary>
    /// The pad's accept/back buttons.
    /// </summary>
    internal static string? PadButtonTag(Ui.UiNavCommand command) => command switch
    {
        Ui.UiNavCommand.Accept => "BTN_ACCEPT",
        Ui.UiNavCommand.Back => "BTN_BACK",
        _ => null,
    };

    /// <summary>
    /// scrport.cpp's OkToOpen: the portrait list's current entry, the
    /// plane drawn in the main screen's stance.
    /// </summary>
    public void Open(NewCharacter character, Action<bool> done)
    {
        _character = character;
        _done = done;
        _session.OpenPortrait();
        if (_view is not null) _view.Visible = true;
        // Opening draws the head in the main screen's stance; stepping through the list uses
        // "pause1" instead.
        Refresh(MainCgScreen.Stance);
    }

    /// <summary>
    /// The head's idle program runs while the screen is open.
    /// </summary>
    public void Update(float delta)
    {
        if (IsOpen) _idle?.Update(delta);
    }

    private void Step(int by)
    {
        if (_session.Portrait is not { } list) return;
        list.Step(by);
        Refresh("pause1");
    }

    /// <summary>
    /// The portrait picture, and the head beside it.
    /// </summary>
    private void Refresh(string clip)
    {
        // Nothing is drawn without a view, a character, or a current portrait index of at least 0.
        if (_view is null || _character is not { } character
                          || _session.Portrait is not { Current: >= 0 } list)
        {
            return;
        }
        var portrait = list.Current;
        if (_view.Find("LBL_PORTRAIT") is { } face)
            face.Icon = _context.Portrait(portrait);
        if (_head is null) return;
        var head = _context.Body(
            ObjectAppearance.PlayerAppearance(_context.Data, portrait, character.ClassId),
            character.ClassId);
        _head.Show(head, clip, "default",
            character.Gender == 1 ? "camerahookf" : "camerahookm");
        // A new idle driver replaces the old one on every refresh, so only the latest head is
        // animated.
        _idle = head is null ? null : new IdleDriver(head, _context.Random,
            // pause1, then pause2 or listen every 1-4s.
            _ => "pause1", r => ((IdleDriver.Rand(r) & 1) == 0 ? "pause2" : "listen"),
            r => 1f + IdleDriver.Rand(r) % 300 / 100f);
        _idle?.Start(true, false);
    }

    private void Finish(bool accepted)
    {
        if (_view is not null) _view.Visible = false;
        // The view is hidden before the session closes and the continuation runs, so a
        // continuation can reopen the screen.
        _session.ClosePortrait(accepted);
        var done = _done;
        _done = null;
        done?.Invoke(accepted);
    }
}
