namespace Pelbenia.Core.World.Commands;

/// <summary>
/// The console's screen text: a message at a column and a row that lasts a number of
/// seconds, where a later message at the same cell replaces the earlier one.
/// </summary>
public sealed class CheatScreenText
{
    public sealed class Entry
    {
        public Entry(int column, int row, string text, float seconds)
        {
            Column = column;
            Row = row;
            Text = text;
            Seconds = seconds;
        }

        public int Column { get; }
        public int Row { get; }
        public string Text { get; internal set; }
        public float Seconds { get; internal set; }
    }

    private readonly List<Entry> _entries = new();

    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// Bumped whenever text changes or an entry is added or dies.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Updates the entry at the same cell, or else adds one.
    /// </summary>
    public void Add(int column, int row, string text, float seconds)
    {
        foreach (Entry entry in _entries)
        {
            if (entry.Column == column && entry.Row == row)
            {
                if (entry.Text != text)
                {
                    // Version moves only on a real text change; refreshing the time alone does not
                    // count.
                    Version++;
                }

                entry.Text = text;
                entry.Seconds = seconds;
                return;
            }
        }

        // At most one entry per cell, since an existing one is always reused.
        _entries.Add(new Entry(column, row, text, seconds));
        Version++;
    }

    public void Age(float dt)
    {
        // Going backwards lets RemoveAt run without skipping the next entry.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            _entries[i].Seconds -= dt;
            // An entry added with zero or fewer seconds dies on the next Age call.
            if (_entries[i].Seconds <= 0f)
            {
                _entries.RemoveAt(i);
                Version++;
            }
        }
    }

    public string? At(int column, int row)
    {
        foreach (Entry entry in _entries)
        {
            if (entry.Column == column && entry.Row == row)
            {
                return entry.Text;
            }
        }

        return null;
    }
}
