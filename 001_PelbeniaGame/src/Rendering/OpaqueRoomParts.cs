using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Lighting;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Room parts whose texture alpha is no transparency: an environment or bump map claims the alpha as its mask, or a
/// lightmapped part's texture is wholly opaque after all (RoomSortAlpha). Such parts draw opaque; a TXI blending or
/// decal keeps its own draw.
/// </summary>
public static class OpaqueRoomParts
{
    /// <summary>Whether a room part with a transparent-looking texture draws opaque.</summary>
    public static bool DrawsOpaque(bool room, bool lightmapped, bool envOrBump, MaterialTxi txi, TextureData? albedo) =>
        room && txi.Blending is null && !txi.Decal
        && (envOrBump || lightmapped && albedo is not null && RoomSortAlpha.Mean(albedo) >= RoomSortAlpha.MaxMeasuredMean);
}
