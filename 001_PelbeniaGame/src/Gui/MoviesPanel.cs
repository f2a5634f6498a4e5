/*
 * Lists movies from MainMenuMovies as a pushed options panel, tracks one selected row and hands
 * the chosen row back to MainMenuMovies to play. Build draws a black fill and a backdrop under the
 * view and wires the list's pointer callbacks. Opened reloads the rows and clears the selection.
 * Pointer moves, arrow keys and clicks all change the selection through Select, which redraws the
 * rows each time. While the actions report Covered, selection and Back do nothing and every key is
 * swallowed.
 */
using System;
using System.Collections.Generic;
using Pelbenia.Core.Movies;
using Godot;
using Pelbenia.Game.Gui.Options;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The title's movie-list screen as a pushed panel; choosing a row plays it through
/// <see cref="MainMenuMovies"/>.
/// </summary>
public sealed class MoviesPanel : OptionsPanel
{
    /// <summary>
    /// Applied as the list's FixedRowHeight in Build.
    /// </summary>
    public const int RowHeight = 56;
    private readonly MainMenuMovies actions;
    private GuiListBox? _list;
    private MovieMenuList? _rows;
    /// <summary>
    /// -1 means no row is selected; Opened resets it to -1 on each open.
    /// </summary>
    private int _selected;

    public MoviesPanel(MainMenuMovies actions)
    {
        this.actions = actions;
        _selected = -1;
    }

    /// <summary>Raised after the panel is closed with Back.</summary>
    public event Action? Left;

    protected override string GuiName => "titlemovie";

    /// <summary>
    /// Yields "LB_MOVIES:{index}" only while the index lies inside the current rows, so it stays
    /// null before the first selection.
    /// </summary>
    public override string? SelectedName => _rows is { } rows && _selected >= 0 && _selected < rows.Rows.Count
        ? $"LB_MOVIES:{_selected}"
        : null;

    public int SelectedRow => _selected;

    protected override void Build()
    {
        // The dim rect goes to child index 0 and the backdrop to index 1, so both sit behind the
        // view's other siblings. The backdrop falls back to "800x600back" when no texture matches
        // the window size.
        if (View.GetParent() is Control parent)
        {
            // Black fill behind a backdrop picked for the window size.
            var dim = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
            dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            parent.AddChild(dim);
            parent.MoveChild(dim, 0);
            var backdrop = new TextureRect
            {
                Name = "Backdrop", MouseFilter = Control.MouseFilterEnum.Ignore,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                Texture = Gui.Texture(UpgradeScreen.BackdropName(parent.GetWindow().Size))
                          ?? Gui.Texture("800x600back"),
            };
            backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            parent.AddChild(backdrop);
            parent.MoveChild(backdrop, 1);
        }
        if (Find("BTN_BACK") is { } back) back.Focusable = false;
        _list = Find("LB_MOVIES") as GuiListBox;
        // Without an LB_MOVIES list nothing is wired, and ShowRows later returns early.
        if (_list == null) return;
        _list.FixedRowHeight = RowHeight;
        _list.RowFactory = () => new SelectionPulseRow();
        _list.RowSetup = row => row.IgnoresHover = true;
        // Feeds each row's Selected flag into its pulse row, so the highlight follows _selected
        // after every ShowRows.
        _list.RowBound = (node, row) => (node as SelectionPulseRow)?.BindSelected(row.Selected);
        _list.RowPointerMoved += index => Select(index, true);
        // A click selects silently and then chooses, so one click plays any row. If the row is
        // already selected, Select returns early but Choose still runs.
        _list.RowClicked += index => { Select(index, false); Choose(); };
    }

    internal override void Opened()
    {
        base.Opened();
        // Rows are fetched again on every open.
        _rows = actions.List();
        _selected = -1;
        ShowRows(keepScroll: false);
        ConsoleLog.Print($"movies screen: original, {_rows.Rows.Count} rows ({_rows.Unlocked} movies)");
    }

    private void ShowRows(bool keepScroll)
    {
        if (_list == null || _rows == null) return;
        // Every row is rebuilt, with only the row at _selected marked, and the movie row itself is
        // carried along as the row data.
        var rows = new List<GuiRow>(_rows.Rows.Count);
        for (var i = 0; i < _rows.Rows.Count; i++)
            rows.Add(new GuiRow(_rows.Rows[i].Label, null, null, i == _selected, null, _rows.Rows[i]));
        _list.SetRows(rows, keepScroll);
    }

    private void Select(int index, bool sound)
    {
        // Repeated pointer moves over the current row return here, so no sound replays and no
        // redraw happens.
        if (_rows == null || actions.Covered || index < 0 || index >= _rows.Rows.Count || index == _selected) return;
        _selected = index;
        if (sound) GuiControlNode.PlaySound(1);
        ShowRows(keepScroll: true);
        _list?.EnsureVisible(index);
    }

    private void Choose()
    {
        if (_rows == null || _selected < 0 || _selected >= _rows.Rows.Count) return;
        actions.Choose(_rows.Rows[_selected]);
    }

    private void Step(int direction)
    {
        if (_rows is not { Rows.Count: > 0 } rows) return;
        var count = rows.Rows.Count;
        // Wraps in both directions. With count 5 and _selected 0, Up gives ((0-1)%5+5)%5 = 4. With
        // no selection, Down starts at 0 and Up at count-1.
        var index = _selected < 0 ? (direction > 0 ? 0 : count - 1) : ((_selected + direction) % count + count) % count;
        Select(index, true);
    }

    public override bool HandleKey(InputEventKey key)
    {
        // While covered, the panel swallows every key.
        if (actions.Covered) return true;
        // Held-key repeats of Up and Down are reported handled but do not step, so holding an
        // arrow moves only once.
        if (key.Echo) return key.Keycode is Key.Up or Key.Down;
        switch (key.Keycode)
        {
            case Key.Escape: Back(); break;
            case Key.Up: case Key.Down: Step(key.Keycode == Key.Up ? -1 : 1); break;
            case Key.Enter: case Key.KpEnter:
                // Enter with no selection is still reported handled, but nothing plays.
                if (_selected >= 0) { GuiControlNode.PlaySound(0); Choose(); }
                break;
            default:
                return false;
        }
        return true;
    }

    public override void Back()
    {
        if (actions.Covered) return;
        GuiControlNode.PlaySound(0);
        // The panel is popped before Left is raised, so listeners see it already closed.
        Host.Pop(this);
        Left?.Invoke();
    }

    /// <summary>
    /// Scroll shows 0 when no list was found.
    /// </summary>
    public string Describe() => $"scroll={_list?.FirstVisible ?? 0} {actions.Describe(_selected)}";
}
