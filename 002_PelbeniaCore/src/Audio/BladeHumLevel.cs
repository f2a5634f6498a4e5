using System;

namespace Pelbenia.Core.Audio;

/// <summary>
/// The blade hum's level: 0 while something obstructs the emitter, 1 otherwise,
/// moved between them over <see cref="RampSeconds"/>.
/// </summary>
public sealed class BladeHumLevel
{
    public const float RampSeconds = 0.25f;

    /// <summary>0 when anything obstructs the emitter, 1 otherwise</summary>
    public static float Target(float obstruction) => obstruction > 0 ? 0 : 1;

    public float Level { get; private set; } = 1;

    /// <summary>Snaps to the target for a fresh state; the ramp is for changes while a hum plays</summary>
    public float Reset(float obstruction) => Level = Target(obstruction);

    /// <summary>One frame, over the seconds it covers; reads back the level for this frame</summary>
    public float Update(float obstruction, float seconds)
    {
        float target = Target(obstruction);
        // A full swing takes 0.25 s. A 1/60 s frame moves the level by about 0.067.
        float step = seconds / RampSeconds;
        Level = target > Level ? MathF.Min(target, Level + step) : MathF.Max(target, Level - step);
        return Level;
    }
}
