using System;

namespace Pelbenia.Core.Audio;

/// <summary>
/// A level that ramps between full and silent as a sound gets obstructed or cleared.
/// </summary>
public sealed class BladeHumLevel
{
    /// <summary>How long the level takes to travel the full range.</summary>
    public const float RampSeconds = 0.25f;

    /// <summary>0 while anything obstructs the sound, 1 otherwise.</summary>
    public static float Target(float obstruction) => obstruction > 0 ? 0 : 1;

    /// <summary>An instance starts at its target, so a sound that begins past a wall doesn't fade in from full.</summary>
    public float Reset(float obstruction) => Level = Target(obstruction);

    /// <summary>Moves the level toward its target by <paramref name="seconds"/> of the ramp.</summary>
    public float Update(float obstruction, float seconds)
    {
        float target = Target(obstruction);
        float travel = seconds / RampSeconds;
        // Travel is the share of the full 0-1 range covered in the ramp time: 0.1 s over a 0.25 s
        // ramp moves the level 0.4, and it never overshoots its target.
        Level = target > Level ? MathF.Min(target, Level + travel) : MathF.Max(target, Level - travel);
        return Level;
    }

    public float Level { get; private set; } = 1;
}

/// <summary>
/// The ducking amount while dialogue is shown: it goes down quickly, holds a moment after the dialogue, and comes
/// back up more slowly.
/// </summary>
public sealed class DuckRamp
{
    /// <summary>Seconds to travel the full range into ducking.</summary>
    public const float DownSeconds = 0.3f;

    /// <summary>Seconds to travel the full range out of ducking.</summary>
    public const float UpSeconds = 0.6f;

    /// <summary>How long the ducking stays after the dialogue goes.</summary>
    public const float HoldSeconds = 0.4f;

    private float _hold;

    /// <summary>0 is no ducking, 1 full ducking.</summary>
    public float Amount { get; private set; }

    public void Update(bool dialogueShown, float dt)
    {
        if (dialogueShown)
        {
            // While dialogue is shown the hold is refilled every frame, so it counts down only
            // from the moment the dialogue goes.
            _hold = HoldSeconds;
            Move(1, dt);
            return;
        }

        if (dt <= 0)
        {
            return;
        }

        // What is left of the hold still ducks; the rest of the frame releases.
        float held = MathF.Min(_hold, dt);
        _hold -= held;
        if (held > 0)
        {
            Move(1, held);
        }
        Move(0, dt - held);
    }

    public void Reset()
    {
        Amount = 0;
        _hold = 0;
    }

    private void Move(float target, float dt)
    {
        if (dt <= 0 || Amount == target)
        {
            return;
        }

        // Ducking goes down twice as fast as it comes back: the full range takes 0.3 s going in
        // and 0.6 s coming out.
        Amount = target > Amount ? MathF.Min(target, Amount + dt / DownSeconds) : MathF.Max(target, Amount - dt / UpSeconds);
    }
}

/// <summary>
/// The emitter range the sound effect instances place sounds over.
/// </summary>
public static class EffectLoopRange
{
    /// <summary>The nearer end: at or inside it a positioned sample plays at full volume.</summary>
    public const float DefaultFullVolumeDistance = 2.0f;

    /// <summary>The farther end: at or past it the sample is silent.</summary>
    public const float DefaultSilentDistance = 10.0f;

    public static float FullVolumeDistance { get; private set; } = DefaultFullVolumeDistance;

    public static float SilentDistance { get; private set; } = DefaultSilentDistance;

    /// <summary>Sets the range every effect instance reads.</summary>
    public static void Set(float full, float silent)
    {
        // Written as negated comparisons so that NaN fails them too; the range must be finite with
        // full above zero.
        if (!(full > 0) || !(silent >= full) || float.IsInfinity(silent))
        {
            throw new ArgumentOutOfRangeException(nameof(full), $"need 0 < full <= silent (got {full}, {silent})");
        }

        FullVolumeDistance = full;
        SilentDistance = silent;
    }

    /// <summary>Back to the defaults, for whichever game runs in the process next.</summary>
    public static void Reset()
    {
        FullVolumeDistance = DefaultFullVolumeDistance;
        SilentDistance = DefaultSilentDistance;
    }

    /// <summary>The current range's gain for a distance from the listener.</summary>
    public static float DistanceGain(float distance) => SoundMixer.SampleDistanceGain(distance, FullVolumeDistance, SilentDistance);
}
