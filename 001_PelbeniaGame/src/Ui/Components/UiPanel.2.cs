using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Rounded panel with a palette fill and border, used for cards, icon tiles and framed lists.
/// <c>BorderOnTop</c> draws the border on a child layer above the panel's children.
/// <c>SmoothEdges</c> switches to the smooth rounded-box pen. <c>Bulge</c> above 0 switches to
/// the barrel shape. <c>FillAlpha</c> sets the body's opacity; 0 is clear and -1 keeps the
/// fill's palette alpha. The defaults are an Accent border 2 wide and a Panel fill.
/// </summary>
[Tool, GlobalClass]
public partial class UiPanel : UiControl
{
    private UiColorRole _border = UiColorRole.Accent;
    private UiColorRole _fill = UiColorRole.Panel;
    private float _radius = 22f;
    private float _bulge = 0f;
    private float _stroke = 2f;
    private float _fillAlpha = -1f;
    private bool _smooth = false;

    [Export]
    public UiColorRole BorderRole { get => _border; set => Change(ref _border, value); }
    [Export]
    public UiColorRole FillRole { get => _fill; set => Change(ref _fill, value); }
    [Export(PropertyHint.Range, "0,200,1")]
    public float Radius { get => _radius; set => Change(ref _radius, value); }
    /// <summary>Width of the border stroke.</summary>
    [Export(PropertyHint.Range, "0,12,0.5")]
    public float BorderWidth { get => _stroke; set => Change(ref _stroke, value); }
    /// <summary>Body opacity: 0 = see-through, -1 = inherit the fill's palette alpha.</summary>
    [Export(PropertyHint.Range, "-1,1,0.01")]
    public float FillAlpha { get => _fillAlpha; set => Change(ref _fillAlpha, value); }
    /// <summary>
    /// Barrel bulge in pixels. Above 0 the panel is drawn as a barrel instead of a rounded box.
    /// Default 0: barrel off.
    /// </summary>
    [Export(PropertyHint.Range, "0,200,1")]
    public float Bulge { get => _bulge; set => Change(ref _bulge, value); }
    /// <summary>
    /// Rounded-rectangle corner style. Off (default): the regular box. On: the smooth rounded
    /// box. It uses the corner Radius and is not used while Bulge is set.
    /// </summary>
    [Export]
    public bool SmoothEdges { get => _smooth; set => Change(ref _smooth, value); }
    private bool _borderOnTop = false;
    private BorderLayer _borderLayer;

    /// <summary>
    /// Draws the border on a top child layer, which overlaps the panel's children. Otherwise the
    /// border is drawn on the panel's own canvas, below its children.
    /// </summary>
    [Export]
    public bool BorderOnTop
    {
        get => _borderOnTop;
        set
        {
            Change(ref _borderOnTop, value);
            // The layer is created lazily on first enable and reused, so toggling never adds a
            // second one.
            if (value && _borderLayer == null)
            {
                _borderLayer = new BorderLayer { Panel = this };
                _borderLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                // InternalMode.Back keeps the layer out of the normal child list, and added once
                // it stays; later toggles only change its visibility.
                AddChild(_borderLayer, false, Node.InternalMode.Back);
            }
            if (_borderLayer != null) _borderLayer.Visible = value;
        }
    }

/// <summary>Child layer that draws only the panel's border, above its children.</summary>
[Tool]
private sealed partial class BorderLayer : UiControl
{
    public UiPanel Panel;
    public override void _Draw()
    {
        if (Panel == null) return;
        // The Color argument comes first so the layer fills with default (all-zero) colour,
        // leaving only the border visible above the panel's children.
        Panel.Draw(UiDraw.Begin(this), default, UiStyle.Color(Panel._border));
    }
}

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        Color fill = UiStyle.Color(_fill);
        // FillAlpha only overrides when 0 or above; -1 keeps the palette alpha. A None fill role
        // is left untouched.
        if (_fillAlpha >= 0 && _fill != UiColorRole.None) fill.A = _fillAlpha;
        // The layer draws from this panel's fields, so it is redrawn whenever the panel is,
        // keeping both in step after a property change.
        _borderLayer?.QueueRedraw();
        // With BorderOnTop the border colour is default so the body draws fill only and the border
        // comes solely from the top layer; otherwise both draw here.
        Draw(d, fill, _borderOnTop ? default : UiStyle.Color(_border));
    }

    /// <summary>
    /// Draws the panel shape over this control's rect. It uses the barrel when Bulge is set,
    /// otherwise the smooth or the regular rounded box.
    /// </summary>
    private void Draw(UiDraw d, Color fill, Color border)
    {
        // The stroke width goes through d.Stroke before use, so the drawn width is a whole number.
        int w = d.Stroke(_stroke);
        // Bulge takes priority: any value above 0 draws the barrel, and SmoothEdges and Radius are
        // then ignored.
        if (_bulge > 0)
            d.Barrel(d.Rect(new Rect2(Vector2.Zero, Size)), fill, border, w, d.Px(_bulge));
        else if (_smooth)
            d.SmoothBox(d.Rect(new Rect2(Vector2.Zero, Size)), fill, border, w, d.Px(_radius));
        else
            d.Box(d.Rect(new Rect2(Vector2.Zero, Size)), fill, border, w, d.Px(_radius));
    }
}
