/*
 * Builds the controller-pad HUD from a per-game layout file and, once per frame, shows, hides and
 * fills its controls from the Hud's pad selection, party, target, combat queue, minimap and
 * notification state. Create loads the view and inserts it right after the pc view. The
 * constructor then finds controls by tag, clones the missing action boxes and the pc layout's
 * target group, fixes the draw order and measures the panel from texture alpha. Update must run
 * every frame. It re-places the minimap and notices only when the view's size or scale changes,
 * refits the panel only when the last drawn box changes, and rebuilds button glyphs only when they
 * go stale or resize. Dispose unhooks the glyph event and frees the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The original-art pad heads-up display, built from the game's own layout files and driven from the
/// same pad state the rest of the HUD draws.
/// </summary>
internal sealed class OriginalPadHud : IDisposable
{
    /// <summary>
    /// The layout-backed view this HUD owns; it starts hidden and is queued for freeing in Dispose.
    /// </summary>
    public GuiView View { get; }

    /// <summary>
    /// Create loads this layout; TSL gets "maininterface_x" and every other game "mi8x6".
    /// </summary>
    public static string LayoutName(GameKind game) => game == GameKind.TSL ? "maininterface_x" : "mi8x6";

    /// <summary>
    /// Three groups of controls: the notice icons, the minimap parts and the fixed target widget.
    /// Entries are null where the layout lacks the tag, and the second group depends on _mapView,
    /// so it is built only after GrowMinimap.
    /// </summary>
    internal IReadOnlyList<GuiControlNode?>[] BandGroups { get; }

    // ---- the original box columns
    private const int Slots = 3;
    private readonly Hud _hud;
    private readonly PromptGlyphs _glyphs;
    /// <summary>
    /// Counted by probing LBH_BORDER1, LBH_BORDER2 and so on until the first tag that is missing,
    /// before any boxes are cloned, so a gap in the numbering ends the count.
    /// </summary>
    private readonly int _boxes; // the number of columns the layout carries; discovered, never assumed
    /// <summary>
    /// Rewritten by every UpdateBar. Boxes are handed out in column order and skip columns that
    /// build nothing, so drawn boxes stay contiguous: if only column 1 builds nothing, columns 0, 2
    /// and 3 draw into boxes 0, 1 and 2.
    /// </summary>
    private readonly int[] _boxOf = new int[7]; // column → box it draws into, -1 a column that builds nothing
    /// <summary>
    /// Each array has seven entries, indexed by box 0 to 6, and PartArray maps a BoxParts index
    /// onto one of them.
    /// </summary>
    private readonly GuiControlNode?[] _big, _small; // by box, the panel frame
    private readonly GuiControlNode?[] _bigIcon, _smallIcon; // by box, the icon
    private readonly GuiControlNode?[] _bigArrow, _smallArrow; // by box, the quantity arrows
    /// <summary>
    /// Read only by Describe.
    /// </summary>
    private bool _selectedDrawn; // whether the selected column drew anywhere at all
    /// <summary>
    /// Starts at int.MinValue because UpdateBar's last box is never below -1, so the first frame
    /// always calls FitPanel.
    /// </summary>
    private int _panelFitTo = int.MinValue; // the last box the panel was fitted to

    private readonly GuiControlNode? _caption;
    private readonly GuiControlNode? _target;
    private readonly GuiControlNode? _targetName;
    private readonly GuiControlNode? _targetHealth;
    private readonly GuiControlNode? _queueBack;
    private readonly GuiControlNode? _queueHighlight;
    private readonly GuiControlNode? _solo;
    private readonly GuiControlNode? _mapBorder;
    private readonly GuiControlNode? _panelBack;
    private readonly GuiControlNode? _panelBottom;
    private readonly GuiControlNode? _captionGlyph;
    /// <summary>
    /// The layout's caption text colour with its alpha forced to 1; UpdateBar swaps in
    /// PadCaptionAlpha every frame.
    /// </summary>
    private readonly Color _captionColor;
    /// <summary>
    /// Combat queue pips LBL_QUEUE0 to LBL_QUEUE3.
    /// </summary>
    private readonly GuiControlNode?[] _queue = new GuiControlNode?[4];
    /// <summary>
    /// This and the party arrays below are indexed by party slot 1 to 3; index 0 is never filled
    /// and stays null.
    /// </summary>
    private readonly GuiControlNode?[] _portrait = new GuiControlNode?[4];
    private readonly GuiControlNode?[] _back = new GuiControlNode?[4];
    private readonly GuiControlNode?[] _vitality = new GuiControlNode?[4];
    private readonly GuiControlNode?[] _force = new GuiControlNode?[4];
    private readonly GuiControlNode?[] _levelUp = new GuiControlNode?[4];
    private readonly GuiControlNode?[] _levelUpBack = new GuiControlNode?[4];
    private readonly GuiControlNode?[] _debilitated = new GuiControlNode?[4];
    /// <summary>
    /// Copies of the pc layout's target group in PcGroupTags order: name background, health
    /// background, name, health bar. UpdateTarget uses the floating readout only when index 2, the
    /// name, exists.
    /// </summary>
    private readonly GuiControlNode?[] _pcGroup = new GuiControlNode?[4];
    /// <summary>
    /// Every label that shows a button glyph, paired with the action it stands for. It is filled
    /// from the layout's fill names and, if needed, by AddLeaderGlyph.
    /// </summary>
    private readonly List<(GuiControlNode Label, WorldPadAction Action)> _glyphLabels = new();
    /// <summary>
    /// Starts true so the first UpdateGlyphs builds icons. The PromptGlyphs Changed event sets it
    /// again.
    /// </summary>
    private bool _glyphsStale = true;
    /// <summary>
    /// The first label's size at the last glyph rebuild; a different size forces a rebuild.
    /// </summary>
    private Vector2 _glyphSize;
    /// <summary>
    /// Handed to _hud.DrawPips with every portrait update and kept between frames.
    /// </summary>
    private readonly (CreatureObject, int, int)[] _pipsShown = new (CreatureObject, int, int)[4];
    /// <summary>
    /// True while the pc-style floating target group is in use; read only by Describe.
    /// </summary>
    private bool _targetFloated;

    /// <summary>
    /// Tag given to the leader glyph that AddLeaderGlyph clones when the layout has no uibut_black
    /// label.
    /// </summary>
    public const string LeaderGlyphTag = "LBL_BTN_CHANGELEADER";

    /// <summary>
    /// SlotStatus values compared in UpdateParty: this one shows the level-up pair,
    /// DebilitatedStatus the debilitated label.
    /// </summary>
    private const int LevelUpStatus = 4;
    private const int DebilitatedStatus = 2;

    /// <summary>
    /// The steps depend on their order. The pc group copies are added before the loop that makes
    /// controls display-only, so they get the same treatment. The box arrays and the clones must
    /// exist before LowerBelowBar and LayOutPanel read them. GrowMinimap needs _mapBorder.
    /// </summary>
    private OriginalPadHud(Hud hud, GuiView view, GuiView pcView)
    {
        _hud = hud;
        View = view;
        _pcView = pcView;
        // Picks the TSL-specific handling of the minimap ring, the health bar colours and the
        // target bar.
        _tsl = hud.World.Data.Install.Game == GameKind.TSL;
        view.Name = "OriginalPadHud";
        // Hidden until a caller sets Shown.
        view.Visible = false;

        // The pc's target group is copied from the pc layout and scaled to this layout's root.
        var gui = view.Layout.Root.Extent;
        // The copies are scaled by the ratio of root heights. Example: a 480-high pc root and a
        // 600-high pad root give 1.25, so a control at left 40 and 100 wide becomes left 50 and
        // 125 wide.
        float scale = (float)gui.Height / pcView.Layout.Root.Extent.Height;
        foreach (var tag in PcGroupTags)
        {
            // A tag the pc layout lacks leaves its _pcGroup entry null.
            var controlNode = pcView.Find(tag);
            if (controlNode is null)
                continue;
            var e = controlNode.Definition.Extent;
            // The copy takes the tag at the same index in PcGroupCopyTags, so the two tag arrays
            // must stay parallel.
            var copy = controlNode.Definition.CopyAs(
                PcGroupCopyTags[Array.IndexOf(PcGroupTags, tag)], -1,
                extent: new GuiRect((int)MathF.Round(e.Left * scale), (int)MathF.Round(e.Top * scale),
                    (int)MathF.Round(e.Width * scale), (int)MathF.Round(e.Height * scale)));
            var copyNode = view.AddControl(copy);
            // Stays hidden until UpdateTarget picks the floating readout.
            copyNode.Visible = false;
            _pcGroup[Array.IndexOf(PcGroupTags, tag)] = copyNode;
        }

        // Every control here is a display only.
        foreach (var child in view.Controls)
        {
            // Controls added later, such as box clones and the leader glyph, set these two flags
            // themselves.
            child.Clickable = false;
            child.IgnoresHover = true;
        }
        while (view.Find(Numbered("LBH_BORDER", _boxes + 1)) is not null) _boxes++;

        // Seven entries whatever the layout declares; columns past _boxes get clones from
        // ExtendBoxes or stay null.
        _big = new GuiControlNode?[7];
        _small = new GuiControlNode?[7];
        _bigIcon = new GuiControlNode?[7];
        _smallIcon = new GuiControlNode?[7];
        _bigArrow = new GuiControlNode?[7];
        _smallArrow = new GuiControlNode?[7];
        // Tags are 1-based: part 1 for c = 2 looks up "LBH_BORDER3B".
        for (var c = 0; c < 7; c++)
            for (var p = 0; p < BoxParts.Length; p++)
                PartArray(p)[c] = view.Find(BoxTag(p, c + 1));
        // Must follow the lookup loop, because it reads the last declared box from these arrays.
        ExtendBoxes(view);
        // Big frames always draw their highlight art, and LayOutPanel measures that same highlight
        // fill.
        for (var c = 0; c < 7; c++)
            if (_big[c] is { } padArt) padArt.ForceHilight = true;

        _caption = view.Find("LBL_ACTIONDESC");
        var captionText = _caption?.Definition.Text;
        // Falls back to white when the caption or its text definition is missing.
        _captionColor = captionText is null
            ? Colors.White : new Color(captionText.Color.X, captionText.Color.Y, captionText.Color.Z, 1f);
        _panelBack = view.Find("LBL_ACTIONDESCBG");
        _panelBottom = view.Find("LBL_ACTIONDESCBG2");
        // Runs after the box arrays are complete, clones included, so the panel backing ends up
        // drawn under every box part in its parent.
        LowerBelowBar(_panelBack);
        LowerBelowBar(_panelBottom);
        _captionGlyph = view.Find("LBL_B");

        _target = view.Find("LBL_INDICATE");
        _targetName = view.Find("LBL_NAME");
        _targetHealth = view.Find("PB_HEALTH");
        // The fixed target name takes the pc layout's name colour, so both target widgets match.
        if (_targetName is not null)
            if (pcView.Find("LBL_NAME") is { } pcName)
                _targetName.TextColor = pcName.LayoutTextColor;
        // Moves the indicator ahead of the name and the health bar in a shared parent, so it draws
        // beneath them.
        if (_target is not null)
            foreach (var child in new[] { _targetName!, _targetHealth! })
                if (child is not null && child.GetParent() == _target.GetParent() && _target.GetIndex() > child.GetIndex())
                    _target.GetParent()!.MoveChild(_target, child.GetIndex());
        _queueBack = view.Find("LBL_BG1");
        _queueHighlight = view.Find("LBL_HIGHLIGHT");
        if (_queueHighlight is not null) _queueHighlight.ForceHilight = true;
        // Queue tags are numbered from 0, unlike the party tags below.
        for (var q = 0; q < _queue.Length; q++) _queue[q] = view.Find(Numbered("LBL_QUEUE", q));
        _solo = view.Find("LBL_SOLOMODE");
        _mapBorder = view.Find("LBL_MAPBORDER");
        // Only slots 1 to 3 are looked up; the fourth slot's controls are hidden through
        // FourthSlot further on.
        for (var p = 1; p <= Slots; p++)
        {
            _portrait[p] = view.Find(Numbered("LBL_CHAR", p));
            _back[p] = view.Find(Numbered("LBL_BACK", p));
            _vitality[p] = view.Find(Numbered("PB_VIT", p));
            _force[p] = view.Find(Numbered("PB_FORCE", p));
            _levelUp[p] = view.Find(Numbered("LBL_LEVELUP", p));
            _levelUpBack[p] = view.Find(Numbered("LBL_LVLUPBG", p));
            _debilitated[p] = view.Find(Numbered("LBL_DEBILATATED", p));
            // The backing panel draws before the portrait.
            if (_portrait[p] is { } portrait)
            {
                // The portrait's layout fill is hidden; UpdateParty sets the slot portrait as its
                // Icon.
                portrait.HideFill = true;
                // The backing panel is moved only when it shares the portrait's parent and
                // currently draws after it.
                if (_back[p] is { } back && back.GetParent() == portrait.GetParent()
                    && back.GetIndex() > portrait.GetIndex())
                    back.GetParent()!.MoveChild(back, portrait.GetIndex());
            }
            foreach (var bar in new[] { _vitality[p], _force[p] })
                if (bar is not null) bar.ProgressCropped = true;
        }
        // StatusSummaryBlock.IconTags may hold null tags; those notices stay null and every later
        // loop skips them.
        for (var i = 0; i < _notices.Length; i++)
            _notices[i] = StatusSummaryBlock.IconTags[i] is { } notice ? view.Find(notice) : null;

        // A second pass over every control, copies included. It hides those the pad never uses,
        // and because of the continue, a hidden control is never collected as a glyph label.
        foreach (var child in view.Controls)
        {
            var tag = child.Definition.Tag;
            if (tag == "LBL_MAP" || tag == "LBL_MAPVIEW" || tag == "LBL_ARROW"
                || tag.StartsWith("LBL_DISABLE", StringComparison.OrdinalIgnoreCase)
                || tag.StartsWith("LBL_CMBTEFCT", StringComparison.OrdinalIgnoreCase)
                || FourthSlot.Contains(tag) || tag.StartsWith("LBL_PICKNPC", StringComparison.OrdinalIgnoreCase))
            {
                child.Visible = false;
                continue;
            }
            // Glyph labels are recognised by their fill texture name. The fill is hidden, and
            // UpdateGlyphs later supplies a scheme-specific icon.
            if (child.Definition.Border?.Fill is { } fill && GlyphAction(fill) is { } action)
            {
                child.HideFill = true;
                _glyphLabels.Add((child, action));
            }
        }
        // A leader glyph is cloned only when no layout label already maps to ChangeLeader.
        if (!_glyphLabels.Exists(g => g.Action == WorldPadAction.ChangeLeader)) AddLeaderGlyph(view);
        // Everything here starts hidden; Update shows it from state.
        foreach (var hidden in new[] { _targetName, _targetHealth, _target, _queueBack, _queueHighlight, _solo })
            if (hidden is not null) hidden.Visible = false;
        foreach (var queue in _queue)
            if (queue is not null) queue.Visible = false;
        foreach (var notice in _notices)
            if (notice is not null) notice.Visible = false;

        // The minimap is drawn into the layout's map view, ordered at the map border.
        if (view.Find("LBL_MAPVIEW") is { } padMap)
            if (padMap.GetParent() is { } padMapParent)
            {
                // Created only when the map view has a parent. Otherwise _minimap stays null and
                // UpdateMinimap only toggles the border.
                _minimap = new MinimapView { Name = "Minimap", Visible = false };
                _minimap.Initialize(hud.Gui, padMap, view.Find("LBL_ARROW"));
                padMapParent.AddChild(_minimap);
                // Moving the minimap to the border's index pushes the border one place later, so
                // the border draws over the map.
                if (_mapBorder is not null)
                    padMapParent.MoveChild(_minimap, _mapBorder.GetIndex());
            }

        // Sets _mapView, which PlaceNotices, Describe and BandGroups rely on.
        GrowMinimap(view, pcView);

        BandGroups = new IReadOnlyList<GuiControlNode?>[]
        {
            _notices,
            [_mapBorder, _mapView, view.Find("LBL_MAP"), view.Find("LBL_ARROW")],
            [_target, _targetName, _targetHealth],
        };

        // Only measures and stores rects; FitPanel applies them on the first UpdateBar.
        LayOutPanel(hud.Gui);
        // Each control's anchor comes from AnchorOf, judged against the layout root.
        view.AnchorToSides(c => AnchorOf(c, gui));

        _glyphs = new PromptGlyphs(hud.World.Data, null);
        // A change in the glyph source only marks the labels stale; the rebuild happens in the
        // next Update.
        _glyphs.Changed += OnGlyphsChanged;
    }

    public static OriginalPadHud? Create(Hud hud, GuiResources gui, GuiView pcView, Node parent)
    {
        // Returns null, adding nothing, when the layout cannot be loaded.
        var view = GuiView.Create(gui, LayoutName(hud.World.Data.Install.Game));
        if (view is null) return null;
        parent.AddChild(view);
        // Placed at pcView's index plus one, so the pad HUD draws right after the pc HUD.
        parent.MoveChild(view, pcView.GetIndex() + 1);
        return new OriginalPadHud(hud, view, pcView);
    }

    /// <summary>
    /// Part indices follow BoxParts: 0 and 1 are the big and small frames, 2 and 3 the icons, 4 the
    /// big arrows, and any other value the small arrows.
    /// </summary>
    private GuiControlNode?[] PartArray(int part) => part switch
    {
        0 => _big,
        1 => _small,
        2 => _bigIcon,
        3 => _smallIcon,
        4 => _bigArrow,
        _ => _smallArrow,
    };

    // ---- the minimap

    private readonly MinimapView? _minimap;
    /// <summary>
    /// Chooses a fixed ring width and the TSL colouring elsewhere.
    /// </summary>
    private readonly bool _tsl;
    /// <summary>
    /// The map view rect from OriginalMinimapPlace.PadView, in layout units; it stays default when
    /// GrowMinimap returns early.
    /// </summary>
    private GuiRect _mapViewRect;
    /// <summary>
    /// Already scaled by the placement factor. It stays 0 when there is no map view, border or
    /// placement.
    /// </summary>
    private int _mapRing;       // the ring the map border draws outside the map view
    private GuiControlNode? _mapView;
    /// <summary>
    /// Starts at zero size and factor; PlaceMinimap skips any frame whose scale is not positive.
    /// </summary>
    private (Vector2 Size, float Factor) _mapPlacedFor; // where the minimap was last placed, so the placement does not repeat

    private void GrowMinimap(GuiView view, GuiView pcView)
    {
        // Assigned before the early return, so _mapView can be set even when the ring and rect
        // stay unset.
        _mapView = view.Find("LBL_MAPVIEW");
        if (_mapView is null || _mapBorder is null
            || OriginalMinimapPlace.PadView(view.Layout, pcView.Layout) is not { } placed)
            return;
        var (rect, factor) = placed;
        var inner = _mapView.Definition.Extent;
        var outer = _mapBorder.Definition.Extent;
        _mapViewRect = rect;
        // Half the width difference between border and map view, times the factor; TSL uses a
        // fixed 8. Example: border 140, view 124 and factor 1.5 give 8 × 1.5 = 12.
        _mapRing = (int)MathF.Round((_tsl ? 8 : (outer.Width - inner.Width) / 2) * factor);
    }

    private void PlaceMinimap()
    {
        var vp = View.Size;
        var factor = View.Placement.Scale;
        // Skips frames whose size and scale match the last placement.
        if (factor <= 0 || vp == _mapPlacedFor.Size && factor == _mapPlacedFor.Factor)
            return;

        // Recorded before the rect is computed, so a null ViewRect is not retried until the size
        // or scale changes.
        _mapPlacedFor = (vp, factor);
        var src = OriginalMinimapPlace.ViewRect(View.Layout, _pcView.Layout, vp, _tsl);
        if (src is not { } r) return;
        OriginalMinimapPlace.Place(View, r, factor);
    }

    // The map frame's bottom in screen pixels, ring included.
    public float? MapFrameBottom =>
        _mapView is { } v ? v.Position.Y + v.Size.Y + _mapRing * View.Placement.Scale : null;

    // Re-seated whenever the view's size changes.
    private Vector2 _noticesPlacedFor = new(-1, -1);
    private readonly GuiControlNode?[] _notices = new GuiControlNode?[StatusSummaryBlock.IconTags.Length];
    /// <summary>
    /// Each notice is reset to its layout extent before the overlap test, so a restack never builds
    /// on the previous one.
    /// </summary>
    private void PlaceNotices()
    {
        var vp = View.Size;
        // Reruns only on a new, non-zero view size, and only when a map view exists.
        if (vp == _noticesPlacedFor || vp.X <= 0 || _mapView is null) return;
        _noticesPlacedFor = vp;
        foreach (var child in _notices)
            if (child != null) View.Move(child, child.Definition.Extent);
        var factor = View.Placement.Scale;
        var ring = _mapRing * factor;
        // The map frame in screen pixels, grown by the scaled ring plus 4 scaled units of margin.
        var frame = new Rect2(_mapView.Position, _mapView.Size).Grow(ring + 4 * factor);
        var clear = false;
        foreach (var child in _notices)
            clear |= child is not null && new Rect2(child.Position, child.Size).Intersects(frame);
        if (!clear) return;

        // The notices overlap the map: stack them below its ring, right-aligned to it.
        var positions = new List<(int X, int Y)>();
        // The default step is used only when no notice exists; otherwise it becomes the width of
        // the last notice seen.
        var step = 32;
        foreach (var child in _notices)
            if (child is not null)
            {
                var e = child.Definition.Extent;
                step = e.Width;
                // Notices that share a layout position count once and later share one slot.
                if (!positions.Contains((e.Left, e.Top))) positions.Add((e.Left, e.Top));
            }
        positions.Sort((a, b) => a.X.CompareTo(b.X));
        // Spacing is the gap between the two leftmost distinct positions, or width plus one when
        // there is just one position.
        var build = positions.Count > 1 ? positions[1].X - positions[0].X : step + 1;
        // Right-aligns the row to the ring's outer edge. Example: map right 600, ring 8, three
        // positions 40 apart and step 32 give left = 608 − (80 + 32) = 496, so the notices sit at
        // 496, 536 and 576 and the last ends at 608.
        var left = _mapViewRect.Right + _mapRing - ((positions.Count - 1) * build + step);
        // The row starts 4 units below the ring's bottom edge.
        var top = _mapViewRect.Bottom + _mapRing + 4;
        foreach (var child in _notices)
        {
            if (child is null) continue;
            var e = child.Definition.Extent;
            // Each notice keeps its rank among the sorted positions and its own size.
            View.Move(child, new GuiRect(left + positions.IndexOf((e.Left, e.Top)) * build, top, e.Width, e.Height),
                new Vector2(1f, 0f));
        }
    }

    /// <summary>
    /// Updated once per frame from Update.
    /// </summary>
    private readonly OriginalHudGutter.Tracker _gutter = new();
    private void AddLeaderGlyph(GuiView view)
    {
        // No portrait or force bar, no glyph: the glyph is placed from them.
        if (view.Find("LBL_CHAR1") is not { } silhouette || view.Find("PB_FORCE1") is not { } bar)
            return;
        // The glyph is 22 units at a 480-high root and scales with it, so a 720-high root gives
        // 33.
        var size = (int)MathF.Round(22 * view.Layout.Root.Extent.Height / 480f);
        var r = silhouette.Definition.Extent;
        // Right of the force bar, just above the portrait's lower edge.
        var placed = new GuiRect(bar.Definition.Extent.Right + 7, r.Bottom - 6 - size / 2, size, size);
        // Cloned from the portrait definition and given the leader tag plus the placed rect. The
        // rect sits 7 units right of the force bar and is centred 6 units above the portrait's
        // bottom: with bottom 400 and size 22, its top is 400 − 6 − 11 = 383.
        var clone = silhouette.Definition.CopyAs(LeaderGlyphTag, -1, placed);
        var controlNode = view.AddControl(clone);
        controlNode.Clickable = false;
        controlNode.IgnoresHover = true;
        // Added after the constructor's display-only loop, so it sets these flags itself.
        controlNode.HideFill = true; // the portrait fill would cover the glyph
        controlNode.Visible = false;
        // Registered as a glyph label, so UpdateGlyphs gives it a scheme icon and shows it only
        // when the party has more than one member.
        _glyphLabels.Add((controlNode, WorldPadAction.ChangeLeader));
    }

    // Clones the last box the layout declares at the layout's own box step, up to seven boxes.
    private void ExtendBoxes(GuiView view)
    {
        // Index of the last declared box. Nothing is cloned with fewer than two declared boxes,
        // since no step can be measured, or with seven or more, since every box exists.
        var added = Math.Min(_boxes, 7) - 1; // the clone source: the last box the file declares
        if (added < 1 || added >= 6) return;
        // The source box's parts are sorted by child index, so the clones are added in the
        // source's draw order.
        var order = new List<(int Index, int Part)>();
        for (var part = 0; part < BoxParts.Length; part++)
            if (PartArray(part)[added] is { } padded)
                order.Add((padded.GetIndex(), part));
        order.Sort((a, b) => a.Index.CompareTo(b.Index));
        var source = _big[added] ?? _small[added];
        var previous = _big[added - 1] ?? _small[added - 1];
        // The step is the left distance between the last two declared boxes. Example: five boxes
        // 60 apart give clones for boxes 6 and 7 at shifts of 60 and 120.
        var step = source is not null && previous is not null
            ? source.Definition.Extent.Left - previous.Definition.Extent.Left
            : 0;
        // A zero or negative step, or a missing frame in either box, leaves the extra boxes null.
        if (step <= 0) return;
        for (var c = added + 1; c < 7; c++)
        {
            var shift = (c - added) * step;
            foreach (var (_, part) in order)
            {
                // order holds only parts the source box has, which is why this lookup is not
                // null-checked.
                var control = PartArray(part)[added]!.Definition;
                var rect = control.Extent;
                var clone = view.AddControl(control.CopyAs(BoxTag(part, c + 1), -1,
                    extent: new GuiRect(rect.Left + shift, rect.Top, rect.Width, rect.Height)));
                clone.Clickable = false;
                clone.IgnoresHover = true;
                clone.Visible = false;
                PartArray(part)[c] = clone;
            }
        }
    }

    /// <summary>
    /// n is 1-based; the "B" suffix marks the small-box variant of a part.
    /// </summary>
    private static string BoxTag(int part, int n) => BoxParts[part].Suffix.Length == 0
        ? Numbered(BoxParts[part].Prefix, n)
        : Numbered(BoxParts[part].Prefix, n) + BoxParts[part].Suffix;

    /// <summary>
    /// Bottom-anchored when the control's vertical centre is below half the root's height. Example:
    /// in a 480-high root, a control at top 400 and 40 high has its centre at 420 &gt; 240, so y is
    /// 1.
    /// </summary>
    private static Vector2 AnchorOf(GuiControl c, GuiRect root)
    {
        float y = c.Extent.Top + c.Extent.Height / 2f > root.Height / 2f ? 1 : 0;
        // Notification labels anchor to the horizontal centre and the combat queue to the left
        // side; every other control picks left or right by which half holds its centre.
        if (Centred.Contains(c.Tag)) return new Vector2(0.5f, y);
        if (WithTheBar.Contains(c.Tag)) return new Vector2(0f, y);
        return new Vector2(c.Extent.Left + c.Extent.Width / 2f > root.Width / 2f ? 1 : 0, y);
    }

    /// <summary>
    /// Matched on the lowercased fill name; other fills are not glyph labels.
    /// </summary>
    private static WorldPadAction? GlyphAction(string fill) => fill.ToLowerInvariant() switch
    {
        "uibut_black" => WorldPadAction.ChangeLeader,
        "uibut_b" => WorldPadAction.NextTarget,
        "uibut_white" => WorldPadAction.Solo,
        _ => null,
    };

    private void OnGlyphsChanged() => _glyphsStale = true;

    /// <summary>Controls of the fourth party member, which the pad has no slot for.</summary>
    private static readonly HashSet<string> FourthSlot = new(StringComparer.OrdinalIgnoreCase)
        { "LBL_CHAR4", "LBL_BACK4", "PB_VIT4", "PB_FORCE4", "LBL_LEVELUP4", "LBL_LVLUPBG4", "LBL_DEBILATATED4" };

    /// <summary>
    /// This order defines the part indices that PartArray and BoxTag use.
    /// </summary>
    private static readonly (string Prefix, string Suffix)[] BoxParts =
    {
        ("LBH_BORDER", ""), ("LBH_BORDER", "B"), ("LBL_ICON", ""), ("LBL_ICON", "B"),
        ("LBH_ARROW", ""), ("LBH_ARROW", "B"),
    };

    /// <summary>
    /// The pc layout tags that are copied, in the order _pcGroup uses.
    /// </summary>
    private static readonly string[] PcGroupTags = ["LBL_NAMEBG", "LBL_HEALTHBG", "LBL_NAME", "PB_HEALTH"];
    /// <summary>
    /// Parallel to PcGroupTags.
    /// </summary>
    internal static readonly string[] PcGroupCopyTags = ["LBL_PCNAMEBG", "LBL_PCHEALTHBG", "LBL_PCNAME", "PB_PCHEALTH"];
    private static readonly HashSet<string> Centred = new(StringComparer.OrdinalIgnoreCase)
        { "LBL_JOURNAL", "LBL_CASH", "LBL_PLOTXP", "LBL_STEALTHXP", "LBL_DARKSHIFT", "LBL_LIGHTSHIFT",
          "LBL_ITEMRCVD", "LBL_ITEMLOST" };
    private static readonly HashSet<string> WithTheBar = new(StringComparer.OrdinalIgnoreCase)
        { "LBL_BG1", "LBL_HIGHLIGHT", "LBL_QUEUE0", "LBL_QUEUE1", "LBL_QUEUE2", "LBL_QUEUE3" };

    /// <summary>
    /// The TSL target health colour while the focus is hostile.
    /// </summary>
    private static readonly Color HostileBar = new(0.74f, 0.11f, 0f, 1f);

    /// <summary>
    /// The pc view, read for scaling, the name colour, minimap placement and Describe's
    /// comparisons.
    /// </summary>
    private readonly GuiView _pcView;

    public bool Shown
    {
        get => View.Visible;
        set
        {
            // Writes Visible only when it changes.
            if (View.Visible != value) View.Visible = value;
        }
    }

    public void Update()
    {
        // Placement runs first, so positions read later in the frame, such as the map border's in
        // PlaceTarget and the map view's in PlaceNotices, are current.
        PlaceMinimap();
        UpdateBar();
        _gutter.Update(View);
        UpdateQueue();
        UpdateTarget();
        UpdateParty();
        UpdateMinimap();
        PlaceNotices();
        UpdateNotices();
        UpdateGlyphs();
        var world = _hud.World;
        // The solo label follows the party's solo mode every frame.
        SetVisible(_solo, world.Party.SoloMode);
    }

    private void UpdateBar()
    {
        // The selection decides which columns build, which one is selected and the caption.
        var s = _hud.PadSelection;
        var col = s.Column;
        int boxesShown = 0;
        for (var c = 0; c < 7; c++)
        {
            // A column that does not build gets -1, and no box is spent on it.
            if (!s.Builds(c) || boxesShown >= 7) _boxOf[c] = -1;
            else
            {
                _boxOf[c] = boxesShown;
                // The selected column draws in the big frame with the big icon; the others use the
                // small ones.
                var selected = c == col;
                var slot = _hud.PadSlot(c);
                var icon = slot.Icon;
                var iconAlpha = slot.Alpha;
                // A stealth column swaps in the TB_STEALTH toggle icon at full alpha: the "on" art
                // while the leader's stealth shows, falling back to the normal art when no "on"
                // art exists.
                if (_hud.PadShowsStealth(c))
                {
                    var (normal, _, on, _) = _hud.ToggleIcons("TB_STEALTH");
                    icon = _hud.World.Leader is { StealthShown: true } ? on ?? normal : normal;
                    iconAlpha = 1f;
                }
                // Quantity arrows appear only when the slot holds more than one.
                var hasArrow = slot.Count > 1;
                SetVisible(_big[boxesShown], selected);
                SetVisible(_small[boxesShown], !selected);
                SetIcon(_bigIcon[boxesShown],  selected ? icon : null, iconAlpha);
                SetIcon(_smallIcon[boxesShown], selected ? null : icon, iconAlpha);
                SetVisible(_bigArrow[boxesShown], selected && hasArrow);
                SetVisible(_smallArrow[boxesShown], !selected && hasArrow);
                boxesShown++;
            }
        }
        // last is the index of the final drawn box, or -1 when no column builds.
        var last = boxesShown - 1; // the last box drawn; -1 when none is
        // Assumes the selected column is in 0 to 6; it counts as drawn only if its box has a big
        // frame.
        _selectedDrawn = _boxOf[col] >= 0 && _big[_boxOf[col]] is not null;
        // Clears every box past the last used one, so a column that stops building leaves no stale
        // art.
        for (; boxesShown < 7; boxesShown++)
        {
            SetVisible(_big[boxesShown], false);
            SetVisible(_small[boxesShown], false);
            SetIcon(_bigIcon[boxesShown], null, 1f);
            SetIcon(_smallIcon[boxesShown], null, 1f);
            SetVisible(_bigArrow[boxesShown], false);
            SetVisible(_smallArrow[boxesShown], false);
        }

        // The panel is refitted only when the count of drawn boxes changes.
        if (last != _panelFitTo) FitPanel(last);

        if (_caption is not null)
        {
            // Falls back from the Hud caption to the stealth label when the selected column shows
            // stealth, then to empty text.
            var caption = _hud.PadCaption ?? (_hud.PadShowsStealth(col) ? _hud.PadStealthLabel : null) ?? "";
            _caption.Text = caption;
            _caption.TextColor = _captionColor with { A = _hud.PadCaptionAlpha };
        }
    }

    // Fractions of the box art's height that place the panel frame, the caption and the panel's bottom.
    private const float TopToBoxes = 0.87f;
    /// <summary>
    /// With TopToBoxes and BoxesToBottom, these are fractions of the opaque box-art height,
    /// measured from the frame's top.
    /// </summary>
    private const float CaptionBelowTop = 0.37f;
    private const float BoxesToBottom = 0.23f;
    /// <summary>
    /// Panel rects computed by LayOutPanel in layout units; FitPanel narrows their widths and moves
    /// the controls.
    /// </summary>
    private GuiRect _backRect;
    private GuiRect _capRect;
    private GuiRect _captionRect;
    private GuiRect _captionGlyphRect;
    /// <summary>
    /// These four values are only reported by Describe.
    /// </summary>
    private int _frameTop;
    private int _frameBottom;
    private int _boxArtTop;
    private int _boxArtBottom;
    /// <summary>
    /// The back panel's width after the latest FitPanel.
    /// </summary>
    private int _panelWidth;

    /// <summary>
    /// Fits the panel's back, bottom strip and caption around the box art, measured from the alpha rows of
    /// their textures.
    /// </summary>
    private void LayOutPanel(GuiResources gui)
    {
        // Without both panel pieces, nothing is measured, and FitPanel moves only the caption and
        // glyph.
        if (_panelBack is null || _panelBottom is null) return;
        var back = _panelBack.Definition.Extent;
        var cap = _panelBottom.Definition.Extent;
        // The back's height runs to the bottom strip's top when the strip sits below it.
        _backRect = back with { Height = cap.Top > back.Top ? cap.Top - back.Top : back.Height };
        _capRect = cap;
        _captionRect = _caption?.Definition.Extent ?? default;
        _captionGlyphRect = _captionGlyph?.Definition.Extent ?? default;
        // If the box or a panel texture cannot be read, the rects above keep their layout extents.
        if (_big[0] is not { } box
            || AlphaRows(gui, _panelBack.Definition.Border?.Fill) is not { } backRows
            || AlphaRows(gui, _panelBottom.Definition.Border?.Fill) is not { } capRows)
            return;

        var boxRect = box.Definition.Extent;
        float boxTop = boxRect.Top;
        float boxBottom = boxRect.Top + boxRect.Height;
        var hilight = box.Definition.Hilight?.Fill;
        var art = !string.IsNullOrEmpty(hilight) ? hilight : box.Definition.Border?.Fill;
        // Box art bounds come from its first and last rows with any opaque pixel. Example: a
        // 64-high control over a 32-row texture opaque from row 4 to 27 gives 2 units per row, a
        // top at +8 and a bottom at +56.
        if (AlphaRows(gui, art) is { } boxRows && boxRows.Last >= boxRows.First)
        {
            var rowHeight = (float)boxRect.Height / boxRows.Alpha.Length;
            boxTop = boxRect.Top + boxRows.First * rowHeight;
            boxBottom = boxRect.Top + (boxRows.Last + 1) * rowHeight;
        }

        // frameRow is the first near-opaque row of the back texture; capRow is the last
        // near-opaque row of the bottom strip.
        var frameRow = Array.FindIndex(backRows.Alpha, a => a >= 250);
        var capRow = Array.FindLastIndex(capRows.Alpha, a => a >= 250);
        if (frameRow < 0 || capRow < 0) return;
        var rows = backRows.Alpha.Length;
        // Rows are trimmed from the bottom of the back texture while their alpha differs from the
        // middle row's by more than 4, but never below half the texture. FillRows then limits the
        // fill to the rows kept.
        var middle = backRows.Alpha[rows / 2];
        while (rows > backRows.Alpha.Length / 2 && Math.Abs(backRows.Alpha[rows - 1] - middle) > 4) rows--;
        if (rows < backRows.Alpha.Length) _panelBack.FillRows = (0, rows);

        var boxHeight = boxBottom - boxTop;
        // The frame's top edge sits 0.87 box heights above the opaque box art.
        var frameTop = boxTop - TopToBoxes * boxHeight;
        var capScale = (float)cap.Height / capRows.Alpha.Length;
        // Moves the strip down, never up, so that its last opaque row lies at least 0.23 box
        // heights below the box art.
        var capTop = (int)MathF.Round(MathF.Max(cap.Top + (capRow + 1) * capScale, boxBottom + BoxesToBottom * boxHeight)
            - (capRow + 1) * capScale);
        var frameShare = (float)frameRow / rows;
        // Solves frameTop = backTop + share × (capTop − backTop) for backTop. Example: frameTop
        // 365.2, share 16/64 = 0.25 and capTop 450 give (365.2 − 112.5) / 0.75 ≈ 337.
        var backTop = (int)MathF.Round((frameTop - frameShare * capTop) / (1f - frameShare));
        _capRect = cap with { Top = capTop };
        _backRect = back with { Top = backTop, Height = capTop - backTop };
        if (_caption is not null)
        {
            // The caption and its glyph are centred 0.37 box heights below the frame's top.
            var captionMiddle = frameTop + CaptionBelowTop * boxHeight;
            var captionTop = (int)MathF.Round(captionMiddle - _captionRect.Height / 2f);
            if (_captionGlyph is not null)
                _captionGlyphRect = _captionGlyphRect with
                {
                    Top = (int)MathF.Round(captionMiddle - _captionGlyphRect.Height / 2f),
                };
            _captionRect = _captionRect with { Top = captionTop };
        }
        // The scaled frame row inside the resized back, kept for Describe.
        _frameTop = (int)MathF.Round(backTop + (float)(frameRow * (capTop - backTop)) / rows);
        // The bottom strip's last opaque row on screen.
        _frameBottom = (int)MathF.Round(capTop + (capRow + 1) * capScale);
        _boxArtTop = (int)MathF.Round(boxTop);
        _boxArtBottom = (int)MathF.Round(boxBottom);
    }

    /// <summary>The texture's alpha down its middle column, and its first and last rows with any opaque pixel.</summary>
    private static (byte[] Alpha, int First, int Last)? AlphaRows(GuiResources gui, string? resRef)
    {
        // Returns null for an empty name or a texture without an image.
        if (string.IsNullOrEmpty(resRef) || gui.Texture(resRef)?.GetImage() is not { } source)
            return null;
        // Works on a duplicate, so decompressing and converting leave the loaded texture's image
        // unchanged.
        using var image = (Image)source.Duplicate();
        if (image.IsCompressed()) image.Decompress();
        // RGBA8 gives four bytes per pixel, with alpha at offset 3.
        image.Convert(Image.Format.Rgba8);
        var width = image.GetWidth();
        var height = image.GetHeight();
        var data = image.GetData();
        var alpha = new byte[height];
        var first = height;
        var last = -1;
        for (var y = 0; y < height; y++)
        {
            // Alpha of the middle column. Example: row 2 of a 64-wide image reads byte 4 × (128 +
            // 32) + 3 = 643.
            alpha[y] = data[4 * (y * width + width / 2) + 3];
            for (var x = 0; x < width; x++)
                if (data[4 * (y * width + x) + 3] != 0)
                {
                    first = Math.Min(first, y);
                    last = y;
                    break;
                }
        }
        return (alpha, first, last);
    }

    /// <summary>Narrows the panel by the boxes after <paramref name="last"/> that the layout carries but nothing draws.</summary>
    private void FitPanel(int last)
    {
        // Recorded first, so UpdateBar calls this only when the last drawn box changes.
        _panelFitTo = last;
        var lastBox = Math.Min(_boxes, 7) - 1;
        var trim = 0;
        if (last >= 0 && lastBox >= 0 && _big[last] is { } drawn && _big[lastBox] is { } full)
            trim = full.Definition.Extent.Left - drawn.Definition.Extent.Left;
        if (_panelBack is not null)
        {
            _panelWidth = _backRect.Width - trim;
            View.Move(_panelBack, _backRect with { Width = _panelWidth });
        }
        if (_panelBottom is not null)
            View.Move(_panelBottom, _capRect with { Width = _capRect.Width - trim });
        if (_caption is not null)
            View.Move(_caption, _captionRect with { Width = _captionRect.Width - trim });
        // The caption glyph moves only when LayOutPanel changed its top.
        if (_captionGlyph is not null && _captionGlyphRect.Top != _captionGlyph.Definition.Extent.Top)
            View.Move(_captionGlyph, _captionGlyphRect);
    }

    /// <summary>Moves a panel to draw before every box control that shares its parent.</summary>
    private void LowerBelowBar(GuiControlNode? panel)
    {
        // A panel without a parent is left alone.
        if (panel?.GetParent() is not { } drawing) return;
        var from = panel.GetIndex();
        foreach (var column in new[] { _big, _small, _bigIcon, _smallIcon, _bigArrow, _smallArrow })
            foreach (var box in column)
                if (box is not null && box.GetParent() == drawing)
                    from = Math.Min(from, box.GetIndex());
        // Moves only to an earlier index, never later, so it draws before the first box part in
        // its parent.
        if (from < panel.GetIndex()) drawing.MoveChild(panel, from);
    }

    /// <summary>Whether <paramref name="over"/> shows and draws after <paramref name="node"/>.</summary>
    private static bool DrawnOver(GuiControlNode node, GuiControlNode? over) =>
        over is not null && over.Visible && over.GetParent() == node.GetParent()
        && over.GetIndex() > node.GetIndex();

    private static void SetIcon(GuiControlNode? node, Texture2D? icon, float alpha)
    {
        if (node is null) return;
        // A null icon hides the node; the icon and alpha are still written.
        SetVisible(node, icon is not null);
        node.Icon = icon;
        node.IconAlpha = alpha;
    }

    private void UpdateQueue()
    {
        // The combat queue shows only in combat mode.
        var inCombat = _hud.World.InCombatMode;
        var queueBack = _queueBack;
        SetVisible(queueBack, inCombat);
        var queueHighlight = _queueHighlight;
        SetVisible(queueHighlight, inCombat);
        var count = inCombat ? _hud.QueueCount : 0;
        for (var q = 0; q < _queue.Length; q++)
            if (_queue[q] is { } pip)
            {
                SetVisible(pip, q < count);
                if (q < count)
                {
                    pip.Icon = _hud.QueueTexture(q);
                    // The first pip is dimmed to a quarter while the queue is not active.
                    pip.IconAlpha = q == 0 && !_hud.QueueActive ? 0.25f : 1;
                }
            }
    }

    private void UpdateTarget()
    {
        // The health parts show only when TargetHealth is 0 or more.
        var shown = _hud.TargetShown != null;
        var health = shown && _hud.TargetHealth >= 0;
        // The pc-style floating readout is used only in the Dynamic widget mode and only when the
        // copied name exists; otherwise the fixed widget shows.
        var pcReadout = shown && _hud.TargetWidget == TargetWidgetMode.Dynamic && _pcGroup[2] is not null;
        var nameWidget = shown && !pcReadout;
        SetVisible(_target, nameWidget);
        SetVisible(_targetName, nameWidget);
        SetVisible(_targetHealth, nameWidget && health);
        SetVisible(_pcGroup[0], pcReadout);
        SetVisible(_pcGroup[1], pcReadout && health);
        SetVisible(_pcGroup[2], pcReadout);
        SetVisible(_pcGroup[3], pcReadout && health);
        _targetFloated = pcReadout;
        if (pcReadout)
        {
            FillFloatingGroup(health);
            PlaceTarget(health);
        }
        else if (shown)
            FillTargetPanel(_hud, _targetName, health ? _targetHealth : null, _hud.TargetNameText, _tsl);
    }

    /// <summary>Fills the target's name and health bar.</summary>
    internal static void FillTargetPanel(Hud hud, GuiControlNode? name, GuiControlNode? bar,
        string? text, bool tsl)
    {
        // The name is set even when the text is null. The bar is left alone when there is no bar
        // or the health is negative.
        if (name is not null) name.Text = text;
        if (bar is null || hud.TargetHealth < 0) return;
        bar.Value = hud.TargetHealth;
        // TSL colours the bar by hostility and sets ProgressColor to null otherwise; the other
        // game takes the fill from TargetPresentation.
        if (tsl)
            bar.ProgressColor = hud.FocusHostile ? HostileBar : null;
        else if (hud.TargetShown?.Core is { } focused)
            bar.ProgressFill = TargetPresentation.HealthBarFill(hud.World, focused);
    }

    /// <summary>Fills the pc's floating target group.</summary>
    private void FillFloatingGroup(bool health)
    {
        // No TSL colour branch here: the fill always comes from TargetPresentation.
        if (_pcGroup[2] is { } name) name.Text = _hud.TargetNameText;
        if (health && _pcGroup[3] is { } bar)
        {
            bar.Value = _hud.TargetHealth;
            if (_hud.TargetShown?.Core is { } pip)
                bar.ProgressFill = TargetPresentation.HealthBarFill(_hud.World, pip);
        }
    }

    /// <summary>Places the pc's floating target group as one block, below the map border and above the panel.</summary>
    private void PlaceTarget(bool health)
    {
        var factor = View.Placement.Scale;
        // The block's bounds in scaled units, skipping the health pieces at indices 1 and 3 when
        // no health shows.
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        for (var i = 0; i < _pcGroup.Length; i++)
        {
            if (_pcGroup[i] is not { } child || !health && i is 1 or 3) continue;
            var e = child.Definition.Extent;
            min = min.Min(new Vector2(e.Left, e.Top) * factor);
            max = max.Max(new Vector2(e.Right, e.Bottom) * factor);
        }
        // False only when no group piece exists.
        if (min.X <= max.X)
        {
            var vp = View.Size;
            var pad = 3f * factor;
            // The vertical room runs below the map border or the combat band, whichever is lower,
            // and above the panel back, or the view's bottom without one.
            var bottom = _mapBorder is { } map ? map.Position.Y + map.Size.Y : 0f;
            bottom = Math.Max(bottom, _hud.CombatBandBottom);
            var tops = _panelBack is { } panel ? panel.Position.Y : vp.Y;
            if (_hud.FloatingPanelPosition(View, max - min, pad, vp.X - pad, bottom, tops) is { } fixedAt)
                foreach (var child in _pcGroup)
                {
                    if (child is null) continue;
                    // Every piece keeps its offset from the block's corner. Example: at factor 2,
                    // a piece at 210, 50 with min at 400, 100 lands at fixedAt plus 20, 0.
                    var target = fixedAt + new Vector2(child.Definition.Extent.Left, child.Definition.Extent.Top) * factor - min;
                    // Assigns only on change.
                    if (child.Position != target) child.Position = target;
                }
        }
    }

    private void UpdateParty()
    {
        // An empty slot hides all its parts and skips the filling below.
        for (var slot = 1; slot <= Slots; slot++)
        {
            var creature = _hud.SlotMember(slot);
            var occupied = creature is not null;
            SetVisible(_back[slot], occupied);
            SetVisible(_portrait[slot], occupied);
            SetVisible(_vitality[slot], occupied);
            SetVisible(_force[slot], occupied);
            var status = _hud.SlotStatus(slot);
            SetVisible(_levelUp[slot], occupied && status == LevelUpStatus);
            SetVisible(_levelUpBack[slot], occupied && status == LevelUpStatus);
            SetVisible(_debilitated[slot], occupied && status == DebilitatedStatus);
            if (creature is null) continue;
            if (_portrait[slot] is { } portrait)
            {
                portrait.Icon = _hud.SlotPortrait(slot);
                // The portrait icon is refreshed and DrawPips runs every frame while the slot is
                // occupied.
                _hud.DrawPips(View, portrait, slot, creature, status, _pipsShown);
            }
            if (_vitality[slot] is { } vitality)
            {
                vitality.Value = PointsBar.HudVitality(creature);
                // TSL tints the vitality bar while the member is poisoned and sets ProgressColor
                // to null otherwise.
                if (_tsl) vitality.ProgressColor = creature.Poisoned ? Hud.TslVitalityPoisoned : null;
            }
            if (_force[slot] is { } force) force.Value = PointsBar.Force(creature);
        }
    }

    private void UpdateMinimap()
    {
        // The border follows the Hud's setting even when no minimap view was made.
        var shown = _hud.MinimapShown;
        SetVisible(_mapBorder, shown);
        if (_minimap is null) return;
        if (_minimap.Visible != shown) _minimap.Visible = shown;
        // The map is cleared while hidden, and the heading is updated only while shown.
        _minimap.Map = shown ? _hud.World.Map : null;
        if (shown) _minimap.UpdateFrame(_hud.MinimapHeading);
    }

    private void UpdateNotices()
    {
        for (var i = 0; i < _notices.Length; i++)
            SetVisible(_notices[i], _hud.NotificationLeft(i) > 0);
    }

    // Button glyphs follow the configured controller scheme and are rebuilt when they change or resize.
    private void UpdateGlyphs()
    {
        // The first label's size is the resize signal for every label.
        if (_glyphLabels.Count == 0) return;
        var pipSize = _glyphLabels[0].Label.Size;
        if (_glyphsStale || pipSize != _glyphSize)
        {
            _glyphsStale = false;
            _glyphSize = pipSize;
            // The icon comes from the current controller scheme's button for each action, drawn
            // square at the label's smaller side, at least 4 pixels. Actions the scheme has no
            // button for get no icon.
            var scheme = _hud.World.Data.Options.Pelbenia.ControllerScheme;
            foreach (var (pip, action) in _glyphLabels)
            {
                var size = Math.Max(4, (int)MathF.Round(MathF.Min(pip.Size.X, pip.Size.Y)));
                pip.Icon = PadSchemes.ButtonFor(scheme, action) is { } button ? _glyphs.PadTexture(button, size) : null;
            }
        }
        var world = _hud.World;
        // Labels without an icon stay hidden. NextTarget shows only in combat, ChangeLeader only
        // with more than one party member, and every other action always.
        foreach (var (pip, action) in _glyphLabels)
            SetVisible(pip, pip.Icon is not null && action switch
            {
                WorldPadAction.NextTarget => world.InCombatMode,
                WorldPadAction.ChangeLeader => world.PartyMembers.Count > 1,
                _ => true,
            });
    }

    private static void SetVisible(GuiControlNode? node, bool visible)
    {
        // Accepts null so callers can pass controls the layout lacks; writes only on change.
        if (node is not null && node.Visible != visible) node.Visible = visible;
    }

    private static readonly Dictionary<string, string[]> NumberedTags = new();

    // Numbered tags are built once per prefix and number, and reused.
    private static string Numbered(string prefix, int n)
    {
        // Each prefix caches ten strings, so n must be 0 to 9.
        if (!NumberedTags.TryGetValue(prefix, out var cache)) NumberedTags[prefix] = cache = new string[10];
        return cache[n] ??= prefix + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Renders a node as "x,y,wxh" rounded, or "-" for null. With unpushed set, the view's push is
    /// subtracted from y, so the pad and pc map views can be compared.
    /// </summary>
    private static string RectText(GuiView view, GuiControlNode? node, bool unpushed) =>
        node is null ? "-" : string.Create(CultureInfo.InvariantCulture,
            $"{node.Position.X:0},{node.Position.Y - (unpushed ? view.PushOf(node) : 0):0},{node.Size.X:0}x{node.Size.Y:0}");

    public string Describe()
    {
        // Builds one line of key=value pairs describing what the pad HUD draws this frame.
        var t = new System.Text.StringBuilder("padhud: shown=").Append(Shown ? 1 : 0)
            .Append(" layout=").Append(View.GuiName).Append(" boxes=").Append(_boxes)
            .Append(" selected=").Append(_hud.PadSelection.Column)
            .Append(" row=").Append(_hud.PadSelection.Row(_hud.PadSelection.Column));
        var line = 0;
        for (var col = 0; col < 7; col++)
        {
            var box = _boxOf[col];
            // A column reports big, small or hidden from whichever frame of its box is visible.
            var panel = box >= 0 ? (_big[box] is { Visible: true } ? "big" : _small[box] is { Visible: true } ? "small" : "hidden") : "hidden";
            var icon = box >= 0 && (_bigIcon[box] is { Visible: true } || _smallIcon[box] is { Visible: true });
            var arrow = box >= 0 && (_bigArrow[box] is { Visible: true } || _smallArrow[box] is { Visible: true });
            t.Append(" col").Append(col).Append('=').Append(panel);
            // line counts the columns whose box shows a frame.
            if (panel != "hidden") line++;
            if (icon) t.Append(":icon");
            if (arrow) t.Append(":arrows");
        }
        t.Append(" colbox=");
        for (var col = 0; col < 7; col++)
            t.Append(col > 0 ? "," : "")
                .Append(_boxOf[col] < 0 ? "-" : (_boxOf[col] + 1).ToString(CultureInfo.InvariantCulture));
        t.Append(" colicon=");
        // Icon names are reported only for columns that got a box.
        for (var col = 0; col < 7; col++) t.Append(col > 0 ? "," : "").Append(_boxOf[col] < 0 ? "-" : _hud.PadIconName(col) ?? "-");
        t.Append(" drawn=").Append(line).Append(" selecteddrawn=").Append(_selectedDrawn ? 1 : 0);
        // The target text comes from whichever name widget is visible, fixed first.
        t.Append(" caption=\"").Append(_caption?.Text ?? "").Append('"')
            .Append(" target=\"").Append((_targetName is { Visible: true } t1 ? t1.Text : _pcGroup[2] is { Visible: true } t2 ? t2.Text : "")).Append('"')
            .Append(" targetwidget=").Append(_hud.TargetWidget.ToString().ToLowerInvariant())
            .Append(" targetat=").Append(_target is { Visible: true } tt
                ? string.Create(CultureInfo.InvariantCulture, $"{tt.Position.X:0},{tt.Position.Y:0}") + ":fixed"
                : _targetFloated && _pcGroup[0] is { Visible: true } tf
                    ? string.Create(CultureInfo.InvariantCulture, $"{tf.Position.X:0},{tf.Position.Y:0}") + ":floating:pc"
                    : "hidden")
            .Append(" mapview=").Append(RectText(View, _mapView, false))
            .Append(" pcmapview=").Append(RectText(_pcView, _pcView.Find("LBL_MAPVIEW"), true))
            .Append(" mapmatch=").Append(_mapView is not null && RectText(View, _mapView, true) == RectText(_pcView, _pcView.Find("LBL_MAPVIEW"), true) ? 1 : 0)
            .Append(" queue=").Append(_queue.Count(q => q?.Visible == true))
            .Append(" combat=").Append(_queueBack is { Visible: true } ? 1 : 0)
            .Append(" portraits=").Append(_portrait.Count(p => p?.Visible == true))
            .Append(" minimap=").Append(_minimap is { Visible: true } ? 1 : 0)
            .Append(" solo=").Append(_solo is { Visible: true } ? 1 : 0)
            .Append(" message=").Append(_hud.CombatBandShown ? 1 : 0)
            .Append(" glyphs=");
        // Lists each visible glyph as tag:file, or "-" when none shows.
        var firstGlyph = true;
        foreach (var (pip, _) in _glyphLabels)
            if (pip.Visible && pip.Icon is not null)
            {
                t.Append(firstGlyph ? "" : ",").Append(pip.Definition.Tag).Append(':').Append(GlyphTextures.FileOf(pip.Icon) ?? "?");
                firstGlyph = false;
            }
        if (firstGlyph) t.Append('-');
        // Counts visible icons that a panel back or bottom strip in the same parent would draw
        // over.
        var under = 0;
        for (var col = 0; col < 7; col++)
            foreach (var icon in new[] { _bigIcon[col], _smallIcon[col] })
                if (icon is { Visible: true } && (DrawnOver(icon, _panelBack) || DrawnOver(icon, _panelBottom)))
                    under++;
        t.Append(" iconsunder=").Append(under);
        t.Append(" frame=").Append(_frameTop).Append('-').Append(_frameBottom)
            .Append(" box=").Append(_boxArtTop).Append('-').Append(_boxArtBottom)
            .Append(" panel=").Append(_panelWidth);
        return t.ToString();
    }

    public void Dispose()
    {
        // Unhooked before the glyph source is disposed, then the view is queued for freeing.
        _glyphs.Changed -= OnGlyphsChanged;
        _glyphs.Dispose();
        View.QueueFree();
    }
}
