using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Ui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// One place a <c>.gui</c> layout is rendered from: a node for every control of the layout under
/// its root node, placed again on every resize.
///
/// Two sizings. Scaled: the 640x480 design fits the view and is centred in it. Screen pixels
/// (<see cref="ScreenPixels"/>): the design is scaled to a 600-pixel height, centred horizontally
/// only when <see cref="CentreHorizontally"/> is set.
/// </summary>
public partial class GuiView : GuiBlendedControl
{
    private GuiControlNode _root; // non-null once created; never a field initializer
    private GuiResources _resources;
    private const float EdgeTexels = 2f;

    private readonly List<GuiControlNode> _nodes = new();
    private readonly Dictionary<GuiControlNode, GuiRect> _moved = new();
    private readonly Dictionary<GuiControlNode, Vector2> _movedAnchor = new();
    private readonly Dictionary<GuiControlNode, (Rect2 Rect, float Scale)> _onScreen = new();
    private readonly Dictionary<GuiControlNode, Rect2> _arranged = new();
    private readonly Dictionary<GuiControlNode, float> _pushed = new();
    private readonly Dictionary<GuiControlNode, Vector2> _offsets = new();
    private Dictionary<GuiControl, (Vector2 Move, Vector2 Size)> _anchors;
    private Func<GuiControl, int> _jallevexMode;

    protected override GuiResources BlendResources => _resources;
    internal GuiResources Resources => _resources;

    /// <summary>Pad hints for the control-pad view (<see cref="OriginalPadHints"/>).</summary>
    internal OriginalPadHints PadHints { get; set; }

    /// <summary>The layout this view was built from: definitions and positions only.</summary>
    public GuiFile Layout { get; private set; }

    /// <summary>
    /// Draw the root's own background fill across the view around the root panel, stretched from
    /// the fill texture's edge texels, the layout's vertical extents kept.
    /// </summary>
    public bool StretchBackground { get; set; }

    /// <summary>The built root, for a caller that must override its fill or visibility.</summary>
    internal GuiControlNode RootNode => _root;

    /// <summary>The root's fill layer hidden.</summary>
    public bool HideRootFill
    {
        get => _root.HideFill;
        set => _root.HideFill = value;
    }

    /// <summary>
    /// Paint the root's flat fill with another texture. Forces a redraw; null falls back to the
    /// layout's own fill, and HideRootFill still hides it.
    /// </summary>
    public string RootFill
    {
        get => _root.FillOverride;
        set
        {
            _root.FillOverride = value;
            QueueRedraw();
        }
    }

    /// <summary>Position and size the view in the window's pixels: the design scaled to a 600-pixel height.</summary>
    public bool ScreenPixels { get; set; }

    /// <summary>
    /// The screen-pixel design is centred horizontally instead of pinned to the view's left edge.
    /// </summary>
    public bool CentreHorizontally { get; set; }

    private bool _clipToPanel = true;

    /// <summary>
    /// Clip every control to the root panel's bounds. No clipping while any control is placed on
    /// screen with <see cref="PlaceOnScreen"/>.
    /// </summary>
    public bool ClipToPanel
    {
        get => _clipToPanel;
        set
        {
            _clipToPanel = value;
            Arrange();
        }
    }

    private int _rootGrowth;

    /// <summary>
    /// Extra height added to the root panel's bottom edge, in design units (scaled by the placement).
    /// </summary>
    public int RootGrowth
    {
        get => _rootGrowth;
        set
        {
            _rootGrowth = value;
            Arrange();
        }
    }

    /// <summary>
    /// Override the design's panel position. The panel keeps the layout's size; its children place
    /// as in the layout.
    /// </summary>
    public Vector2I? PanelPosition
    {
        get => _panelPosition;
        set
        {
            _panelPosition = value;
            Arrange();
        }
    }
    private Vector2I? _panelPosition;

    /// <summary>
    /// Override the design root's whole extent, top and size together. Children place as in the
    /// layout, like a <see cref="PanelPosition"/> override.
    /// </summary>
    public GuiRect? PanelExtent
    {
        get => _panelExtent;
        set
        {
            _panelExtent = value;
            Arrange();
        }
    }
    private GuiRect? _panelExtent;

    /// <summary>The text scale base handed to the root and every control; null leaves them as they are.</summary>
    public float? TextScaleBase
    {
        get => _textScaleBase;
        set
        {
            // A null value only clears the stored base; controls keep whatever base they already
            // have.
            _textScaleBase = value; if (!value.HasValue)
            {
                return;
            }

            float v = value.GetValueOrDefault();
            _root.TextScaleBase = v;
            foreach (GuiControlNode node in _nodes)
            {
                node.TextScaleBase = v;
            }

            Arrange();
        }
    }
    private float? _textScaleBase;

    /// <summary>Adds a control to the view under the root and places it.</summary>
    public GuiControlNode AddControl(GuiControl definition)
    {
        // The node is placed by the next Arrange and sits last in the list, so it draws and
        // hit-tests on top.
        GuiControlNode node = Node(definition, _resources);
        if (_textScaleBase is { } textScale)
        {
            node.TextScaleBase = textScale;
        }

        _nodes.Add(node);
        _root.AddChild(node);
        Arrange();
        return node;
    }

    public IReadOnlyList<GuiControlNode> Controls => _nodes;

    public GuiControlNode Find(string tag)
    {
        foreach (GuiControlNode node in _nodes)
        {
            if (node.Definition.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// The topmost clickable, visible control under a screen point; a control that does not light
    /// on hover answers with its parent control when it has one.
    /// </summary>
    public GuiControlNode ControlAt(Vector2 screenPoint)
    {
        // Walks backwards so that the control added last, which is drawn on top, wins.
        for (int i = _nodes.Count - 1; i >= 0; i--)
        {
            GuiControlNode node = _nodes[i];
            if (!node.Clickable || !node.IsVisibleInTree()) continue;
            // The screen point is turned into the node's local space, so scaled and offset nodes
            // are tested correctly.
            if (node._HasPoint(node.GetGlobalTransformWithCanvas().AffineInverse() * screenPoint))
            {
                // A control that does not light on hover hands the hit to its parent control when
                // it has one.
                return !node.LightsOnHover && node.ParentControl is { } parent ? parent : node;
            }
        }

        return null;
    }

    /// <summary>
    /// Moves a control down by <paramref name="dy"/> after every arrange; zero removes the push.
    /// </summary>
    public void Push(GuiControlNode node, float dy)
    {
            // Returns early when a zero push had no entry or when the push is unchanged, so
            // repeated calls never arrange again.
            if (dy == 0f ? !_pushed.Remove(node) : _pushed.TryGetValue(node, out float v) && v == dy) return;
            if (dy != 0f) _pushed[node] = dy;
            Arrange();
        }

    public float PushOf(GuiControlNode node) => _pushed.TryGetValue(node, out float p) ? p : 0f;

    /// <summary>
    /// Replaces the offsets added to the controls' positions after every arrange; an unchanged set
    /// does not arrange again.
    /// </summary>
    public void SetOffsets(IReadOnlyDictionary<GuiControlNode, Vector2> offsets)
    {
            // A set only counts as unchanged when the counts match and every key maps to an equal
            // offset.
            bool same = offsets.Count == _offsets.Count;
            if (same)
            {
                foreach ((GuiControlNode c, Vector2 o) in offsets)
                {
                    Vector2 v; if (!_offsets.TryGetValue(c, out v) || v != o)
                    {
                        same = false; break;
                    }
                }
            }

            if (same) return;
            _offsets.Clear();
            foreach ((GuiControlNode c, Vector2 o) in offsets)
            {
                _offsets[c] = o;
            }

            Arrange();
        }

    public Vector2 OffsetOf(GuiControlNode node) => _offsets.TryGetValue(node, out Vector2 o) ? o : Vector2.Zero;

    public bool IsPlacedOnScreen(GuiControlNode node) => _onScreen.ContainsKey(node);

    public override void _Draw()
    {
            // Background bands are drawn only when stretching is on and the root has a border
            // fill.
            if (!StretchBackground || Layout.Root.Border is not { } border) return;
            if (_resources.Texture(_root.FillOverride ?? border.Fill) is not { } fill) return;
            // The background the fill is dealt over: around where the panel's fill layer drew.
            var panel = new Rect2(_root.Position, _root.Size);
            Vector2 texture = fill.GetSize();
            float left = panel.Position.X, right = Size.X - panel.End.X;
            float top = panel.Position.Y, bottom = Size.Y - panel.End.Y;
            // Each margin stretches a strip EdgeTexels wide taken from the matching edge of the
            // texture. Side bands cover only the panel's height; the top and bottom bands cover
            // the full width.
            if (left > 0) DrawTextureRectRegion(fill, new Rect2(0, panel.Position.Y, left, panel.Size.Y), new Rect2(0, 0, EdgeTexels, texture.Y));
            if (right > 0) DrawTextureRectRegion(fill, new Rect2(panel.End.X, panel.Position.Y, right, panel.Size.Y), new Rect2(texture.X - EdgeTexels, 0, EdgeTexels, texture.Y));
            if (top > 0) DrawTextureRectRegion(fill, new Rect2(0, 0, Size.X, top), new Rect2(0, 0, texture.X, EdgeTexels));
            if (bottom > 0) DrawTextureRectRegion(fill, new Rect2(0, panel.End.Y, Size.X, bottom), new Rect2(0, texture.Y - EdgeTexels, texture.X, EdgeTexels));
        }

    /// <summary>The design's scale and top-left offset in the current placement.</summary>
    public (Vector2 Offset, float Scale) Design { get; private set; }

    /// <summary>
    /// Builds a view of the named layout with a node for every control under the root's node;
    /// null when the layout is missing.
    /// </summary>
    public static GuiView Create(GuiResources resources, string name)
    {
        GuiFile layout = resources.Layout(name);
        if (layout == null) return null;
        var view = new GuiView { Name = "Gui_" + name, GuiName = name, Layout = layout, MouseFilter = MouseFilterEnum.Ignore };
        view._resources = resources;
                // The view fills its holder.
                view.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, resizeMode: LayoutPresetMode.Minsize);
                view._root = Node(layout.Root, resources);
        view.AddChild(view._root);
        // Reference equality maps each definition object to its own node, even when definitions
        // compare as equal.
        var nodes = new Dictionary<GuiControl, GuiControlNode>(ReferenceEqualityComparer.Instance) { [layout.Root] = view._root };
        // The root is skipped because it already has a node; every other control becomes a direct
        // child of the root node.
        foreach (GuiControl control in layout.Root.DescendantsAndSelf().Skip(1))
        {
            GuiControlNode node = Node(control, resources);
            nodes[control] = node;
            view._nodes.Add(node);
            view._root.AddChild(node);
        }
        // Every control knows its immediate parent control.
        foreach (GuiControlNode node in view._nodes)
        {
            if (layout.ParentOf(node.Definition) is { } parent && nodes.TryGetValue(parent, out GuiControlNode owner))
            {
                node.ParentControl = owner;
                // Buttons and frames under a parent that lights on hover become clickable so that
                // they can pass the hit up to it.
                if ((node.Definition.Type is GuiControlType.Button or GuiControlType.Panel) && owner.LightsOnHover)
                {
                    node.Clickable = true;
                }
            }
        }
        // Every resize places the layout again.
        view.Resized += view.Arrange;
        return view;
    }

    private static GuiControlNode Node(GuiControl control, GuiResources resources)
    {
        if (control.Type == GuiControlType.ListBox)
        {
            var list = new GuiListBox();
            list.Initialize(control, resources);
            list.Build();
            return list;
        }

        var node = new GuiControlNode();
        node.Initialize(control, resources);
        return node;
    }

    public override void _Ready() => Arrange();

    public void Move(GuiControlNode node, GuiRect extent)
    {
        // A plain move drops any anchor, so the control then stays at the given extent.
        _moved[node] = extent;
        _movedAnchor.Remove(node);
        Arrange();
    }

    /// <summary>Moves a control to <paramref name="extent"/>, keeping the point at <paramref name="anchor"/> of the view's spare room.</summary>
    public void Move(GuiControlNode node, GuiRect extent, Vector2 anchor)
    {
            // Skips the arrange only when both the extent and the anchor are unchanged.
            if (_moved.TryGetValue(node, out GuiRect m) && m == extent && _movedAnchor.TryGetValue(node, out Vector2 a) && a == anchor) return;
            _moved[node] = extent;
            _movedAnchor[node] = anchor;
            Arrange();
        }

    public Rect2? ArrangedRect(GuiControlNode node) => _arranged.TryGetValue(node, out Rect2 r) ? r : null;

    /// <summary>Places a control at a rectangle in the view's pixels; null returns it to the layout.</summary>
    public void PlaceOnScreen(GuiControlNode node, Rect2? rect, float scale = 1)
    {
            if (rect is { } r)
            {
                // An identical rectangle and scale do not arrange again.
                if (_onScreen.TryGetValue(node, out var p) && p.Rect == r && p.Scale == scale) return;
                _onScreen[node] = (r, scale);
            }
            else if (!_onScreen.Remove(node)) return;
            Arrange();
        }

    /// <summary>The rectangle and scale the view was last arranged into.</summary>
    public (Rect2 Rect, float Scale) Placement { get; private set; }

    /// <summary>
    /// Anchors every control the way its same-tagged control sits in a larger layout: moved and
    /// grown by its share of the extra room. Nothing changes unless the larger layout is larger both ways.
    /// </summary>
    public void AnchorLike(GuiFile larger)
    {
        var own = new Vector2(Layout.Root.Extent.Width, Layout.Root.Extent.Height);
        Vector2 extra = new Vector2(larger.Root.Extent.Width, larger.Root.Extent.Height) - own;
        // Both extents must be larger, or the division above would use zero or a negative room.
        if (extra.X <= 0 || extra.Y <= 0) return;
        // Replaces any earlier anchors, so controls that have no match in the larger layout are
        // placed as in their own layout.
        _anchors = new Dictionary<GuiControl, (Vector2, Vector2)>();
        foreach (GuiControl control in Layout.Root.DescendantsAndSelf().Skip(1))
        {
            if (larger.Find(control.Tag) is not { } match) continue;
            GuiRect from = control.Extent, to = match.Extent;
            // The shares are per unit of extra room: a control 100 units further right in a layout
            // 400 units wider moves by 0.25 of the spare width.
            _anchors[control] = (new Vector2(to.Left - from.Left, to.Top - from.Top) / extra,
                new Vector2(to.Width - from.Width, to.Height - from.Height) / extra);
        }

        Arrange();
    }

    /// <summary>
    /// Places <paramref name="added"/> the way its <paramref name="like"/> is anchored.
    /// </summary>
    public void AnchorAs(GuiControlNode added, GuiControlNode like)
    {
            // Does nothing unless the like control is anchored, so it must be called after
            // AnchorLike or AnchorToSides.
            if (_anchors == null || !_anchors.TryGetValue(like.Definition, out (Vector2 Move, Vector2 Size) a)) return;
            _anchors[added.Definition] = a;
            Arrange();
        }

    /// <summary>
    /// Anchors every control by its own share of the view's spare room, its size kept, resolved
    /// again on every arrange.
    /// </summary>
    public void AnchorToSides(Func<GuiControl, Vector2> moveOf)
    {
            // Only the moveOf result is kept; a zero size share means anchored controls are never
            // resized.
            _anchors = new Dictionary<GuiControl, (Vector2, Vector2)>();
            foreach (GuiControlNode node in _nodes) _anchors[node.Definition] = (moveOf(node.Definition), Vector2.Zero);
            Arrange();
        }

    /// <summary>The visibility of the root panel and every control under it.</summary>
    public bool ControlsVisible { get => _root.Visible; set { if (_root.Visible != value) _root.Visible = value; } }

    public void AnchorJallevex(Func<GuiControl, int> modeOf)
    {
        _jallevexMode = modeOf;
        _anchors = null;
        Arrange();
    }

    private void ArrangeJallevex(Vector2 size)
    {
        int viewW = (int)size.X, viewH = (int)size.Y;
        // The scale is fitted to the height only, so the width the root covers in design units
        // grows with the view's aspect.
        float uniform = Scaled ? size.Y / Layout.Root.Extent.Height : 1f;
        // The root covers the whole view from its corner.
        Design = (Vector2.Zero, uniform);
        _root.TextScaleBase = 1f;
        Place(_root, Vector2.Zero,
            new GuiRect(0, 0, (int)(size.X / uniform), (int)(size.Y / uniform)), scale: uniform);
        // Cleared on every Jallevex arrange, so ArrangedRect is empty after any other sizing has
        // run.
        _arranged.Clear();
        foreach (GuiControlNode node in _nodes)
        {
            node.TextScaleBase = 1f;
            if (PlaceOnScreenNode(node))
            {
                _arranged[node] = new Rect2(node.Position, node.Size);
                continue;
            }

            GuiRect extent = _moved.TryGetValue(node, out GuiRect m) ? m : node.Definition.Extent;
            int mode;
            if (_movedAnchor.TryGetValue(node, out Vector2 h))
            {
                // An anchored move is mapped to a Jallevex mode by the horizontal anchor alone:
                // below 0.25, above 0.75, or anything in between.
                mode = h.X < .25f ? 101 : h.X > .75f ? 102 : 4;
            }
            else
            {
                mode = _jallevexMode(node.Definition);
            }

            GuiRect placed = JallevexHudLayout.Place(extent, mode, viewW, viewH);
            var rect = new Rect2(placed.Left, placed.Top, placed.Width, placed.Height);
            _arranged[node] = rect;
            node.Scale = uniform;
            node.Position = rect.Position;
            node.Size = rect.Size;
            node.OnArranged();
        }

        Placement = (new Rect2(Vector2.Zero, size), uniform);
    }

    private void ArrangeAnchored(Vector2 size)
    {
        GuiRect design = Layout.Root.Extent;
        float uniform = Scaled ? Mathf.Min(size.X / design.Width, size.Y / design.Height) : 1f;
        // The spare room, in design units, the anchors share out.
        Vector2 extra = size / uniform - new Vector2(design.Width, design.Height);
        Design = (Vector2.Zero, uniform);
        // Text is sized as if the design were 600 pixels tall; a 480-high design gives a base of
        // 1.25.
        float anchoredBase = Scaled ? 600f / design.Height : 1f;
        _root.TextScaleBase = anchoredBase;
        Place(_root, Vector2.Zero, new GuiRect(0, 0, (int)(size.X / uniform), (int)(size.Y / uniform)), scale: uniform);
        foreach (GuiControlNode node in _nodes)
        {
                node.TextScaleBase = anchoredBase;
                if (PlaceOnScreenNode(node)) continue;
                GuiRect extent = _moved.TryGetValue(node, out GuiRect m) ? m : node.Definition.Extent;
                if (_movedAnchor.TryGetValue(node, out Vector2 h))
                {
                    // A moved control keeps its own size and moves by its anchor's share of the room.
                    Vector2 at = new Vector2(extent.Left, extent.Top) + (h * extra).Round();
                    extent = extent with { Left = (int)at.X, Top = (int)at.Y };
                }
                else if (_anchors.TryGetValue(node.Definition, out (Vector2 Move, Vector2 Size) a))
                {
                    Vector2 at = new(extent.Left, extent.Top), grow = new(extent.Width, extent.Height);
                    // Each share is rounded to whole design units before it is added, so the
                    // rounding error stays below one unit per control.
                    Vector2 side = at + (a.Move * extra).Round(), scaled = grow + (a.Size * extra).Round();
                    extent = new GuiRect((int)side.X, (int)side.Y, (int)scaled.X, (int)scaled.Y);
                }

                Place(node, Vector2.Zero, extent, scale: uniform);
        }

        Placement = (new Rect2(Vector2.Zero, size), uniform);
    }

    private void Arrange()
    {
        // A zero or negative size cannot be scaled into, so nothing is placed until the first real
        // resize.
        if (Size.X <= 0 || Size.Y <= 0) return;
        // Every callers' offsets and pushes are re-applied after the size placement.
        ArrangeLayout();
        if (_offsets.Count > 0)
        {
            // Offsets and pushes are added to positions that ArrangeLayout has just set, so they
            // never build up over repeated arranges.
            foreach ((GuiControlNode n, Vector2 o) in _offsets)
            {
                n.Position += o;
            }
        }

        foreach ((GuiControlNode n, float dy) in _pushed)
        {
            n.Position += new Vector2(0, dy);
        }
    }

    private void ArrangeLayout()
    {
            Vector2 size = Size;
            if (size.X <= 0 || size.Y <= 0) return;
            // A control placed onto the whole view draws across the full window, so the root
            // does not clip while one is.
            _root.ClipContents = _clipToPanel && _onScreen.Count == 0;
            // Anchors take precedence over the Jallevex sizing; AnchorJallevex clears the anchors
            // so its mode can take effect.
            if (_anchors != null)
            {
                ArrangeAnchored(size);
                return;
            }

            if (_jallevexMode != null)
            {
                ArrangeJallevex(size);
                return;
            }

            float scale = Scaled ? Mathf.Min(size.X / 640, size.Y / 480) : 1;
            // Centres the 640x480 design: a 1000x600 view gives scale min(1000/640, 600/480) =
            // 1.25, so the design is 800x600 and the offset is ((1000-800)/2, 0) = (100, 0).
            // Flooring keeps the panel on whole pixels.
            Vector2 offset = ((size - new Vector2(640, 480) * scale) / 2).Floor();
            if (ScreenPixels)
            {
                // Screen pixels scale to a 600-pixel height whatever the width: a 1200x900 view
                // gives 1.5. Text bases are reset to 1 here, so a TextScaleBase set earlier does
                // not survive this sizing.
                scale = Scaled ? size.Y / 600 : 1;
                // Horizontal centring still uses the 640-unit design width; the top is always
                // pinned at zero.
                offset = CentreHorizontally ? new Vector2(Mathf.Floor((size.X - 640 * scale) / 2), 0) : Vector2.Zero;
                _root.TextScaleBase = 1f;
                foreach (GuiControlNode node in _nodes)
                {
                    node.TextScaleBase = 1f;
                }
            }

            Design = (offset, scale);
            // An explicit PanelExtent replaces the layout's root extent and also ignores
            // RootGrowth; growth only lengthens the layout's own extent.
            GuiRect panel = _panelExtent ?? Layout.Root.Extent with { Height = Layout.Root.Extent.Height + RootGrowth };
            if (_panelPosition is { } pos)
            {
                panel = panel with { Left = pos.X, Top = pos.Y };
            }

            Vector2 origin = Vector2.Zero;
            Place(_root, offset, panel, scale);
            QueueRedraw();
            foreach (GuiControlNode node in _nodes)
            {
                // Children are placed from a zero origin because they are child nodes of the root,
                // so their positions are already relative to the root's offset.
                if (!PlaceOnScreenNode(node)) Place(node, origin, _moved.TryGetValue(node, out GuiRect m) ? m : node.Definition.Extent, scale);
            }

            Placement = (new Rect2(_root.Position, _root.Size), scale);
        }

    private bool PlaceOnScreenNode(GuiControlNode node)
    {
        if (!_onScreen.TryGetValue(node, out (Rect2 Rect, float Scale) p))
        {
            return false;
        }

        node.Scale = p.Scale;
        node.TextScaleBase = 1f;
        // On-screen rectangles are given in the view's pixels, but the node is a child of the
        // root, so the root's position is subtracted to land at the requested view point.
        node.Position = p.Rect.Position - _root.Position;
        node.Size = p.Rect.Size;
        node.OnArranged();
        return true;
    }

    private static void Place(GuiControlNode node, Vector2 offset, GuiRect extent, float scale)
    {
        node.Scale = scale;
        node.Position = offset + new Vector2(extent.Left, extent.Top) * scale;
        node.Size = new Vector2(extent.Width, extent.Height) * scale;
        node.OnArranged();
    }
    public string GuiName { get; private set; } = "";
    public bool Scaled { get; set; } = true;
}
