using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>Detects cutout textures, whose texels are almost all fully transparent or fully opaque, so blended meshes using them can take their depth from the prepass.</summary>
public static class CutoutParts
{
	/// <summary>The share of fully transparent plus fully opaque level 0 texels a texture needs to count as a cutout.</summary>
	public const float MinHardShare = 0.9f;

	/// <summary>The same share for room meshes.</summary>
	public const float MinHardShareRoom = 0.82f;

	/// <summary>Whether a blended, depth-writing mesh whose alpha comes from the texture takes its depth from the prepass, which holds when the texture is a cutout.</summary>
	public static bool DepthFromPrepass(MeshRenderState state, TextureData texture, bool room = false) =>
		state.Blend == MeshBlendMode.Blend && state.DepthWrite && state.AlphaFromTexture && texture != null && IsCutout(texture, room);

	/// <summary>An RGBA8 or DXT5 texture with some fully transparent texels whose transparent and opaque texels together reach the required share of level 0.</summary>
	public static bool IsCutout(TextureData texture, bool room = false)
	{
		// Only formats with a full alpha channel are judged; others never count as cutouts.
		if (texture.Format is not (TextureFormat.Rgba8 or TextureFormat.Dxt5))
		{
			return false;
		}

		var s = texture.LevelZeroAlphaStats;

		// A texture that is fully opaque everywhere is not a cutout; it needs at least some fully
		// transparent texels. Room meshes accept a looser share, 0.82 instead of 0.9.
		return s.Zero > 0f && s.Zero + s.Full >= (room ? MinHardShareRoom : MinHardShare);
	}
}
