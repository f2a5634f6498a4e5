using Godot;
namespace Pelbenia.Game.Ui.Components;
/// <summary>
/// The stock panel: a rectangle, or with <see cref="Bulge"/> a barrel. Set roles and
/// radius in the inspector, no script needed.
/// </summary>
[Tool][GlobalClass]
public partial class UiPanel : UiControl
{
    /// <summary>Barrel radius in logical pixels, 0 for a flat rectangle</summary>
    private float _bulge;
    [Export] public UiColorRole BorderRole { get => _border; set => Change(ref _border, value); }
    private UiColorRole _border = UiColorRole.Accent;
    [Export] public UiColorRole FillRole { get => _fill; set => Change(ref _fill, value); }
    private UiColorRole _fill = UiColorRole.Panel;
    [Export(PropertyHint.Range, "0,200,1")]
    public float Radius { get => _radius; set => Change(ref _radius, value); }
    private float _radius = 22;
    [Export(PropertyHint.Range, "0,12,0.5")]
    public float BorderWidth { get => _stroke; set => Change(ref _stroke, value); }
    private float _stroke = 2;
    /// <summary>Interior alpha, negative keeps the palette's own alpha</summary>
    private float _fillAlpha = -1;
    [Export(PropertyHint.Range, "-1,1,0.01")]
    public float FillAlpha { get => _fillAlpha; set => Change(ref _fillAlpha, value); }
    [Export(PropertyHint.Range, "0,200,1")]
    public float Bulge { get => _bulge; set => Change(ref _bulge, value); }
    private bool _smooth;
    /// <summary>Smooth-edged borders for the plain box. Header tabs and the barrel bulge
    /// keep their own border.</summary>
    [Export] public bool SmoothEdges { get => _smooth; set => Change(ref _smooth, value); }
    private bool _borderOnTop;
    /// <summary>Child layer that draws the border after the children, created when
    /// <see cref="BorderOnTop"/> is first turned on</summary>
    private BorderLayer _borderLayer;
    /// <summary>Draw the border over the child controls</summary>
    [Export] public bool BorderOnTop
    {
        get => _borderOnTop;
        set
        {
            Change(ref _borderOnTop, value);
            if(value && _borderLayer == null)
            {
                _borderLayer = new BorderLayer { Panel = this };
                _borderLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                // Internal children at the back sort after the regular children, so this layer
                // draws over them. As an internal node it stays out of the regular child list.
                AddChild(_borderLayer, false, Node.InternalMode.Back);
            }
            // The layer is created once and afterwards only shown or hidden. Turning the flag off
            // keeps the node.
            if(_borderLayer != null) _borderLayer.Visible = value;
        }
    }
    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        var fill = UiStyle.Color(_fill);
        // The None role is left as the palette returns it. A set alpha applies only to a real fill
        // role.
        if(_fillAlpha >= 0 && _fill != UiColorRole.None) fill.A = _fillAlpha;
        // The layer draws from this panel's state, so it has to repaint whenever the panel does.
        _borderLayer?.QueueRedraw();
        // With the border on top, the panel passes a default (fully transparent) border colour and
        // leaves the ring to the layer.
        Draw(d, fill, _borderOnTop ? default : UiStyle.Color(_border));
    }
    /// <summary>Header tabs: the panel's own outline with a tab between x=left and x=right
    /// along the top, joined by the tab slope. A positive right adds a second tab at the
    /// right end. Negative left turns it off.</summary>
    public void SetHeaderTabs(float left, float right) => SetHeaderTabs(left, right, TitleTabTop, TabDip);
    /// <summary>Full form: <c>leftTop</c> and <c>dip</c> set the tab profile, the flap
    /// height against the dip depth (see the constants).</summary>
    public void SetHeaderTabs(float left, float right, float leftTop, float dip)
    {
        // Repeated calls with unchanged values return early and queue no redraw.
        if(_tabLeft == left && _tabRight == right && _leftTop == leftTop && _dip == dip) return;
        _tabLeft = left;
        _tabRight = right;
        _leftTop = leftTop;
        _dip = dip;
        QueueRedraw();
        _borderLayer?.QueueRedraw();
    }
    public bool HasHeaderTabs => _tabLeft >= 0;
    private float _tabLeft = -1, _tabRight;
    private float _leftTop = TitleTabTop, _dip = TabDip;
    /// <summary>Top of the right tab</summary>
    public const float TabTop = 20f;
    /// <summary>Default top of the left tab, the joins slope down to the dip from here.</summary>
    public const float TitleTabTop = 40f;
    /// <summary>Default depth of the dip between the tabs</summary>
    public const float TabDip = 62f;
    /// <summary>System-window flap bottom height.</summary>
    public const float TabBottom = 104f;
    /// <summary>Slope of the tab joins</summary>
    public const float TabSlope = 0.65f;
    /// <summary>Corner radius at the tabs</summary>
    public const float TabCornerRadius = 10f;
    /// <summary>Corner radius around the dip</summary>
    public const float DipCornerRadius = 8f;
    /// <summary>Horizontal offset of the title tabs' inner edge</summary>
    public const float TitleTabSlant = 14.3f;
    private const int TabCornerPoints = 8;
    /// <summary>Scratch corner list for the tab shape</summary>
    private readonly Vector2[] _corners = new Vector2[TabCornerPoints];
    /// <summary>Per-corner radii parallel to <c>_corners</c></summary>
    private readonly float[] _cornerRadii = new float[TabCornerPoints];
    /// <summary>Rounded outline of <c>_corners</c>, kept as a field so it serializes
    /// across reloads. Valid until the next tab draw, which rewrites it</summary>
    private Vector2[] _rounded = System.Array.Empty<Vector2>();
    /// <summary>Filled outline with the closing repeat, for the stroke</summary>
    private Vector2[] _outline = System.Array.Empty<Vector2>();
    /// <summary>Rounded outline with near-duplicate points dropped so the
    /// triangulation gets a clean ring. Serialized alongside the rest</summary>
    private Vector2[] _filled = System.Array.Empty<Vector2>();
    private Vector2[] Rounded(int n)
    {
        var corners = _corners[..n];
        var outline = new Vector2[n * 8];
        UiDraw.RoundCorners(corners, outline, _cornerRadii[..n]);
        // The buffer only grows and is reused across draws.
        if(_filled.Length < outline.Length) _filled = new Vector2[outline.Length];
        var count = 0;
        // Consecutive near-equal points collapse to one, so the triangulation sees no zero-length
        // edges.
        foreach(var p in outline) if(count == 0 || !p.IsEqualApprox(_filled[count - 1])) _filled[count++] = p;
        // The wrap from the last corner back to the first:
        if(count > 1 && _filled[count - 1].IsEqualApprox(_filled[0])) count--;
        // A range slice copies, so _rounded is a new array each call and is not shared with
        // _filled.
        _rounded = _filled[..count];
        return _rounded;
    }
    private void DrawTabbed(UiDraw d, Color fill, Color border, int stroke)
    {
        // The shape is the panel rectangle, inset by half the stroke, with the joined tab
        // carved into the top edge.
        var r = d.Rect(new Rect2(Vector2.Zero, Size)).Grow(-stroke / 2f);
        var left = r.Position.X;
        var right = r.End.X;
        var bottom = r.End.Y;
        // Top and leftTop sit inside the stroke like the other edges, while dip is left where it
        // is.
        var top = d.Y(TabTop) + stroke / 2f;
        var leftTop = d.Y(_leftTop) + stroke / 2f;
        var dip = d.Y(_dip);
        var slope = TabSlope;
        var tabLeft = d.Px(_tabLeft);
        var tabRight = d.Px(_tabRight);
        var tabCorner = d.Px(TabCornerRadius);
        var dipCorner = d.Px(DipCornerRadius);
        var radius = d.Px(_radius);
        var n = 0;
        // This local function captures n and advances it, so corners are stored in outline order.
        void Add(float x, float y, float radius)
        {
            _corners[n] = new Vector2(x, y);
            _cornerRadii[n++] = radius;
        }
        Add(left, bottom, radius);
        Add(left, leftTop, tabCorner);
        Add(left + tabLeft, leftTop, tabCorner);
        // The slope shifts the dip corner right by the height it falls. For example, leftTop 41
        // and dip 62 give 21 × 0.65 = 13.65 px.
        Add(left + tabLeft + (dip - leftTop) * slope, dip, dipCorner);
        if(tabRight > 0)
        {
            // A second tab at the right end of the same edge
            Add(right - tabRight - (dip - top) * slope, dip, dipCorner);
            Add(right - tabRight, top, tabCorner);
            Add(right, top, tabCorner);
        }
        else Add(right, dip, tabCorner);
        Add(right, bottom, radius);
        var outline = Rounded(n);
        if(fill.A > 0) d.Polygon(outline, fill);
        if(border.A > 0 && stroke > 0)
        {
            // The closing repeat makes the ring:
            if(_outline.Length != outline.Length + 1) _outline = new Vector2[outline.Length + 1];
            System.Array.Copy(outline, _outline, outline.Length);
            _outline[_outline.Length - 1] = outline[0];
            d.Polyline(_outline, border, stroke);
        }
    }
    private void Draw(UiDraw d, Color fill, Color border)
    {
        var stroke = d.Stroke(_stroke);
        // Header tabs take precedence, so Bulge and SmoothEdges have no effect while tabs are set.
        if(_tabLeft >= 0)
        {
            DrawTabbed(d, fill, border, stroke);
            return;
        }
        if(_bulge > 0) d.Barrel(d.Rect(new Rect2(Vector2.Zero, Size)), fill, border, stroke, d.Px(_bulge));
        else if(_smooth) d.SmoothBox(d.Rect(new Rect2(Vector2.Zero, Size)), fill, border, stroke, d.Px(_radius));
        else d.Box(d.Rect(new Rect2(Vector2.Zero, Size)), fill, border, stroke, d.Px(_radius));
    }
    /// <summary>The border-on-top ring, a child layer drawn over the panel's children</summary>
    [Tool]
    private sealed partial class BorderLayer : UiControl
    {
        public UiPanel Panel;
        public override void _Draw()
        {
            // A default fill is fully transparent, so this pass adds only the ring over the
            // children.
            if(Panel != null) Panel.Draw(UiDraw.Begin(this), default, UiStyle.Color(Panel._border));
        }
    }
}
