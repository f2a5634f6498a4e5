namespace Pelbenia.Core.Game;

/// <summary>
/// appearance.2da's head-look columns: whether the head tracks a look at, the horizontal and vertical arcs it turns within,
/// and the node it rotates on.
/// </summary>
public sealed record HeadLookColumns(bool Track, float ArcH, float ArcV, string Bone)
{
    /// <summary>The default when the columns are empty or missing: no tracking, arcs of 40/30, turning on <c>hturn_g</c>.</summary>
    public static readonly HeadLookColumns Default = new(false, 40f, 30f, "hturn_g");
}
