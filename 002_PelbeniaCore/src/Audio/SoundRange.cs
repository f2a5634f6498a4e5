namespace Pelbenia.Core.Audio;

/// <summary>
/// Applies a source's <em>MaxDistance</em> to a sound. Only the distance decides.
/// </summary>
public static class SoundRange
{
    /// <summary>Within range is <c>distance&lt;=Max</c>, as <see cref="SoundVoices.CanStart3D"/> takes it.</summary>
    public static bool InRange(float distance, float max) => distance <= max;

    /// <summary>
    /// A looping stream keeps its place while out of range (parked); a one-shot goes silent once
    /// it reaches its range.
    /// </summary>
    public static RangeAction Stream(bool looping, float distance, float max) =>
        looping ? InRange(distance, max) ? RangeAction.Play : RangeAction.Park
        : distance >= max ? RangeAction.Silent : RangeAction.Play;

    /// <summary>
    /// A sample plays within range. Out of range a one-shot stops, and a looping one parks so it
    /// can resume once it is back in range.
    /// </summary>
    public static RangeAction Sample(bool looping, float distance, float max) =>
        InRange(distance, max) ? RangeAction.Play : looping ? RangeAction.Park : RangeAction.Stop;
}
