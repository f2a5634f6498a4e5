using System.Diagnostics;
using System.Numerics;

using Pelbenia.Core.Formats.Textures;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The whole bake, callable from anywhere: builds the field from whichever
/// rooms are handed over, then packs it for the GPU.
/// </summary>
public static class LightFieldBuild
{
	/// <summary>
	/// Settings fall back to the defaults when null. The walled sight list is passed empty, and the
	/// samples come back for the per-room levels.
	/// </summary>
	public static LightFieldResult Run(LightFieldInputs inputs, LightFieldSettings? settings = null)
	{
		settings ??= LightFieldSettings.Default;

		var watch = Stopwatch.StartNew();
		var field = LightField.Build(
			inputs.Rooms, inputs.Lightmaps.GetValueOrDefault, inputs.Floors,
			inputs.Sight, [], inputs.Ambient, settings, out var samples);

		// Per-room lightmap levels from the samples the field was built from.
		var levels = new RoomTextureLevels(samples, 3f);
		var buildMs = watch.Elapsed.TotalMilliseconds;

		// The stopwatch restarts so the pack time excludes the build and level work; BuildMs
		// covers Build and the level pass.
		watch.Restart();
		var volume = LightFieldVolume.Pack(field, inputs.Ambient);
		return new LightFieldResult(field, volume, buildMs, watch.Elapsed.TotalMilliseconds, levels);
	}
}
