using System.Text.RegularExpressions;

namespace Pelbenia.Core.Automation;

/// <summary>
/// A fixed ring of host lines, indexed by a running count modulo Capacity; every member takes the
/// same lock.
/// </summary>
public sealed class LogTap
{
    /// The retained tail of the host out stream - the sink is hot, this is a window.
    public const int Capacity = 20000;
    private readonly object _lock = new();
    private readonly string[] _lines = new string[Capacity];
    private long _count;
    /// <summary>
    /// -1 means no command has begun yet.
    /// </summary>
    private long _commandMark = -1, _previousCommandMark = -1, _consumed;
    /// How many host lines have gone by - the cursor a wait samples now and hands back
    /// as `after`, so only later lines match.
    public long Mark { get { lock (_lock) return _count; } }

    /// Freezes the current mark as this command's `logcontains` baseline. The following
    /// command still starts at that old window unless its own result is read, so a probe
    /// line emitted while returning from GUI automation belongs to that predecessor.
    public void BeginCommand()
    {
        lock (_lock)
        {
            _previousCommandMark = _commandMark;
            _commandMark = _count;
        }
    }

    /// The default `logcontains` cursor. A command-set mark hides prior traffic, returned
    /// lines remain hidden after their command succeeds, and an async event can predate
    /// that result (closing a GUI can note the menu which opened it) - so the window is
    /// one command back from the mark, minus whatever earlier waits consumed. Background
    /// roster/clock/compiler chatter scrolls a static window off the capped hot tail on
    /// its own.
    public long WaitStart
    {
        get
        {
            // The window is never older than the ring holds: after 25000 lines the floor is 5000
            // whatever the marks say.
            lock (_lock)
                return Math.Max(Math.Max(
                        _previousCommandMark >= 0 ? _previousCommandMark
                            : _commandMark >= 0 ? _commandMark : _count, _consumed),
                    _count - Capacity);
        }
    }

    /// A wait that answered remembers how far it read: the next wait's default window
    /// starts there, so one event line never satisfies two waits. A miss advances
    /// nothing - a retry has to see the same window to find a line that arrived late.
    public void Consume(long cursor) { lock (_lock) _consumed = Math.Max(_consumed, cursor); }

    /// What is ours, not the game's: waits filter against our own probe echoes (see
    /// ProbeCommand.EchoText), control: command lines (a `mark take`, anything issued),
    /// and the command host's `control>` echo. Only the lines that would otherwise
    /// match launcher commands (UseItemCommand's "use"/"submit" tokens sit in every mark and
    /// touch line) are filtered - HostLoggingService notes routine downloads on its own, and
    /// chrome:/mod-manager: lines stay deliberately domain-specific.
    public static bool IsEcho(string line) =>
        line.StartsWith("probe:", StringComparison.Ordinal)
        || line.StartsWith("control>", StringComparison.Ordinal)
        || line.StartsWith("control:", StringComparison.Ordinal);

    /// Breaks a chunk at newlines and files each line; a CR the engine split mid-line
    /// is dropped, so probe: lines compare clean.
    public void Add(string text)
    {
        lock (_lock)
            foreach (var line in text.Split('\n'))
                _lines[_count++ % Capacity] = line.TrimEnd('\r');
    }

    /// The first retained line at or after cursor against a pattern of the caller's
    /// choosing, advancing the cursor past it - or past everything, when the wait
    /// gives up. Echo lines are skipped by IsEcho. A cursor that scrolled out of
    /// the window resumes at the oldest retained line, so no event is missed.
    public string? Find(ref long cursor, Regex pattern)
    {
        lock (_lock)
        {
            // Lines at or below count minus Capacity have been overwritten in the ring.
            cursor = Math.Max(cursor, _count - Capacity);
            while (cursor < _count)
            {
                var line = _lines[cursor++ % Capacity];
                // The cursor is already past the returned line, so the next call resumes after it.
                if (!IsEcho(line) && pattern.IsMatch(line)) return line;
            }
            // On a miss the cursor ends at the current count.
            return null;
        }
    }
}
