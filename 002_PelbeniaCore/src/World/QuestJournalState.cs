/*
 * Holds one quest's journal state and the ordered lists the journal window draws from. A
 * JournalEntry carries the catalog fields, its stamp and its unread flags. Its InClient and
 * FiledCompleted flags are set only by JournalList, the one place that knows where the entry is
 * filed. A JournalList keeps entries in arrival order plus a separate row-to-index order that Sort
 * rebuilds from Compare. Append and Remove keep the two in step and mark the list dirty.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// One quest's entry in the journal: where it stands, what its page says,
    /// and which list it is filed under.
    /// </summary>
    public sealed class JournalEntry
    {
        /// <summary>
        /// Always lower-case, and set only once, in the constructor.
        /// </summary>
        public string Tag { get; }
        string _name = "";

        /// <summary>
        /// The quest's display name encoded in the entry's code page, for sorting by name.
        /// </summary>
        internal byte[] NameBytes { get; private set; } = Array.Empty<byte>();

        public string Name
        {
            get => _name;
            internal set
            {
                _name = value;
                // Re-encoded on every set, so NameBytes always follows Name for the byte-wise name
                // sort.
                NameBytes = _page.Encode(value);
            }
        }
        readonly TextCodePage _page;
        /// <summary>The entry's text for its current state.</summary>
        public string Text { get; internal set; } = "";
        public int State { get; internal set; } = -1;
        /// <summary>The quest's priority; uint.MaxValue when the quest isn't in the table.</summary>
        public uint Priority { get; internal set; } = uint.MaxValue;
        /// <summary>The quest's plot index.</summary>
        public int PlotIndex { get; internal set; }
        /// <summary>The quest's planet id; -1 when not known.</summary>
        public int PlanetId { get; internal set; } = -1;
        public int Xp { get; internal set; }
        public bool End { get; internal set; }
        /// <summary>When the entry was received.</summary>
        public JournalStamp Stamp { get; internal set; } = new(uint.MaxValue, uint.MaxValue);
        internal JournalEntry(string tag, TextCodePage? page = null)
        {
            Tag = tag.ToLowerInvariant();
            // With no page given, names are encoded as Western.
            _page = page ?? TextCodePage.Western;
        }
        /// <summary>
        /// Whether the client currently lists this quest.
        /// </summary>
        internal bool InClient { get; set; }
        /// <summary>
        /// The server's "new to this character" flag, which a full resend turns
        /// into the unread mark.
        /// </summary>
        public bool ServerUnread { get; internal set; }
        /// <summary>Unread now, on the client's side - where the mark is actually decided.</summary>
        public bool Unread { get; internal set; }
        /// <summary>Which list the client has it filed under - completed or active.</summary>
        public bool FiledCompleted { get; internal set; }
        public override string ToString() => $"{Tag} {State}";
    }

    /// <summary>
    /// One of the journal window's two lists - completed quests, or active
    /// ones. A row is an index into the list's entries, kept ordered by the
    /// chosen sort.
    /// </summary>
    public sealed class JournalList
    {
        public JournalSort Mode { get; internal set; }
        readonly List<JournalEntry> _entries = new();
        /// <summary>
        /// Each _order[row] is an index into _entries, and rows are drawn in this order.
        /// </summary>
        readonly List<int> _order = new();
        /// <summary>A new entry went in since the order was last built.</summary>
        internal bool Dirty { get; set; }
        public int Count => _order.Count;
        public JournalEntry this[int row] => _entries[_order[row]];
        /// <summary>Whether a quest is unread <i>here</i> - the mark that is drawn.</summary>
        public bool AnyUnread
        {
            get
            {
                foreach (var e in _entries)
                    if (e.Unread) return true;
                return false;
            }
        }

        internal int ClearUnread()
        {
            var n = 0;
            foreach (var e in _entries)
                if (e.Unread)
                {
                    e.Unread = false;
                    n++;
                }
            return n;
        }

        internal void Append(JournalEntry entry, bool completed)
        {
            // The entry records which list holds it, and QuestJournal relies on that to pick the
            // right list for Remove.
            entry.FiledCompleted = completed;
            entry.InClient = true;
            _entries.Add(entry);
            // A new entry takes the last row until the next Sort places it.
            _order.Add(_entries.Count - 1);
            Dirty = true;
        }

        /// <summary>Pulls an entry out of its list; the caller has to know <b>which</b> list it's filed under.</summary>
        internal bool Remove(JournalEntry entry)
        {
            var at = _entries.IndexOf(entry);
            if (at < 0) return false;
            _entries.RemoveAt(at);
            // Removes the row that pointed at the entry, then shifts higher indexes down to match
            // the shortened _entries. Example: entries A, B, C with order 2, 0, 1; removing B
            // gives entries A, C and order 1, 0, which still reads C then A.
            _order.Remove(at);
            for (var r = 0; r < _order.Count; r++)
                if (_order[r] > at) _order[r]--;
            entry.InClient = false;
            Dirty = true;
            return true;
        }

        internal void Clear()
        {
            // Cleared entries become unlisted, so the next SetEntryState or FullResend appends
            // them again instead of moving them.
            foreach (var e in _entries) e.InClient = false;
            _entries.Clear();
            _order.Clear();
            Dirty = true;
        }

        internal void Sort()
        {
            Dirty = false;
            var count = _order.Count;
            for (var i = 0; i < count; i++)
            {       // selection sort
                // best tracks the entry that Compare ranks highest, where a positive Compare means
                // the first argument comes first. Example in the default mode with stamps on days
                // 1, 3 and 2: the rows become day 3, day 2, day 1, so the newest comes first.
                var best = i;
                for (var j = i + 1; j < count; j++)
                    if (Compare(Mode, _entries[_order[best]], _entries[_order[j]]) < 0) best = j;
                (_order[i], _order[best]) = (_order[best], _order[i]);
            }
        }

        /// <summary>
        /// A positive result means a sorts before b. Ties under Priority and Planet fall back to
        /// the receipt stamp, where the later stamp gives a positive result and so the newer entry
        /// comes first. Under Planet the higher id comes first.
        /// </summary>
        public static int Compare(JournalSort mode, JournalEntry a, JournalEntry b) => mode switch
        {
            // Byte order of the encoded names.
            JournalSort.Name => CompareNames(a.NameBytes, b.NameBytes),
            // The lower the priority value, the earlier the quest sorts.
            JournalSort.Priority => a.Priority < b.Priority ? 1 : a.Priority > b.Priority ? -1 : CompareReceived(a, b),
            // Planet id, then when received.
            JournalSort.Planet => a.PlanetId > b.PlanetId ? 1 : a.PlanetId < b.PlanetId ? -1 : CompareReceived(a, b),
            _ => CompareReceived(a, b)
        };

        /// <summary>
        /// By when the entries were received.
        /// </summary>
        static int CompareReceived(JournalEntry a, JournalEntry b) => Math.Sign(a.Stamp.CompareTo(b.Stamp));

        /// <summary>
        /// A byte-wise unsigned comparison, which also strictly orders names that
        /// render alike.
        /// </summary>
        static int CompareNames(byte[] a, byte[] b)
        {
            var cmp = a.AsSpan().SequenceCompareTo(b);
            // The sign is flipped so that the byte-wise smaller name sorts first, which gives
            // ascending names.
            return cmp < 0 ? 1 : cmp > 0 ? -1 : 0;
        }
    }
}
