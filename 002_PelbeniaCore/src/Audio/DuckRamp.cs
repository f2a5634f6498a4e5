using System;

namespace Pelbenia.Core.Audio;

/// <summary>
/// How far the game is turned down while a line of dialogue is shown.
/// </summary>
public sealed class DuckRamp
{
    public const float DownSeconds = 0.3f;
    public const float UpSeconds = 0.6f;
    public const float HoldSeconds = 0.4f;
    private float _hold;

    /// <summary>1 is fully ducked, 0 is the game at its own level.</summary>
    public float Amount { get; private set; }

    /// <summary>
    /// One frame of it, in seconds.
    /// </summary>
    public void Update(bool dialogueShown, float dt)
    {
        if (dialogueShown)
        {
            // Held a little past the line, so short gaps between lines ride it out.
            _hold = HoldSeconds;
            // The hold is refreshed on every shown frame, so it always counts from the last frame
            // of the line.
            Move(1, dt);
            return;
        }
        // A zero or negative frame neither spends the hold nor moves the amount.
        if (dt <= 0)
        {
            return;
        }
        // The hold is spent first, then the ramp releases for the rest of the frame.
        float held = MathF.Min(_hold, dt);
        _hold -= held;
        if (held > 0)
        {
            Move(1, held);
        }
        // For example, dt 0.5 with 0.4 s of hold left: 0.4 s stays fully ducked, then 0.1 s
        // releases about 0.17.
        Move(0, dt - held);
    }

    /// <summary>A new video starts at the game's own level.</summary>
    public void Reset()
    {
        Amount = 0;
        _hold = 0;
    }

    private void Move(float target, float dt)
    {
        if (dt <= 0 || Amount == target)
        {
            return;
        }
        // Ducking goes 0 to 1 over 0.3 s; the release back to 0 is slower, at 0.6 s.
        Amount = target > Amount
            ? MathF.Min(target, Amount + dt / DownSeconds)
            : MathF.Max(target, Amount - dt / UpSeconds);
    }
}
