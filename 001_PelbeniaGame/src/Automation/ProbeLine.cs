namespace Pelbenia.Game.Automation;

/// <summary>One command line of a --probe file, run through the control channel's command set.</summary>
/// <remarks>
/// The file holds one control line per line. Blank lines and lines starting with # are skipped;
/// a line starting with "onload " is a console line run once the world is up, like --onload's;
/// a line starting with "-" may fail without stopping the probe.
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
            string line = all[i].Trim();
            if (line.Length == 0 || line.StartsWith('#') || IsOnLoad(line)) continue;
            bool mayFail = line.StartsWith('-');
            lines.Add(new ProbeLine(i + 1, mayFail ? line[1..].TrimStart() : line, mayFail));
        }
        return lines;
    }

    /// <summary>The file's onload console lines, in file order, without their prefix.</summary>
    public static IEnumerable<string> ReadOnLoad(string text)
        => text.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim())
            .Where(IsOnLoad)
            .Select(l => l[OnLoadPrefix.Length..].Trim())
            .Where(l => l.Length > 0);

    private static bool IsOnLoad(string line) => line.StartsWith(OnLoadPrefix, StringComparison.OrdinalIgnoreCase);
}
