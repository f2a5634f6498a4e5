using Pelbenia.Core.World;

namespace Pelbenia.Core.Automation;

/// The pure resolver behind `reply`: the door text's 1-based number pick over the OPEN
/// node's replies, exactly - index 0 reads as avatar echo, index 1 is the Bye exit. A
/// number is never matched against reply text. Unknown means no reply carries that
/// saved number; AmbiguousPositions happens only when one old dialogue carries the saved
/// number twice (eMulti/Terminal can score both rows), where the probe does NOT silently
/// take the first live row - it refuses and lists the matching 1-based positions.
public sealed record ReplyPick(int Position, ConversationReply? Reply, string? Error)
{
    /// <summary>
    /// Success is the absence of an error; Reply can be null even when Position is set.
    /// </summary>
    public bool Ok => Error == null;
}
