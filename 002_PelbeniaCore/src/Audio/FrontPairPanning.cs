namespace Pelbenia.Core.Audio;
/// <summary>
/// Panning of a left/right signal over a larger speaker plan, each side with its own
/// constant-power law.
/// </summary>
public static class FrontPairPanning
{
    /// <summary>
    /// How many speakers the panning spreads over for a plan of this many pairs.
    /// </summary>
    public static int MainSpeakers(int pairs) => pairs switch
    {
        2 => 3,
        3 => 5,
        4 => 7,
        _ => 2,
    };

    /// <summary>
    /// The panned direction and the constant to scale the output by. The angle comes from the
    /// two sides' levels, each shaped by the tightness; silence on both sides answers straight
    /// ahead with no output.
    /// </summary>
    public static (double X, double Z, double Scale) Place(double left, double right, int speakers, double tightness)
    {
        // Negative levels count as silence.
        left = Math.Max(0, left);
        right = Math.Max(0, right);
        double total = Math.Sqrt(left * left + right * right);
        if (total <= 0) return (0, -1, 0);

        double l = Math.Pow(left / total, 1 / (2 * tightness));
        double r = Math.Pow(right / total, 1 / (2 * tightness));
        double angle = Math.Atan2(Math.Sqrt(2) * r - l, l);
        // With tightness 0.5 and equal levels 1 and 1: l = r = 0.7071 and angle = π/8, so
        // direction = 0, straight ahead at (0, −1).
        double direction = 2 * angle - Math.PI / 4;

        double x = Math.Sin(direction), z = -Math.Cos(direction);
        // Seven entries cover the largest plan.
        Span<double> gains = stackalloc double[7];
        Spread(x, z, speakers, tightness, gains);

        // The level is restored against what the front pair receives.
        double opposite = Math.Sqrt(gains[0] * gains[0] + gains[1] * gains[1]);
        // The scale is zero when the front pair receives nothing.
        double scale = opposite > 0 ? total / opposite : 0;
        return (x, z, scale);
    }

    /// <summary>
    /// Spreading over a speaker plan: each speaker's share is its closeness to the direction,
    /// <c>(1 + v̂·Vᵢ)</c> raised to the tightness and divided by how much the plan overlaps it;
    /// the shares are then scaled together to unit power.
    /// </summary>
    public static void Spread(double x, double z, int speakers, double tightness, Span<double> gains)
    {
        double sum = 0;
        for (int i = 0; i < speakers; i++)
        {
            double denominator = 0;
            for (int j = 0; j < speakers; j++)
                denominator += 0.5 * (1 + Directions[i].X * Directions[j].X + Directions[i].Z * Directions[j].Z);
            double closeness = Directions[i].X * x + Directions[i].Z * z;
            // Clamped at zero so rounding never hands Pow a negative base, which gives NaN for a
            // fractional exponent.
            double gain = 0.5 * Math.Pow(Math.Max(0, 1 + closeness), tightness) / denominator;
            gains[i] = gain;
            sum += gain * gain;
        }
        // All-zero shares stay zero rather than dividing by zero.
        double scale = sum > 0 ? 1 / Math.Sqrt(sum) : 0;
        for (int n = 0; n < speakers; n++) gains[n] *= scale;
    }

    // Speaker directions: front pair, centre, rear pair, side pair.
    private static readonly (double X, double Z)[] Directions =
    [
        (-Math.Sqrt(.5), -Math.Sqrt(.5)), (Math.Sqrt(.5), -Math.Sqrt(.5)), (0, -1),
        (-Math.Sqrt(.5), Math.Sqrt(.5)), (Math.Sqrt(.5), Math.Sqrt(.5)),
        (-1, 0), (1, 0)
    ];
}
