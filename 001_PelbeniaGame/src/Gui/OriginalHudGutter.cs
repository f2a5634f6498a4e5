using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Ui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Moves the HUD's edge groups out to the safe-area margin of the window. Each group is measured by the art
/// it sits on, so the group's outer edge lands on the margin whatever the window's shape.
/// </summary>
internal static class OriginalHudGutter
{
    /// <summary>
    /// One piece of art a group edge is measured by; Inset is in layout pixels and is scaled by the
    /// view's fit before use.
    /// </summary>
    private sealed record Edge(string[] Tags, float Inset);

    /// <summary>
    /// X and Y give the group's side of the window; a null edge leaves that axis unmoved.
    /// </summary>
    private sealed record Group(int X, int Y, Edge? XEdge, Edge? YEdge, string[]? Members = null);

    /// <summary>
    /// Per layout: each group's side (X: -1 left, 0 middle, 1 right; Y: -1 top, 1 bottom), the art its edges
    /// are measured by with an inset in layout pixels, and optionally its own members. A group without members
    /// takes every control in its part of the window that no other group names.
    /// </summary>
    private static readonly Dictionary<string, Group[]> Groups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mipc28x6"] =
        [
            new Group(-1, 1, new Edge(["LBL_BACK1", "LBL_MOULDING1"], 0), new Edge(["LBL_BACK1", "PB_VIT1", "PB_FORCE1"], 0)),
            new Group(1, 1, new Edge(["BTN_ACTION3"], 0), new Edge(["BTN_ACTION0", "BTN_ACTION1", "BTN_ACTION2", "BTN_ACTION3"], 0)),
            new Group(0, 1, null, new Edge(["BTN_CLEARALL", "LBL_COMBATBG2", "LBL_COMBATBG3"], 0)),
            new Group(-1, -1, new Edge(["LBL_XINDICATE"], 7.2f), new Edge(["LBL_XINDICATE"], 11.1f), ["LBL_XINDICATE", "LBL_XNAME", "PB_XHEALTH"]),
        ],
        ["mi8x6"] =
        [
            new Group(-1, 1, new Edge(["LBL_ACTIONDESCBG2"], 3.3f), new Edge(["LBL_ACTIONDESCBG2"], 15.5f)),
            new Group(1, 1, new Edge(["LBL_BG2"], 4.4f), new Edge(["LBL_BACK1"], 1.7f)),
            new Group(0, 1, null, new Edge(["LBL_ACTIONDESCBG2"], 15.5f)),
            new Group(-1, -1, new Edge(["LBL_INDICATE"], 7.2f), new Edge(["LBL_INDICATE"], 11.1f), ["LBL_INDICATE", "LBL_NAME", "PB_HEALTH"]),
        ],
        ["mipc28x6_p"] =
        [
            new Group(-1, 1, new Edge(["LBL_MOULDING3"], 0.6f), new Edge(["LBL_MOULDING3"], 0)),
            new Group(1, 1, new Edge(["LBL_BACK1"], -10f), new Edge(["LBL_BACK1"], 2.2f)),
            new Group(0, 1, null, new Edge(["BTN_CLEARALL", "LBL_COMBATBG3"], 0)),
            new Group(-1, -1, new Edge(["LBL_XINDICATE"], 0), new Edge(["LBL_XINDICATE"], 0), ["LBL_XINDICATE", "LBL_XNAME", "PB_XHEALTH"]),
        ],
        ["maininterface_x"] =
        [
            new Group(-1, 1, new Edge(["LBL_ACTIONDESCBG2"], 2.2f), new Edge(["LBL_ACTIONDESCBG2"], 12.9f)),
            new Group(1, 1, new Edge(["PB_FORCE1"], 4.9f), new Edge(["LBL_BACK1"], 1.3f)),
            new Group(0, 1, null, new Edge(["LBL_ACTIONDESCBG2"], 12.9f)),
            new Group(-1, -1, new Edge(["LBL_INDICATE"], 0), new Edge(["LBL_INDICATE"], 0), ["LBL_INDICATE", "LBL_NAME", "PB_HEALTH"]),
        ],
    };

    /// <summary>The safe-area margin in window pixels; the panes sit this far in.</summary>
    public static float Margin(Vector2 window) => UiScale.SafeArea(window.X, window.Y).Y;

    /// <summary>
    /// Shifts each group so its art's outer edge sits on the margin, then hands every offset to the
    /// view in one call.
    /// </summary>
    public static void Apply(GuiView view)
    {
        Vector2 window = view.Size;
        float fit = view.Placement.Item2;
        // Nothing is moved for an empty window, a non-positive fit or a layout with no groups.
        if (window.X <= 0 || window.Y <= 0 || fit <= 0 || !Groups.TryGetValue(view.GuiName, out Group[]? groups))
        {
            return;
        }

        float margin = Margin(window);
        Dictionary<GuiControlNode, Vector2> moves = [];
        // Tags named by any group are gathered first so catch-all groups skip them whatever order
        // the groups are listed in.
        HashSet<string> placed = new(StringComparer.OrdinalIgnoreCase);
        foreach (Group group in groups)
        {
            if (group.Members is not null)
            {
                placed.UnionWith(group.Members);
            }
        }
        foreach (Group group in groups)
        {
            // A left group moves by margin minus the art's left edge, so art at x 5 with inset 2
            // at fit 1.5 and margin 20 shifts by 12; a right group's sign is flipped so positive
            // means outward.
            float bx = group.XEdge is { } xEdge && Bounds(view, xEdge.Tags) is { } xb
                ? group.X < 0 ? margin - (xb.Position.X + xEdge.Inset * fit) : window.X - xb.End.X + xEdge.Inset * fit - margin
                : 0;
            // Offsets are measured from the arranged rectangle, not the current one, so applying
            // again gives the same result instead of adding up.
            float by = group.YEdge is { } yEdge && Bounds(view, yEdge.Tags) is { } yb
                ? group.Y < 0 ? margin - (yb.Position.Y + yEdge.Inset * fit) : window.Y - yb.End.Y + yEdge.Inset * fit - margin
                : 0;
            // Rounded to whole pixels so groups don't land on half pixels.
            Vector2 gutter = new(MathF.Round(bx), MathF.Round(by));
            // A group already on the margin is skipped.
            if (gutter == Vector2.Zero)
            {
                continue;
            }
            if (group.Members is { } members)
            {
                foreach (string tag in members)
                {
                    if (view.Find(tag) is { } member)
                    {
                        moves[member] = gutter;
                    }
                }
            }
            else
            {
                // Controls placed on screen separately, such as the minimap, keep their own
                // placement.
                foreach (GuiControlNode node in view.Controls)
                {
                    if (!view.IsPlacedOnScreen(node) && !placed.Contains(node.Definition.Tag))
                    {
                        Rect2 arranged = Arranged(view, node);
                        Vector2 center = arranged.GetCenter();
                        // Sides are judged by the arranged centre: the outer thirds across and the
                        // halves down, so a centre exactly at mid height counts as top.
                        int xSide = center.X < window.X / 3 ? -1 : center.X > window.X * 2 / 3 ? 1 : 0;
                        int ySide = center.Y > window.Y / 2 ? 1 : -1;
                        if (xSide == group.X && ySide == group.Y)
                        {
                            // A later group overwrites an earlier one's offset for the same
                            // control.
                            moves[node] = gutter;
                        }
                    }
                }
            }
        }
        view.SetOffsets(moves);
    }

    /// <summary>Where the layout placed a node, without its gutter offset and push.</summary>
    private static Rect2 Arranged(GuiView view, GuiControlNode node)
        => new(node.Position - view.OffsetOf(node) - new Vector2(0, view.PushOf(node)), node.Size);

    /// <summary>
    /// Union of the arranged rectangles of the tags found; null when none exist, which leaves that
    /// axis at zero.
    /// </summary>
    private static Rect2? Bounds(GuiView view, string[] tags)
    {
        Rect2? bounds = null;
        foreach (string tag in tags)
        {
            if (view.Find(tag) is { } node)
            {
                Rect2 rect = Arranged(view, node);
                bounds = bounds is { } grown ? grown.Merge(rect) : rect;
            }
        }
        return bounds;
    }

    /// <summary>
    /// Applies the gutter again whenever the view's size, fit or number of controls changes.
    /// </summary>
    internal sealed class Tracker
    {
        /// <summary>
        /// The starting key can never match a real view, so the first Update always applies.
        /// </summary>
        private (Vector2, float, int) _appliedFor = (new Vector2(-1, -1), 0, -1);

        public void Update(GuiView view)
        {
            (Vector2, float, int) want = (view.Size, view.Placement.Item2, view.Controls.Count);
            // Applying only when size, fit or control count changes avoids redoing the layout
            // every frame.
            if (want == _appliedFor)
            {
                return;
            }
            _appliedFor = want;
            Apply(view);
        }
    }
}
