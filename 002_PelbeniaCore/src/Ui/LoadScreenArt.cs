using Pelbenia.Core.Game;

namespace Pelbenia.Core.Ui;

/// <summary>
/// Where the baked art sits inside a Bink loadscreen's frame, as normalised coordinates,
/// and the crop of a given shape that fits inside it.
/// </summary>
public static class LoadScreenArt
{
	/// <summary>The fitted shape: 2.5 width:height.</summary>
	public const float Aspect = 2.5f;

	/// <summary>The band the art can occupy, as normalised rows of a frame.</summary>
	public static UiRect Band(GameKind game) => game == GameKind.TSL
		? new UiRect(0f, 0.21777344f, 1f, 0.56347656f)
		: new UiRect(0f, 0.32421875f, 1f, 0.25390625f);

	/// <summary>
	/// The horizontal stretch that takes a texture of the given size to a 4:3 frame —
	/// what <see cref="Crop"/> multiplies widths by. 4:3 itself when the size is unknown.
	/// </summary>
	public static float Stretch(int textureWidth, int textureHeight)
	{
		const float frameAspect = 640f / 480f;
		return textureWidth <= 0 || textureHeight <= 0
			? frameAspect
			: 640f / textureWidth / (480f / textureHeight);
	}

	/// <summary>
	/// The largest region of shape <paramref name="aspect"/> centred in <see cref="Band"/>,
	/// as normalised coordinates of the texture. Where the band is wider than the shape
	/// it keeps the band's height; otherwise it keeps the band's width.
	/// </summary>
	public static UiRect Crop(GameKind game, int textureWidth, int textureHeight, float aspect = Aspect)
	{
		UiRect band = Band(game);
		float stretch = Stretch(textureWidth, textureHeight);
		// Clamped to 1 so an unknown size cannot divide by zero; stretch is then 4:3.
		float width = Math.Max(1, textureWidth);
		float height = Math.Max(1, textureHeight);

		// The band's size in stretched texture pixels.
		float bandWidth = band.Width * width * stretch;
		float bandHeight = band.Height * height;
		// Compared in stretched pixels, which is how the art appears on screen.
		if (bandWidth / bandHeight > aspect)
		{
			// Converted back to a normalised texture width by undoing the stretch and the pixel
			// width, then centred horizontally.
			float cropWidth = aspect * bandHeight / stretch / width;
			return new UiRect(band.X + (band.Width - cropWidth) / 2f, band.Y, cropWidth, band.Height);
		}

		// Band is too narrow for the shape: keep its full width and centre a shorter height
		// vertically.
		float cropHeight = bandWidth / aspect / height;
		return new UiRect(band.X, band.Y + (band.Height - cropHeight) / 2f, band.Width, cropHeight);
	}
}
