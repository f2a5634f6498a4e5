namespace Pelbenia.Core.World;

/// <summary>
/// One sentence shown for a while and then gone. <see cref="Restart"/> shows it again for the full time.
/// </summary>
public sealed class HudTimedText
{
    /// <summary>The text to show. Set by <see cref="Show"/>.</summary>
    public string Text { get; private set; } = "";

    /// <summary>Seconds until it is gone; 0 or less is gone.</summary>
    public float Left { get; private set; }

    /// <summary>Whether there is anything to draw.</summary>
    public bool Showing => Left > 0f && Text.Length > 0;

    /// <summary>How visible it is right now.</summary>
    public float Alpha => ActionBar.MessageAlpha(Left);

    /// <summary>Shows <paramref name="text"/> for <paramref name="seconds"/>. Replaces whatever was showing.</summary>
    public void Show(string text, float seconds = 5f)
    {
        // Text and time are replaced together, so an older message never keeps running with new
        // wording.
        Text = text;
        // A zero or negative time shows nothing, because Showing needs Left above 0.
        Left = seconds;
    }

    /// <summary>Takes it down now.</summary>
    public void Hide() => Left = 0f;

    /// <summary>Starts the sentence again from the full time, without changing what it says.</summary>
    public void Restart(float seconds = 5f) => Left = seconds;

    /// <summary>Running the clock forward by a frame's worth of time.</summary>
    public void Tick(float delta)
    {
        // Left is clamped at 0, so it never goes below 0. A large frame delta hides the text at
        // once.
        if (Left > 0f) { Left = Math.Max(0f, Left - delta); }
    }
}
