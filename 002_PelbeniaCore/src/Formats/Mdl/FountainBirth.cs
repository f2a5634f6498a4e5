using System;

namespace Pelbenia.Core.Formats.Mdl;

/// <summary>
/// Time-paced spawning on 30 Hz callbacks: a pass fires every
/// ceil(30 / rate) callbacks and emits the particles owed for them.
/// </summary>
public struct FountainBirth
{
    private double _clock;
    private int _frames;

    /// <summary>
    /// Drops the accumulated time and frames.
    /// </summary>
    public void Reset()
    {
        _clock = 0;
        _frames = 0;
    }

    /// <summary>The clock time not yet turned into ticks.</summary>
    public readonly double Remainder => _clock;

    /// <summary>
    /// Advances one update grant and returns the particles owed.
    /// </summary>
    public int Advance(float dt, float birthRate, int randomRate, Random random)
    {
        if (birthRate <= 0f)
            return 0;

        int ticks = EmitterClock.Ticks(ref _clock, dt);
        if (ticks == 0)
            return 0;

        // Rate 10 per second fires every 3 callbacks.
        int needed = EmitterClock.FramesToReach(1f / birthRate);
        int burst = 0;
        for (int i = 0; i < ticks; i++)
            if (++_frames >= needed)
            {
                // Each pass varies the rate by a whole number below randomRate,
                // up or down, chosen afresh at every fire.
                float rate = birthRate;
                if (randomRate > 0 && random != null)
                    rate = Math.Max(0f, rate + (random.Next(2) == 0 ? 1 : -1) * random.Next(randomRate));
                // The frames counted since the last fire size the burst, before they are reset.
                burst += EmitterClock.BurstCount(rate, _frames);
                _frames = 0;
            }

        return burst;
    }
}
