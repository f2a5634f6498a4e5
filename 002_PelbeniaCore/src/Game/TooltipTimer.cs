namespace Pelbenia.Core.Game;

/// <summary>The hover delay on the pop tips (1 s by default): hovering a new control arms the
/// timer, the tip shows — bound to an owner — once the delay has passed, and moving to another
/// control takes it down and times afresh. A press takes the tip down and keeps it down until
/// the cursor moves to another control. Holding the tip key drops the delay to zero.</summary>
public sealed class TooltipTimer
{
    public const float DefaultDelay = 1f;

    /// <summary>
    /// Also set to -1 after firing, so a tip times only once per hover.
    /// </summary>
    public float Timer { get; private set; } = -1f; // < 0 = idle
    public float Delay { get; private set; } = DefaultDelay;
    public bool Shown { get; private set; }
    public object? Owner { get; private set; }
    public object? Hovered { get; private set; }
    public bool Suppressed { get; private set; }
    public object? SuppressedOn { get; private set; }
    public bool Enabled { get; set; } = true;

    /// <summary>Restarts the timer unless a press claimed the hover or tips are off.</summary>
    void Arm() { if (!Suppressed && Enabled) Timer = 0f; }

    /// <summary>The tip goes off-screen; the next hover re-arms from zero.</summary>
    public void Hide()
    {
        Shown = false;
        Owner = null;
        // Arming on hide lets the tip time again after it goes down, unless a press suppressed it.
        Arm();
    }

    /// <summary>A different control hides the tip and re-arms the timer; the same control
    /// changes nothing. Leaving the control that was pressed withdraws the press's claim.</summary>
    public void HoverChanged(object? control)
    {
        // Reference equality: the same control object leaves the timer running.
        if (control == Hovered) return;
        Hovered = control;
        // The press claim is lifted only on a different control, and before Hide so re-arming
        // takes effect.
        if (Suppressed && control != SuppressedOn) { Suppressed = false; SuppressedOn = null; }
        Hide();
    }

    /// <summary>A press takes the tip down and claims the hovered control, so no tip times
    /// again until the cursor moves onto another control.</summary>
    public void Pressed()
    {
        Hide();
        // Set after Hide, since Hide would otherwise have re-armed the timer to zero.
        Timer = -1f;
        Suppressed = true;
        SuppressedOn = Hovered;
    }

    /// <summary>A wheel tick takes the tip down and re-arms the timer.</summary>
    public void Wheel() => Hide();

    /// <summary>Holding the tip key drops the delay to zero; releasing it restores the default.</summary>
    public void SetKeyHeld(bool held) => Delay = held ? 0f : DefaultDelay;

    /// <summary>Advances; true on the tick the delay expires, when the caller shows the tip.</summary>
    public bool Tick(float seconds)
    {
        if (Timer < 0f) return false;
        Timer += seconds;
        // Strictly past the delay, so a zero delay still needs one tick with positive time.
        if (Timer <= Delay) return false;
        Timer = -1f;
        return true;
    }

    /// <summary>Shows the tip for this owner unless a press claimed the hover or tips are off.</summary>
    public bool Show(object owner)
    {
        if (Suppressed || !Enabled) return false;
        Shown = true;
        Owner = owner;
        return true;
    }
}
