using System;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A focusable vertical stack of <see cref="UiButton"/>s that emits a flat <c>Pressed(int)</c>
/// so the block-node bridges relay unchanged. Hover and arrow focus share ONE index.
/// </summary>
public sealed class UiButtonColumn
{
    private readonly UiButton[] _buttons;
    private PromptGlyphs _glyphs;
    private Action _glyphsChanged; // retainable so prompt-set switches can detach (never lambda-subscribed)
    private bool _focusByPointer;

    public event Action<int>? Pressed;

    public event Action<int>? FocusChanged;

    public UiButtonColumn(UiButton[] buttons, bool wrap)
    {
        _buttons = buttons;
        Wrap = wrap;
        for (var i = 0; i < buttons.Length; i++)
        {
            // Each closure needs its own copy of the loop variable so every button reports its own
            // slot.
            var index = i; // capture per-iteration
            buttons[i].Pressed += _ => Press(index);
            buttons[i].Hovered += _ => OnHovered(index);
            buttons[i].MouseExited += () => OnExited(index);
        }
    }

    /// <summary>Wrap focus movement around the ends.</summary>
    public bool Wrap { get; }

    /// <summary>Glyph source: under pad mode buttons shed pointer hit-testing, and a column
    /// without focus is seeded to <see cref="First"/>. Mouse mode drops a pointer-owned focus
    /// once the pointer is no longer over the button.
    /// </summary>
    public PromptGlyphs? Glyphs
    {
        get => _glyphs;
        set
        {
            // Detaching the retained delegate stops a replaced glyph source from still firing mode
            // flips into this column.
            if (_glyphs != null && _glyphsChanged != null) _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            // Creating the delegate once keeps the same instance, so the later -= can find and
            // remove it.
            _glyphsChanged ??= OnInputChanged;
            if (_glyphs != null) _glyphs.Changed += _glyphsChanged;
            // The buttons are re-synced to the current mode at once, even when the new source is
            // null.
            OnInputChanged();
        }
    }

    private bool PadMode => _glyphs?.Mode == InputModeKind.Pad;

    /// <summary>Currently focused slot, <c>-1</c> if none.</summary>
    public int Focus { get; private set; } = -1;

    public int Count => _buttons.Length;

    public UiButton this[int index] => _buttons[index];

    /// <summary>Moves the single focus index (no <c>ResetFocus()</c>+<c>GrabFocus()</c> pair).
    /// <paramref name="sound"/> plays the focus-move sound when a slot is focused.</summary>
    public void SetFocus(int index, bool sound = false)
    {
        // This runs before the same-index check, so a keyboard move onto the hovered slot still
        // takes ownership away from the pointer.
        _focusByPointer = false; // reclaimed by the Hovered handler right after, for a mouse move
        if (index == Focus) return;
        Focus = index;
        for (var i = 0; i < _buttons.Length; i++) _buttons[i].Focused = i == index;
        if (sound && index >= 0) GuiControlNode.PlaySound(1);
        FocusChanged?.Invoke(index);
    }

    /// <summary>First non-disabled slot, <c>-1</c> if none.</summary>
    public int First()
    {
        for (var i = 0; i < _buttons.Length; i++) if (!_buttons[i].Disabled) return i;
        return -1;
    }

    public void Move(int step)
    {
        // With no focus, the first step only seeds focus on the first enabled slot and does not
        // move by the step.
        if (Focus < 0) { SetFocus(First(), sound: true); return; }
        var n = _buttons.Length;
        // At most n-1 probes are made, so an all-disabled column leaves focus where it is instead
        // of looping.
        for (var d = 1; d < n; d++)
        {
            var target = Focus + step * d;
            // Double modulo keeps a negative target in range; with n = 3 and target -1, ((-1 % 3)
            // + 3) % 3 = 2.
            if (Wrap) target = ((target % n) + n) % n;
            else if (target < 0 || target >= n) return;
            if (!_buttons[target].Disabled) { SetFocus(target, sound: true); return; }
        }
    }

    public void Activate()
    {
        // With no focus, the first activation only seeds focus and does not press anything.
        if (Focus < 0) { SetFocus(First(), sound: true); return; }
        Press(Focus);
    }

    public bool Press(int index)
    {
        // Out-of-range or disabled slots return false without a sound or an event.
        if (index < 0 || index >= _buttons.Length || _buttons[index].Disabled) return false;
        GuiControlNode.PlaySound(0);
        Pressed?.Invoke(index);
        return true;
    }

    /// <summary>Focus ↔ Hovered merge: hovering focuses the slot with the focus sound.
    /// Pad-mode mouse is ignored outright (pointer events should already be filtered off;
    /// this is the belt).</summary>
    private void OnHovered(int index)
    {
        if (_buttons[index].Disabled || PadMode) return;
        SetFocus(index, sound: true);
        // This is set after SetFocus, because SetFocus clears it.
        _focusByPointer = true;
    }

    private void OnExited(int index)
    {
        // Only a focus the pointer itself set is dropped on leave; keyboard or pad focus stays
        // put.
        if (_focusByPointer && index == Focus && !PadMode) SetFocus(-1);
    }

    /// <summary>Input-mode flip: mouse yields to the pad outright (ignore rather than
    /// auto-resolve). Back in mouse mode a pointer-owned focus is dropped when the pointer is
    /// no longer over that button.</summary>
    private void OnInputChanged()
    {
        var pad = PadMode;
        foreach (var button in _buttons) button.MouseFilter = pad ? UiButton.MouseFilterEnum.Ignore : UiButton.MouseFilterEnum.Stop;
        // No sound here, because a mode flip is not a user move.
        if (pad && Focus < 0) { SetFocus(First()); return; }
        if (!pad && _focusByPointer && Focus >= 0 && !_buttons[Focus].IsHovered) SetFocus(-1);
    }
}
