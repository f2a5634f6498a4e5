using System;

namespace Pelbenia.Core.Input;

/// <summary>
/// Decides which hand the player is holding: the mouse or the pad.
/// </summary>
public sealed class InputModeTracker
{
    /// <summary>Beyond what a stick rests at, so a sensor’s noise is never a switch.</summary>
    public const float DeadZone = 0.25f;

    /// <summary>How far the mouse must travel before it takes the glyphs back.</summary>
    public const float MouseSwitchDistance = 4f;

    /// <summary>How long without mouse movement before the pointer is hidden.</summary>
    public const double PointerRestSeconds = 0.4;

    public InputModeTracker(InputModeKind initial = InputModeKind.MouseKeyboard)
    {
        Mode = initial;
    }

    /// <summary>The mode currently in force.</summary>
    public InputModeKind Mode { get; private set; }

    /// <summary>Fired only when the mode changes, so no work is repeated while it does not.</summary>
    public event Action<InputModeKind> Changed;

    /// <summary>A pad button went down.</summary>
    public void PadButton()
    {
        Set(InputModeKind.Pad);
    }

    /// <summary>Only a real deflection counts; a sensor never rests at zero.</summary>
    public void PadAxis(float value)
    {
        if (MathF.Abs(value) >= DeadZone)
        {
            Set(InputModeKind.Pad);
        }
    }

    /// <summary>A key was pressed: it belongs to the keyboard, with the mouse it goes with.</summary>
    public void Key()
    {
        Set(InputModeKind.MouseKeyboard);
    }

    /// <summary>A click is definitive: it says where the hand is.</summary>
    public void MouseButton()
    {
        Set(InputModeKind.MouseKeyboard);
    }

    /// <summary>
    /// Movement is noisy, so it only counts once it has gone somewhere, and only after the pad has let go.
    /// </summary>
    public void MouseMotion(float distance, double now)
    {
        // A zero or negative distance is not movement, and it neither refreshes the rest timer nor
        // adds to travel.
        if (distance <= 0f)
        {
            return;
        }

        // The last move is recorded in both modes so that PointerHidden measures rest from any
        // movement.
        _lastMouseMove = now;

        if (Mode == InputModeKind.MouseKeyboard)
        {
            // With the mouse already in force there is nothing to take back, so nothing accumulates.
            return;
        }

        // Travel builds up across frames while the pad is in force, so slow drift still switches
        // mode once it adds up to 4.
        _mouseTravel += distance;
        if (_mouseTravel >= MouseSwitchDistance)
        {
            Set(InputModeKind.MouseKeyboard);
        }
    }

    /// <summary>
    /// The hand is on the pad and the mouse has stopped: the pointer reads as out of the way.
    /// </summary>
    public bool PointerHidden(double now)
    {
        // Before the mouse has ever moved, the last move is negative infinity, so in pad mode the
        // pointer hides at once.
        return Mode == InputModeKind.Pad && now - _lastMouseMove >= PointerRestSeconds;
    }

    public void Set(InputModeKind mode)
    {
        if (mode == InputModeKind.Pad)
        {
            // Any pad activity starts mouse travel again from zero, so the mouse has to cover the
            // full distance after the pad's last input.
            _mouseTravel = 0f;
        }

        if (mode == Mode)
        {
            return;
        }

        Mode = mode;
        Changed?.Invoke(mode);
    }

    private float _mouseTravel;

    /// <summary>When the mouse last moved, on the same clock the caller passes.</summary>
    private double _lastMouseMove = double.NegativeInfinity;
}
