/*
 * Shows a modal list of AI script rows for one creature, with a description panel under the list
 * and OK and Cancel buttons, and writes the chosen row back through ScriptSelectRules. Open builds
 * the widget through Ensure, sizes the list to show at most five rows, seeds focus and selection
 * from the creature's current style, and registers itself with ModalPrompts and OpenPrompts.
 * Mouse, pad and key input all lead either to Move and Step for browsing or to Accept and Cancel,
 * both of which end in Close. The _open flag makes repeated Accept, Cancel or Close calls do
 * nothing.
 */
using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// K1 scripts box (scriptsbox.gui → scripts.txt). Picking one assigns the ai style.
/// </summary>
internal sealed class UiScriptsBox : IModalPrompt, IModalPadPrompt, IModalTextPrompt
{
    private const float Width = 760f;
    private const float RowHeight = 60f;
    private const float RowGap = 6f;
    private const int MaxRows = 5;
    private const int DescriptionLines = 7;

    private readonly GameWorld _world;
    private readonly GuiResources _gui;
    private readonly IReadOnlyList<AiScriptRow> _rows;
    private readonly UiNav _nav = new();
    private UiDialogBox _box;
    private Control _content;
    private UiTextList _list;
    private UiDescriptionPanel _description;
    private CreatureObject _creature;
    private bool _open;

    public UiScriptsBox(GameWorld world, GuiResources gui, IReadOnlyList<AiScriptRow> rows)
    {
        _world = world;
        _gui = gui;
        _rows = rows;
    }

    public void Open(UiRoot root, Gui.Prompts.PromptGlyphs glyphs, CreatureObject creature, string title)
    {
        // Ensure must run first, because every later line uses the _box, _list and _description
        // nodes that it creates.
        Ensure(root);
        // Index -1 moves the box to the end of root's children so it draws above its siblings.
        root.MoveChild(_box, -1);
        _creature = creature;
        var (labels, focus) = ScriptSelectRules.Open(_rows, creature.AiStyle);
        var rows = new List<UiTextRowData>(_rows.Count);
        foreach (var row in _rows) rows.Add(new UiTextRowData(_gui.String(row.NameStrRef)));
        _list.SetRows(rows);
        // When focus is null, no row is marked selected (-1), but row 0 still takes the focus so
        // the description isn't blank.
        _list.SelectedIndex = focus ?? -1;
        Focus(focus ?? 0);
        // The height fits at most five rows, with gaps only between them: for 8 rows, min(8, 5) ×
        // (60 + 6) − 6 = 324.
        var listHeight = System.Math.Min(_rows.Count, MaxRows) * (RowHeight + RowGap) - RowGap;
        var descHeight = DescriptionLines * UiDescriptionPanel.LineHeight;
        _list.Position = Vector2.Zero;
        _list.Size = new Vector2(Width, listHeight);
        // The 18-unit space between the list and the description is added again to the content
        // size passed to _box.Open, so the two values must change together.
        _description.Position = new Vector2(0, listHeight + 18);
        _description.Size = new Vector2(Width, descHeight);
        _box.Glyphs = glyphs;
        var ok = _gui.String(236);       // "OK"
        var cancel = _gui.String(CommonStrRefs.Cancel);  // "Cancel"
        // OK is button 0 and Cancel is button 1, which matches the ButtonPressed handler in
        // Ensure: index 0 accepts and any other index cancels.
        _box.Open(title, "", null,
            new[]
            {
                new UiDialogBox.ButtonSpec(ok, new Prompt(ok, PadButton.South, null, InputContexts.PCGUI, "RETURN")),
                new UiDialogBox.ButtonSpec(cancel, new Prompt(cancel, PadButton.East, null, InputContexts.PCGUI, "ESC")),
            }, 1, _content, new Vector2(Width, listHeight + 18 + descHeight));
        _open = true;
        _nav.Reset();
        ModalPrompts.Opened(this);
        // The OpenPrompts callback accepts when the argument reads as yes and cancels on anything
        // else.
        OpenPrompts.Opened(this, "scripts", title, "dismiss scripts ok|cancel",
            arg => { if (OpenPrompts.Yes(arg)) Accept(); else Cancel(); return null; });
        _world.ShowTutorial(10);
    }

    private void Ensure(UiRoot root)
    {
        // The box is reused across openings and is rebuilt only when none exists or its Godot node
        // has been freed.
        if (_box != null && GodotObject.IsInstanceValid(_box)) return;
        _box = UiDialogBox.Create();
        _box.Name = "ScriptsBox";
        _box.FitContent = true;
        _box.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize);
        root.AddChild(_box);
        // Handlers are attached only when the box is built, so reopening a reused box doesn't add
        // them twice.
        _box.ButtonPressed += (index, _) => { if (index == 0) Accept(); else Cancel(); };
        _box.ButtonHovered += _ => GuiControlNode.PlaySound(1);
        _content = new Control { Name = "Content", MouseFilter = Control.MouseFilterEnum.Pass };
        _list = new UiTextList
        {
            Name = "Rows",
            RowBorders = true,
            MinRowHeight = RowHeight,
            Gap = RowGap,
            HoverLight = false,
        };
        // A single press only moves the focus; accepting takes a double-click, the OK button, or a
        // pad or key accept.
        _list.RowPressed += Move;
        _list.RowDoubleClicked += _ => Accept();
        _description = new UiDescriptionPanel { Name = "Description" };
        _content.AddChild(_list);
        _content.AddChild(_description);
    }

    /// A new focus plays the slide and repaints the description; picking the focused row again
    /// plays nothing and doesn't move the focus.
    private void Move(int row)
    {
        // Rejects calls before the list exists, rows out of range, and a press on the row that
        // already has focus.
        if (_list == null || row == _list.FocusedIndex || row < 0 || row >= _rows.Count) return;
        GuiControlNode.PlaySound(1);
        Focus(row);
    }

    private void Focus(int row)
    {
        _list.FocusedIndex = row;
        // A row outside the range shows an empty description.
        _description.Text = row >= 0 && row < _rows.Count ? _gui.String(_rows[row].DescriptionStrRef) : "";
    }

    /// <summary>
    /// The double modulo wraps both ways and stays non-negative: with 4 rows and focus 0, going up
    /// gives (−1 % 4 + 4) % 4 = 3, the last row.
    /// </summary>
    private void Step(int direction) { if (_list != null && _rows.Count > 0) Move(((_list.FocusedIndex + direction) % _rows.Count + _rows.Count) % _rows.Count); }

    /// Accepting applies the focused script, then plays the confirm click and the select sound.
    private void Accept()
    {
        if (!_open) return;
        // The log line is written only when ScriptSelectRules.Accept returns true, but the sounds
        // and Close run either way.
        if (_list != null && ScriptSelectRules.Accept(_creature, _rows, _list.FocusedIndex))
            ConsoleLog.Print($"scripts box: {_creature} AI style {_creature.AiStyle} ({_rows[_list.FocusedIndex].Label})");
        GuiControlNode.PlaySound(0);
        GuiControlNode.PlaySound(3);
        Close();
    }

    private void Cancel() { if (!_open) return; GuiControlNode.PlaySound(0); Close(); }

    public void Close()
    {
        if (!_open) return;
        _open = false;
        // The box is hidden rather than freed, so the next Open reuses it through Ensure.
        if (_box != null && GodotObject.IsInstanceValid(_box)) _box.Visible = false;
        ModalPrompts.Closed(this);
        OpenPrompts.Closed(this);
    }

    /// <summary>
    /// Counts as open only while the flag is set and the box node is still valid.
    /// </summary>
    bool IModalPrompt.PromptOpen => _open && _box != null && GodotObject.IsInstanceValid(_box);

    void IModalPrompt.PromptAccept() => Accept();

    void IModalPrompt.PromptCancel() => Cancel();

    public string Describe() => !_open || _list == null
        ? "closed"
        : $"open:{_list.FocusedIndex}/{_list.SelectedIndex}";

    /// Claims pad browsing: up / down move, accept / back close. The widget is built once and
    /// merely hidden on close, not freed.
    bool IModalPadPrompt.PromptPad(InputEvent e)
    {
        switch (_nav.Feed(e))
        {
            case UiNavCommand.Up: Step(-1); break;
            case UiNavCommand.Down: Step(1); break;
            case UiNavCommand.Accept: Accept(); break;
            case UiNavCommand.Back: Cancel(); break;
        }
        // Returns true for every event, including ones the navigator doesn't map to a command.
        return true;
    }

    bool IModalTextPrompt.PromptKey(InputEventKey key)
    {
        // Only Up and Down move the focus, yet the method returns true for every key.
        if (key.Keycode == Key.Up || key.Keycode == Key.Down)
            Step(key.Keycode == Key.Up ? -1 : 1);
        return true;
    }
}
