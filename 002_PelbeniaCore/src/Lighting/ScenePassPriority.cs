namespace Pelbenia.Core.Lighting;

/// <summary>
/// SortByPriority's pass buckets around the engine's walk.
/// </summary>
public static class ScenePassPriority {
	/// <summary>
	/// The first room mesh pass, the first of two over-room glow starts.
	/// </summary>
	public const int RoomFirst = -128;

	/// <summary>
	/// The last room body pass, the second of two over-room glow starts.
	/// </summary>
	public const int RoomLast = -4;

	/// <summary>Blood world subtexture and wave sheet, FUN_00458e00's 0xfffffffd key.</summary>
	public const int RoomMark = -3;

	/// <summary>Grass cluster, FUN_00464500's 0xfffffffe key, one slot up from the
	/// blood sheet.</summary>
	public const int Grass = -2;

	/// <summary>
	/// Postprocess pass 7 MDL meshes carrying both non-zero base alpha and mesh fade
	/// flag bit 2, the engine's model-pass floor below the hologram buckets.
	/// </summary>
	public const int ModelBlended = -1;

	/// <summary>
	/// First anim-hook hologram mesh bucket, legacy postprocess priority 8.
	/// </summary>
	public const int HologramFirst = 0;

	/// <summary>
	/// Last anim-hook hologram mesh bucket, legacy postprocess priority 71.
	/// </summary>
	public const int HologramLast = 63;

	/// <summary>
	/// First postprocess-8 emitter bucket, where a card's render order is added to
	/// this bucket.
	/// </summary>
	public const int EmitterFirst = 64;

	/// <summary>
	/// Last postprocess-8 emitter bucket.
	/// </summary>
	public const int EmitterLast = 119;

	/// <summary>
	/// Lightsaber blade pass, FUN_00541270's priority 120, drawn last so it stands
	/// over character and world glow and only translucent overlay bodies (tail 127)
	/// order after it.
	/// </summary>
	public const int Saber = 120;

	/// <summary>
	/// Replay and adjunct meshes, priority 127.
	/// </summary>
	public const int Last = 127;

	/// <summary>
	/// The emitter bucket for a card's finish render order, clamped to the engine's
	/// priority-8 range.
	/// </summary>
	public static int Emitter(int renderOrder)
		=> Math.Clamp(EmitterFirst + renderOrder, EmitterFirst, EmitterLast);
}
