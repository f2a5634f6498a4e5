using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// The right part of the map border, relaid out.
sealed class HudTopRow
{
    public IReadOnlyList<GuiControlNode> ToolbarAndNotices => _toolbarAndNotices;
    public IReadOnlyList<GuiControlNode> Minimap => _minimap;

    private const int MapGap = 6;
    private const int RowGap = 4;

    private readonly GuiView _view;
    private readonly GuiFile _pad;
    private readonly bool _tsl;
    private readonly GuiControlNode _mapFrame;
    private readonly List<GuiControlNode> _toolbarAndNotices = new();
    private readonly List<GuiControlNode> _minimap = new();
    /// The retail rectangle of each node this row places, and whether it
    /// sits on the toolbar row (0) or the notices row (1).
    private readonly List<(GuiControlNode Node, GuiRect Rect, int Row)> _places = new();
    /// <summary>
    /// The origin, scale and clip of the last placement; the impossible origin and zero scale make
    /// the first placement always run.
    /// </summary>
    private (Vector2 Origin, float Scale, Rect2? Clip) _placedFor = (new Vector2(-1, -1), 0, null);

    public HudTopRow(
        GuiView view, GuiFile pad, bool tsl, IEnumerable<string> toolbarTags)
    {
        _view = view;
        _pad = pad;
        _tsl = tsl;
        foreach (var tag in OriginalMinimapPlace.Tags)
        {
            var node = view.Find(tag);
            if (node is not null)
            {
                _minimap.Add(node);
            }
        }

        _mapFrame = view.Find("LBL_MAPBORDER");
        // With no map frame the border falls back to the map view, then to a zero-size rectangle
        // at the root's right edge, so offsets are measured from there.
        var border = _mapFrame?.Definition.Extent ?? view.Find("LBL_MAPVIEW")?.Definition.Extent
                     ?? new GuiRect(view.Layout.Root.Extent.Width, 0, 0, 0);

        // Right edge of row 1, read from the frame's real buttons.
        var toolbar = new List<GuiControlNode>();
        // Starts at int.MinValue so any real button wins; with no toolbar buttons found the loop
        // below adds nothing and the value is never used.
        var rightEdge = int.MinValue;
        var bottomEdge = 0;
        foreach (var tag in toolbarTags)
        {
            var node = view.Find(tag);
            if (node is null)
            {
                continue;
            }

            toolbar.Add(node);
            var at = node.Definition.Extent;
            rightEdge = Math.Max(rightEdge, at.Right);
            bottomEdge = Math.Max(bottomEdge, at.Bottom);
        }

        foreach (var node in toolbar)
        {
            var at = node.Definition.Extent;
            _places.Add((node,
                at with { Left = at.Left - rightEdge - MapGap, Top = at.Top - border.Top },
                0));
        }

        _toolbarAndNotices.AddRange(toolbar);

        // The notice icons keep their column of the file's grid and are laid
        // out in one row under the toolbar, ending left of the map edge.
        var notices = new List<GuiControlNode>();
        var columns = new List<(int X, int Y)>();
        var size = 32;
        foreach (var tag in StatusSummaryBlock.IconTags)
        {
            // The tag list can hold null entries; they are skipped.
            if (tag is null)
            {
                continue;
            }

            var node = view.Find(tag);
            if (node is null)
            {
                continue;
            }

            notices.Add(node);
            var at = node.Definition.Extent;
            // Every icon is taken to share one size; the last found sets it, and 32 stands only
            // when none is found.
            size = at.Width;
            // Icons on the same grid cell share one column, so duplicates are kept out.
            if (!columns.Contains((at.Left, at.Top)))
            {
                columns.Add((at.Left, at.Top));
            }
        }

        // Sorted by row, then left to right, so the first two columns of a row give the spacing.
        columns.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        // The pitch is the file's own spacing when the first two columns share a row; otherwise
        // icons sit one pixel apart. Cells at X 10 and 45 give a pitch of 35.
        var pitch = columns.Count > 1 && columns[1].Y == columns[0].Y
            ? columns[1].X - columns[0].X
            : size + 1;
        // The row ends MapGap left of the map edge: with 3 columns, pitch 35 and size 32 it starts
        // at -6 - (2*35 + 32) = -108.
        var rightOfNotices = -MapGap - ((columns.Count - 1) * pitch + size);
        // The notices sit RowGap below the toolbar's lowest button, or below the border's top when
        // there is no toolbar.
        var topOfNotices = (toolbar.Count > 0 ? bottomEdge : border.Top) + RowGap - border.Top;
        foreach (var node in notices)
        {
            var at = node.Definition.Extent;
            // The icon's column index picks its slot in the single row.
            var change = columns.IndexOf((at.Left, at.Top));
            _places.Add((node,
                at with { Left = rightOfNotices + change * pitch, Top = topOfNotices },
                1));
        }

        _toolbarAndNotices.AddRange(notices);
    }

    private static Rect2 RectOf(Vector2 origin, GuiRect at, float s)
    {
        return OriginalMinimapPlace.Whole(new Rect2(
            origin + new Vector2(at.Left, at.Top) * s, new Vector2(at.Width, at.Height) * s));
    }

    /// Places the row against the map frame where it stands now, at the view's scale. A row that
    /// would run into <paramref name="clip"/> (the corner target panel) moves down below it.
    /// Nothing moves while the frame, the scale and the clip are as they were.
    public void Place(Rect2? clip)
    {
        var scale = _view.Placement.Scale;
        var origin = _mapFrame is { } frame ? frame.Position : new Vector2(_view.Layout.Root.Extent.Width * scale, 0);
        if (_placedFor == (origin, scale, clip))
        {
            return;
        }

        _placedFor = (origin, scale, clip);
        var drop = 0f;
        if (clip is { } panel)
        {
            foreach (var (_, rect, _) in _places)
            {
                var placed = RectOf(origin, rect, scale);
                if (placed.Intersects(panel))
                {
                    drop = Math.Max(drop, panel.End.Y - placed.Position.Y);
                }
            }
        }

        foreach (var (node, rect, _) in _places)
        {
            var placed = RectOf(origin + new Vector2(0, drop), rect, scale);
            node.Position = placed.Position;
            node.Size = placed.Size;
        }
    }

    /// The pause menu stands on the bottom of the map window.
    /// <paramref name="padMapBottom"/> is the one this row computed; <c>null</c>
    /// takes the bottom of the map frame itself.
    public float PauseTop(float? padMapBottom) => padMapBottom ?? (_mapFrame is { } frame
        ? frame.Position.Y + frame.Size.Y
        : 0);
}
