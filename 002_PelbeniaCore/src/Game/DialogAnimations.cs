namespace Pelbenia.Core.Game;

/// <summary>
/// Maps dialog animation request ids to clip names. Pure id math: a host maps
/// <see cref="ClipName"/>'s result to its runtime clip.
/// </summary>
public static class DialogAnimations
{
    /// <summary>
    /// First cutscene clip id; ids run in sets of 200 ("", "w", "l", "wl").
    /// </summary>
    public const int FirstCutsceneClip = 1000;

    /// <summary>
    /// One past the last cutscene clip id.
    /// </summary>
    public const int EndCutsceneClips = 1728;

    /// <summary>
    /// First gesture id.
    /// </summary>
    public const int FirstGesture = 10000;

    /// <summary>
    /// End-of-clip tolerance: elapsed within this of the clip's length counts as the
    /// clip having run out.
    /// </summary>
    public const float EndTolerance = .0005f;

    /// <summary>
    /// The clip name for a cutscene id, or <c>null</c> when the id is out of
    /// range or has no clip in the given game.
    /// </summary>
    /// <param name="id">The cutscene id.</param>
    /// <param name="game">Which game the clip is for.</param>
    public static string ClipName(int id, GameKind game)
    {
        // Ids below 1000 or from 1728 up have no cutscene clip.
        if (id < FirstCutsceneClip || id >= EndCutsceneClips)
        {
            return null;
        }

        // The sets are 200 apart but use only bodies 0 to 127, and the fourth set ends at 1728,
        // just past its 128 bodies.
        int set = (id - FirstCutsceneClip) / 200;
        int body = (id - FirstCutsceneClip) % 200;
        // In TSL, body 28 (the cut029 clips) has no clip in any set.
        if (body >= 128 || (body == 28 && game == GameKind.TSL))
        {
            return null;
        }

        // Names count from one with three digits, so id 1205 becomes cut006w.
        return $"cut{body + 1:000}{(set == 0 ? "" : set == 1 ? "w" : set == 2 ? "l" : "wl")}";
    }

    /// <summary>
    /// Whether the clip loops until stopped rather than playing once.
    /// </summary>
    public static bool Loops(int id)
        => id >= 1400 && id < EndCutsceneClips;

    /// <summary>
    /// Whether the request is accepted without holding its dialog on the
    /// animation.
    /// </summary>
    /// <param name="id">The cutscene id.</param>
    public static bool FireAndForget(int id)
        => id is (>= FirstCutsceneClip and < 1128) or (>= 1200 and < 1328);

    /// <summary>
    /// Whether the clip has run out, given its elapsed seconds and length.
    /// </summary>
    /// <param name="elapsed">Seconds since the request.</param>
    /// <param name="length">The clip's own length.</param>
    public static bool ReachedEnd(float elapsed, float length)
        => elapsed >= length - EndTolerance;
}
