using System;

namespace Pelbenia.Core.Formats.Textures;

/// <summary>Steps an animation's frames: the index after each interval, wrapping once every frame
/// has been shown.</summary>
public sealed class TextureCycle(int frames, float fps)
{
    /// <summary>The animation's frames.</summary>
    public int Frames { get; } = Math.Max(1, frames);

    /// <summary>The animation's rate in frames a second.</summary>
    public float Fps { get; } = fps;

    /// <summary>The frame being shown.</summary>
    public int Frame { get; private set; }

    /// <summary>Steps once elapsed time passes an interval, dropping whatever is left over, and
    /// reports whether the frame changed.</summary>
    public bool Advance(float dt)
    {
        // A zero or negative rate, or a single frame, never advances.
        if (Fps <= 0 || Frames <= 1)
            return false;
        _accumulator += dt;
        // The interval must be strictly passed; at 10 fps, 0.1 seconds exactly doesn't step.
        if (_accumulator <= 1f / Fps)
            return false;
        // Leftover time is dropped, so one large dt advances only one frame.
        _accumulator = 0;
        Frame = (Frame + 1) % Frames;
        return true;
    }

    private float _accumulator;
}
