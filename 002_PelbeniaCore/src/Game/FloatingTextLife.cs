namespace Pelbenia.Core.Game;

/// <summary>
/// One floating string's fade, the life counter behind its fade percent. The renderer
/// decrements the life by the current frame time every update, once, and only while the
/// update gate holds, and the string is removed once its life has run out.
/// </summary>
public sealed class FloatingTextLife
{
    /// <summary>A string made for floating text: life at the string's 'timeout' GFF field.</summary>
    public FloatingTextLife(float total)
    {
        // Remaining starts equal to Total, so Alpha begins at 1 and falls linearly to 0 as the
        // frame time is subtracted.
        Total = total;
        Remaining = total;
    }

    /// <summary>The initial life, the string's 'timeout' GFF field.</summary>
    public float Total { get; }

    /// <summary>The life left; zero or less once the string has finished.</summary>
    public float Remaining { get; private set; }

    /// <summary>
    /// The fade percent: zero when the total is zero or less, otherwise the remaining life
    /// over the total.
    /// </summary>
    public float Alpha => Total > 0f ? Remaining / Total : 0f;

    /// <summary>
    /// The removal test: the string is finished once its life is zero or less.
    /// </summary>
    public bool Expired => Remaining <= 0f;

    /// <summary>
    /// The update gate: the floating text layer updates only when the HUD is shown.
    /// </summary>
    public static bool Updates(bool hudShown) => hudShown;

    /// <summary>
    /// One renderer frame's decrement: the life drops by the frame time when the update
    /// runs and the game is not paused.
    /// </summary>
    /// <param name="hudShown">The HUD state.</param>
    /// <param name="gamePaused">The game timer's pause, which stops a frame time from being measured.</param>
    /// <returns>Whether the string updated this frame.</returns>
    public bool Step(float frameTime, bool hudShown, bool gamePaused)
    {
        // A hidden HUD freezes the life entirely, so a string can outlast its timeout in wall time
        // while the HUD is off.
        if (!Updates(hudShown))
            return false;
        // A paused game still counts as an update, so true is returned, but no time is taken off
        // the life.
        if (!gamePaused)
            Remaining -= frameTime;
        return true;
    }
}
