using System.Numerics;
using Pelbenia.Core.Lighting;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// The room lamps' bake estimates, run off the game thread once per level load: for each lamp candidate by a
/// glowing mesh, whether its light on the room surfaces is already in the lightmaps, and for each pulse lamp
/// whether its pulse was baked.
/// </summary>
public static class RoomLampEstimates
{
    /// <summary>A scene light as a bake query: its place, colour, radius and multiplier.</summary>
    public static BakedLightQuery Query(SceneLight light) =>
        new(light.Position, light.Color, light.Radius, light.Multiplier, light.AmbientOnly);

    /// <summary>A pulse lamp with no original light: its own place and hue at the pulse radius.</summary>
    public static BakedLightQuery OwnQuery(Vector3 position, Vector3 hue) =>
        new(position, hue, RoomLampView.Parameters.PulseRadius);

    /// <summary>
    /// The verdicts of the lamps (in <paramref name="lamps"/> order) and the pulse lamps' baked flags (in
    /// <paramref name="pulses"/> order). A lamp with no glowing surface within <see cref="RoomLamps.GlowDistance"/>
    /// is no room lamp and gets the default verdict; the others are estimated against the other lights. The cap
    /// is applied later, to the lamps' scales (RoomLamps.CapScale), not here.
    /// </summary>
    public static (RoomLampVerdict[] Verdicts, bool[] PulsesBaked) Run(BakedLightScene scene, GlowSurfaces surfaces,
        IReadOnlyList<BakedLightQuery> lamps, IReadOnlyList<bool> roomOwn, IReadOnlyList<BakedLightQuery> pulses,
        IReadOnlyList<BakedLightQuery> others, float cap, CancellationToken token)
    {
        var verdicts = new RoomLampVerdict[lamps.Count];
        for (var i = 0; i < lamps.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var lamp = lamps[i];
            if (!surfaces.Near(lamp.Position, RoomLamps.GlowDistance))
                continue;
            var result = BakedLightEstimate.Estimate(scene, lamp, others);
            var use = RoomLamps.SteadyUse(result, lamp.Color * lamp.Multiplier, roomOwn: roomOwn[i]);
            verdicts[i] = new RoomLampVerdict(use, true, result);
        }

        var baked = new bool[pulses.Count];
        for (var i = 0; i < pulses.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            baked[i] = RoomLamps.PulseBaked(BakedLightEstimate.Estimate(scene, pulses[i], others));
        }

        return (verdicts, baked);
    }
}
