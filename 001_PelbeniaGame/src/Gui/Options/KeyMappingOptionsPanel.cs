using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The Key Mapping options page: shows the bindings one filter page at a time, lets a key be rebound, restores
/// the defaults, and on OK commits the edits to the options.
/// </summary>
public sealed class KeyMappingOptionsPanel : OptionsPanel
{
    // The string shown for a key that has no name.
    public const int NoneSetStrRef = 48144;

    private static readonly string[] Filters =
    [
        "BTN_Filter_Move", "BTN_Filter_Game", "BTN_Filter_Mini"
    ];

    private KeyMappingSession _session = null!;
    private BindableKeys _keys = null!;
    private GodotKeys _godot = null!;

    protected override string GuiName => "optkeymapping";

    private GuiListBox? List => Find("LST_EventList") as GuiListBox;

    public override bool CapturesKeys => _session.Capturing is not null;

    // A row's height: twice the item's larger border or highlight margin plus its font's height (16 without a
    // font), one more when the font is under 16.
    private int RowHeight(GuiControl list)
    {
        if (list.ProtoItem is not { } item)
        {
            // A list without a prototype item gets a row height of 0.
            return 0;
        }

        int margins = Math.Max(item.Border?.Dimension ?? 0, item.Hilight?.Dimension ?? 0);
        int height = item.Text is { } text && Gui.Font(text.Font) is { } Font ? (int)Font.Font.Height : 16;
        // Example: margins 2 with a 14-pixel font gives 2 * (2 + 15) = 34. With a 20-pixel font it
        // gives 2 * (2 + 20) = 44.
        return 2 * (margins + (height < 16 ? height + 1 : height));
    }

    // The filtered page's rows.
    public IReadOnlyList<KeyMappingRow> PageRows => _session.PageRows;

    // The row the next keypress is bound to, or null.
    public KeyMappingRow? Capturing => _session.Capturing;

    protected override void Build()
    {
        _keys = BindableKeys.Load(Data);
        _godot = GodotKeys.For(Data);
        _session = new KeyMappingSession(Data.KeyMap, _keys);

        for (int i = 0; i < Filters.Length; i++)
        {
            // The index is copied because a for loop shares one variable across iterations.
            // Without the copy, every button would show page 3.
            int page = i;
            OnClick(Filters[i], () => ShowPage(page));
        }

        OnClick("BTN_Accept", Accept);
        OnClick("BTN_Cancel", Back);

        if (List is { } list)
        {
            list.RowFactory = () => new KeyMapRowNode();
            list.FixedRowHeight = RowHeight(list.Definition);
            list.RowBound = (node, item) => { if (node is KeyMapRowNode row && item.Data is KeyMappingRow map) Bind(row, map); };

            // A click on a row starts a capture; hovering selects the row.
            list.RowClicked += index => StartCapture(index);
            // Negative indices are ignored, so hovering off the rows never clears the selection.
            list.RowHovered += index => { if (index >= 0) SelectRow(index, keyboard: false); };
        }
    }

    internal override void Opened()
    {
        base.Opened();
        ShowPage(0);
        ConsoleLog.Print($"keymap: opened, {_session.Draft.Rows.Count} rows");
    }

    public override void Refresh() => List?.SetRows(_session.PageRows.Select(r => new GuiRow($"{Gui.String(r.Action.ActionStrRef.GetValueOrDefault())}", Data: r)).ToList(), true);

    // The selected page: highlights its filter button's text and shows the page's rows.
    public void ShowPage(int page)
    {
        _session.ShowPage(page);
        for (int i = 0; i < Filters.Length; i++)
        {
            if (Find(Filters[i]) is not { } button)
            {
                continue;
            }

            button.TextColor = i == page ? GuiControlNode.OptionsHighlight : null;
            button.QueueRedraw();
        }

        List?.SetRows(_session.PageRows.Select((row, i) => new GuiRow($"{Gui.String(row.Action.ActionStrRef.GetValueOrDefault())}", Data: row)).ToList(), false);
    }

    public int Page => _session.Page;

    // Fills a row node from its binding: texts, changed and locked marks, capture and selection state, tooltip.
    private void Bind(KeyMapRowNode node, KeyMappingRow row)
    {
        node.Model = row;
        node.ActionText = Gui.String(row.Action.ActionStrRef.GetValueOrDefault());
        node.KeyText = KeyName(row.Key);
        // A locked row never shows as changed, even if its key differs.
        node.Changed = row.Changed && !row.Locked;
        node.Locked = row.Locked;
        node.Capturing = ReferenceEquals(row, _session.Capturing);

        // The stored index is checked against the current page first, since it can be stale after
        // a page switch.
        node.Selected = _session.Selected >= 0 && _session.Selected < _session.PageRows.Count && ReferenceEquals(_session.PageRows[_session.Selected], row);
        node.Clickable = !row.Locked;
        node.TooltipText = row.Action.DescStrRef is { } desc ? Gui.String(desc) : "";
        node.QueueRedraw();
    }

    // The display name of a key id; unknown or unnamed keys show the "none set" string.
    public string KeyName(int id)
    {
        // Ids of 0 or below, and ids not among the bindable keys, always show "none set".
        if (id <= 0 || _keys.Get(id) is null)
        {
            return NoneSet();
        }

        // The Godot name is tried first, then the talk table name, then "none set".
        return _godot.Name(id, _keys) ?? KeyMap.TalkTableName(Data, _keys, id) ?? NoneSet();
    }

    private string NoneSet() => Gui.String(OptionsStrings.StrRef(Data.Install.Game, NoneSetStrRef) ?? NoneSetStrRef);

    // Arms a row so that the next keypress is bound to it.
    public void StartCapture(int index)
    {
        // The session can refuse the capture. In that case nothing scrolls or redraws.
        if (!_session.StartCapture(index))
        {
            return;
        }

        List?.EnsureVisible(index);
        ConsoleLog.Print($"keymap: capturing {_session.Capturing!.Action.Name} ({_session.Capturing.Action.IniKey})");
        Refresh();
    }

    private void EndCapture()
    {
        if (_session.Capturing is null)
        {
            return;
        }

        _session.EndCapture();
        Refresh();
    }

    // While capturing, a keypress is handed to the session. Otherwise Up and Down move the selection within the
    // page, and Space, Return or keypad Enter start a capture on the selected row.
    public override bool HandleKey(InputEventKey key)
    {
        if (_session.Capturing is { } row)
        {
            // Key repeats are swallowed while capturing, so holding a key cannot bind or cancel
            // twice.
            if (key.Echo)
            {
                return true;
            }

            // Keys with no id, and presses the session ignores, keep the capture armed and are
            // still consumed.
            CaptureResult outcome = _godot.IdOf(key) is { } id ? _session.Press(id) : CaptureResult.Ignored;
            if (outcome is CaptureResult.Ignored)
            {
                return true;
            }

            ConsoleLog.Print(outcome == CaptureResult.Assigned
                ? $"keymap: {row.Action.Name} → {KeyName(row.Key)} (id {row.Key}{(row.Changed ? ", changed" : "")})"
                : $"keymap: capture cancelled");
            GuiControlNode.PlaySound(0);
            Refresh();
            return true;
        }

        if (!key.Echo && _session.PageRows.Count > 0)
        {
            switch (key.Keycode)
            {
                case Key.Up:
                    // When nothing is selected, Up and Down both select the first row. Otherwise
                    // the selection is clamped to the page.
                    SelectRow(_session.Selected < 0 ? 0 : Math.Max(0, _session.Selected - 1), keyboard: true);
                    return true;
                case Key.Down:
                    SelectRow(_session.Selected < 0 ? 0 : Math.Min(_session.PageRows.Count - 1, _session.Selected + 1), keyboard: true);
                    return true;
                // Space and Enter start a capture only when no menu control is selected. Otherwise
                // they fall through to the base handling.
                case Key.Space or Key.Enter or Key.KpEnter when _session.Selected >= 0 && Selected is null:
                    GuiControlNode.PlaySound(0);
                    StartCapture(_session.Selected);
                    return true;
            }
        }

        return base.HandleKey(key);
    }

    // Selects a row, clearing the menu's own selection, with the select sound on keyboard steps.
    private void SelectRow(int index, bool keyboard)
    {
        // Reselecting the current row is a no-op, so no sound plays and no refresh happens.
        if (index < 0 || index >= _session.PageRows.Count || index == _session.Selected)
        {
            return;
        }

        // The menu's own selection is cleared so that Space and Enter reach the row capture.
        Select(null, false);
        _session.Select(index);
        if (keyboard)
        {
            GuiControlNode.PlaySound(1);
            List?.EnsureVisible(index);
        }

        Refresh();
    }

    // Highlighting another menu item clears the row selection.
    protected override void Highlighted(GuiControlNode? node)
    {
        if (_session.Selected < 0)
        {
            return;
        }

        // Only the row selection is cleared. The highlighted node itself is left to the base
        // class.
        _session.Select(-1);
        Refresh();
    }

    // Every row back to its default key.
    protected override void Default()
    {
        _session.Default();
        ConsoleLog.Print($"keymap: default, {_session.Draft.Rows.Count(r => r.Changed)} rows changed");
    }

    // Commits the edited rows to the options and closes the page.
    public void Accept()
    {
        // The commit happens before closing. base.Back is called so that this class's Back, which
        // logs a cancel, is skipped.
        IReadOnlyList<KeyMappingRow> changed = _session.Commit(Options.Keymapping);
        ConsoleLog.Print("keymap: OK, wrote " + (changed.Count == 0 ? "nothing" : string.Join(", ", changed.Select(r => $"{r.Action.IniKey}={r.Pending}"))));
        base.Back();
    }

    // Cancel ends any capture and closes the page without committing.
    public override void Back()
    {
        // An armed capture is dropped and the draft is discarded without a commit.
        _session.EndCapture();
        ConsoleLog.Print("keymap: cancelled");
        base.Back();
    }
}
