namespace Pelbenia.Core.World.Commands;

/// <summary>The cheat commands' four execute masks, clientcommand.c's compare == case.</summary>
public enum ConsoleCheat
{
    /// <summary>
    /// Default is zero, the mask used when none is given.
    /// </summary>
    Default,
    Always,
    Never,
    When,
}
