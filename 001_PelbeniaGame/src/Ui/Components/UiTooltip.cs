using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pelbenia.Core.Game;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// A hover panel: a caption, optionally with a title line and an inline key glyph,
/// wrapped to a maximum width. Text is a plain string, not BBCode; build control
/// prompts with <see cref="ControlText"/>.
public partial class UiTooltip : UiControl
{
    public const float MaxTextWidth = 720;
    public const float PadX = 16, PadY = 9;
    public const int TextSize = 24;
    public const int TitleSize = 24;
    public const float FillAlpha = 0.94f;

    /// Attached source of every non-<see cref="IUiTooltipParts"/> tooltip. Consumers
    /// go through <see cref="Set"/> / <see cref="PartAt"/> / <see cref="TextOf"/> /
    /// <see cref="Has"/>.
    private static readonly ConditionalWeakTable<Control, Source> Sources = new();

    private sealed class Source
    {
        public readonly Func<string> Text;
        public readonly bool Live;
        public readonly bool Title;

        public Source(Func<string> text, bool live, bool title)
        {
            Text = text;
            Live = live;
            Title = title;
        }
    }

    /// Attaches a tooltip to a control, or removes it when <paramref name="text"/> is
    /// null. <paramref name="live"/> marks text that is re-read while shown (a moving
    /// value). <paramref name="title"/> renders the first line of the text as a heading.
    public static void Set(Control control, Func<string> text, bool live = false, bool title = false)
    {
        // Removing first makes repeated calls replace the tooltip, since adding an existing key to
        // a ConditionalWeakTable throws.
        Sources.Remove(control);
        if (text != null) Sources.Add(control, new Source(text, live, title));
    }

    /// <summary>
    /// Empty text removes the tooltip instead of attaching a blank one.
    /// </summary>
    public static void Set(Control control, string text) => Set(control,
        string.IsNullOrEmpty(text) ? null : () => text);

    /// The hovered part for a control: its own
    /// <see cref="IUiTooltipParts.TooltipPartAt"/> in local coordinates, else 0 (the
    /// whole control) for anything with a plain <see cref="Set"/> tooltip attached,
    /// else -1.
    public static int PartAt(Control control, Vector2 screen) =>
        control is IUiTooltipParts parts
            ? parts.TooltipPartAt(control.GetGlobalTransformWithCanvas().AffineInverse() * screen)
            : Sources.TryGetValue(control, out _) ? 0 : -1;

    /// The raw tooltip text of a control's part, with its live and title flags: an
    /// <see cref="IUiTooltipParts"/> control answers per part, anything else with its
    /// one attached tooltip.
    public static (string text, bool live, bool title) TextOf(Control control, int part) =>
        control is IUiTooltipParts parts
            ? (parts.TooltipText(part), false, false)
            : Sources.TryGetValue(control, out var source)
                ? (source.Text(), source.Live, source.Title)
                : (null, false, false);

    /// Whether a control carries any tooltip (rich or plain).
    public static bool Has(Control control) =>
        control is IUiTooltipParts || Sources.TryGetValue(control, out _);

    /// A label followed by a key glyph chip. `file` is a prompt art file; `keyName`
    /// is the key's text, shown instead when the art is not available.
    public static string WithKeyGlyph(string label, string file, string keyName) =>
        label + GlyphSeparator + file + GlyphTail + keyName + GlyphSeparator;

    /// <summary>
    /// Object replacement character; expected not to occur in normal captions.
    /// </summary>
    const char GlyphSeparator = '￼';
    /// <summary>
    /// Unit separator control character, splitting the file from the key name inside a chip.
    /// </summary>
    const char GlyphTail = '\u001F';

    /// A command's tooltip as one line of text: its help label and then its key,
    /// as a glyph chip where the art exists. Null when the tooltip has no parts.
    public static string ControlText(ControlTooltip tooltip, Func<uint, string> tlk,
        KeyMap keys, InputContexts context, PromptGlyphs glyphs) =>
        ControlTooltips.Parts(tooltip, tlk, keys, context) is { } parts
            ? PartsText(parts, glyphs)
            : null;

    /// The text form of resolved <see cref="ControlTooltipParts"/>: the label alone
    /// when there is no key, the label with the key's glyph chip when its art is
    /// present, and otherwise the label followed by the key name as text.
    public static string PartsText(ControlTooltipParts parts, PromptGlyphs glyphs)
    {
        if (parts.KeyName is not { } key) return parts.Label;
        // Glyph lookup is skipped when no glyph set is given, falling back to text.
        var glyph = glyphs?.ResolveKey(parts.Key);
        if (glyph is { File: { } file } && GlyphTextures.Exists(file))
            return WithKeyGlyph(parts.Label, file, glyph.Value.Text ?? key);
        return parts.Label + " : " + key;
    }

    /// The key name of the glyph this tooltip draws, or null when it is text-only.
    /// Set by <see cref="SetText"/>.
    public string GlyphName { get; private set; }

    /// The tooltip's own text, as handed to <see cref="SetText"/>.
    public string Text { get; private set; } = "";

    /// The text as read: without the glyph chip when the glyph is drawn, or with the
    /// key name as text when the glyph falls back.
    public string ShownText { get; private set; } = "";

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        var panel = draw.Rect(new Rect2(Vector2.Zero, Size));
        var fill = UiStyle.Color(UiColorRole.Panel);
        // Raises the panel's opacity to at least FillAlpha so text stays readable, leaving a more
        // opaque style as is.
        fill.A = MathF.Max(fill.A, FillAlpha);
        draw.Box(panel, fill, UiStyle.Color(UiColorRole.Accent), draw.Stroke(2f), draw.Px(16f));
        var y = PadY;
        for (var l = 0; l < _lines.Count; l++)
        {
            var title = l < _titleLines;
            var height = title ? _titleHeight : _lineHeight;
            var row = draw.Rect(new Rect2(PadX, y, Size.X - PadX * 2, height));
            var font = title ? UiFonts.Title : UiFonts.Body;
            var fontPx = draw.FontPx(title ? TitleSize : TextSize);
            var color = UiStyle.Color(title ? UiColorRole.TitleText : UiColorRole.BodyText);
            var line = _lines[l];
            var split = line.IndexOf(GlyphSeparator);
            // A separator with no loadable glyph falls back to drawing the whole line as plain
            // text.
            var glyph = split >= 0 ? Glyph(fontPx) : null;
            if (glyph != null)
                draw.TextWithGlyph(row, line[..split], glyph,
                    line[(split + 1)..], font, fontPx, color, HorizontalAlignment.Center);
            else draw.Text(row, line, font, fontPx, color, HorizontalAlignment.Center, title);
            y += height;
        }
    }

    readonly List<string> _lines = new();
    bool _title;
    float _lineHeight;
    float _titleHeight;
    string _glyphFile;
    int _titleLines;

    Texture2D Glyph(int px) =>
        _glyphFile != null ? UiDraw.InlineGlyphTexture(_glyphFile, px) : null;

    /// Sets the text and sizes the panel to it, wrapping words at
    /// <see cref="MaxTextWidth"/>. `title` makes the first line a heading; `scale` is
    /// the draw scale (1 when not positive), so the panel is laid out in the same
    /// units as the draw.
    public void SetText(string text, bool title, float scale)
    {
        Text = text;
        _title = title;
        _lines.Clear();
        if (scale <= 0) scale = 1;
        float width = 0;
        // The glyph is taken out before splitting, so only one chip per tooltip is drawn; newlines
        // inside the chip would break that.
        var lines = TakeGlyph(text, scale).Split('\n');
        for (var r = 0; r < lines.Length; r++)
        {
            var isTitle = title && r == 0;
            var font = isTitle ? UiFonts.Title : UiFonts.Body;
            // Fonts are measured at the scaled pixel size and divided back by scale, so layout
            // stays in unscaled units; for example a scale of 1.5 measures at 36 px.
            var px = Math.Max(1, (int)MathF.Round((isTitle ? TitleSize : TextSize) * scale));
            float Measure(string s)
            {
                var at = s.IndexOf(GlyphSeparator);
                return (at < 0 ? UiFonts.Width(font, s, px, isTitle)
                              : UiDraw.TextWithGlyphWidth(s[..at], s[(at + 1)..],
                                                                font, px, Glyph(px))) / scale;
            }
            var current = "";
            foreach (var word in lines[r].Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // A line always takes at least one word, so a single word wider than MaxTextWidth
                // overflows instead of looping forever.
                if (current.Length > 0 && Measure(candidate) > MaxTextWidth)
                {
                    _lines.Add(current);
                    width = MathF.Max(width, Measure(current));
                    current = word;
                }
                else current = candidate;
            }
            _lines.Add(current);
            width = MathF.Max(width, Measure(current));
            // Every wrapped line of the first source line counts as title, so a long heading stays
            // a heading across rows.
            if (isTitle) _titleLines = _lines.Count;
        }
        // Clears a title count left over from a previous call when this text has no heading.
        if (!title) _titleLines = 0;
        _lineHeight = UiFonts.Body.GetHeight(Math.Max(1, (int)MathF.Round(TextSize * scale))) / scale;
        _titleHeight = UiFonts.Title.GetHeight(Math.Max(1, (int)MathF.Round(TitleSize * scale))) / scale;
        var height = _titleLines * _titleHeight + (_lines.Count - _titleLines) * _lineHeight;
        // The +2 is headroom for the panel border.
        Size = new Vector2(MathF.Ceiling(width + PadX * 2 + 2), MathF.Ceiling(height + PadY * 2));
        QueueRedraw();
    }

    /// Takes a <see cref="GlyphSeparator"/>-delimited glyph chip out of `text`. When
    /// the chip's art is available, the chip is reduced to a single
    /// <see cref="GlyphSeparator"/>, where the glyph is drawn, and
    /// <see cref="GlyphName"/> records the key name; otherwise the chip falls back to
    /// `label : key` plain text and no glyph is drawn.
    string TakeGlyph(string text, float scale)
    {
        _glyphFile = null;
        GlyphName = null;
        var open = text.IndexOf(GlyphSeparator);
        // The chip must close with a second separator; the tail marker is searched only between
        // the two separators, so a stray tail character elsewhere never opens a chip.
        var slash = open < 0 ? -1 : text.IndexOf(GlyphSeparator, open + 1);
        var end = slash < 0 ? -1 : text.IndexOf(GlyphTail, open + 1, slash - open - 1);
        // No complete chip: the text is shown and laid out unchanged, and any lone separator is
        // later drawn through the plain text path only if no glyph file is set.
        if (end < 0)
        {
            ShownText = text;
            return text;
        }
        var file = text[(open + 1)..end];
        var name = text[(end + 1)..slash];
        var label = text[..open];
        var tail = text[(slash + 1)..];
        _glyphFile = file;
        // Availability is probed at body text size, so a title line that holds the chip uses art
        // already confirmed to load.
        if (Glyph(Math.Max(1, (int)MathF.Round(TextSize * scale))) is null)
        {
            _glyphFile = null;
            // Fallback keeps the same "label : key" form that PartsText uses when the art is
            // missing.
            ShownText = label + " : " + name + tail;
            return ShownText;
        }
        GlyphName = name;
        ShownText = label + tail;
        // The chip collapses to one separator so that layout and drawing split each line at the
        // same point: label before, rest after.
        return label + GlyphSeparator + tail;
    }
}
