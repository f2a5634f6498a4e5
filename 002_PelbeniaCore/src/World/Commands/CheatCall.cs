namespace Pelbenia.Core.World.Commands;

/// <summary>The argument of a cheat line, handed to its command.</summary>
public sealed class CheatCall
{
    public CheatCall(CheatConsole console, GameWorld? world, string argument)
    {
        Console = console;
        World = world;
        Argument = argument;
    }

    public CheatConsole Console { get; }
    public GameWorld? World { get; }
    public string Argument { get; }

    /// <summary>The scanned number, or 0 when there is none.</summary>
    public int Number => CheatConsole.ScanInt(Argument) ?? 0;

    /// <summary>
    /// The scanned number, or <see cref="int.MaxValue"/> when there is none.
    /// </summary>
    public long IntArgument => CheatConsole.ScanInt(Argument) ?? int.MaxValue;

    /// <summary>Everything up to the first space.</summary>
    public string Word
    {
        get
        {
            int space = Argument.IndexOf(' ');
            // Only the first space splits the word, so a leading space yields an empty word.
            return space < 0 ? Argument : Argument[..space];
        }
    }
}
