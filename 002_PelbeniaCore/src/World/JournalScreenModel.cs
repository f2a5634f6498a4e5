using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The journal screen's state - the open filter, the sort modes, the selection, and the read markers - over the
/// quest journal.
/// </summary>
public sealed class JournalScreenModel
{
    private readonly QuestJournal _journal;
    /// <summary>
    /// These are row indices into the current filter's sorted list, and may repeat. They only make
    /// sense while that filter and sort stay in place, which is why Swap flushes them first.
    /// </summary>
    private readonly List<int> _read = [];

    public JournalScreenModel(QuestJournal journal)
    {
        _journal = journal;
        Selected = -1; // no selection before the first fill
        SortButtonMode = JournalSort.Name; // what the sort button reads on the first opening
    }

    /// <summary>The record the screen opens, refills and closes over.</summary>
    public QuestJournal Journal => _journal;

    /// <summary>Active quests (false) or Completed (true).</summary>
    public bool ShowingCompleted => _journal.ShowingCompleted;

    /// <summary>The rows the list shows - the mode-sorted list of the open filter.</summary>
    public JournalList Shown => _journal.Sorted(ShowingCompleted);

    /// <summary>The highlighted row (-1 with no quests).</summary>
    public int Selected { get; private set; }

    /// <summary>The title's part - the active sort key.</summary>
    public JournalSort TitleMode { get; private set; }

    /// <summary>The sort button's part - the mode the next press leaves the list in.</summary>
    public JournalSort SortButtonMode { get; private set; }

    /// <summary>
    /// The read row markers - one per row selected since they were last cleared.
    /// </summary>
    public IReadOnlyList<int> ReadRows => _read;

    /// <summary>The sort mode after the given one, cycling through the four.</summary>
    public static JournalSort Next(JournalSort mode) => (JournalSort)(((int)mode + 1) % 4);

    /// <summary>
    /// The screen's open: a pending sort reset opens at order received, else at the journal's sort order; then the
    /// rows fill and the first row is selected.
    /// </summary>
    public void Open()
    {
        // The pending reset is consumed here even when the journal is not opened again. Only the
        // next open starts at order received.
        var mode = _journal.SortResetPending ? JournalSort.OrderReceived : _journal.SortOrder;
        _journal.SortResetPending = false;
        _journal.SetMode(ShowingCompleted, mode);
        // The button always names the mode after the title's. With OrderReceived shown, it names
        // its successor.
        SortButtonMode = Next(mode);
        TitleMode = mode;
        Fill();
    }

    /// <summary>Fill - selects the first row when the filtered list has rows, else none.</summary>
    public void Fill()
    {
        Selected = -1;
        if (Shown.Count > 0) Select(0);
    }

    /// <summary>SelectListItem - a row outside the list is refused; a selected row is marked read.</summary>
    public void Select(int row)
    {
        // A refused row changes neither the selection nor the read markers.
        if (row < 0 || row >= Shown.Count) return;
        Selected = row;
        // Reselecting a row adds it again. ClearUnread receives the duplicates.
        _read.Add(row);
    }

    /// <summary>The sort button: moves to the next sort mode and refills.</summary>
    public void Sort()
    {
        // The next mode comes from the list's own mode, not TitleMode. Four modes cycle, so from
        // mode 3 it wraps to 0.
        var mode = Next(Shown.Mode);
        _journal.SortOrder = mode;
        _journal.SetMode(ShowingCompleted, mode);
        SortButtonMode = Next(mode);
        TitleMode = mode;
        Fill();
    }

    /// <summary>
    /// The show button: clear the read markers, carry the shown mode over as the sort order and the title mode,
    /// switch the filter, refill at row 0.
    /// </summary>
    public void Swap()
    {
        ClearRead();
        // The old filter's mode is saved as the sort order before the filter flips. The new
        // filter's list keeps whatever mode it already had, and only the title takes the carried
        // order.
        _journal.SortOrder = Shown.Mode;
        _journal.ShowingCompleted = !_journal.ShowingCompleted;
        TitleMode = _journal.SortOrder;
        Fill();
    }

    /// <summary>Closing the screen flushes the read markers.</summary>
    public void Close() => ClearRead();

    /// <summary>Flushes the read markers at once.</summary>
    public void ClearReadNow() => ClearRead();

    /// <summary>Whether the journal has an unread entry.</summary>
    public bool AnyUnread => _journal.AnyUnread;

    /// <summary>Forgets the read markers and clears every unread flag, returning what the journal reports.</summary>
    public int MarkAllRead() { _read.Clear(); return _journal.ClearAllUnread(); }

    private void ClearRead()
    {
        _journal.ClearUnread(ShowingCompleted, _read);
        _read.Clear();
    }

    /// <summary>The title - the open filter's string, the separator and the active mode's.</summary>
    public string Title(Func<int, string> strings) =>
        strings(ShowingCompleted ? CompletedQuestsStrRef : ActiveQuestsStrRef) + " - " + strings(SortNameStrRefs[(int)TitleMode]);

    /// <summary>The show button's text: the filter the button would change to.</summary>
    public string SwapText(Func<int, string> strings) => strings(ShowingCompleted ? ActiveQuestsStrRef : CompletedQuestsStrRef);

    /// <summary>The sort button's text: the label and the next mode's name.</summary>
    public string SortText(Func<int, string> strings) => strings(SortStrRef) + " " + strings(SortNameStrRefs[(int)SortButtonMode]);

    /// <summary>
    /// The entry's text; an entry with a planet gets the planet's name from planetary.2da (empty when the row or its
    /// name is missing) and a colon in front.
    /// </summary>
    public static string Description(GameData data, JournalEntry entry)
    {
        if (entry.PlanetId >= 0)
        {
            var table = data.Get2DA(GalaxyMapScreenState.Table); // planetary.2da
            // A planet id past the table, or a row without a name, still gets the colon prefix
            // with no name.
            if ((uint)entry.PlanetId < table.RowCount && table.GetInt(entry.PlanetId, "name") is { } name)
                return data.Tlk.GetString((uint)name) + ":\n" + entry.Text;
            return ":\n" + entry.Text;
        }
        return entry.Text;
    }

    /// <summary>The filter titles' string refs.</summary>
    public const int ActiveQuestsStrRef = 32178;
    public const int CompletedQuestsStrRef = 32177;
    /// <summary>
    /// Indexed by JournalSort's integer value, so these four entries must follow the enum order
    /// that Next cycles through.
    /// </summary>
    public static readonly int[] SortNameStrRefs = [32173, 32174, 32175, 32176]; // one per sort mode
    public const int SortStrRef = 42566;

    /// <summary>
    /// The plot items of the leader's repository, or of the party's when there is no leader.
    /// </summary>
    public static List<ItemObject> QuestItems(GameWorld world)
    {
        var creature = world.Leader;
        var items = creature is not null ? InventoryRules.RepositoryItems(world, creature) : InventoryRules.PartyItems(world);
        // The list comes from InventoryRules and is filtered in place before being returned.
        items.RemoveAll(item => !item.Plot); // plot items only
        return items;
    }
}
