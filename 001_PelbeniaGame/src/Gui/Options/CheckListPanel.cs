using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Game.Rendering;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The check-list panel shared by the feedback options pane and the Pelbenia group
/// sub-panels: a vertical list of rows, each toggled with a click or the keyboard,
/// stepped with left/right when it cycles a choice, or opening another panel when
/// it is a link. Hovering a row selects it and shows its description; subclasses
/// supply the rows and the Default action.
/// </summary>
public abstract class CheckListPanel : OptionsPanel
{
    /// <summary>
    /// Stays empty until Build runs, so Toggle, Selectable and NextSelectable see no rows and do
    /// nothing before then.
    /// </summary>
    private IReadOnlyList<Row> _rows = Array.Empty<Row>();

    /// <summary>The selected row, -1 while none is selected.</summary>
    private int _selectedRow = -1;

    /// <summary>One list entry: its label, description, and how its value is read, set, shown and stepped.</summary>
    protected sealed record Row(
        string Label,
        Func<string> Description,
        Func<bool> Get,
        Action<bool> Set,
        Func<string>? Value = null,
        Action<int>? Step = null) // Value shows the current choice beside the label; Step cycles a multi-choice setting.
    {
        /// <summary>A link row opens another panel instead of toggling.</summary>
        public Action? Open { get; init; }

        /// <summary>A heading row is a plain title line: it cannot be selected or toggled.</summary>
        public bool Heading { get; init; }

        /// <summary>A disabled row is shown greyed and ignores activation.</summary>
        public bool Disabled { get; init; }
    }

    protected abstract IReadOnlyList<Row> CreateRows();

    /// <summary>
    /// A link row's Get always reports false and its Set does nothing; Toggle reaches Open before
    /// either is used.
    /// </summary>
    protected static Row Link(string label, Func<string> description, Action open) =>
        new Row(label, description, () => false, _ => { }) { Open = open };

    /// <summary>
    /// A heading has an empty description and a do-nothing Set; Selectable skips it, so it is never
    /// selected.
    /// </summary>
    protected static Row HeadingRow(string title) =>
        new Row(title, () => "", () => false, _ => { }) { Heading = true };

    protected int SelectedRow => _selectedRow;

    protected int RowCount => _rows.Count;

    /// <summary>
    /// With a row selected the name carries the row index, e.g. row 2 gives "LB_OPTIONS:row:2".
    /// </summary>
    public override string SelectedName => _selectedRow < 0 ? base.SelectedName : $"LB_OPTIONS:row:{_selectedRow}";

    protected void SelectRowByKey(int index) => SelectRow(index, keyboard: true);

    protected override string GuiName => "optfeedback";

    protected GuiListBox? List => Find("LB_OPTIONS") as GuiListBox;

    protected override void Build()
    {
        // Rows are created before the list lookup, so a missing LB_OPTIONS still leaves the rows
        // in place for key handling.
        _rows = CreateRows();
        if (List is not { } list)
        {
            return;
        }
        list.RowSetup = static row => row.OptionsCheckBox = true;
        list.PrototypeHeight = true;
        // Under the cursor the list selects the row and shows its description.
        list.RowHovered += index =>
        {
            // A negative index means the cursor is over no row; the current selection is then
            // kept.
            if (index >= 0)
            {
                SelectRow(index, keyboard: false);
            }
        };
        // A click on the left half steps back, on the right half forward.
        list.RowClickedAt += (index, across) => Toggle(index, across < 0.5f ? -1 : 1);
    }

    public override void Refresh()
    {
        // Rebuilds every row from the live getters, so the redraw shows any value changed by a
        // toggle, step or Default.
        List?.SetRows(_rows.Select((row, i) =>
        {
            // Only rows with a Value show it beside the label; plain toggles show the label alone.
            var line = row.Value == null ? row.Label : Fit(() => Strings.T("options.common.row_value", row.Label, row.Value()));
            var selected = i == _selectedRow;
            return new GuiRow(line, null, row.Heading ? HeadingColor : null, selected, row.Get(),
                null, row.Step != null, row.Heading || row.Open != null, row.Disabled);
        }).ToList(), true);
    }

    internal override void Opened()
    {
        _selectedRow = -1; // the selection never survives leaving and re-entering the panel
        base.Opened();
        // Lands on the first non-heading row, or on none (-1) when every row is a heading or the
        // list is empty.
        SelectRow(NextSelectable(0, +1), keyboard: false);
    }

    /// <summary>A click on a row's button.</summary>
    public void ClickRow(int index)
    {
        GuiControlNode.PlaySound(3);
        Toggle(index);
    }

    private void Toggle(int index) => Toggle(index, +1); // default forward

    private void Toggle(int index, int step)
    {
        // Out-of-range indices, including -1 from an empty hover or selection, are ignored.
        if (index < 0 || index >= _rows.Count)
        {
            return;
        }
        var row = _rows[index];
        if (row.Heading || row.Disabled)
        {
            return;
        }
        if (row.Open is { } open)
        {
            open(); // a link row opens its destination
            return;
        }
        // A cyclable row ignores Get/Set and is moved by step alone, so left and right give
        // opposite directions.
        if (row.Step is { } cycle)
        {
            cycle(step); // a cyclable setting
        }
        else
        {
            row.Set(!row.Get());
        }
        Refresh(); // re-read the values and redraw the rows
    }

    /// <summary>Selects a row by mouse or keyboard: shows its description, scrolls it into view, and plays the focus sound for the keyboard.</summary>
    private void SelectRow(int index, bool keyboard)
    {
        // Reselecting the current row is skipped so hovering within one row does not replay sound
        // or redraw.
        if (!Selectable(index) || index == _selectedRow)
        {
            return;
        }
        Select(null, false); // the row selection replaces any focused control
        _selectedRow = index;
        if (keyboard)
        {
            GuiControlNode.PlaySound(1);
        }
        ShowDescription(_rows[index].Description());
        List?.EnsureVisible(index);
        Refresh();
    }

    /// <summary>Highlighting another control clears the row selection.</summary>
    protected override void Highlighted(GuiControlNode node)
    {
        // Refresh only when a row was selected, so ordinary control focus changes cost no redraw.
        if (_selectedRow < 0)
        {
            return;
        }
        _selectedRow = -1;
        Refresh();
    }

    /// <summary>Up/Down move the row selection, Enter/Space activate the selected row, Left/Right step a cyclable row (Right also opens a link row); with no row selected, Up/Down select the first one.</summary>
    public override bool HandleKey(InputEventKey key)
    {
        if (!key.Echo && _selectedRow >= 0)
        {
            switch (key.Keycode)
            {
                case Key.Up:
                    SelectRow(NextSelectable(_selectedRow - 1, -1), keyboard: true);
                    return true;
                case Key.Down:
                    SelectRow(NextSelectable(_selectedRow + 1, +1), keyboard: true);
                    return true;
                case Key.Enter or Key.KpEnter or Key.Space:
                    // Link rows play sound 0, the same as Right on a link, rather than the toggle
                    // sound 3.
                    var feedback = _rows[_selectedRow].Open == null;
                    GuiControlNode.PlaySound(feedback ? 3 : 0);
                    Toggle(_selectedRow);
                    return true;
                // This case must come before the Left/Right case, or Right on a link row would
                // fall into the step branch and do nothing.
                case Key.Right when _rows[_selectedRow].Open is { } open:
                    GuiControlNode.PlaySound(0);
                    open();
                    return true;
                // Left/Right are consumed even on rows that cannot step, so they never move focus
                // to other controls while a row is selected.
                case Key.Left or Key.Right:
                    if (_rows[_selectedRow].Step != null)
                    {
                        GuiControlNode.PlaySound(3);
                        Toggle(_selectedRow, key.Keycode == Key.Left ? -1 : +1);
                    }
                    return true;
            }
        }
        // Only when no other control holds focus, so arrows on a focused button still reach the
        // base handling.
        if (!key.Echo && _selectedRow < 0 && key.Keycode is Key.Up or Key.Down && Selected == null)
        {
            SelectRow(NextSelectable(0, +1), keyboard: true);
            return true;
        }
        return base.HandleKey(key);
    }

    /// <summary>A row the cursor may rest on: not a heading.</summary>
    private bool Selectable(int index) => index >= 0 && index < _rows.Count && !_rows[index].Heading;

    /// <summary>The selectable row at or past <paramref name="index"/>, stepping by <paramref name="step"/>, skipping headings; -1 past either end.</summary>
    private int NextSelectable(int index, int step)
    {
        // Stops at either end; e.g. Up from row 0 gives -1, which SelectRow rejects, so the
        // selection stays put.
        for (var i = index; i >= 0 && i < _rows.Count; i += step)
        {
            if (Selectable(i))
            {
                return i;
            }
        }
        return -1;
    }

    private Color HeadingColor => Find("LBL_TITLE")?.LayoutTextColor ?? GuiControlNode.HoverYellow; // the title label's text colour, else hover yellow
}
