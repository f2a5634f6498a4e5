using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Godot;
using Color = Godot.Color;
using Colors = Godot.Colors;
using Control = Godot.Control;
using Rect2 = Godot.Rect2;
using Vector2 = Godot.Vector2;

namespace Pelbenia.Game.Gui;

// The credit text drawn page by page: each page fades in and out, and the last entry
// becomes a scroll. The layer is cleared to black unless requested transparent, and a
// confirm or cancel key or one of the first two pad buttons requests a skip
public partial class CreditsPanel : CreditsView
{
    // The credits font
    private const string FontName = "fnt_credits";

    // The text-list area below: forty points off every edge of the design layer
    private const float ListMargin = 40f;

    private Color _color = new(0, 0.641f, 0.938f, 1f);

    private bool _fill; // clear the layer to black (set unless transparent background)
    private bool _movieMode;

    private float _border = 4;  // the list frame's border (LB_CREDITS)
    private float _padding;      // the list's padding, passed on to the scroll

    private IReadOnlyList<string> _entries = Array.Empty<string>();
    private GuiFontSheet? _font;

    private readonly CreditsPageFade _fade = new();
    private int _index;          // entries shown so far

    private bool _scrolling;
    private CreditsPixelScroll _scroll = null!;

    private float _alpha;

    // The current page, wrapped to the list width, and its lines in layer scale
    private Vector2 _design;
    private Rect2 _list;
    private Rect2 _inside;
    private float _lineHeight;
    private string _wrapped = "";
    private readonly List<(int Offset, int Len)> _lines = new();
    private float[] _widths = [];

    private Control _clip = null!; // clips the text out of the list frame

    public override void Begin(GuiResources gui, CreditsRequest request, IReadOnlyList<string> entries)
    {
        _entries = entries;
        _fill = !request.TransparentBackground;
        _movieMode = request.MovieMode;

        // The size-specific sheet is tried first, then the plain credits sheet, then a generic
        // font.
        _font = gui.FontSheet(GuiFont.SizedName(FontName, gui.Data.Options.Game.UseSmallFonts))
                ?? gui.FontSheet(FontName) ?? gui.Font("fnt_d16x16");

        // The list frame's border, padding and text colour; the line height comes
        // from the font
        var list = gui.Layout("credits")?.Find("LB_CREDITS");
        if (list != null)
        {
            _border = list.Border?.Dimension ?? _border;
            _padding = list.Padding;
            if (list.ProtoItem?.Text is { } text)
                _color = new Color(text.Color.X, text.Color.Y, text.Color.Z);
        }

        // Without a font, a line height of 19 keeps the scroll's content height and the layout
        // finite.
        _lineHeight = _font is { } sheet ? sheet.Font.Height + sheet.Font.SpacingBottom : 19f;

        // The text is drawn into a clipping control placed over the inside of the
        // list frame; the entries wrap to its width
        _clip = new Control
        {
            Name = "List",
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_clip, forceReadableName: false, Node.InternalMode.Disabled);
        _clip.Draw += DrawText;

        Layout();
        _fade.Reset();
        _alpha = 0;
        ShowNextEntry();
    }

    // The 480-high design layer: 640x480 in movie mode, otherwise widened to the
    // viewport's aspect
    private void Layout()
    {
        var size = GetViewportRect().Size;
        // A zero-height viewport falls back to 640x480, which keeps the aspect division from
        // dividing by zero. For example, a 1920x1080 viewport gives a 853x480 layer.
        _design = _movieMode || size.Y <= 0
            ? new Vector2(640, 480)
            : new Vector2(MathF.Round(480 * size.X / size.Y), 480);

        _list = new Rect2(ListMargin, ListMargin, _design.X - 2 * ListMargin, _design.Y - 2 * ListMargin);
        _inside = _list.Grow(-_border);
        Place();
    }

    // Layer scale and offset (fit the design layer and centre it)
    private (float Scale, Vector2 Offset) Transform()
    {
        var size = GetViewportRect().Size;
        // The smaller of the two ratios fits the whole layer inside the viewport, and the leftover
        // space is split evenly on both sides.
        float scale = MathF.Min(size.X / _design.X, size.Y / _design.Y);
        return (scale, (size - _design * scale) / 2);
    }

    private void Place()
    {
        var (scale, offset) = Transform();
        // Position and size are rounded to whole pixels so the clip edges and the glyphs stay
        // sharp.
        _clip.Position = (offset + _inside.Position * scale).Round();
        _clip.Size = (_inside.Size * scale).Round();
        QueueRedraw();
        _clip.QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // The clip is only created in Begin, so a resize that arrives before then must not place
        // it.
        if (what == NotificationResized && _clip != null) Place();
    }

    // The next text slide, or the scroll for the end entry
    private void ShowNextEntry()
    {
        // An empty list still makes a scroll, of zero content height, so that AtEnd can become
        // true and the screen closes instead of waiting forever.
        if (_entries.Count == 0) // no credit list
        {
            _scrolling = true;
            _scroll = new CreditsPixelScroll(0, _inside.Size.Y, _list.Size.Y, _padding);
            return;
        }

        // The index is clamped, so a call made after the last entry has been shown reads that last
        // entry again and does not run past the list.
        string text = _entries[Math.Min(_index, _entries.Count - 1)];
        // With a single entry there are no pages and it goes straight to the scroll, so the page
        // count shown is the entry count minus one.
        if (_index >= _entries.Count - 1) // the last entry
        {
            _scrolling = true;
            // The scroll has no fade, so it is drawn at full opacity. DrawText draws nothing while
            // alpha is zero.
            _alpha = 1;

            float fontLine = CreditsPixelScroll.FontLineHeight(_font?.Font.Height ?? 19f);
            // The blank lines put before and after the text let the scroll start and finish with
            // an empty frame. They are counted from the inside height and the design height.
            int pad = CreditsPixelScroll.PaddingLines(_inside.Size.Y, fontLine, _design.Y);
            string padding = new('\n', pad);
            Wrap(padding + text + padding);

            float contentHeight = _lines.Count * _lineHeight;
            _scroll = new CreditsPixelScroll(contentHeight, _inside.Size.Y, _list.Size.Y, _padding);
            ConsoleLog.Print($"credits: scroll ({_lines.Count} lines with {pad} blank above and below, " +
                             $"{_scroll.Steps} steps of {_scroll.Period * 1000:0.00} ms, {_scroll.Duration:0.0} s)");
        }
        else
        {
            Wrap(text);
            ConsoleLog.Print($"credits: page {_index + 1}/{_entries.Count - 1}");
        }

        _index++;
        _clip.QueueRedraw();
    }

    private void Wrap(string text)
    {
        var font = _font;
        if (font == null) // no fonts
        {
            _wrapped = "";
            _lines.Clear();
            _widths = [];
            return;
        }

        _wrapped = font.Font.WrapRanges(text, _inside.Size.X, _lines);
        _widths = new float[_lines.Count];
        for (int i = 0; i < _lines.Count; i++)
            _widths[i] = font.Font.Measure(_wrapped.AsSpan(_lines[i].Offset, _lines[i].Len));
    }

    public override void Advance(float dt)
    {
        if (_scrolling)
        {
            if (_scroll.Update(dt))
                _clip.QueueRedraw();
            return;
        }

        bool done = _fade.Update(dt);
        // The redraw is only queued when the fade value changes, so steps where the page is held
        // steady cost no drawing.
        if (_fade.Alpha != _alpha)
        {
            _alpha = _fade.Alpha;
            _clip.QueueRedraw();
        }
        if (done) ShowNextEntry();
    }

    public override bool AtEnd => _scrolling && _scroll.AtEnd;

    public override void Input(InputEvent e)
    {
        // Echo is ignored so that holding a key does not repeat the request. Pad buttons have no
        // echo to filter.
        bool confirm = e is InputEventKey { Pressed: true, Echo: false } key &&
                       key.Keycode is Key.Escape or Key.Enter or Key.KpEnter;
        bool button = e is InputEventJoypadButton { Pressed: true } pad && pad.ButtonIndex is JoyButton.A or JoyButton.B;
        if (confirm || button) SkipRequested = true; // confirm, cancel or the first two pad buttons
    }

    public override string Describe()
    {
        return _scrolling
            ? $"scroll {_scroll.Step}/{_scroll.Steps}"
            : $"page {Math.Max(_index, 1)}/{Math.Max(_entries.Count - 1, 0)} alpha {_alpha:0.00}";
    }

    public override void _Draw()
    {
        if (_fill) DrawRect(GetViewportRect(), Colors.Black);
    }

    private void DrawText()
    {
        var font = _font;
        if (font == null || _lines.Count == 0 || _alpha <= 0) return;

        var glyphs = font.Font;
        float scale = Transform().Scale;
        var color = new Color(_color, _alpha);

        // The block centred vertically within the list's inside rect, or placed by the scroll
        float height = _inside.Size.Y;
        // A page is centred on the inside height, and may start above zero when it is taller than
        // the frame. During the scroll the top row comes from the scroll position alone.
        float top = _scrolling ? _scroll.RowTop : (height - _lines.Count * _lineHeight) / 2;

        var glyphSize = font.Texture.GetSize();
        // Lines wholly above the clip's top are skipped: with top at -57 and a line height of 19,
        // drawing starts at line 3. Floor keeps a line that is only partly cut off, and the zero
        // floor covers a block that starts below the top.
        int first = Math.Max(0, (int)MathF.Floor(-top / _lineHeight));
        for (int i = first; i < _lines.Count; i++)
        {
            float y = top + i * _lineHeight;
            if (y > height) break;

            var (offset, length) = _lines[i];
            if (length == 0) continue; // a blank line

            // Each line centred horizontally; the clip truncates what overflows
            float x = MathF.Round((_inside.Size.X - _widths[i]) / 2 * scale);
            float ly = MathF.Round(y * scale);

            for (int n = offset; n < offset + length; n++)
            {
                if (glyphs.Glyph(_wrapped[n]) is not { } glyph)
                {
                    // A character with no glyph in the sheet still moves the pen by the spacing,
                    // so the words around it keep their gap.
                    x += glyphs.SpacingRight * scale;
                    continue;
                }

                // V runs upward in the sheet while the texture's Y runs downward, so the top of
                // the source rectangle is 1 - VTop.
                var src = new Rect2(glyph.U0 * glyphSize.X, (1 - glyph.VTop) * glyphSize.Y,
                    (glyph.U1 - glyph.U0) * glyphSize.X, (glyph.VTop - glyph.VBottom) * glyphSize.Y);
                _clip.DrawTextureRectRegion(font.Texture,
                    new Rect2(x, ly, glyph.Width * scale, glyph.Height * scale),
                    src, color);
                x += (glyph.Width + glyphs.SpacingRight) * scale;
            }
        }
    }
}
