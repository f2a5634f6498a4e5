using Pelbenia.Core.Game;

namespace Pelbenia.Core.Lighting;

/// <summary>
/// The anti aliasing levels the graphics settings offer the renderer.
/// </summary>
/// <param name="Samples">
/// The multisample count the scene buffer is drawn at and resolved from:
/// 0 (off), 2, 4, or 8.
/// </param>
/// <param name="Smaa">
/// Whether the finished image is smoothed (SMAA 1x) after the resolve.
/// </param>
public sealed record AntiAliasing(int Samples = 0, bool Smaa = false)
{
    /// <summary>The sample counts a scene buffer supports, zero being off.</summary>
    public static readonly IReadOnlyList<int> SupportedSamples = [0, 2, 4, 8];

    /// <summary>Loads the two options from <paramref name="options"/>.</summary>
    public static AntiAliasing Load(GameOptions options) =>
        new(options.Graphics.AntiAliasing, options.Pelbenia.Smaa);

    /// <summary>The nearest of the <see cref="SupportedSamples"/> to the requested count, the larger on a tie, off for anything not above zero.</summary>
    public static int MsaaSamples(int samples)
    {
        // Zero and negative counts mean off without searching.
        if (samples <= 0)
        {
            return 0;
        }

        var selection = 0;
        foreach (var count in SupportedSamples)
        {
            // Less-or-equal lets a later, larger count win a tie, so 3 gives 4 and 6 gives 8;
            // anything past 8 gives 8.
            if (Math.Abs(count - samples) <= Math.Abs(selection - samples))
            {
                selection = count;
            }
        }

        return selection;
    }

    /// <summary>The sample count a scene buffer is actually drawn at.</summary>
    public int Msaa => MsaaSamples(Samples);
}
