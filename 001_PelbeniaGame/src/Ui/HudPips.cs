using System;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>
/// A row of effect pips: good arrows first, bad ones behind them, a black ring
/// around each. Owns no model: the effects go in through <see cref="Set"/> as
/// a good and a bad count. The static <see cref="DrawRow"/> and
/// <see cref="DrawStacks"/> let other controls (such as
/// <see cref="HudPortrait"/>) draw the same pips.
/// </summary>
[Tool, GlobalClass]
public partial class HudPips : UiControl
{
    /// <summary>
    /// A good and a bad count only; there is no per-effect data, so every good pip looks alike.
    /// </summary>
    private int _good, _bad;
    public const float Aspect = 1.2f;
    private const float Ring = 2f;
    [Export(PropertyHint.Range, "4,40,1")] public float PipSize { get; set; } = 14;
    /// <summary>
    /// Align the row to the right edge instead of the left.
    /// </summary>
    [Export] public bool AlignRight { get; set; }
    /// <summary>
    /// Kept in design units; DrawRow scales it through Px like the pip size.
    /// </summary>
    private float _room = -1;

    public void Set(int good, int bad)
    {
        // Redraw only on a real change, since the caller may push the same counts every frame.
        if (good == _good && bad == _bad) return;
        _good = good;
        _bad = bad;
        QueueRedraw();
    }

    /// <summary>
    /// True when there is anything worth cutting the row open for.
    /// </summary>
    public bool HasPips => _good + _bad > 0;
    /// <summary>
    /// The room the row may spread over: spacing stretches to fill it, but
    /// never beyond the packed step and never below one pixel.
    /// <c>&lt; 0</c> (the default): no room is offered, and the pips keep the
    /// packed layout.
    /// </summary>
    public float Room
    {
        get => _room;
        set { if (value == _room) return; _room = value; QueueRedraw(); }
    }

    public override void _Draw()
    {
        // Negative counts land here too whenever they sum to zero or less, and nothing is drawn.
        if (_good + _bad == 0) return;
        DrawRow(UiDraw.Begin(this), new Rect2(Vector2.Zero, Size), _good, _bad, PipSize, AlignRight, _room);
    }

    /// <summary>
    /// A horizontal row, right- or left-aligned.
    /// </summary>
    public static void DrawRow(UiDraw d, Rect2 local, int good, int bad, float pipSize, bool alignRight, float room = -1)
    {
        Rect2 r = d.Rect(local);
        // Each pip is Aspect times as wide as it is high; the gap between pips
        // scales with the height, at least 2 px.
        float h = MathF.Round(d.Px(pipSize)), w = MathF.Round(h * Aspect), ring = MathF.Max(2, MathF.Round(h * 0.3f));
        int total = good + bad;
        // The packed step, or less when the caller offers a room to fit in.
        // Floored at one pixel; only with more than one pip, so the division
        // is never by zero.
        float step = w + ring;
        // Example: w 17, ring 4, room 60 px, 5 pips: packed step 21, fitted step floor((60-17)/4)
        // = 10, so 10. A room narrower than one pip counts as one pip wide, and the step falls to
        // the one-pixel floor.
        if (room >= 0 && total > 1) step = MathF.Max(1, MathF.Min(step, MathF.Floor((MathF.Max(w, d.Px(room)) - w) / (total - 1))));
        // With right alignment, span keeps the last pip flush with the right edge however far the
        // step has shrunk.
        float span = (total - 1) * step + w, x = alignRight ? r.End.X - span : r.Position.X,
            y = MathF.Round(r.Position.Y + (r.Size.Y - h) / 2);
        Color good2 = UiStyle.Color(UiColorRole.Buff), bad2 = UiStyle.Color(UiColorRole.Combat);
        int stroke = d.Stroke(2);
        for (int i = 0; i < total; i++)
        {
            // Good pips come first: the first good indices point up and take the buff colour.
            bool g = i < good;
            d.PipArrow(new(x, y), g, w, h, g ? good2 : bad2, RingColor, stroke);
            x += step;
        }
    }
    /// <summary>
    /// Two columns over a portrait: good effects pointing up near the left
    /// edge, bad ones pointing down near the right. <paramref name="cap"/> is
    /// the most effects one column shows.
    /// </summary>
    public static void DrawStacks(UiDraw d, Rect2 local, int good, int bad, float pipSize, int cap)
    {
        Rect2 r = d.Rect(local);
        float h = MathF.Round(d.Px(pipSize)), w = MathF.Round(h * Aspect), inset = MathF.Round(d.Px(4)),
            side = MathF.Round(r.Size.X * 0.12f);
        int ring = d.Stroke(2);
        if (good > 0) Column(d, r, MathF.Round(r.Position.X + side), Math.Min(good, cap), true, w, h, inset, ring,
            UiStyle.Color(UiColorRole.Buff));
        if (bad > 0) Column(d, r, MathF.Round(r.End.X - side - w), Math.Min(bad, cap), false, w, h, inset, ring,
            UiStyle.Color(UiColorRole.Combat));
    }

    private static void Column(UiDraw d, Rect2 r, float x, int n, bool up, float w, float h, float inset, int ring, Color color)
    {
        // Overlap is at most 60% of the pip height, and tighter when the column would run past the
        // inset; one pip needs no step.
        float span = r.Size.Y - 2 * inset, step = n > 1 ? MathF.Min(MathF.Round(h * 0.6f), MathF.Floor((span - h) / (n - 1))) : 0,
            total = h + (n - 1) * step, y = MathF.Round(r.Position.Y + (r.Size.Y - total) / 2);
        for (int i = 0; i < n; i++)
        {
            // Good columns stack from the top down and bad ones from the bottom up, so both start
            // at the side nearest their arrow.
            float ay = up ? y + i * step : y + total - h - i * step;
            d.PipArrow(new(x, ay), up, w, h, color, RingColor, ring);
        }
    }

    private static readonly Color RingColor = new(0, 0, 0);
}
