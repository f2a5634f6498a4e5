using Pelbenia.Core.World.Commands;

namespace Pelbenia.Game.Automation;

/// <summary>One command line of a --probe file, run through the control channel's command set.</summary>
/// <remarks>
/// The file holds one control line per line, read by ConsoleSources.ReadStep: blank lines and
/// lines starting with # are skipped, a " #" ends a line's command, and a line starting with "?"
/// may fail without stopping the probe; a line starting with "onload " is a console line run
/// once the world is up, like --onload's.
/// </remarks>
public sealed class ProbeLine
{
    private const string OnLoadPrefix = "onload ";

    public ProbeLine(int number, string command, bool mayFail)
    {
        Number = number;
        Command = command;
        MayFail = mayFail;
    }

    /// <summary>The line's number in the file, from 1.</summary>
    public int Number { get; }
    /// <summary>The control line to run.</summary>
    public string Command { get; }
    /// <summary>Whether a reply other than ok lets the probe go on.</summary>
    public bool MayFail { get; }

    /// <summary>The file's command lines, in file order.</summary>
    public static List<ProbeLine> Read(string text)
    {
        var lines = new List<ProbeLine>();
        var all = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < all.Length; i++)
        {
            if (ConsoleSources.ReadStep(all[i]) is not (var command, var mayFail) || IsOnLoad(command)) continue;
            lines.Add(new ProbeLine(i + 1, command, mayFail));
        }
        return lines;
    }

    /// <summary>The file's onload console lines, in file order, without their prefix.</summary>
    public static IEnumerable<string> ReadOnLoad(string text)
        => text.Replace("\r\n", "\n").Split('\n')
            .Select(l => ConsoleSources.ReadStep(l)?.Command ?? "")
            .Where(IsOnLoad)
            .Select(l => l[OnLoadPrefix.Length..].Trim())
            .Where(l => l.Length > 0);

    private static bool IsOnLoad(string line) => line.StartsWith(OnLoadPrefix, StringComparison.OrdinalIgnoreCase);
}
