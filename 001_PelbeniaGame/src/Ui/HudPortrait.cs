using System;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>
/// The party-portrait button: a <see cref="UiPortraitFrame"/> where a click
/// raises <see cref="Clicked"/>, with the combatant's status and effect pips
/// drawn over it.
/// </summary>
[Tool, GlobalClass]
public partial class HudPortrait : UiPortraitFrame
{
    private int _status, _good, _bad;
    private bool _pressed;
    /// <summary>
    /// The party slot this button stands for.
    /// </summary>
    public int Slot { get; set; }

    /// <summary>
    /// Opens the talent picker for <see cref="Slot"/>'s talents (wired by the
    /// HUD).
    /// </summary>
    public event Action<HudPortrait>? Clicked;

    /// <summary>
    /// The hover tooltip's text source.
    /// </summary>
    public Func<string?>? Tooltip { get; set; }

    /// <summary>
    /// Outside the editor the portrait stops the mouse (it owns the click) and
    /// shows the tooltip from <see cref="Tooltip"/>.
    /// </summary>
    public override void _Ready()
    {
        // In the editor the button takes no input and has no tooltip, and base._Ready is skipped
        // as well.
        if (Engine.IsEditorHint()) return;
        MouseFilter = MouseFilterEnum.Stop;
        // The lambda reads Tooltip at hover time, so the property may be set or swapped after
        // _Ready.
        UiTooltip.Set(this, () => Tooltip?.Invoke(), true, true);
        base._Ready();
    }
    public void SetStatus(int status, int good, int bad)
    {
        if (status == _status && good == _good && bad == _bad) return;
        _status = status;
        _good = good;
        _bad = bad;
        // Status 2 marks the portrait debilitated, status 4 levelled up; the
        // frame itself draws both.
        Debilitated = status == 2;
        // Both flags are rewritten on every change, so leaving status 2 or 4 clears them.
        LevelUp = status == 4;
        QueueRedraw();
    }

    public override void _Draw()
    {
        base._Draw();
        // Nothing to draw over the frame without a status or effects, or when
        // debilitated.
        if (_status == 0 && _good + _bad == 0 || _status == 2) return;
        UiDraw d = UiDraw.Begin(this);
        Rect2 full = d.Rect(new(Vector2.Zero, Size));
        if (_status == 1)
        {
            // A dark veil over the whole frame instead of pips.
            d.Box(full, new(0, 0, 0, 0.6f), new(), 0, d.Px(Radius));
        }
        // On level up no pips are drawn.
        else if (_status != 4)
        {
            // The pips sit between the health and force bars; slot 1 gets
            // larger pips and a higher cap.
            float left = ShowHealth ? BarWidth : 0, right = ShowForce ? BarWidth : 0;
            // Slot 1 gets 16 px pips, up to 9 a column; other slots get 12 px and 5.
            HudPips.DrawStacks(d, new Rect2(left, 0, Size.X - left - right, Size.Y), _good, _bad, Slot == 1 ? 16 : 12,
                Slot == 1 ? 9 : 5);
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            // The click fires on release, and only after a press on the
            // portrait itself.
            if (mb.Pressed) _pressed = true;
            else if (_pressed) { _pressed = false; Clicked?.Invoke(this); }
            // Left clicks are consumed either way, so they never reach controls below.
            AcceptEvent();
        }
    }
}
