using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// A finished build: the raw float field, its GPU-ready packing, how long each
/// stage took, and the per-room lightmap levels.
/// </summary>
public sealed record LightFieldResult(LightField Field, LightFieldVolume Volume,
	double BuildMs, double PackMs, RoomTextureLevels? Levels = null);
