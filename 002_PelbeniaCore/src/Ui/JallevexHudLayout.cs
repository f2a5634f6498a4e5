using Pelbenia.Core.Formats.Gui;

namespace Pelbenia.Core.Ui;

/// The GUI loader's screen-edge layout: labels are placed on an 800x600 reference, scaled per axis, and then moved
/// with a 4/3-relative aspect correction. A near-edge label keeps its distance to the nearest screen edge; a centred
/// label keeps its distance to the screen's middle.
public static class JallevexHudLayout
{
    /// The classifier's two real values; Pin{Left/Right} exist for callers that want to force either.
    public const int NearEdge = 1, Centre = 4;
    /// <summary>
    /// The pin values sit far above the classifier's range, so they never collide with 1 or 4.
    /// </summary>
    public const int PinLeft = 101, PinRight = 102;

    private const double FourThirds = 4.0 / 3.0;

    /// The labels that are always laid out centred.
    private static readonly HashSet<string> Centred = new(StringComparer.OrdinalIgnoreCase)
    {
        "LBL_QUEUE0", "LBL_QUEUE1", "LBL_QUEUE2", "LBL_QUEUE3",
        "LBL_COMBATBG2", "LBL_COMBATBG3",
        "BTN_CLEARONE", "BTN_CLEARONE2", "BTN_CLEARALL",
        "LBL_ACTIONDESC", "LBL_ACTIONDESCBG",
    };

    /// <summary>
    /// Centre for the labels that are always centred, NearEdge for the rest. The tag match
    /// ignores case.
    /// </summary>
    public static int ModeOf(string tag) => Centred.Contains(tag) ? Centre : NearEdge;

    /// The label's extent scaled to the screen with the screen-edge correction applied to both horizontal edges.
    public static GuiRect Place(GuiRect extent, int mode, int width, int height)
    {
        float sx = width / 800f, sy = height / 600f;      // the 800x600 design basis, per-axis scale
        int e = (int)(extent.Left * sx), w = (int)(extent.Width * sx);
        int top = (int)(extent.Top * sy), h = (int)(extent.Height * sy);
        // s is 1 at 4:3 and below 1 on wider screens. At 1920x1080 it is 1.333/1.778 = 0.75, which
        // pulls edges toward their anchor.
        double s = FourThirds / (width / (double)height);
        double l = MoveEdge(e, top, mode, width, height, s);
        // Each edge is moved separately and the width is taken from the difference, so a label
        // whose edges fall on opposite sides of the middle gets stretched.
        double r = MoveEdge(e + w, top, mode, width, height, s);
        return new GuiRect((int)l, top, (int)(r - l), h);
    }

    /// The shared rule, on one extent edge. Centre is centred; NearEdge is centred too when the edge sits in the
    /// lower half within the middle band of the screen, else it keeps its distance to the nearer side.
    public static double MoveEdge(int e, int top, int mode, int width, int height, double s)
    {
        if (mode == PinLeft)
            return e * s;
        if (mode == PinRight)
            return width - (width - e) * s;
        double mid = width / 2.0;
        double u = (double)e / width;
        // The band is the middle eighth on each side of centre (0.4375 up to 0.5625 of the width),
        // and only in the lower half of the screen. At 800 wide that is x from 350 up to 400.
        bool centred = mode == Centre || (mode == NearEdge && top > height / 2.0 && u >= 0.4375 && u < 0.5625);
        if (centred)
            return (e - mid) * s + mid;
        // At 1920x1080 with s 0.75, a left edge at 100 moves to 75, and a right-side edge at 1820
        // moves to 1920 - 100·0.75 = 1845.
        return e < mid ? e * s : width - (width - e) * s;
    }
}
