namespace Pelbenia.Core.World.Commands;

/// What a command printed.  `Failed` marks the line as an error.
public sealed record ConsoleResult(string Text, bool Failed = false)
{
    /// <summary>
    /// An error line prints with an "error: " prefix; a plain result prints its text unchanged.
    /// </summary>
    public override string ToString() => Failed ? $"error: {Text}" : Text;
}
