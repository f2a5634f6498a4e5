namespace Pelbenia.Core.World;

/// <summary>What the roll keys ask for this frame.</summary>
public enum RollSpeed : byte
{
    /// <summary>
    /// Stored in a byte; Stopped is zero, the state with no roll key held.
    /// </summary>
    Stopped,
    Slow,
    Fast,
}
