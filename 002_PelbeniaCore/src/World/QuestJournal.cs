using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// The client's copy of the journal: what the server has reported per quest.
    /// An entry's text, which list it's filed under, and what's unread.
    /// </summary>
    public sealed class QuestJournal
    {
        readonly GameData Game;
        readonly TextCodePage? Page;
        readonly List<JournalEntry> _entries;

        JournalTable? _table;
        int _tableTalkVersion;

        public QuestJournal(GameData data, TextCodePage? page = null)
        {
            Game = data;
            Page = page;

            _entries = new List<JournalEntry>();
            Active = new JournalList();
            Completed = new JournalList();
        }

        /// <summary>
        /// Quest catalog and text tables the client can supply from its installation.
        /// Quests not in the client's catalog can still be recorded.
        ///
        /// Read again when the talk table changes.
        /// </summary>
        public JournalTable Table
        {
            get
            {
                if (_table == null || (Game != null && _tableTalkVersion != Game.TalkTableVersion))
                {
                    _tableTalkVersion = Game?.TalkTableVersion ?? 0;
                    _table = Game == null ? new JournalTable() : JournalTable.Read(Game);
                }
                return _table;
            }
        }

        public IReadOnlyList<JournalEntry> Entries => _entries;
        public JournalList Active { get; }
        public JournalList Completed { get; }

        public JournalList List(bool completed) => completed ? Completed : Active;

        public JournalSort SortOrder { get; set; }
        /// <summary>The next full resend replaces the lists.</summary>
        public bool SortResetPending { get; set; }
        public bool ShowingCompleted { get; set; }

        /// <summary>
        /// The campaign day the journal stamps are counted from.
        /// </summary>
        public uint FirstStampDay { get; set; }

        public event Action? Changed;

        public int Count => _entries.Count;
        public JournalEntry? Find(string tag)
        {
            for (var i = _entries.Count - 1; i >= 0; i--)        // newest posting wins a dupe tag
                if (_entries[i].Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) return _entries[i];
            return null;
        }

        public int StateOf(string tag) => Find(tag)?.State ?? 0;
        public bool Contains(string tag) => Find(tag) != null;

        /// <summary>
        /// Sets a quest's state, filling in its name, priority, planet and the
        /// state's text from the catalog when it has them, and files it under
        /// the active or completed list.
        /// </summary>
        public JournalEntry? SetEntryState(string tag, int state, bool suppressUnread, JournalStamp? stamp = null)
        {
            var entry = Find(tag);
            if (entry == null)
            {
                entry = new JournalEntry(tag, Page ?? Game?.TextPage);
                _entries.Add(entry);
            }
            if (stamp is { } received) entry.Stamp = received;
            entry.State = state;
            var hasStateText = false;

            if (Table.Category(tag) is { } record)
            {
                entry.Name = record.Name;
                entry.Priority = record.Priority;
                entry.PlotIndex = record.PlotIndex;
                entry.PlanetId = record.PlanetId;
                if (record.States.TryGetValue(state, out var at))
                {
                    hasStateText = true;
                    entry.Text = at.Text;
                    entry.End = at.End;
                    if (Game != null && Table.EntryXp(Game, tag, state) is { } xp)
                        entry.Xp = xp;
                }
            }
            entry.ServerUnread = !suppressUnread;
            var completed = hasStateText && entry.End;
            if (!entry.InClient)
            {
                entry.Unread = !suppressUnread;
                List(completed).Append(entry, completed);
            }
            else
            {
                entry.Unread = true;
                if (entry.FiledCompleted != completed)
                {
                    List(entry.FiledCompleted).Remove(entry);
                    List(completed).Append(entry, completed);
                }
                else List(completed).Dirty = true;
            }
            Flush();

            Changed?.Invoke();
            return entry;
        }

        /// <summary>Removes a quest from the journal and the client lists.</summary>
        public JournalEntry? Remove(string tag)
        {
            var entry = Find(tag);
            if (entry == null) return null;
            _entries.Remove(entry);
            if (entry.InClient) List(entry.FiledCompleted).Remove(entry);
            Changed?.Invoke();
            return entry;
        }

        /// <summary>
        /// A (re)join: the client drops both lists, then files every quest the
        /// server still has, with the server's unread flags.
        /// </summary>
        public void FullResend()
        {
            Active.Clear();
            Completed.Clear();
            foreach (var e in _entries)
            {
                e.Unread = e.ServerUnread;
                List(e.End).Append(e, e.End);
            }
            foreach (var e in _entries) e.ServerUnread = false;
            Flush();
            Changed?.Invoke();
        }

        /// <summary>Re-sorts whatever the window draws from, if a new entry went in.</summary>
        public void Flush()
        {
            if (Active.Dirty) Active.Sort();
            if (Completed.Dirty) Completed.Sort();
        }

        public JournalList Sorted(bool completed)
        {
            Flush();
            return List(completed);
        }

        /// <summary>The chosen list is re-sorted on the spot when its sort changes.</summary>
        public void SetMode(bool completed, JournalSort mode)
        {
            var list = List(completed);
            list.Mode = mode;
            list.Sort();
            Changed?.Invoke();
        }

        /// <summary>
        /// Marks the given rows of a list as read.
        /// </summary>
        public void ClearUnread(bool completed, IEnumerable<int> rows)
        {
            var list = Sorted(completed);
            foreach (var row in rows)
                if (row >= 0 && row < list.Count) list[row].Unread = false;
        }

        /// <summary>Any quest on the active list unread here - the journal tab's mark.</summary>
        public bool ActiveUnread => Active.AnyUnread;
        public bool AnyUnread => Active.AnyUnread || Completed.AnyUnread;

        /// <summary>Everything read, lists kept.</summary>
        public int ClearAllUnread() => Active.ClearUnread() + Completed.ClearUnread();

        /// <summary>A stamp for a campaign clock in seconds, counted from <see cref="FirstStampDay"/>.</summary>
        public JournalStamp StampAt(double campaignSeconds) =>
            JournalStamp.FromClock(campaignSeconds, FirstStampDay);

        /// <summary>Hands a quest over from a save file, keeping the file's own time.</summary>
        public JournalEntry? Load(string tag, int state, JournalStamp stamp)
        {
            var e = SetEntryState(tag, state, true, stamp);
            // Later stamps count from the day after the latest one loaded.
            if (stamp.Day != uint.MaxValue && stamp.Day >= FirstStampDay)
                FirstStampDay = stamp.Day + 1;
            return e;
        }
    }
}
