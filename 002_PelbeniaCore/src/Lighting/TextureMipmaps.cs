using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;


/// <summary>When a texture is drawn from its level-0 image alone.</summary>
public static class TextureMipmaps
{
	/// <summary>Whether the texture's TXI asks for <c>mipmap 0</c>.</summary>
	public static bool TxiSaysNoMipmaps(TxiFile? txi)
	{
		if (txi == null)
		{
			return false;
		}
		return txi.GetInt("mipmap") == 0;
	}

	/// <summary>
	/// Whether a texture is sampled at level 0 only: its TXI turns mipmaps off, it is not a lightmap, and its
	/// alpha is drawn as transparency.
	/// </summary>
	public static bool LevelZeroOnly(TextureData data)
	{
		// A lightmap is never reduced to level 0, even when its TXI turns mipmaps off.
		if (!TxiSaysNoMipmaps(data.Txi) || data.Txi?.GetBool("islightmap") == true)
		{
			return false;
		}
		return MaterialTxi.From(data.Txi).AlphaIsTransparency(data.Format is TextureFormat.Rgba8 or TextureFormat.Dxt5);
	}
}
