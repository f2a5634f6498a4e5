using System;
using System.Collections.Generic;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// The guided-mode reference diagram: the active platform's controller drawn flat, with
/// each given button's current purpose as a short caption in the generous space beside it
/// (spec §7). The layout is fixed; the captions are not — they carry today's bindings
/// through <see cref="PromptGlyphs"/> (§7.2). A caption change animates a single pulse so
/// the reader sees what moved without being told (§7.3.3).
/// </summary>
[GlobalClass, Tool]
public partial class UiControllerDiagram : UiControl
{
    /// <summary>
    /// One caption for one button — plain words, not a classic name (§7.2.4).
    /// </summary>
    public readonly record struct Callout(PadButton Button, string Text);

    /// <summary>
    /// The art's own proportions. 324 x 243, about 4:3 (spec §7.3.2): the art is never
    /// stretched, whatever space the page gives.
    /// </summary>
    public const float ArtWidth = 324f;
    public const float ArtHeight = 243f;

    /// <summary>
    /// Both columns start empty, so a draw before SetCallouts has nothing to iterate and no null to
    /// guard.
    /// </summary>
    private IReadOnlyList<Callout> _left = System.Array.Empty<Callout>();
    private IReadOnlyList<Callout> _right = System.Array.Empty<Callout>();

    /// <summary>
    /// Asset button centres as fractions of the art (§7.3.2). Keyed by slot; a chord shares
    /// its button's slot, hence the duplicates.
    /// </summary>
    private static readonly Dictionary<PadButton, Vector2> Anchors = new()
    {
        [PadButton.LeftBumper] = new Vector2(0.268f, 0.041f),
        [PadButton.RightBumper] = new Vector2(0.732f, 0.041f),
        [PadButton.LeftTrigger] = new Vector2(0.265f, 0.140f),
        [PadButton.RightTrigger] = new Vector2(0.733f, 0.140f),
        [PadButton.Select] = new Vector2(0.433f, 0.470f),
        [PadButton.Start] = new Vector2(0.564f, 0.470f),
        [PadButton.LeftStick] = new Vector2(0.389f, 0.627f),
        [PadButton.LeftStickPress] = new Vector2(0.389f, 0.627f),
        [PadButton.DpadLeft] = new Vector2(0.275f, 0.376f),
        [PadButton.RightStick] = new Vector2(0.611f, 0.627f),
        [PadButton.RightStickPress] = new Vector2(0.611f, 0.627f),
        [PadButton.North] = new Vector2(0.718f, 0.301f),
        [PadButton.West] = new Vector2(0.662f, 0.375f),
        [PadButton.East] = new Vector2(0.774f, 0.375f),
        [PadButton.South] = new Vector2(0.718f, 0.450f),
    };

    // The host's own "show this changed" (§7.3.3): the caption last drawn under each
    // button, and which ones changed since. Animation is drawing, not data.
    private readonly Dictionary<PadButton, string> _shown = new();
    private readonly HashSet<PadButton> _pulsing = new();
    private readonly HashSet<PadButton> _changed = new();
    private readonly List<float> _rows = new();
    public const float PulseSeconds = 0.6f;
    private ulong _pulseStart;

    private PromptGlyphs _glyphs;

    /// <summary>The platform's glyph source (spec §7.2) — the same one the footer reads.</summary>
    public PromptGlyphs Glyphs
    {
        get => _glyphs;
        set
        {
            // Re-assigning the same source returns early, so it never subscribes twice.
            if (_glyphs == value) return;
            if (_glyphs != null && _glyphsChanged != null)
            {
                _glyphs.Changed -= _glyphsChanged;
            }
            _glyphs = value;
            if (_glyphs != null)
            {
                // The handler is created once and kept, so the same delegate instance can later be
                // unsubscribed; a fresh method-group conversion each time would be a different
                // object.
                _glyphs.Changed += _glyphsChanged ??= QueueRedraw;
            }
            QueueRedraw();
        }
    }

    private System.Action _glyphsChanged;

    /// <summary>
    /// Sets the two columns of captions. Order in a column is stated intent (§7.2.3),
    /// top to bottom, and preserved exactly. A caption that differs from what is on
    /// screen pulses once.
    /// </summary>
    public void SetCallouts(IReadOnlyList<Callout> left, IReadOnlyList<Callout> right)
    {
        _left = left;
        _right = right;
        // An empty record means nothing has been shown yet, so the very first set of captions
        // appears without any pulse.
        var first = _shown.Count == 0;
        _changed.Clear();
        // A button listed in both columns is checked once per listing; the set keeps it as a
        // single entry.
        IEnumerable<Callout> merged = [.. left, .. right];
        foreach (var callout in merged)
        {
            if (first)
            {
                continue;
            }
            if (!_shown.TryGetValue(callout.Button, out var previous) || previous != callout.Text)
            {
                _changed.Add(callout.Button);
            }
        }
        // The record is rebuilt from scratch, so a button dropped from both columns is forgotten,
        // and if it comes back later it counts as changed.
        _shown.Clear();
        // The merged sequence is built again here before the record is rewritten.
        merged = [.. left, .. right];
        foreach (var callout in merged)
        {
            // If a button appears twice, the later caption wins, and the right column is read
            // after the left.
            _shown[callout.Button] = callout.Text;
        }
        if (_changed.Count > 0)
        {
            // A new change restarts the pulse only for the buttons changed this time; a pulse
            // still running on other buttons stops.
            _pulsing.Clear();
            _pulsing.UnionWith(_changed);
            _pulseStart = Time.GetTicksMsec();
            SetProcess(true);
        }
        QueueRedraw();
    }

    /// <summary>
    /// 0 -> a full rise, back to 0 across <see cref="PulseSeconds"/> (§7.3.3).
    /// </summary>
    private float PulseLevel
    {
        get
        {
            // Elapsed time is measured in pulse lengths, so 0.3 s into a 0.6 s pulse gives a phase
            // of 0.5 and a full rise of sin(π/2) = 1.
            var phase = (Time.GetTicksMsec() - _pulseStart) / 1000f / PulseSeconds;
            return phase is > 0f and < 1f ? MathF.Sin(phase * MathF.PI) : 0f;
        }
    }

    /// <summary>
    /// Processing stays off until a pulse is running, so an idle diagram does not redraw every
    /// frame.
    /// </summary>
    public override void _Ready() => SetProcess(false);

    public override void _Process(double delta)
    {
        QueueRedraw();
        // One last redraw happens above before processing stops, so the pulse ends on the plain
        // colour, since PulseLevel is 0 by then.
        if ((Time.GetTicksMsec() - _pulseStart) / 1000f >= PulseSeconds)
        {
            _pulsing.Clear();
            SetProcess(false);
        }
    }

    public override void _ExitTree()
    {
        // Assigning null unsubscribes from the glyph source, so a diagram that has left the tree
        // stops receiving redraw requests.
        Glyphs = null;
        base._ExitTree();
    }

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        // a little under half the width, never taller than the space allows
        var width = MathF.Min(Size.X * 0.44f, Size.Y * ArtWidth / ArtHeight);
        var height = width * ArtHeight / ArtWidth;
        var rect = new Rect2((Size.X - width) / 2f, (Size.Y - height) / 2f, width, height);
        var art = UiArt.Get("controller", "controller", (int)MathF.Round(draw.Px(height)), ArtHeight);
        if (art != null)
        {
            // modulate, don't recolour (§7.3.2)
            draw.PixelTexture(draw.Rect(rect), art, UiStyle.Color(UiColorRole.BodyText));
        }
        else
        {
            DrawPlaceholder(draw, rect);
        }
        DrawColumn(draw, rect, _left, true);
        DrawColumn(draw, rect, _right, false);
    }

    private Vector2 ButtonAt(Rect2 art, PadButton button)
    {
        return Anchors.TryGetValue(button, out var fraction)
            ? art.Position + fraction * art.Size
            : art.GetCenter();
    }

    private void DrawColumn(UiDraw d, Rect2 art, IReadOnlyList<Callout> callouts, bool left)
    {
        if (callouts.Count == 0)
        {
            return;
        }
        var font = UiFonts.Title;
        var font_px = d.FontPx(22f);
        var box = 40f;
        var gap = 12f;
        var line_gap = 10f;
        var outer = left ? art.Position.X - 30f : Size.X - art.End.X - 30f;

        // spread the rows through the column, never past an arm's reach apart (§7.3.2);
        // a caption tracks its own button
        var spacing = MathF.Min(Size.Y / callouts.Count, 46f);
        _rows.Clear();
        for (var i = 0; i < callouts.Count; i++)
        {
            // The forward pass puts each row at its button's height, but at least one spacing
            // below the row above it.
            _rows.Add(MathF.Max(ButtonAt(art, callouts[i].Button).Y, i == 0 ? spacing / 2f : _rows[i - 1] + spacing));
        }
        // The backward pass pulls rows up so the last one stays half a spacing inside the bottom
        // edge. When the pass is too tight, this one wins.
        for (var i = callouts.Count - 1; i >= 0; i--)
        {
            _rows[i] = MathF.Min(
                _rows[i],
                i == callouts.Count - 1 ? Size.Y - spacing / 2f : _rows[i + 1] - spacing);
        }
        // A row within 16 of its button snaps back to the button's exact height, but only if that
        // keeps three quarters of a spacing to both neighbours, so snapping never makes captions
        // overlap.
        for (var i = 0; i < callouts.Count; i++)
        {
            var natural = ButtonAt(art, callouts[i].Button).Y;
            if (MathF.Abs(natural - _rows[i]) < 16f
                && (i == 0 || natural - _rows[i - 1] >= spacing * 0.75f)
                && (i == callouts.Count - 1 || _rows[i + 1] - natural >= spacing * 0.75f))
            {
                _rows[i] = natural;
            }
        }
        var leader = UiStyle.Color(UiColorRole.FadedBorder);
        var stroke = d.Stroke(2f);
        for (var i = 0; i < callouts.Count; i++)
        {
            var callout = callouts[i];
            var row = _rows[i];
            var glyph = new Rect2(left ? 0f : Size.X - box, row - box / 2f, box, box);
            var text_origin = left ? 52f : 0f;
            var text_width = outer - box - gap;
            var text = new Rect2(
                left ? text_origin : Size.X - box - gap - text_width,
                row - box / 2f,
                text_width,
                box);

            var glyph_art = _glyphs?.PadTexture(callout.Button, (int)MathF.Round(d.Px(box)));
            if (glyph_art != null)
            {
                d.Art(d.Rect(glyph), glyph_art, Colors.White);
            }
            else
            {
                d.Text(d.Rect(glyph), callout.Button.ToString(), font, d.FontPx(14f),
                    UiStyle.Color(UiColorRole.TitleText), HorizontalAlignment.Center);
            }
            var pulse = _pulsing.Contains(callout.Button) ? PulseLevel : 0f;
            var ink = UiStyle.Color(UiColorRole.BodyText).Lerp(UiStyle.Color(UiColorRole.FocusBorder), pulse);
            var size = font_px;
            // The font shrinks one pixel at a time until the caption fits, but never below 70% of
            // its 22 size, so a long caption may still overflow.
            while (size > d.FontPx(15.4f)
                && font.GetStringSize(callout.Text, HorizontalAlignment.Left, -1f, size)
                    .X > d.Px(text_width))
            {
                size--;
            }
            var laid = d.Text(d.Rect(text), callout.Text, font, size, ink,
                left ? HorizontalAlignment.Left : HorizontalAlignment.Right);
            // The laid width comes back in pixels and is converted to layout units; the guard
            // keeps a zero pixel scale from dividing by zero.
            var reach = left
                ? text_origin + laid / MathF.Max(0.001f, d.Px(1f)) + line_gap
                : Size.X - box - gap - laid / MathF.Max(0.001f, d.Px(1f)) - line_gap;
            var anchor = ButtonAt(art, callout.Button);
            // The wire only bends where the caption ends short of the button's x. Otherwise it
            // starts straight from the button's column.
            var kink = left ? reach < anchor.X : reach > anchor.X;
            var line = leader.Lerp(UiStyle.Color(UiColorRole.FocusBorder), pulse);
            var kinked = kink ? reach : anchor.X;
            d.Elbow(d.Point(new Vector2(kinked, row)), d.Point(new Vector2(anchor.X, row)),
                d.Point(anchor), line, stroke);
            d.Circle(d.Point(anchor), d.Px(4.5f), line);
        }
    }

    /// <summary>
    /// Fallback when the art is missing (edge case, spec §12): plain shapes — shoulders,
    /// triggers, two grips, a body, two sticks, a cross, four round buttons and two small
    /// ones — so the diagram still works (§7.3.5). Anchors use the art fractions.
    /// </summary>
    private void DrawPlaceholder(UiDraw d, Rect2 art)
    {
        var fill = UiStyle.Color(UiColorRole.Panel);
        var border = UiStyle.Color(UiColorRole.FadedBorder);
        var stroke = d.Stroke(2f);

        Rect2 R(float x0, float y0, float x1, float y1) =>
            d.Rect(new Rect2(art.Position + new Vector2(x0, y0) * art.Size,
                new Vector2(x1 - x0, y1 - y0) * art.Size));

        void Circle(PadButton button, float r)
        {
            var p = ButtonAt(art, button);
            d.EllipseBox(d.Rect(new Rect2(p - new Vector2(r, r), new Vector2(2 * r, 2 * r))),
                fill, border, stroke, d.Px(r), d.Px(r));
        }

        d.Box(R(0.16f, 0.010f, 0.29f, 0.090f), fill, border, stroke, d.Px(8f));
        d.Box(R(0.71f, 0.010f, 0.84f, 0.090f), fill, border, stroke, d.Px(8f));
        d.Box(R(0.13f, 0.110f, 0.36f, 0.190f), fill, border, stroke, d.Px(10f));
        d.Box(R(0.64f, 0.110f, 0.87f, 0.190f), fill, border, stroke, d.Px(10f));
        d.EllipseBox(R(0.040f, 0.220f, 0.400f, 0.980f), fill, border, stroke,
            d.Px(art.Size.X * 0.18f), d.Px(art.Size.Y * 0.38f));
        d.EllipseBox(R(0.600f, 0.220f, 0.960f, 0.980f), fill, border, stroke,
            d.Px(art.Size.X * 0.18f), d.Px(art.Size.Y * 0.38f));
        // The body has no border and is drawn after the grips, so it covers their inner outlines
        // and the three read as one shape.
        d.Box(R(0.140f, 0.170f, 0.860f, 0.700f),
            fill, default, 0, d.Px(art.Size.X * 0.12f));

        var select = art.Size.X * 0.06f;
        var start = art.Size.X * 0.025f;
        Circle(PadButton.LeftStick, select);
        Circle(PadButton.RightStick, select);
        foreach (var less in new[]
        {
            PadButton.North, PadButton.West, PadButton.East, PadButton.South, PadButton.Select, PadButton.Start,
        })
        {
            // Select and Start are drawn at 70% of the face-button radius.
            Circle(less, less is PadButton.Start or PadButton.Select ? start * 0.7f : start);
        }
        var dpad = ButtonAt(art, PadButton.DpadLeft);
        var arm = art.Size.X * 0.045f;
        var bar = art.Size.X * 0.016f;
        d.Box(d.Rect(new Rect2(dpad.X - arm, dpad.Y - bar, 2 * arm, 2 * bar)),
            fill, border, stroke, d.Px(3f));
        d.Box(d.Rect(new Rect2(dpad.X - bar, dpad.Y - arm, 2 * bar, 2 * arm)),
            fill, border, stroke, d.Px(3f));
    }
}
