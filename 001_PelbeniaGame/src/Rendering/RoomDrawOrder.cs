namespace Pelbenia.Game.Rendering;

/// <summary>
/// The order a room's materials draw in the transparent pass, as one sortable key: background geometry first, then
/// the more opaque before the more transparent (by the texture's mean alpha), then by the texture's rank.
/// </summary>
public static class RoomDrawOrder
{
    /// <summary>The key of a room material; smaller draws first.</summary>
    public static long Key(bool background, float meanAlpha, int rank)
    {
        long layer = background ? 0 : 1;
        long clearness = (long)Math.Round((1f - Math.Clamp(meanAlpha, 0f, 1f)) * 255f);
        return layer << 40 | clearness << 32 | (uint)Math.Max(rank, 0);
    }
}
