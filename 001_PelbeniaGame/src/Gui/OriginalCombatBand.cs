using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;
using System;
using System.Collections.Generic;

namespace Pelbenia.Game.Gui;

/// The combat message band, drawn across the whole viewport on a dark backing.
///
/// The text carries a disengage-prompt glyph, so it is split round the glyph and
/// the glyph drawn from the current pad scheme's sheet, between the two halves
/// of the text.
internal sealed partial class OriginalCombatBand : Control
{
    /// The font the band's text is drawn in.
    public const string FontName = "fnt_d16x16";

    static readonly Color Backing = new(0, 0, 0, 0.8f);
    const float PadY = 3f;

    readonly GuiResources _gui;
    readonly PromptGlyphs _glyphs;
    readonly Func<PadScheme> _scheme;
    string _before = "", _after = "";
    Texture2D _glyph;
    Color _color = Colors.White;
    int _strRef = -1;
    bool _stale = true;
    Vector2 _sizedFor = new(-1, -1);
    float _textWidth;

    public OriginalCombatBand(GuiResources gui, GameData data, Func<PadScheme> scheme)
    {
        _gui = gui;
        _scheme = scheme;
        _glyphs = new PromptGlyphs(data, null);
        // The glyph may now be a different texture. Recompose from the last
        // strRef on the next update.
        _glyphs.Changed += () => _stale = true;
        Name = "OriginalCombatBand";
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public override void _ExitTree() => _glyphs.Dispose();

    /// What is drawn, as one string with "[glyph]" where the glyph sits.
    public string Text => _glyph is null ? _before : _before + "[glyph]" + _after;

    /// Where it sits, or null when it is not shown.
    public Rect2? Shown => Visible ? new Rect2(Position, Size) : null;

    /// Shows the band with the line's message across the view, or hides it.
    /// The text is only recomposed when the message, the glyphs or the view size
    /// change; a colour change only redraws.
    public void Update(bool shown, HudMessageLine line, Func<int, string> text, Vector2 viewSize)
    {
        // A strRef of 0 means no message, so a hidden band and an empty line both end up hiding
        // it.
        int strRef = shown ? CombatLineText.ShownStrRef(line) : 0;
        bool draw = strRef != 0 && viewSize.X > 0;
        if (Visible != draw) Visible = draw;
        if (!draw) return;

        var c = new Color(line.Color.R, line.Color.G, line.Color.B, line.Alpha);
        if (c != _color)
        {
            _color = c;
            QueueRedraw();
        }

        // Nothing that affects layout changed: same message, glyphs still current, same view size.
        // Only the colour could have moved, and that is handled above.
        if (strRef == _strRef && !_stale && viewSize == _sizedFor) return;
        _strRef = strRef;
        _stale = false;
        _sizedFor = viewSize;

        // Scaled from a 600-pixel-high reference screen.
        float scale = viewSize.Y / 600f;
        // The strRef and the size are already recorded here, so a missing font leaves the old
        // halves in place until something else changes.
        if (_gui.Font(FontName) is not { } sheet) return;
        var f = sheet.Font;
        float height = MathF.Round(f.Height * scale);
        // The glyph is one line tall, and requested at no less than 16 pixels.
        var (before, glyph, after) = CombatLineText.Build(text(strRef), _glyphs,
            CombatLineText.DisengagePrompt(_scheme()), Math.Max(16, (int)height));
        _before = before;
        _glyph = glyph;
        _after = after;
        // Both halves of the text plus the square glyph, for centring.
        _textWidth = (f.Measure(_before) + f.Measure(_after)) * scale
                   + (_glyph is null ? 0 : height);
        Position = Vector2.Zero;
        // The height is one line plus padding above and below. With a 16-pixel font in a 1200-high
        // view, it is (16 + 6) × 2 = 44.
        Size = new Vector2(viewSize.X, MathF.Ceiling((f.Height + 2 * PadY) * scale));
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), Backing);

        if (_gui.Font(FontName) is not { } sheet) return;
        // Uses the height the layout was computed for, not the current size, so the drawing
        // matches the widths measured in Update.
        float scale = _sizedFor.Y / 600f;
        var f = sheet.Font;
        // Centres the text between the view's edges; the band spans the whole view width, so this
        // is the text's offset within it.
        float x = MathF.Round((Size.X - _textWidth) / 2);
        float y = PadY * scale;
        var size = sheet.Texture.GetSize();

        x = DrawGlyphs(sheet, _before, x, y, scale, size);
        if (_glyph is not null)
        {
            // Square, one line tall, in its own colours with the text's alpha.
            float h = MathF.Round(f.Height * scale);
            // White leaves the glyph's own colours untouched; only the message's fade is applied.
            DrawTextureRect(_glyph, new Rect2(x, y, h, h), false, Colors.White with { A = _color.A });
            x += h;
        }
        DrawGlyphs(sheet, _after, x, y, scale, size);
    }

    /// Each glyph with the texel rectangle the font sets for it. Characters the
    /// font has no glyph for advance by the spacing alone.
    float DrawGlyphs(GuiFontSheet sheet, string value, float x, float y, float scale, Vector2 sheetSize)
    {
        GuiFont f = sheet.Font;
        foreach (char ch in value)
        {
            if (f.Glyph(ch) is not { } g)
            {
                // An unknown character still takes up space, so the text keeps its measured width
                // and does not collapse.
                x += f.SpacingRight * scale;
                continue;
            }
            var src = new Rect2(g.U0 * sheetSize.X,
                (1 - g.VTop) * sheetSize.Y,
                (g.U1 - g.U0) * sheetSize.X,
                (g.VTop - g.VBottom) * sheetSize.Y);
            DrawTextureRectRegion(sheet.Texture,
                new Rect2(x, y, g.Width * scale, g.Height * scale), src, _color);
            x += (g.Width + f.SpacingRight) * scale;
        }
        return x;
    }

    /// Pushes every node of the groups by the band's height, which is zero unless
    /// active and shown. Returns one bit for each group that was pushed and holds
    /// a visible node.
    public int PushClear(GuiView view, IReadOnlyList<GuiControlNode>[] groups, bool active)
    {
        float band = active && Shown is { } r ? r.Size.Y : 0;
        int occupied = 0;
        for (int g = 0; g < groups.Length; g++)
        {
            bool any = false;
            foreach (var n in groups[g])
            {
                if (n is null) continue;
                // Every node is pushed, including hidden ones, so that nodes pushed by a previous
                // call return to place when the band goes to zero.
                view.Push(n, band);
                any |= n.Visible;
            }
            // A bit is set only when the band takes space, so an inactive or hidden band reports
            // no group as occupied even when the nodes were visited.
            if (band > 0 && any) occupied |= 1 << g;
        }
        return occupied;
    }

    /// Where the band ends, or 0 when it is hidden.
    public float Bottom => Visible ? Position.Y + Size.Y : 0;
}
