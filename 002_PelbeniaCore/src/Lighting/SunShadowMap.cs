namespace Pelbenia.Core.Lighting;


/// <summary>
/// What the sun's shadow map is made of: its edge in pixels and the splits between the cascades that cover the
/// frustum, one cascade more than there are splits.
/// </summary>
public readonly record struct SunShadowMap(int AtlasSize, float[] Splits)
{
	/// <summary>The default map: 4096 pixels square, two cascades split at a quarter of the range.</summary>
	public static readonly SunShadowMap Default = new(4096, [ 0.25f ]);

	/// <summary>
	/// The fine map: 8192 pixels square, four cascades split at a tenth, a quarter and half of the range.
	/// </summary>
	public static readonly SunShadowMap Fine = new(8192, [ 0.1f, 0.25f, 0.5f ]);


	/// <summary>
	/// The map a <see cref="Game.ShadowsLevel" /> setting asks for: the fine one only on the high setting and
	/// when <paramref name="fine" /> allows it.
	/// </summary>
	public static SunShadowMap For(Game.ShadowsLevel level, bool fine = true)
		=> level is Game.ShadowsLevel.High && fine ? Fine : Default;

	/// <summary>
	/// Prints the edge and the cascade count, one more than the splits: the default map gives
	/// "4096x2".
	/// </summary>
	public override string ToString() => $"{this.AtlasSize}x{this.Splits.Length + 1}";
}
