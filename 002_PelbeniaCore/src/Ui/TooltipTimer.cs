namespace Pelbenia.Core.Ui;

/// <summary>
/// The tooltip delay: a tip comes up once the timer has run past <see cref="Delay"/> seconds.
/// Hovering another control restarts the wait; a press cancels it until the cursor reaches
/// another control. Pure: the owner drives <see cref="Tick"/> and its own hover/press bookkeeping.
/// </summary>
public sealed class TooltipTimer
{
    /// <summary>The delay a tip waits, seconds.</summary>
    public const float DefaultDelay = 1.0f;

    /// <summary>Whether the tip is up.</summary>
    public bool Shown { get; private set; }

    /// <summary>The bubble's owner while shown.</summary>
    public object? Owner { get; private set; }

    /// <summary>The control whose delay is running, or had run from.</summary>
    public object? Hovered { get; private set; }

    /// <summary>
    /// When suppressed or disabled, Timer keeps its previous value, so a stopped wait stays
    /// stopped.
    /// </summary>
    private void Arm()
    {
        // Only an unsuppressed, enabled timer restarts.
        if (!Suppressed && Enabled)
        {
            Timer = 0f;
        }
    }

    /// <summary>Hides the tip and restarts the delay.</summary>
    public void Hide()
    {
        Shown = false;
        Owner = null;
        Arm();
    }

    /// <summary>A new control is hovered: lifts a press's suppression off another control and restarts the delay.</summary>
    public void HoverChanged(object? control)
    {
        // Object-typed equality is reference equality, so hovering the same control again does
        // nothing.
        if (control == Hovered)
        {
            return;
        }

        Hovered = control;
        // Coming back onto the pressed control keeps the suppression.
        if (Suppressed && control != SuppressedOn)
        {
            Suppressed = false;
            SuppressedOn = null;
        }

        // Runs after suppression is lifted, so Arm can restart the wait on the new control.
        Hide();
    }

    /// <summary>A press puts the tip away and cancels the wait until the cursor leaves the control the press was on.</summary>
    public void Pressed()
    {
        Hide();
        // Must follow Hide, whose Arm may have just set Timer to 0; -1 makes a press always stop
        // the wait.
        Timer = -1f;
        Suppressed = true;
        SuppressedOn = Hovered;
    }

    /// <summary>A wheel turn hides a shown tip.</summary>
    public void Wheel() => Hide();

    /// <summary>
    /// A held key makes the tips immediate.
    /// </summary>
    public void SetKeyHeld(bool held) => Delay = held ? 0f : DefaultDelay;

    /// <summary>
    /// Starts at -1: no wait runs until the first hover change or Hide arms it.
    /// </summary>
    private float timer = -1f;

    /// <summary>
    /// The seconds the timer has been running: -1 is no timer, 0 is armed.
    /// </summary>
    public float Timer { get => timer; private set => timer = value; }

    /// <summary>The seconds the bubble waits after the timer is armed: <see cref="DefaultDelay"/>, or 0 while a key is held.</summary>
    public float Delay { get; private set; } = DefaultDelay;

    /// <summary>Whether the tips show at all.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether a press has cancelled the wait.</summary>
    public bool Suppressed { get; private set; }

    /// <summary>The control the cancelling press was on: the wait resumes once the cursor reaches another control.</summary>
    public object? SuppressedOn { get; private set; }

    /// <summary>Advances the wait; true on the frame the tip comes up.</summary>
    public bool Tick(float seconds)
    {
        if (Timer < 0f)
        {
            return false;
        }

        Timer += seconds;
        // The tip comes up only strictly past Delay. With Delay 1 and half-second ticks, the
        // reading at 1.0 waits and 1.5 shows. With Delay 0, any positive tick shows.
        if (Timer <= Delay)
        {
            return false;
        }

        // Disarmed at once, so Tick reports true only once per arming.
        Timer = -1f;
        return true;
    }

    /// <summary>
    /// A tip to show adopts the owner; answers whether it is shown.
    /// </summary>
    public bool Show(object owner)
    {
        // Owner and Shown stay unchanged when refused.
        if (Suppressed || !Enabled)
        {
            return false;
        }

        Shown = true;
        Owner = owner;
        return true;
    }
}
