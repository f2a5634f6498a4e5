using System;

namespace Pelbenia.Core.Audio;

/// <summary>
/// What an effect's own loop does away from the listener: the full-volume and
/// silent distances, with <see cref="SoundMixer.SampleDistanceGain"/> as the
/// curve between them.
/// </summary>
public static class EffectLoopRange
{
    public const float DefaultFullVolumeDistance = 2;
    public const float DefaultSilentDistance = 10;

    /// <summary>
    /// These values are static, so one setting applies to every effect loop until Set or Reset
    /// changes it.
    /// </summary>
    public static float FullVolumeDistance { get; private set; } = DefaultFullVolumeDistance;
    public static float SilentDistance { get; private set; } = DefaultSilentDistance;

    /// <exception cref="ArgumentOutOfRangeException">Requires 0 &lt; full &lt;= silent.</exception>
    public static void Set(float full, float silent)
    {
        // The comparisons are negated so that NaN fails them too. A full distance equal to the
        // silent distance is allowed; an infinite silent distance is not.
        if (!(full > 0) || !(silent >= full) || float.IsInfinity(silent))
        {
            throw new ArgumentOutOfRangeException(nameof(full),
                $"need 0 < full <= silent (got {full}, {silent})");
        }
        FullVolumeDistance = full;
        SilentDistance = silent;
    }

    public static void Reset()
    {
        FullVolumeDistance = DefaultFullVolumeDistance;
        SilentDistance = DefaultSilentDistance;
    }

    /// <summary>The curve itself; see <see cref="SoundMixer.SampleDistanceGain"/>.</summary>
    public static float DistanceGain(float distance)
        => SoundMixer.SampleDistanceGain(distance, FullVolumeDistance, SilentDistance);
}
