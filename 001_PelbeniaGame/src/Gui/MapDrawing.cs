using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Drawing shared by the map screen and the minimap: the exploration fog, the map notes, the party
/// dots and the turned leader arrow, onto any canvas item.
/// </summary>
internal static class MapDrawing
{
    public static readonly Color GuiBlue = GuiControlNode.GuiBlue;
    public static readonly Color Yellow = GuiControlNode.HoverYellow;
    public static readonly Color Orange = new(1f, 0.55f, 0f);

    /// <summary>
    /// Covers every unexplored cell of the map with the dot texture, centred on the cell's point
    /// and two cells across, so that neighbouring dots run together into the fog.
    /// </summary>
    public static void DrawFog(CanvasItem item, AreaMap area, Texture2D dot, Vector2 origin, Color? modulate = null)
    {
        var size = new Vector2(area.CellWidth * 2, area.CellHeight * 2);
        for (var gy = 0; gy <= area.ResY; gy++)
        {
            for (var gx = 0; gx <= area.ResX; gx++)
            {
                if (area.IsSet(gx, gy))
                    continue;
                var point = area.PointPixel(gx, gy);
                item.DrawTextureRect(dot, new Rect2(origin + new Vector2(point.X, point.Y) - size / 2, size), false, modulate);
            }
        }
    }

    /// <summary>A map note's mark: a diamond of the given half-width with an outline.</summary>
    public static void DrawNoteMark(CanvasItem item, Vector2 centre, float radius, Color fill, Color outline, float width)
    {
        Vector2[] points = [centre + new Vector2(0, -radius), centre + new Vector2(radius, 0),
            centre + new Vector2(0, radius), centre + new Vector2(-radius, 0)];
        item.DrawColoredPolygon(points, fill);
        item.DrawPolyline([.. points, points[0]], outline, width, true);
    }

    /// <summary>A party member's dot with an outline.</summary>
    public static void DrawDot(CanvasItem item, Vector2 centre, float radius, Color fill, Color outline, float width)
    {
        item.DrawCircle(centre, radius, fill);
        item.DrawArc(centre, radius, 0, Mathf.Tau, 24, outline, width, true);
    }

    /// <summary>The way a marker heading (in degrees on the map) points; 0 points up.</summary>
    public static Vector2 HeadingDirection(float heading) => Vector2.Up.Rotated(Mathf.DegToRad(heading));

    /// <summary>
    /// Draws art made about the origin turned to <paramref name="heading"/> and scaled by
    /// <paramref name="scale"/>, at <paramref name="position"/> times the scale.
    /// </summary>
    public static Transform2D Turned(Vector2 position, float heading, float scale) =>
        new(Mathf.DegToRad(heading), new Vector2(scale, scale), 0f, position * scale);
}
