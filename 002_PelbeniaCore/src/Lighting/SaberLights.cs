using System.Numerics;
using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The saber blade as a world light, the one module that computes the tint and the
/// per-layer colours. A world light does not read the render tint, so this places the
/// colour itself, including its darkest-colour override that the blade pipeline
/// applies on top of the saber's tint.
/// </summary>
public static class SaberLights {
	/// <summary>
	/// The per-layer strengths of the room, creature, object and smoke layers. The three
	/// strengths are not all one ratio.
	/// </summary>
	public const float RoomStrength = 1.2f, CreatureStrength = 1f, ObjectStrength = 1.5f, SmokeStrength = 2f;

	/// <summary>
	/// Each layer's falloff distance, after the strength scaling.
	/// </summary>
	public const float Radius = 4f;

	/// <summary>
	/// Each layer's priority rank.
	/// </summary>
	public const int Priority = 2;

	/// <summary>
	/// The build's luminance each layer is set to before the per-layer strength and the
	/// install factor. The layer falloff is exponential from the origin, and the hue
	/// canonicalisation reads the light rather than the blade, so each colour stands at
	/// this luminance at the saber. The two together give the near-field a blue halo round
	/// the hilt that fades to illuminating nothing at about twice the falloff distance, so
	/// a character or a sign a saber-length away stays dim. The past values were the blade
	/// brightness, which is what the light once carried, and a fixed greyscale that flattened
	/// the colour.
	/// </summary>
	public const float LightLuminance = .365f;

	/// <summary>
	/// The ceiling each layer's colour channel is held at before the strength is applied,
	/// so a saturated hue keeps its colour.
	/// </summary>
	public const float LightChannelCap = 1f;

	/// <summary>
	/// The share of the per-layer intensity each model-colour layer keeps when the model
	/// carries more than one blade, so a two-blade model lighting two layers does not
	/// double the wash of the blood pass.
	/// </summary>
	public const float MultiBladeShare = .6f;

	/// <summary>
	/// The cap on each model-colour layer's intensity at the glowing blade's surface, so
	/// the wash of the layers that reach the blood pass is about the same for every
	/// texture rather than running by its median glow, and a many-layered pass holds the
	/// power of the source's dozen lights in the compositor.
	/// </summary>
	public const float SurfaceCap = .3f;

	/// <summary>
	/// The intensity the surface cap still lets through unchanged, so a dim or feathered
	/// glow the two-channel blade reads as distinct marks keeps its intensities; beyond
	/// it the intensity rolls off towards the cap.
	/// </summary>
	public const float SurfaceKnee = .5f;

	/// <summary>
	/// The hue of a glowing texture, its mean colour normalised so its brightest channel
	/// is one.
	/// </summary>
	/// <remarks>
	/// The base level averages every texel, including the transparent and the black texels
	/// the block encoders paint under a non-uniform shape.
	/// </remarks>
	public static Vector3 BladeHue(TextureData texture)
		=> BladeHue(texture.ToRgba8());

	/// <summary>Its RGBA bytes.</summary>
	public static Vector3 BladeHue(ReadOnlySpan<byte> rgba) {
		// The mean hue is the plain mean of the red, green and blue bytes of every texel,
		// unweighted by alpha.
		double red = 0, green = 0, blue = 0;
		// The step of four walks whole RGBA texels and the offset + 3 bound drops a trailing
		// partial texel, so a span shorter than four bytes sums nothing.
		for (var offset = 0; offset + 3 < rgba.Length; offset += 4) {
			red += rgba[offset];
			green += rgba[offset + 1];
			blue += rgba[offset + 2];
		}

		// Dividing by the largest channel sum puts the hue's brightest channel at one; sums of
		// 100, 50 and 25 give (1, 0.5, 0.25). An empty or all-black span has a peak of zero and
		// falls back to white rather than dividing by zero.
		var peak = Math.Max(red, Math.Max(green, blue));
		return peak <= 0
			? Vector3.One
			: new((float)(red / peak), (float)(green / peak), (float)(blue / peak));
	}

	/// <summary>
	/// The light colour of a hue, scaled so the light's luminance is <see cref="LightLuminance"/>,
	/// the brightness a blade of the hue contributes rather than the blade it pictures.
	/// </summary>
	/// <remarks>
	/// The cap on the light's brightest colour keeps the scale from pushing a saturated hue
	/// beyond <see cref="LightChannelCap"/>.
	/// </remarks>
	public static Vector3 LightHue(Vector3 hue) {
		// A near-black hue is returned unscaled, since dividing by a luminance this small would
		// blow the scale up without bound.
		var luminance = Luminance(hue);
		if (luminance <= 1e-4f)
			return hue;
		// The scale sets the luminance to LightLuminance; a grey of 0.5 has luminance 0.5, so the
		// scale is 0.73 and every channel lands at 0.365.
		var scale = LightLuminance / luminance;
		var peak = Math.Max(hue.X, Math.Max(hue.Y, hue.Z));
		// When reaching the target luminance would push the brightest channel past the cap, the
		// cap wins and the luminance falls short. Pure blue, luminance 0.0722, would need a scale
		// above five, so it is held at one.
		if (peak * scale > LightChannelCap)
			scale = LightChannelCap / peak;
		return hue * scale;
	}

	/// <summary>
	/// The weight of one model-colour layer among the model's blades, so the wash of the
	/// layers that reach the blood pass stays near what a one-blade model reads. A model
	/// with more than one blade carries a layer per blade, and each takes
	/// <see cref="MultiBladeShare"/>.
	/// </summary>
	public static float BladeShare(int blades)
		=> blades > 1 ? MultiBladeShare : 1f;

	/// <summary>
	/// Caps the intensity of one model-colour layer at the glowing blade's surface,
	/// leaving the colour alone below the cap's threshold, rolling it off above it towards
	/// <paramref name="cap"/>, and scaling the colour by the same factor, so the wash of the
	/// layers that reach the blood pass stays about the same for every texture whatever its
	/// median glow. A cap of zero or less leaves the colour alone.
	/// </summary>
	public static Vector3 CapSurface(Vector3 light, float cap) {
		// The roll-off works on the brightest channel and scales all three by one factor, so the
		// ratio between channels, and with it the hue, is kept.
		var peak = Math.Max(light.X, Math.Max(light.Y, light.Z));
		var knee = cap * SurfaceKnee;
		// Returning at the knee also covers a cap of zero or less, so the exponent below never
		// divides by a zero or negative span.
		if (cap <= 0 || peak <= knee)
			return light;
		// Above the knee the curve starts at the knee with slope one and approaches the cap
		// without reaching it. With a cap of 0.3 the knee is 0.15, and a peak of 0.45 maps to 0.15
		// + 0.15 * (1 - e^-2), about 0.28.
		var capped = knee + (cap - knee) * (1 - MathF.Exp(-(peak - knee) / (cap - knee)));
		return light * (capped / peak);
	}

	/// <summary>
	/// A colour's luminance under the surface weighting every brightness metric in this
	/// build uses, so the light colour and the hue canonicalisation read one brightness.
	/// </summary>
	public static float Luminance(Vector3 c)
		=> 0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z;

	/// <summary>
	/// The power of a saber-light layer from the recorded scale, zero at or below 0.001,
	/// otherwise the scale clamped to 0 to 1.
	/// </summary>
	public static float Power(float scale)
		=> scale <= 0.001f ? 0 : Math.Clamp(scale, 0, 1);

	/// <summary>
	/// A layer's colour, its hue scaled by the layer's strength times its power, zero when
	/// either is zero or less.
	/// </summary>
	public static Vector3 Colour(Vector3 hue, float strength, float power)
		=> power <= 0 || strength <= 0 ? Vector3.Zero : hue * (strength * power);
}
