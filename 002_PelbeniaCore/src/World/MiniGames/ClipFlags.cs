namespace Pelbenia.Core.World.MiniGames;

/// <summary>
/// The CSWDAnimationInfo listflags bits.  FadeOut (0x400) and NonMangled (0x10000) are recognised by the string
/// parser but have no consumer in EvalClip; the rest shape the scheduler exactly as given.
/// </summary>
[Flags]
public enum ClipFlags
{
    /// <summary>
    /// 0x100 and 0x200 are unused; FadeOut is parsed but has no consumer.
    /// </summary>
    None = 0,
    FireAndForget = 0x1,
    NoBlend = 0x2,
    LoopEvent = 0x4,
    Overlay = 0x8,
    CopyTime = 0x10,
    Queue = 0x20,
    NoReuse = 0x40,
    Stop = 0x80,
    FadeOut = 0x400,
}
