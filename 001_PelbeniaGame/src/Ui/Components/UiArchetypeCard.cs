using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>A class / archetype info card: a framed panel holding a title, a tag, a description, a row of stat cells, a caption and a list.</summary>
[Tool, GlobalClass]
public partial class UiArchetypeCard : UiControl
{
    /// <summary>Inner padding of the card, in pixels.</summary>
    public const float Padding = 30f;

    /// <summary>Vertical gap between the card's blocks, in pixels.</summary>
    public const float BlockGap = 22f;

    /// <summary>Horizontal gap between the stat cells, in pixels.</summary>
    public const float CellGap = 9f;

    /// <summary>Height of the stat-cell row, in pixels.</summary>
    public const float CellHeight = 96f;

    /// <summary>Font size of the card title.</summary>
    public const int NameSize = 34;
    /// <summary>Font size of the tag beside the title.</summary>
    public const int TagSize = 18;
    /// <summary>Font size of the description line.</summary>
    public const int BodyLineSize = 22;
    /// <summary>Font size of the caption above the list.</summary>
    public const int CaptionSize = 18;
    /// <summary>Font size of each list entry.</summary>
    public const int ListSize = 22;
    /// <summary>Font size of a stat cell's label.</summary>
    public const int CellLabelSize = 16;
    /// <summary>Font size of a stat cell's value.</summary>
    public const int CellValueSize = 30;
    /// <summary>Font size of a stat cell's note.</summary>
    public const int CellNoteSize = 16;

    /// <summary>Alpha of the quietly-printed description, caption and cell labels.</summary>
    public const float QuietAlpha = 0.7f;
    /// <summary>Alpha of a selected card's wash.</summary>
    public const float SelectedFillAlpha = 0.1f;

    private bool _selected;

    public UiArchetypeCard()
    {
        // The card stops mouse events. Its parts and cells ignore them, so a click anywhere on the
        // card reaches _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;
    }

    [Export]
    public bool Selected
    {
        get => _selected;
        // The name's colour can only be updated once the parts exist. Until then, EnsureParts
        // picks the colour from _selected.
        set { Change(ref _selected, value); if (_name != null) _name.ColorRole = value ? UiColorRole.Accent : UiColorRole.BodyText; }
    }

    /// <summary>Raised when the card is left-clicked.</summary>
    public event System.Action? Pressed;

    private UiText? _name, _tag, _body, _caption, _list;
    private float _bodyHeight;
    private readonly List<UiStatPanel> _cells = new();
    private readonly List<bool> _marked = new();

    /// <summary>The fixed height reserved for the description. Zero to size it to the description text.</summary>
    public float BodyHeight
    {
        get => _bodyHeight;
        set { if (_bodyHeight == value) return; _bodyHeight = value; Lay(); }
    }

    /// <summary>The description block's height.</summary>
    public float DescriptionHeight
    {
        get
        {
            // The description always reserves at least one line, even when it is empty.
            float one = Mathf.Ceil(UiFonts.Title.GetHeight(BodyLineSize));
            if (_body == null || _body.Text.Length == 0) return one;
            var f = UiStyle.Font(_body.FontRole, BodyLineSize);
            // The description wraps at the inner width, so its height changes with Size.X.
            return Mathf.Max(one, Mathf.Ceil(UiText.WrappedHeight(f, _body.Text, Size.X - Padding * 2, BodyLineSize)));
        }
    }

    // Each shown cell's text and marked state, as `Label=ValueNote` with a `*` after a marked cell, to read back what Show drew.
    public string CellsText => string.Join(",", _cells.Where(c => c.Visible).Select((c, i) => $"{c.Label}={c.Value}{c.Note.Trim()}{(_marked[i] ? "*" : "")}"));
    public string Title => _name?.Text ?? "";
    public string Tag => _tag?.Text ?? "";
    public string ListText => _list?.Text.Replace('\n', '|') ?? "";

    /// <summary>Shows the archetype: its name, tag and description; its cells, listed `label, value, note, marked`; its caption; and its list.</summary>
    public void Show(string name, string tag, string description,
        IReadOnlyList<(string Label, string Value, string Note, bool Marked)> cells,
        string caption, IReadOnlyList<string> list)
    {
        EnsureParts();
        _name!.Text = name;
        _tag!.Text = tag;
        _body!.Text = description;
        _caption!.Text = caption;
        _list!.Text = string.Join("\n", list);

        // Cells are only ever added, never removed. A later call with fewer cells hides the
        // extras, and _marked grows in step so it stays as long as _cells.
        while (_cells.Count < cells.Count)
        {
            var c = new UiStatPanel
            {
                Name = $"Stat{_cells.Count}",
                LabelSize = CellLabelSize, ValueSize = CellValueSize, NoteSize = CellNoteSize,
                LabelRole = UiColorRole.BodyText, LabelAlpha = QuietAlpha, NoteRole = UiColorRole.Accent,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            AddChild(c);
            _cells.Add(c);
            _marked.Add(false);
        }
        for (int i = 0; i < _cells.Count; i++)
        {
            var c = _cells[i];
            // Shown cells always form a prefix of _cells, so CellsText's index over the visible
            // cells lines up with _marked.
            c.Visible = i < cells.Count;
            if (i >= cells.Count) continue;
            var (label, value, note, marked) = cells[i];
            _marked[i] = marked;
            c.Label = label;
            c.Value = value;
            // An empty note is stored as a single space. CellsText trims it back to empty.
            c.Note = note.Length > 0 ? note : " ";
            c.BorderRole = marked ? UiColorRole.SelectedBorder : UiColorRole.FadedBorder;
            c.ValueRole = marked ? UiColorRole.Accent : UiColorRole.BodyText;
        }
        Lay();
    }

    private void EnsureParts()
    {
        if (_name != null) return;
        _name = Part("Name", NameSize, _selected ? UiColorRole.Accent : UiColorRole.BodyText);
        _tag = Part("Tag", TagSize, UiColorRole.ClassSkill);
        _tag.AllCaps = true;
        _tag.Align = HorizontalAlignment.Right;
        _body = Part("Description", BodyLineSize, UiColorRole.BodyText);
        _body.Alpha = QuietAlpha;
        _body.Wrap = true;
        _body.VAlign = VerticalAlignment.Top;
        _body.Align = HorizontalAlignment.Left;
        _caption = Part("Caption", CaptionSize, UiColorRole.BodyText);
        _caption.Alpha = QuietAlpha;
        _caption.AllCaps = true;
        _list = Part("List", ListSize, UiColorRole.BodyText);
        _list.Wrap = true;
        _list.VAlign = VerticalAlignment.Top;
        _list.Align = HorizontalAlignment.Left;
    }

    private UiText Part(string name, int size, UiColorRole role)
    {
        var t = new UiText { Name = name, FontSize = size, ColorRole = role, Align = HorizontalAlignment.Left, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(t);
        return t;
    }

    private void Lay()
    {
        // Nothing can be laid out before Show has created the parts. Show lays out itself once it
        // has.
        if (_name == null) return;
        float w = Size.X - Padding * 2;
        float x = Padding, y = Padding;

        // This is a line height, used as the height of the title row despite the name.
        float titleW = Mathf.Ceil(UiFonts.Title.GetHeight(NameSize));
        float tagW = _tag!.Text.Length > 0 ? Mathf.Ceil(UiFonts.Width(UiFonts.Title, _tag.Text, TagSize, true)) : 0;
        // The name gives up the tag's width plus a 12px gap, but only when there is a tag.
        Place(_name, x, y, w - tagW - (tagW > 0 ? 12 : 0), titleW);
        Place(_tag, x + w - tagW, y, tagW, titleW);
        y += titleW + BlockGap;

        float bodyH = _bodyHeight > 0 ? _bodyHeight : DescriptionHeight;
        Place(_body!, x, y, w, bodyH);
        y += bodyH + BlockGap;

        int shown = 0;
        foreach (var c in _cells) if (c.Visible) shown++;
        if (shown > 0)
        {
            // Cells share the inner width equally, floored to whole pixels. For example, a width
            // of 400 with 3 cells gives (400 - 18) / 3 = 127.33, so each cell is 127 and 1px is
            // left unused at the right.
            float cellW = Mathf.Floor((w - CellGap * (shown - 1)) / shown);
            float cx = x;
            foreach (var c in _cells) if (c.Visible) { Place(c, cx, y, cellW, CellHeight); cx += cellW + CellGap; }
            y += CellHeight + BlockGap;
        }

        float capH = Mathf.Ceil(UiFonts.Title.GetHeight(CaptionSize));
        Place(_caption!, x, y, w, capH);
        // The caption sits 8px above its list instead of a full BlockGap.
        y += capH + 8;
        // The list takes whatever height remains above the bottom padding. It is clamped to zero
        // when the blocks above already overflow.
        Place(_list!, x, y, w, Mathf.Max(0, Size.Y - Padding - y));
    }

    private static void Place(Control c, float x, float y, float w, float h)
    {
        c.Position = new Vector2(Mathf.Round(x), Mathf.Round(y));
        // Positions and sizes snap to whole pixels, and sizes never go negative.
        c.Size = new Vector2(Mathf.Max(0, Mathf.Round(w)), Mathf.Max(0, Mathf.Round(h)));
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Every block's width derives from Size, so any resize needs a fresh layout.
        if (what == (int)NotificationResized) Lay();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
        {
            // This fires on press, not release, and consumes the event so it goes no further.
            AcceptEvent();
            Pressed?.Invoke();
        }
    }

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        var rect = draw.Rect(new Rect2(Vector2.Zero, Size));
        // The card only reflects selection; hover and pressed are always off.
        var state = UiStyle.State(disabled: false, selected: _selected, focused: false);
        var accent = UiStyle.Color(UiColorRole.Accent);
        var border = _selected ? accent : UiStyle.Color(UiColorRole.FadedBorder);
        var fill = _selected ? new Color(accent, SelectedFillAlpha) : new Color(0, 0, 0, 0);
        draw.Box(rect, fill, border, draw.Stroke(UiStyle.StateStroke(state, 2f)), draw.Px(16f));
    }
}
