using System;
using System.Collections.Generic;

namespace Pelbenia.Game.Ui.Components;

/// <summary>the header zone of every floating window: the title on the left, the window's own switches beside it or in rows below.</summary>
public sealed class UiWindowHeader
{
    public const float Inset = 36f;
    public const float Gap = 32f;
    public const float DipDrop = 24f;
    public const float DipPad = 12f;
    public const float TitlePad = 14f;
    public const float RowPad = 10f;

    private readonly UiPanel _window;
    private readonly UiText _title;

    public const float LeadingGap = 14f;
    private readonly Godot.Control? _leading;
    public Godot.Control? Leading => _leading;
    private readonly UiViewSwitch? _modes;
    private readonly UiViewSwitch? _filter;
    private readonly ModePlace _place;
    private readonly List<UiDivider> _lines = new();
    private readonly List<UiViewSwitch> _rows = new(2);
    private bool _laying;

    public UiWindowHeader(UiPanel window, UiText title, UiViewSwitch? modes, UiViewSwitch? filter, ModePlace place,
        Godot.Control? leading = null)
    {
        _window = window;
        _title = title;
        _leading = leading;
        _modes = modes;
        _filter = filter;
        _place = place;
        title.Align = Godot.HorizontalAlignment.Left;
        // the title stays on one line.
        title.Wrap = false;
        title.Visible = true;
        foreach (var tabs in new[] { modes, filter })
            if (tabs is not null)
            {
                tabs.Align = Godot.HorizontalAlignment.Left;
                // a change in the tabs' size, visibility or glyph room relays the header.
                tabs.MinimumSizeChanged += OnChanged;
                tabs.VisibilityChanged += OnChanged;
                tabs.GlyphRoomChanged += OnChanged;
            }
        if (filter is not null) filter.PromptAtRight = true;
        // the title's width tracks its text.
        title.MinimumSizeChanged += OnChanged;
    }

    /// <summary>the header's real width changed while the window keeps the same size. The header is to be relaid.</summary>
    public event Action? Changed;
    /// <summary>
    /// changes that arrive during Lay are dropped; only changes from outside a layout raise
    /// Changed.
    /// </summary>
    private void OnChanged() { if (!_laying) Changed?.Invoke(); }

    private bool ModesInDip => _place == ModePlace.Dip && _modes is { Visible: true };
    /// <summary>one line, the bigger of the title's own minimum height and its font's height.</summary>
    private float TitleLine => MathF.Ceiling(MathF.Max(_title.GetCombinedMinimumSize().Y, UiFonts.Title.GetHeight(_title.FontSize)));
    private float TitleWidth => MathF.Ceiling(UiFonts.Width(UiFonts.Title, _title.Text, _title.FontSize, _title.AllCaps));

    /// <summary>height of the title band: the dip's tabs with DipDrop above and below, or else the title line
    /// (or the leading control, if taller) with its padding.</summary>
    private float TabHeight => ModesInDip ? DipDrop + _modes!.GetCombinedMinimumSize().Y + DipDrop
        : MathF.Max(TitleLine, LeadHeight) + 28;
    /// <summary>total height: the title band plus every row below it.</summary>
    public float Height
    {
        get
        {
            var h = TabHeight;
            foreach (var sub in Rows()) h += RowHeight(sub);
            return h;
        }
    }

    private float LeadWidth => _leading is { Visible: true } b ? MathF.Ceiling(b.CustomMinimumSize.X) + LeadingGap : 0;
    private float LeadHeight => _leading is { Visible: true } b ? MathF.Ceiling(b.CustomMinimumSize.Y) : 0;

    private List<UiViewSwitch> Rows()
    {
        // the one list is cleared and refilled on each call, so Height, MinWidth and Lay each get
        // fresh rows, and a caller must not keep the list across calls.
        _rows.Clear();
        // the modes row, when there is one, comes before the filter row and so sits above it.
        if (_place == ModePlace.Row && _modes is { Visible: true }) _rows.Add(_modes);
        if (_filter is { Visible: true }) _rows.Add(_filter);
        return _rows;
    }

    /// <summary>a tab row: its own height with RowPad above and below.</summary>
    private static float RowHeight(UiViewSwitch s) => s.GetCombinedMinimumSize().Y + RowPad * 2;

    /// <summary>The narrowest at which nothing in it is cropped: the title part, the dip's tabs beside it with their glyphs,
    /// and every row with its glyphs between the insets.</summary>
    public float MinWidth
    {
        get
        {
            var w = Inset + LeadWidth + TitleWidth + Inset;
            // this offset must match the one in Lay, or the minimum width would not fit what Lay
            // places.
            var modes = w + 15.599999f + Inset;
            if (ModesInDip)
            {
                var sm = _modes!.GlyphRoom;
                modes = w + 15.599999f + Gap + sm.Left + _modes.GetCombinedMinimumSize().X + sm.Right + Inset;
            }
            foreach (var sub in Rows())
            {
                var s = sub.GlyphRoom;
                // a row spans both insets plus its glyph room; neither the title nor the leading
                // control shares its line.
                modes = Math.Max(modes, Inset + Inset + s.Left + sub.GetCombinedMinimumSize().X + s.Right);
            }
            return MathF.Ceiling(modes);
        }
    }

    /// <summary>lay the header out in [top..top + Height]; the row lines are created in the window as needed.</summary>
    public void Lay(float top, float width)
    {
        // the flag holds back Changed while this method moves and sizes the controls, so the
        // header's own layout does not ask for another layout of itself.
        _laying = true;
        var dip = TabHeight;
        var titleLine = TitleLine;
        var titleWidth = TitleWidth;
        var lead = LeadWidth;
        var mark = Inset + lead + titleWidth + Inset;
        var dipTop = top + DipDrop;
        var dipBottom = top + dip;
        _title.Visible = true;
        // with a 32-high title, the band is 32 + 28 = 60, so the title sits (60 - 32) / 2 = 14
        // below the top.
        Place(_title, Inset + lead, top + (dip - titleLine) / 2, titleWidth, titleLine);
        // the leading control at its own size, centred in the tab band.
        if (lead > 0)
        {
            var ls = _leading!.CustomMinimumSize;
            Place(_leading, Inset, top + (dip - ls.Y) / 2, ls.X, ls.Y);
        }
        _window.SetHeaderTabs(mark, 0, top, dipTop);
        if (ModesInDip)
        {
            var sm = _modes!.GlyphRoom;
            var ms = _modes.GetCombinedMinimumSize();
            // centred across the width, but never left of the title's mark plus the gap.
            var modesLeft = MathF.Max((width - (sm.Left + ms.X + sm.Right)) / 2, mark + 15.599999f + Gap) + sm.Left;
            Place(_modes, modesLeft, (dipTop + dipBottom - ms.Y) / 2, ms.X, ms.Y);
        }
        // one divider line per row, created as needed.
        var rows = Rows();
        // lines are only ever added; spare ones are hidden below rather than removed.
        while (_lines.Count < rows.Count)
        {
            var line = new UiDivider { Name = $"HeaderRowLine{_lines.Count}", ColorRole = UiColorRole.FadedBorder, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
            _window.AddChild(line);
            _lines.Add(line);
        }
        var y = dipBottom;
        for (var i = 0; i < _lines.Count; i++)
        {
            _lines[i].Visible = i < rows.Count;
            if (i >= rows.Count) continue;
            var s = rows[i];
            var sm = s.GlyphRoom;
            var ms = s.GetCombinedMinimumSize();
            // the line on the row's top edge, the row centred across the width below it.
            Place(_lines[i], 0, y - 1, width, 2);
            Place(s, (width - (sm.Left + ms.X + sm.Right)) / 2 + sm.Left, y + RowPad, ms.X, ms.Y);
            y += RowHeight(s);
        }
        _laying = false;
    }

    private static void Place(Godot.Control control, float x, float y, float w, float h)
    {
        // positions round to whole pixels and sizes round up, so nothing is cut by a fraction.
        control.Position = new Godot.Vector2(MathF.Round(x), MathF.Round(y));
        control.Size = new Godot.Vector2(MathF.Ceiling(w), MathF.Ceiling(h));
    }

    public enum ModePlace { Dip, Row }
}
