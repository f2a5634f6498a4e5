using System;
using Godot;

#nullable enable

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Text field drawn as a value box with a terminal-style <c>_</c> caret while focused.
/// Single-line text tail-scrolls so the caret stays in view; multiline text wraps and stays bottom-anchored.
/// </summary>
[Tool, GlobalClass]
public partial class UiTextField : UiControl
{
    /// <summary>
    /// Assigning null stores an empty string, so the draw code can read Length without a null
    /// check.
    /// </summary>
    [Export] public string Text { get => _text; set => Change(ref _text, value ?? ""); }
    [Export] public string Placeholder { get => _placeholder; set => Change(ref _placeholder, value ?? ""); }
    [Export] public bool Focused { get => _focused; set => Change(ref _focused, value); }
    /// <summary>
    /// Only this setter asks for relayout, since the minimum height is derived from the font size.
    /// </summary>
    [Export(PropertyHint.Range, "8,64,1")] public int FontSize { get => _size; set => Change(ref _size, value, resize: true); }
    [Export] public bool Multiline { get => _multiline; set => Change(ref _multiline, value); }

    private string _text = "";
    private string _placeholder = "";
    // Editor-only preview text; never exported, so it is not saved into the scene.
    private string _sample = "";
    private string Shown => _text.Length == 0 ? _sample : _text;
    /// <summary>
    /// Starts focused, so a freshly placed field shows its caret until something clears Focused.
    /// </summary>
    private bool _focused = true;
    private int _size = 24;
    private bool _multiline;

    public const float Padding = 18f;

    public UiTextField()
    {
        // Tail-scrolled text is drawn left of the box with a negative offset; clipping hides that
        // overflow.
        ClipContents = true;
    }

    /// <summary>
    /// Height is the font line height plus 24 px of vertical room, rounded up so text is never cut.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new(120f, MathF.Ceiling(UiFonts.Body.GetHeight(_size)) + 24f);

    public override void _Ready()
    {
        // Editor preview gets sample text so the field reads as a save-name prompt.
        if (Engine.IsEditorHint() && _text.Length == 0) _sample = "Save name";
    }

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        Rect2 r = d.Rect(new Rect2(Vector2.Zero, Size));
        // The border state is read from _focused, not from mouse hover/press, so a focused field reads as the active input.
        UiVisualState state = UiStyle.State(_focused);
        d.Box(r, UiStyle.Color(UiColorRole.Panel), UiStyle.BorderColor(state, UiColorRole.Accent, UiColorRole.FadedBorder), d.Stroke(UiStyle.StateStroke(state, 2f)), d.Px(22f));

        Font font = UiFonts.Body;
        int px = d.FontPx(_size);
        float pad = d.Px(Padding);
        // Centres the line box vertically, then adds the ascent because DrawString positions by
        // baseline.
        float baselineY = MathF.Round(r.Position.Y + (r.Size.Y - font.GetHeight(px)) / 2f + font.GetAscent(px));
        float x = MathF.Round(r.Position.X + pad);
        // Clamped to at least 1 so a box narrower than its padding still gives a positive width.
        float maxW = MathF.Max(1f, r.Size.X - pad * 2f);
        Color text = UiStyle.Color(UiColorRole.BodyText);

        if (_multiline) { DrawWrapped(d, r, font, px, pad, maxW, text); return; }

        bool placeholder = Shown.Length == 0 && _placeholder.Length > 0;
        if (placeholder)
        {
            Color dim = UiStyle.Color(UiColorRole.DisabledText);
            DrawString(font, new Vector2(x, baselineY), _placeholder, HorizontalAlignment.Left, maxW, px, dim);
            if (_focused) DrawString(font, new Vector2(x, baselineY), "_", HorizontalAlignment.Left, maxW, px, UiStyle.Color(UiColorRole.FocusBorder));
            return;
        }

        Vector2 caretSize = font.GetStringSize("_", HorizontalAlignment.Left, -1, px);
        float caretW = _focused ? caretSize.X : 0f;
        float textW = font.GetStringSize(Shown, HorizontalAlignment.Left, -1, px).X;
        // Tail-scroll the visible window so the caret always stays inside the box.
        float offset = MathF.Min(0f, maxW - textW - caretW);
        DrawString(font, new Vector2(x + offset, baselineY), Shown, HorizontalAlignment.Left, -1, px, text);
        if (_focused) DrawString(font, new Vector2(x + offset + textW, baselineY), "_", HorizontalAlignment.Left, -1, px, UiStyle.Color(UiColorRole.FocusBorder));
    }

    private void DrawWrapped(UiDraw d, Rect2 r, Font font, int px, float pad, float room, Color textColor)
    {
        bool placeholder = Shown.Length == 0 && _placeholder.Length > 0;
        string visible = placeholder ? _placeholder : Shown;
        // The caret is appended only for measuring height, so wrapped text reserves room for it.
        string drawn = _focused && !placeholder ? visible + "_" : visible;
        float lineH = font.GetHeight(px);
        float textH = font.GetMultilineStringSize(drawn, HorizontalAlignment.Left, room, px).Y;
        float top = r.Position.Y + pad / 2f;
        float maxH = r.Size.Y - pad;
        // Example: maxH 100, textH 160 shifts text up by 60 so the newest lines stay visible.
        float offset = MathF.Min(0f, maxH - textH); // bottom anchor like single-line end-scroll: always keeps reading what was just typed
        Vector2 origin = new(MathF.Round(r.Position.X + pad), MathF.Round(top + offset + font.GetAscent(px)));
        Color wrappedColor = placeholder ? UiStyle.Color(UiColorRole.DisabledText) : textColor;
        DrawMultilineString(font, origin, visible, HorizontalAlignment.Left, room, px, -1, wrappedColor);
        if (placeholder && _focused) { DrawString(font, origin, "_", HorizontalAlignment.Left, room, px, UiStyle.Color(UiColorRole.FocusBorder)); return; }
        if (_focused)
        {
            // Place the caret at the end of the last wrapped line, or at the start of a new line when it does not fit.
            using TextParagraph paragraph = new() { Width = room };
            paragraph.AddString(visible, font, px);
            int count = paragraph.GetLineCount();
            float width = count > 0 ? paragraph.GetLineSize(count - 1).X : 0f;
            // Line count minus one, clamped at zero, gives the last line's baseline below the
            // first.
            float lineY = origin.Y + Math.Max(0, count - 1) * lineH;
            if (visible.EndsWith('\n')) { lineY += lineH; width = 0f; } // a trailing hard break starts a new, empty line
            // When the caret would overrun the wrap width it drops to the next line's start.
            if (width + font.GetStringSize("_", HorizontalAlignment.Left, -1, px).X > room) { lineY += lineH; width = 0f; }
            DrawString(font, new Vector2(origin.X + width, lineY), "_", HorizontalAlignment.Left, -1f, px, UiStyle.Color(UiColorRole.FocusBorder));
        }
    }
}
