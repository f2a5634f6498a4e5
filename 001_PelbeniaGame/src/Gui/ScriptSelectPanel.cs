using System.Linq;
using Godot;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The combat scripts screen (<c>scriptselect</c>): an overlay stacked over the
/// pause menu rather than replacing it, with its own Accept/Back pair.
///
/// <para>On open, <see cref="ScriptSelectRules.Open"/> marks the leader's scripts
/// that are <i>on</i> and selects the script it reports. Up and Down step through
/// the list, Enter accepts, Escape goes back; a click on a script moves the cursor,
/// a double click confirms. Accept writes the selection through
/// <see cref="ScriptSelectRules.Accept"/>.</para>
/// </summary>
public sealed class ScriptSelectPanel
{
    private readonly GameWorld _world;
    private readonly GuiResources _gui;
    private readonly GuiView _view;
    private readonly GuiListBox? _list;

    private readonly GuiListBox? _description;

    private readonly System.Collections.Generic.IReadOnlyList<AiScriptRow> _rows;
    private bool[] _checked;
    private int _selected = -1;
    private CreatureObject? _creature;

    public event System.Action? Closed;

    private ScriptSelectPanel(GameWorld world, GuiResources gui, GuiView view)
    {
        _world = world;
        _gui = gui;
        _view = view;
        // The row table is read once here, so every open reuses the same rows; _checked is resized
        // to match on each Open.
        _rows = ScriptSelectRules.Rows(world.Data.TryGet2DA("aiscripts"));
        _checked = new bool[_rows.Count];

        _list = view.Find("LST_AIState") as GuiListBox;
        if (_list != null)
        {
            // a row reacts to a click, never the hover
            _list.RowSetup = row => { row.IgnoresHover = true; row.ClickSilent = true; };
            // Only the pulse frame follows the row's Selected flag; the Checked mark is drawn from
            // the row data as it stands.
            _list.RowBound = (node, row) => node.PulseFrame = row.Selected;
            // one click is a Select, a double click is the confirm
            _list.RowClicked += i => Select(i, sound: true);
            _list.RowDoubleClicked += _ => Activate();
        }
        _description = view.Find("LB_DESC") as GuiListBox;

        if (view.Find("BTN_Accept") is { } accept) { accept.Focusable = false; accept.Clicked += _ => Accept(); }
        if (view.Find("BTN_Back") is { } back) { back.Focusable = false; back.Clicked += _ => Cancel(); }
    }

    /// <summary>The screen — or <c>null</c> when the asset set provides none, in which
    /// case the button press stays the pause menu's own.</summary>
    public static ScriptSelectPanel? Create(GameWorld world, GuiResources gui, Control parent)
    {
        var view = GuiView.Create(gui, "scriptselect");
        if (view == null) return null;
        view.StretchBackground = true;
        view.Visible = false;
        // Stop keeps clicks from reaching the pause menu underneath while the overlay is visible.
        view.MouseFilter = Control.MouseFilterEnum.Stop; // swallows clicks beneath
        // Added last among the parent's children, so it draws above its siblings at creation; Open
        // moves it back to the end in case others were added since.
        parent.AddChild(view);          // after everything — drawn above it all
        return new ScriptSelectPanel(world, gui, view);
    }

    public bool IsOpen => _view.Visible;

    /// <summary>The leader whose on-set is being edited — what the panel writes to.</summary>
    public CreatureObject? Creature => _creature;

    /// <summary>The cursor — -1 on an open whose on-set is empty.</summary>
    public int Selected => _selected;

    /// <summary>Opens for <paramref name="creature"/>: its on-set marked, its script
    /// selected, its description shown.</summary>
    public void Open(CreatureObject creature)
    {
        _creature = creature;
        var (marks, selected) = ScriptSelectRules.Open(_rows, creature.AiStyle);
        _checked = marks;
        // Reset before applying the result, so an empty on-set leaves the cursor at -1 rather than
        // at the previous leader's row.
        _selected = -1;
        if (selected is { } row) _selected = row;

        // brought to the front over the pause menu
        _view.GetParent()?.MoveChild(_view, -1);
        _view.Visible = true;

        ShowRows(keepScroll: false);
        // Only scrolls when there is a selection; EnsureVisible is never given -1.
        if (_selected >= 0) _list?.EnsureVisible(_selected);
        Describe();

        // tutorial slot 10
        _world.ShowTutorial(10);
    }

    public void Close()
    {
        if (!IsOpen) return;
        _view.Visible = false;
        Closed?.Invoke();
    }

    public void Accept()
    {
        if (!IsOpen) return;
        // Without a selection Accept acts as Back, including its button sound, so nothing is
        // written.
        if (_selected < 0) { Cancel(); return; } // empty on-set — nothing to write

        Write();
        // the button sound, then the "saved" cue played with the write
        GuiControlNode.PlaySound(0);
        GuiControlNode.PlaySound(3);
        Close();
    }

    /// <summary>Back: button sound, close back to the pause menu.</summary>
    public void Cancel()
    {
        if (!IsOpen) return;
        GuiControlNode.PlaySound(0);
        Close();
    }

    /// <summary>The double-click confirm: writes the selection and closes, without
    /// the button sound — the click already made one.</summary>
    private void Activate()
    {
        if (!IsOpen || _selected < 0) return;
        Write();
        GuiControlNode.PlaySound(3);
        Close();
    }

    private void Write()
    {
        // The log line is printed only when Accept reports a write, and the creature is then
        // assumed non-null.
        if (ScriptSelectRules.Accept(_creature, _rows, _selected))
            ConsoleLog.Print($"scriptselect: {_creature} AI style {_creature!.AiStyle} ({_rows[_selected].Label})");
    }

    // ---- input -------------------------------------------------------------

    /// <summary>Keyboard while open: Enter accepts, Up/Down step, Escape or the
    /// GUI action goes back.</summary>
    public bool HandleKey(InputEventKey key, System.Func<string, bool> isAction)
    {
        if (key.Keycode is Key.Enter or Key.KpEnter)
        {
            Accept();
            return true;
        }
        if (key.Keycode is Key.Up or Key.Down)
        {
            Step(key.Keycode == Key.Up ? -1 : +1);
            return true;
        }
        // Escape and the "GUI" action are checked separately because either can arrive for the
        // same press.
        if (key.Keycode is Key.Escape || isAction("GUI")) Cancel(); // both delivery paths
        // Every key is consumed while open, even unhandled ones, so nothing falls through to the
        // pause menu.
        return true; // the panel owns the keyboard while open
    }

    /// <summary>One step of the highlight through the scripts — wrapping.</summary>
    public void Step(int direction)
    {
        int count = _rows.Count;
        if (count == 0) return;
        int next;
        if (_selected < 0)
        {
            // With no cursor, Up does nothing and Down starts at the first row; Step never lands
            // on the last row first.
            if (direction < 0) return;
            next = 0;
        }
        else
            next = ((_selected + direction) % count + count) % count;

        _list?.EnsureVisible(next);
        Select(next, sound: true);
    }

    /// <summary>
    /// A click on one of the script lines: scrolls it into view and presses its row,
    /// a double click when <paramref name="twice"/> is set.
    /// Returns <c>false</c> when the row is not on screen.
    /// </summary>
    public bool ClickRow(int index, bool twice)
    {
        if (!IsOpen || _list == null || index < 0 || index >= _rows.Count) return false;
        _list.EnsureVisible(index);
        // Row controls are recycled, so the script index is offset by the first visible index to
        // find its control.
        int visible = index - _list.FirstVisible;
        // Returns false if scrolling still left the row off the list's pooled controls or hidden.
        if (visible is < 0 || visible >= _list.Rows.Count || !_list.Rows[visible].IsVisibleInTree()) return false;

        if (twice) _list.Rows[visible].DoubleClick();
        else _list.Rows[visible].Click();
        return true;
    }

    // ---- lines -------------------------------------------------------------

    /// <summary>
    /// A "scriptselect: …" state line: whether the panel is open, each row's label
    /// and AI state, the cursor, the marked row indices and the leader's tag and
    /// AI style.
    /// </summary>
    public string Describe(GameWorld world)
    {
        string marks = string.Join(",", _rows.Select(r => $"{r.Label}:{r.AiState}"));
        string set = string.Join(",", Enumerable.Range(0, _checked.Length).Where(i => _checked[i]));
        var leader = world.Leader;
        return $"scriptselect: open={(IsOpen ? 1 : 0)} rows={marks} selected={_selected} checked={set} " +
               $"leader={leader?.Tag ?? "none"} aistyle={leader?.AiStyle.ToString() ?? "-"}";
    }

    // ---- painting ----------------------------------------------------------

    private void Select(int index, bool sound)
    {
        if (index < 0 || index >= _rows.Count) return;
        // Re-selecting the current row keeps quiet and leaves the description untouched, but still
        // repaints the rows.
        bool changed = index != _selected;
        if (sound && changed) GuiControlNode.PlaySound(1); // highlight sound
        _selected = index;
        // keepScroll preserves the position set by EnsureVisible in Step or ClickRow.
        ShowRows(keepScroll: true);
        if (changed) Describe();
    }

    /// <summary>
    /// Pushes the rows into the list. The description is deliberately <i>not</i>
    /// refreshed here: it follows only a change of the selected row.
    /// </summary>
    private void ShowRows(bool keepScroll)
    {
        if (_list == null) return;
        var rows = new System.Collections.Generic.List<GuiRow>(_rows.Count);
        for (int i = 0; i < _rows.Count; i++)
            rows.Add(new GuiRow(_gui.String(_rows[i].NameStrRef),
                                Selected: i == _selected, Checked: _checked[i]));
        _list.SetRows(rows, keepScroll);
    }

    /// <summary>
    /// The selected script's description into the description panel.
    /// Nothing is in the panel until a script is selected.
    /// </summary>
    private void Describe()
    {
        if (_description == null) return;
        // An empty selection clears the description rather than leaving the previous script's
        // text.
        System.Collections.Generic.IReadOnlyList<GuiRow> rows = _selected < 0
            ? []
            : [new GuiRow(_gui.String(_rows[_selected].DescriptionStrRef))];
        _description.SetRows(rows);
    }
}
