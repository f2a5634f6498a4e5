namespace Pelbenia.Core.World;

/// <summary>The four command-box rows only a live mine offers.</summary>
public enum MineActionKind
{
    /// <summary>
    /// Explicit values 25 to 28 are command-box row ids, so they are not renumbered to start at
    /// zero.
    /// </summary>
    Disarm = 25,
    Recover = 26,
    Flag = 27,
    Examine = 28,
}
