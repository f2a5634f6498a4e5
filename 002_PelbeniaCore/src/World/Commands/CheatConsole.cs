using System.Text;

namespace Pelbenia.Core.World.Commands;

/// <summary>
/// The in-game command console: the line buffer, the history, tab completion and the
/// carrying out of every line entered.
/// </summary>
public sealed class CheatConsole
{
    /// <summary>
    /// A line never grows past this; typing stops and SetLine cuts longer text.
    /// </summary>
    public const int MaxLineLength = 500;

    public const float LineSeconds = 5f;
    public const float ResultSeconds = 5f;

    public const float TabSeconds = 1f;

    public const float LongListSeconds = 4f;

    public const int ListColumn = 4;
    public const int ListRow = 6;
    public const int ListRows = 15;
    public const int ListStep = 5;

    private const int French2Language = 2;
    private const int German2Language = 5;

    private static readonly Dictionary<string, CheatCommand> ByName =
        CheatCommands.All.ToDictionary(c => c.Name, StringComparer.Ordinal);

    private readonly StringBuilder _line = new();
    private readonly List<string> _history = new();
    private int _historyIndex;
    private string? _queued;
    private bool _lastWasTab;
    private int _tabOffset;

    public static CheatConsole Shared { get; } = new();

    public static IReadOnlyList<string> Names { get; } =
        CheatCommands.All.Select(c => c.Name).Order(StringComparer.Ordinal).ToArray();

    public Action<string>? Log { get; set; }

    public CheatScreenText Screen { get; } = new();

    public bool IsOpen { get; private set; }

    public string Line => _line.ToString();
    public int Cursor { get; private set; }
    public IReadOnlyList<string> History => _history;

    /// <summary>
    /// The backtick, or the console key of the two keyboard layouts that lack it.
    /// </summary>
    public static bool IsConsoleCharacter(char c, int language)
        => c == '`' || (c == 176 && language == French2Language)
            || (c == 3 && language == German2Language);

    /// <summary>
    /// Opens or closes the console, only when the options have cheats switched on.
    /// </summary>
    public bool ConsoleKey(Pelbenia.Core.Game.GameOptions? options)
    {
        if (options?.Game.RereadEnableCheats() != Pelbenia.Core.Game.GameOption.On)
        {
            return false;
        }

        if (IsOpen)
        {
            IsOpen = false;
        }
        else
        {
            Open();
        }

        Log?.Invoke(IsOpen ? "cheat console: open" : "cheat console: closed");
        return true;
    }

    private void Open()
    {
        IsOpen = true;
        _lastWasTab = false;
        _historyIndex = _history.Count;
        // The line may have been cleared while closed, so the cursor is pulled back inside it.
        Cursor = Math.Min(Cursor, _line.Length);
    }

    public void Type(char c)
    {
        // Only printable ASCII is taken; control keys such as Tab and Enter have their own
        // methods.
        if (!IsOpen || c is < ' ' or > '~')
        {
            return;
        }

        _lastWasTab = false;
        if (_line.Length >= MaxLineLength)
        {
            return;
        }

        _line.Insert(Cursor, c);
        Cursor++;
    }

    public void Type(string text)
    {
        foreach (char c in text)
        {
            Type(c);
        }
    }

    public void Backspace()
    {
        if (!IsOpen)
        {
            return;
        }

        _lastWasTab = false;
        if (Cursor == 0)
        {
            return;
        }

        _line.Remove(Cursor - 1, 1);
        Cursor--;
    }

    public void MoveCursor(int step)
    {
        if (!IsOpen)
        {
            return;
        }

        Cursor = Math.Clamp(Cursor + step, 0, _line.Length);
        _lastWasTab = false;
    }

    /// <summary>
    /// Steps through the history; it stops at both ends, past the last entry on a blank line.
    /// </summary>
    public void WalkHistory(int step)
    {
        if (!IsOpen || _history.Count == 0)
        {
            return;
        }

        _lastWasTab = false;
        // The index may equal the count, standing for the blank line past the newest entry.
        _historyIndex = Math.Clamp(_historyIndex + step, 0, _history.Count);
        SetLine(_historyIndex < _history.Count ? _history[_historyIndex] : "");
    }

    public void Escape()
    {
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;
        SetLine("");
    }

    /// <summary>
    /// Closes the console and queues the line for the next frame.
    /// </summary>
    public void Enter()
    {
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;
        string line = Line;
        Echo(line);
        // The line is run in Frame, not here, so the world is only touched during the frame
        // update.
        _queued = line;

        // Do not record the same line twice in a row.
        if (line.Length > 0 && (_history.Count == 0 || _history[^1] != line))
        {
            _history.Add(line);
        }

        _historyIndex = _history.Count;
    }

    private void Echo(string line)
    {
        Screen.Add(0, 0, "* ", LineSeconds);
        Screen.Add(2, 0, line, LineSeconds);
    }

    /// <summary>
    /// Completes the last word against the command names; a Tab straight after another
    /// pages the listed names on.
    /// </summary>
    public void Tab()
    {
        if (!IsOpen)
        {
            return;
        }

        string text = Line;
        // With no space, LastIndexOf gives -1 and the whole line is the word.
        int tail = text.LastIndexOf(' ') + 1;
        string word = text[tail..];

        var matches = Names.Where(n => n.StartsWith(word, StringComparison.Ordinal)).ToList();
        // Only a Tab straight after a Tab pages on; any other key resets _lastWasTab, so the list
        // restarts at the first match.
        _tabOffset = _lastWasTab ? _tabOffset + ListStep : 0;

        if (matches.Count == 1)
        {
            // A single match is completed with a trailing space, ready for the argument.
            SetLine(text[..tail] + matches[0] + ' ');
        }
        else if (matches.Count > 1)
        {
            // Several matches only extend the word as far as they all agree.
            SetLine(text[..tail] + CommonPrefix(matches));
            // Paging past the end wraps to the top; with 7 matches and a step of 5, the third Tab
            // goes from 5 back to 0.
            if (_tabOffset >= matches.Count)
            {
                _tabOffset = 0;
            }

            // More names than one page of 15 stay up longer, giving time to page on.
            float seconds = matches.Count >= ListRows + 1 ? LongListSeconds : TabSeconds;
            for (int i = 0; i < ListRows && _tabOffset + i < matches.Count; i++)
            {
                Screen.Add(ListColumn, ListRow + i, matches[_tabOffset + i], seconds);
            }
        }

        // Clears the result row so an old result does not sit under the fresh list.
        Screen.Add(0, 1, "", TabSeconds);
        _lastWasTab = true;
    }

    private static string CommonPrefix(List<string> names)
    {
        string prefix = names[0];
        foreach (string name in names)
        {
            int i = 0;
            while (i < prefix.Length && i < name.Length && prefix[i] == name[i])
            {
                i++;
            }

            prefix = prefix[..i];
        }

        return prefix;
    }

    private void SetLine(string text)
    {
        _line.Clear().Append(text.Length > MaxLineLength ? text[..MaxLineLength] : text);
        Cursor = _line.Length;
    }

    /// <summary>
    /// The once-a-frame work: carry out a queued line, draw the open line and age the screen text.
    /// </summary>
    public void Frame(float dt, GameWorld world, Pelbenia.Core.Game.GameOptions options)
    {
        if (_queued is { } queued)
        {
            _queued = null;
            string result = Execute(queued, world, options);
            Log?.Invoke($"cheat console: \"{queued}\" -> \"{result}\"");

            Screen.Add(0, 1, result, ResultSeconds);
            SetLine("");
        }

        if (IsOpen)
        {
            Screen.Add(0, 0, ">", LineSeconds);
            Screen.Add(2, 0, Line, LineSeconds);
        }

        Screen.Age(dt);
    }

    /// <summary>
    /// Runs a line that came from outside the keyboard at once, closing the console.
    /// </summary>
    public string Submit(string line, GameWorld world, Pelbenia.Core.Game.GameOptions options)
    {
        IsOpen = false;
        Echo(line);
        // Same rule as Enter: blank lines and immediate repeats are not recorded.
        if (line.Length > 0 && (_history.Count == 0 || _history[^1] != line))
        {
            _history.Add(line);
        }

        _historyIndex = _history.Count;
        string result = Execute(line, world, options);
        Log?.Invoke($"cheat console: \"{line}\" -> \"{result}\"");

        Screen.Add(0, 1, result, ResultSeconds);
        SetLine("");

        return result;
    }

    /// <summary>
    /// One complete line. Returns the result line; an empty one means nothing to say.
    /// </summary>
    public string Execute(string line, GameWorld world, Pelbenia.Core.Game.GameOptions? options)
    {
        // Nested calls from SpliceBrackets pass the options on, so this fallback only matters for
        // the outermost call.
        options ??= world?.Data.Options;

        int start = 0;
        while (start < line.Length && (line[start] is '\t' or ' '))
        {
            start++;
        }

        var text = new StringBuilder(line[start..]);

        // A line opening with a quote has the quote blanked out.
        if (text.Length > 0 && text[0] == '"')
        {
            text[0] = ' ';
        }

        // A '[...]' around a command is run first, and its result takes its place.
        if (!SpliceBrackets(text, world, options))
        {
            return "missing ']'";
        }

        string body = text.ToString();
        start = 0;
        while (start < body.Length && (body[start] is '\t' or ' '))
        {
            start++;
        }

        int end = start;
        while (end < body.Length && body[end] is not (' ' or '='))
        {
            end++;
        }

        string verb = body[start..end];
        // Blanks and '=' between verb and argument are all skipped, so "god = 1" and "god 1" give
        // the same rest.
        while (end < body.Length && body[end] is ' ' or '=')
        {
            end++;
        }

        string rest = body[end..].TrimEnd('\t', ' ', '\r', '\n');

        if (!ByName.TryGetValue(verb, out CheatCommand? command))
        {
            return $"Function {verb} not found";
        }

        // The verb is checked before the options, so an unknown name is reported even with cheats
        // off.
        if (CheatsEnabled(world, options))
        {
            // A command that takes no argument gets an empty one whatever follows the verb.
            command.Run(new CheatCall(this, world, command.Argument == CheatArgument.None ? "" : rest));
        }

        // A command's own output goes through the CheatCall, not this return value, so a bracket
        // splice inserts an empty string.
        return "";
    }

    /// <summary>
    /// Each bracketed command outside double quotes is executed and what it produced takes
    /// the place of the brackets.
    /// </summary>
    private bool SpliceBrackets(StringBuilder text, GameWorld world, Pelbenia.Core.Game.GameOptions? options)
    {
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char here = text[i];
            if (here == '"')
            {
                quoted = !quoted;
            }

            if (here != '[' || quoted)
            {
                continue;
            }

            int depth = 0, close = -1;
            bool nestedQuoted = false;
            // The scan starts on the '[' itself, so depth is 1 at once and the matching ']' brings
            // it back to 0.
            for (int j = i; j < text.Length; j++)
            {
                if (text[j] == '"')
                {
                    nestedQuoted = !nestedQuoted;
                    continue;
                }

                if (nestedQuoted)
                {
                    continue;
                }

                if (text[j] == '[')
                {
                    depth++;
                }
                else if (text[j] == ']' && --depth == 0)
                {
                    close = j;
                    break;
                }
            }

            if (close < 0)
            {
                return false;
            }

            string spliced = Execute(text.ToString(i + 1, close - i - 1), world, options);
            // An unclosed bracket inside the brackets fails the whole line rather than splicing
            // the error text.
            if (spliced == "missing ']'")
            {
                return false;
            }

            text.Remove(i, close - i + 1).Insert(i, spliced);
            // Skips past the inserted text so it is not scanned again; for an empty splice, i
            // drops back one and the loop's increment lands on the character that followed ']'.
            i += spliced.Length - 1;
        }

        return true;
    }

    /// <summary>
    /// Whether the options allow cheats. Any set value marks the campaign as having used them.
    /// </summary>
    public static bool CheatsEnabled(GameWorld world, Pelbenia.Core.Game.GameOptions? options)
    {
        var enableCheats = options?.Game.RereadEnableCheats() ?? Pelbenia.Core.Game.GameOption.Unset;
        // Even an Off setting counts as used; only Unset leaves the campaign unmarked.
        if (enableCheats != Pelbenia.Core.Game.GameOption.Unset)
        {
            world?.Campaign.MarkCheatUsed();
        }

        return enableCheats == Pelbenia.Core.Game.GameOption.On;
    }

    /// <summary>
    /// Reads a signed whole number after leading blanks, clamped into the int range;
    /// null when there are no digits.
    /// </summary>
    public static int? ScanInt(string text)
    {
        int i = 0;
        while (i < text.Length && text[i] is '\t' or '\n' or '\v' or '\f' or '\r' or ' ')
        {
            i++;
        }

        bool negative = false;
        if (i < text.Length && text[i] is '+' or '-')
        {
            negative = text[i++] == '-';
        }

        int digits = i;
        long value = 0;
        while (i < text.Length && text[i] is >= '0' and <= '9')
        {
            // Capping at int.MaxValue + 1 stops long overflowing and still lets "-2147483648"
            // reach int.MinValue.
            value = Math.Min(value * 10 + (text[i] - '0'), (long)int.MaxValue + 1);
            i++;
        }

        // A sign with no digits after it also gives null.
        return i == digits ? null : (int)Math.Clamp(negative ? -value : value, int.MinValue, int.MaxValue);
    }
}
