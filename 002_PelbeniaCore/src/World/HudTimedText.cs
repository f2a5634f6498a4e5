using System;

namespace Pelbenia.Core.World;

/// <summary>A line shown for a while, then hidden again.</summary>
public sealed class HudTimedText
{
    public string Text { get; private set; } = "";
    public float Left { get; private set; }

    /// <summary>
    /// An empty line never shows, even with time left.
    /// </summary>
    public bool Showing => Left > 0f && Text.Length > 0;

    /// <summary>How strong the line is now.</summary>
    public float Alpha => ActionBar.MessageAlpha(Left);

    public void Show(string text, float seconds = 5f)
    {
        Text = text;
        Left = seconds;
    }

    /// <summary>
    /// Keeps the text so Restart can bring the same line back.
    /// </summary>
    public void Hide() => Left = 0f;

    /// <summary>Show the same line again for a while.</summary>
    public void Restart(float seconds = 5f) => Left = seconds;

    public void Tick(float delta)
    {
        // Clamped at zero so the remaining time never goes negative from a large delta.
        if (Left > 0f) Left = Math.Max(0f, Left - delta);
    }
}
