namespace Pelbenia.Core.Lighting;

/// <summary>
/// The blend the lavafield shader makes between the cell field height of a
/// lavafield terrain and its own sine height (<c>lavafield.vsh</c>).
/// </summary>
/// <remarks>
/// <para>
/// The shader computes <c>height = field.z * sf / 2 + sh / 2</c> and then, for
/// the flat lavafield only, blends it in over
/// <c>smoothstep(_2da_lavafield_field_height_from, _2da_lavafield_field_height_to, ...)</c>
/// with the constants 2.5 and 5 compiled in, defaulting to a blend of 1.
/// </para>
/// </remarks>
public static class FieldHeightBlend
{
    /// <summary>The height at which the blend starts.</summary>
    public const float Start = 2.5f;

    /// <summary>The height at which the blend is complete.</summary>
    public const float End = 5.0f;

    /// <summary>
    /// The blend's hermite ease of a height: zero at and below
    /// <paramref name="start"/>, one at and above <paramref name="end"/>.
    /// </summary>
    public static float Weight(float height, float start = Start, float end = End)
    {
        // A reversed or zero-width range would divide by zero or flip the ease, so it degrades to
        // a hard step at start.
        if (end <= start)
        {
            return height >= start ? 1.0f : 0.0f;
        }

        // Clamping first keeps the cubic inside 0..1; outside it the polynomial overshoots. A
        // height of 3.75 between 2.5 and 5 gives t = 0.5 and a weight of 0.5.
        var t = Math.Clamp((height - start) / (end - start), 0.0f, 1.0f);
        return t * t * (3.0f - 2.0f * t);
    }
}
