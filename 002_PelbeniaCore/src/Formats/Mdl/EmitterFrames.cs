namespace Pelbenia.Core.Formats.Mdl;

// Animated particles: the start frame is drawn once at spawn, then advanced by elapsed time each
// step, wrapping at the end frame when looping.

public static class EmitterFrames
{
    /// <summary>Where a particle starts: <c>frameStart</c>, or a random frame in
    /// <c>frameStart..frameEnd</c> when the random start flag is set.</summary>
    public static int Start(float frameStart, float frameEnd, uint flags, int rand)
    {
        // Truncates toward zero, so a fractional start frame of 2.7 begins on frame 2.
        int frame = (int)frameStart;
        if ((flags & 32u) != 0)
        {
            // The span is inclusive, so 4..7 gives 4 frames; Abs lets a reversed range such as
            // 7..4 draw over the same count.
            int length = Math.Abs((int)(frameEnd - frameStart)) + 1;
            // A length of 0 would make the modulo divide by zero, so the plain start frame is
            // kept.
            if (length != 0)
                frame = (int)(rand % length + Math.Min(frameStart, frameEnd));
        }

        return frame;
    }

    /// <summary>One step of animation: advance <paramref name="frame"/> when at least one frame's
    /// worth of time has elapsed, wrapping between <paramref name="frameStart"/> and
    /// <paramref name="frameEnd"/> when looping, otherwise holding at the end frame.
    /// Each caller supplies its own clock.</summary>
    public static void Step(ref int frame, ref float frameTime, ref float lastStepAge, ref float age,
        float life, float fps, float frameStart, float frameEnd, uint flags, int rand)
    {
        // With no rate or a single-frame range there is nothing to advance, and 1/fps below would
        // be infinite.
        if (fps <= 0f || frameStart == frameEnd)
        {
            return;
        }

        float frameLength = 1f / fps;
        bool loop = (flags & 32u) != 0;
        // Looping measures from the last step's age, while holding measures from the frame's own
        // clock.
        float gap = age - (loop ? lastStepAge : frameTime);
        if (gap < frameLength)
        {
            return;
        }

        if ((flags & 4096u) != 0)
        {
            // Random-speed mode ignores elapsed frames and jumps anywhere in the range, counted
            // from 0 and not from frameStart.
            frame = rand % (Math.Abs((int)MathF.Round(frameEnd - frameStart)) + 1);
        }
        else
        {
            int lastFrame = (int)MathF.Round(frameStart);
            int maximumFrame = (int)MathF.Round(frameEnd);
            // Whole frames only. A gap of 2.5 frame lengths advances by 2, and the rest carries to
            // the next step.
            int frames = (int)MathF.Round(MathF.Floor(gap / frameLength));
            bool forward = frameStart <= frameEnd;
            frame += forward ? frames : -frames;
            if (loop)
            {
                // Only the whole frames are added, so any leftover fraction of a frame is not
                // lost.
                frameTime += frames * frameLength;
                if (forward)
                {
                    // Subtracting the inclusive length wraps back into range; with start 0 and end
                    // 3, frame 5 becomes 1.
                    while (frame > maximumFrame)
                        frame -= maximumFrame - lastFrame + 1;
                }
                else
                {
                    while (frame < maximumFrame)
                        frame += lastFrame - maximumFrame + 1;
                }
            }
            else
            {
                if (forward && frame > maximumFrame)
                    frame = maximumFrame;
                else if (!forward && frame < maximumFrame)
                    frame = maximumFrame;
                // The clock is rebuilt from the clamped frame so a held end frame keeps the gap
                // check consistent.
                frameTime = frame * frameLength;
            }
        }

        // A negative life restarts both clocks after each step.
        if (life < 0f)
        {
            lastStepAge = 0f;
            age = 0f;
        }
        else
        {
            lastStepAge = age;
        }
    }

    /// <summary>Advance over the ticks since the emitter's last update. Before each tick the
    /// particle's age is rewound to where it was at that tick.</summary>
    public static void StepTicks(int ticks, float sinceLastTick, ref int frame, ref float frameTime,
        ref float lastStepAge, ref float age, float life, float fps, float frameStart, float frameEnd,
        uint flags, Random random)
    {
        if (ticks <= 0 || fps <= 0f || frameStart == frameEnd)
        {
            return;
        }

        bool randomSpeed = (flags & 4096u) != 0;
        for (int tick = 1; tick <= ticks; tick++)
        {
            // Time still to come after this tick, assuming ticks 1/30 s apart. With 3 ticks and
            // 0.01 s since the last one, tick 1 carries 0.01 + 2/30.
            float carried = sinceLastTick + (ticks - tick) * (1f / 30f);
            float tickAge = age - carried;
            // The particle was not yet born at this tick. The small tolerance absorbs float error
            // near zero.
            if (tickAge < -1e-6f)
            {
                continue;
            }

            tickAge = Math.Max(tickAge, 0f);
            float tickClock = tickAge;
            int rand = randomSpeed && random != null ? random.Next(EmitterMotion.RandMax + 1) : 0;
            Step(ref frame, ref frameTime, ref lastStepAge, ref tickClock, life, fps, frameStart, frameEnd, flags, rand);
            // Step only writes the clock when it resets a negative life; the reset is moved back
            // onto the real age with the carried time added.
            if (tickClock != tickAge)
            {
                age = tickClock + carried;
            }
        }
    }

    /// <summary>UV origin of frame <paramref name="frame"/> in a <c>xGrid</c>×<c>yGrid</c> spritesheet.</summary>
    public static (float X, float Y) Cell(int frame, int xGrid, int yGrid)
    {
        // Frames run row by row along X. An xGrid of 0 would divide by zero.
        int y = frame / xGrid;
        float x = (float)(frame - y * xGrid) / xGrid;
        // V counts from the bottom, so row 0 sits at the top of the sheet: with yGrid 4, row 0 has
        // V 0.75.
        float v = 1f - (float)(y + 1) / yGrid;
        // Only the fraction is kept, so a frame past the last cell wraps back onto the sheet.
        return (x - MathF.Floor(x), v - MathF.Floor(v));
    }
}
