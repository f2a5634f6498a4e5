/*
 * Draws a horizontal or vertical gauge that fills a fraction of its rect. Every exported setter
 * goes through Change, and _Draw reads the backing fields to paint a track box and then a fill box
 * clipped to the inner area. Horizontal FlushBottom bars take DrawFlush instead, which paints
 * filled and empty body segments plus optional top strips. Colors are resolved from their roles
 * through UiStyle each time the bar is drawn.
 */
using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A gauge filled to a fraction of its length. Colors come from explicit roles.
/// Bars with FlushBottom draw squared top corners; other bars round all corners by Radius.
/// </summary>
[Tool, GlobalClass]
public partial class UiBar : UiControl
{
    private float _value = 1f;
    private bool _vertical;
    private UiColorRole _fill = UiColorRole.Health;
    private UiColorRole _track = UiColorRole.BarTrack;
    private UiColorRole _outline;
    private float _radius = -1f; // negative = full pill
    private bool _flush;
    private bool _topLine;

    /// <summary>
    /// The value is clamped before it is stored, so 1.5 becomes 1 and -0.2 becomes 0.
    /// </summary>
    [Export(PropertyHint.Range, "0,1,0.001")] public float Value { get => _value; set => Change(ref _value, Math.Clamp(value, 0f, 1f)); }
    [Export] public bool Vertical { get => _vertical; set => Change(ref _vertical, value); }
    [Export] public UiColorRole FillRole { get => _fill; set => Change(ref _fill, value); }
    [Export] public UiColorRole TrackRole { get => _track; set => Change(ref _track, value); }
    [Export] public UiColorRole OutlineRole { get => _outline; set => Change(ref _outline, value); }
    [Export(PropertyHint.Range, "-1,60,0.5")] public float Radius { get => _radius; set => Change(ref _radius, value); }
    [Export] public bool FlushBottom { get => _flush; set => Change(ref _flush, value); }
    [Export] public bool TopLine { get => _topLine; set => Change(ref _topLine, value); }

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        ClipLayers.Begin(d);
        var r = d.Rect(new Rect2(Vector2.Zero, Size));

        // FlushBottom has no effect on vertical bars; they use the rounded path.
        if (_flush && !_vertical) { DrawFlush(d, r); return; }

        float smallSide = _vertical ? r.Size.X : r.Size.Y;
        // For example, a horizontal bar 20 px tall with Radius -1 gets a corner of 10, which makes
        // a full pill.
        float corner = _radius < 0 ? smallSide / 2f : d.Px(_radius);
        Color outline = UiStyle.Color(_outline);
        // A fully transparent outline gives no border, so the fill uses the whole rect.
        int border = outline.A > 0 ? d.Stroke(1f) : 0;
        ClipLayers.Box(r, r, UiStyle.Color(_track), outline, border, corner, corner, corner, corner);

        if (_value <= 0f) return;
        // Shrinking by border+1 leaves a one-pixel gap inside the stroke. The inner corner shrinks
        // by the same amount so both curves stay concentric.
        var inner = border > 0 ? r.Grow(-(border + 1)) : r;
        float innerCorner = Mathf.Max(0f, corner - (border > 0 ? border + 1 : 0));
        // Vertical fills grow up from the bottom. With an inner height of 100 and a value of 0.25,
        // the fill starts 25 px above the inner bottom.
        Rect2 fill = _vertical
            ? new Rect2(inner.Position.X, inner.End.Y - Mathf.Round(inner.Size.Y * _value),
                inner.Size.X, Mathf.Round(inner.Size.Y * _value))
            : new Rect2(inner.Position, new Vector2(Mathf.Round(inner.Size.X * _value), inner.Size.Y));
        ClipLayers.Box(fill, inner, UiStyle.Color(_fill), default, 0, innerCorner, innerCorner, innerCorner, innerCorner);
    }

    /// <summary>Bar with squared top corners and an optional top line; filled and empty parts each take a top and a body color.</summary>
    private void DrawFlush(UiDraw d, Rect2 r)
    {
        int t = d.Stroke(2f);
        // The rect is inset by t on the left and right and trimmed by t at the bottom.
        r = new Rect2(r.Position.X + t, r.Position.Y, r.Size.X - 2 * t, r.Size.Y - t);
        float corner = Mathf.Max(0f, d.Px(_radius) - t);
        // With a width of 200 and a value of 0.3, split is 60. The filled part covers 0 to 60 and
        // the empty part covers 60 to 200.
        float split = Mathf.Round(r.Size.X * _value);
        var (eTop, eBody) = UiStyle.BarEmpty();
        var (fTop, fBody) = UiStyle.BarFilled(_fill);

        ClipLayers.Box(new Rect2(r.Position, new Vector2(split, r.Size.Y)),
            r, fBody, default, 0, 0, 0, corner, corner);
        ClipLayers.Box(new Rect2(r.Position.X + split, r.Position.Y, r.Size.X - split, r.Size.Y),
            r, eBody, default, 0, 0, 0, corner, corner);
        if (_topLine)
        {
            // The strips are t px thick and are drawn after the bodies, so they sit on top of
            // them.
            d.Box(new Rect2(r.Position, new Vector2(split, t)), fTop, default, 0, 0);
            d.Box(new Rect2(r.Position.X + split, r.Position.Y, r.Size.X - split, t), eTop, default, 0, 0);
        }
    }
}
