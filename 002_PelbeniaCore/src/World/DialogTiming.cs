using Pelbenia.Core.Formats.Dialog;

namespace Pelbenia.Core.World;

/// <summary>A dialogue node's own timer, in seconds, and the wait flags it holds under.</summary>
public readonly record struct NodeTiming(float Timer, int WaitFlags);

/// <summary>
/// How long a dialogue line holds. A node's own timer is its written delay where it has one;
/// otherwise the conversation's entry delay, plus the time to read the line when no voice speaks
/// it. The hold is that timer stretched by what is still running: the camera clip under wait
/// flag 1 (always in an animated cut), the voice under wait flag 2, and the participants' clips
/// and the fade in any case.
/// </summary>
public static class DialogTiming
{
    /// <summary>Characters read in a second.</summary>
    public const float ReadingRate = 15f;

    /// <summary>The least time an unvoiced line with text stays up.</summary>
    public const float ShortestRead = 2f;

    public static NodeTiming Entry(DialogNode entry, float delayEntry, bool voiced, bool animatedCut, string readingText)
        => Of(entry, delayEntry, voiced, animatedCut, readingText);

    /// <summary>A reply's timing; a reply has no voice of its own to wait for.</summary>
    public static NodeTiming Reply(DialogNode reply, float delayEntry, bool animatedCut, string readingText)
        => Of(reply, delayEntry, false, animatedCut, readingText);

    /// <summary>The timer stretched by what its wait flags wait for, and by the clips and the fade.</summary>
    public static float Hold(NodeTiming timing, float camera, float voice, float participants, float fade = 0f)
    {
        float hold = MathF.Max(timing.Timer, MathF.Max(participants, fade));
        if ((timing.WaitFlags & 1) != 0) hold = MathF.Max(hold, camera);
        if ((timing.WaitFlags & 2) != 0) hold = MathF.Max(hold, voice);
        return hold;
    }

    /// <summary>Seconds to read a line: nothing for a blank one, else its length at the reading rate, at least the shortest read.</summary>
    public static float ReadingSeconds(string text)
        => string.IsNullOrWhiteSpace(text) ? 0f : MathF.Max(ShortestRead, text.Length / ReadingRate);

    private static NodeTiming Of(DialogNode node, float delayEntry, bool voiced, bool animatedCut, string readingText)
    {
        float timer = node.Delay ?? delayEntry + (voiced ? 0f : ReadingSeconds(readingText));
        return new NodeTiming(timer, node.WaitFlags | (animatedCut ? 1 : 0));
    }
}
