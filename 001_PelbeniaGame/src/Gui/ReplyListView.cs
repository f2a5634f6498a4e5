using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui;

// The conversation box's reply list: cursor row, number keys and click-to-select.
// The world computes the reply text, the rows are drawn here.
public sealed class ReplyListView
{
    readonly ReplySelection _selection = new();
    readonly List<string> _texts = [];
    readonly GuiListBox _list;
    readonly Color _normal;
    readonly Color _selectedColor;
    IReadOnlyList<ConversationReply> _shown;
    bool _numbered;
    public event Action<int>? Picked;

    public ReplyListView(GuiListBox list, Color normal, Color selected)
    {
        _list = list;
        _normal = normal;
        _selectedColor = selected;
        // pointer-over selects, but a row shows no hover art and plays no click sound
        _list.RowSetup = row =>
        {
            row.IgnoresHover = true;
            row.ClickSilent = true;
        };
        // Row data holds the reply index, so binding colors a row by index instead of by position.
        _list.RowBound = (row, item) => row.TextColor = item.Data is int i && i == _selection.Selected ? _selectedColor : _normal;
        // Clicks outside the shown replies, such as past the 20-row cap, are ignored.
        _list.RowClicked += index => { if (index >= 0 && index < _selection.Count) Picked?.Invoke(index); };
        _list.RowHovered += Point;
        _list.RowPointerMoved += Point;
        _list.TrackPointer();
    }

    public int Selected => _selection.Selected;
    public int Count => _selection.Count;
    public bool Numbered => _numbered;

    public string RowText(int index) => index >= 0 && index < _texts.Count ? _texts[index] : "";

    public Color SelectedColor => _selectedColor;
    public Color NormalColor => _normal;

    public int NumberKey(int number) => _selection.NumberKey(number);

    // each beat arrives as a fresh list, so identity marks a new set of replies
    public void Show(IReadOnlyList<ConversationReply> replies)
    {
        // Handing the same list again keeps the cursor and scroll; only a new instance resets
        // them.
        if (ReferenceEquals(replies, _shown)) return;
        _shown = replies;
        // At most 20 replies are listed; the rest are dropped.
        var shown = Math.Min(replies.Count, 20);
        // the number preference is read anew with each set of replies
        _numbered = PelbeniaUi.ShowsReplyNumbers;
        _selection.Reset(shown);
        _list.SetRows(BuildRows());
        Recolor();
        // a pointer already at rest over a row picks that reply
        if (shown > 0) Callable.From(() =>
        {
            if (ReferenceEquals(_shown, replies) && GodotObject.IsInstanceValid(_list))
                Point(_list.RowUnderPointer());
        }).CallDeferred();
    }

    // the numbers can be switched from a menu while a conversation is open
    public void RefreshNumbers()
    {
        var numbered = PelbeniaUi.ShowsReplyNumbers;
        if (numbered == _numbered) return;
        _numbered = numbered;
        // With no replies there are no rows to rebuild; only the flag changes.
        if (_selection.Count == 0) return;
        // keepScroll stops a number toggle from jumping the list back to the top.
        _list.SetRows(BuildRows(), keepScroll: true);
        Recolor();
    }

    List<GuiRow> BuildRows()
    {
        var replies = _shown ?? [];
        var shown = _selection.Count;
        var rows = new List<GuiRow>(shown);
        _texts.Clear();
        for (var i = 0; i < shown; i++)
        {
            // The loop runs over the capped count, so only the first 20 replies are read.
            var text = ReplySelection.RowText(i, replies[i].Text, _numbered);
            _texts.Add(text);
            rows.Add(new GuiRow(text, Data: i));
        }
        return rows;
    }

    public void Clear()
    {
        Show([]);
    }

    public bool Move(int delta)
    {
        // Returns true whenever replies exist, even if the cursor stayed put, so the key counts as
        // handled.
        if (_selection.Count == 0) return false;
        if (_selection.Move(delta)) Changed();
        return true;
    }

    void Point(int index)
    {
        if (InputMode.PadInUse) return; // the pad owns the cursor while it is in use
        if (_selection.Select(index)) Changed();
    }

    void Changed()
    {
        // every cursor move plays the cursor blip
        GuiControlNode.PlaySound(1);
        _list.EnsureVisible(_selection.Selected);
        Recolor();
    }

    void Recolor()
    {
        var rows = _list.Rows;
        var first = _list.FirstVisible;
        for (var i = 0; i < rows.Count; i++)
        {
            // Rows are indexed from the first visible one, so the selection is compared against
            // first plus i.
            var color = first + i == _selection.Selected ? _selectedColor : _normal;
            if (rows[i].TextColor != color)
            {
                rows[i].TextColor = color;
                rows[i].QueueRedraw();
            }
        }
    }
}
