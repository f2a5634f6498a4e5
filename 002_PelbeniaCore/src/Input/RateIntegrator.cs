using System;

namespace Pelbenia.Core.Input;

/// <summary>
/// Integrates a stick-driven rate numerically, frame by frame.
/// </summary>
public static class RateIntegrator
{
    /// <summary>
    /// Advances the velocity one frame towards the stick's target and returns the distance
    /// travelled: the exact integral of the approach over the frame, so it never overshoots
    /// no matter how long a frame takes.
    /// </summary>
    /// <remarks>
    /// A thumbstick is a desired velocity that arrives through acceleration, not a position
    /// offset: the camera eases into the stick and, on release, coasts to a stop. A full stick
    /// reaches <paramref name="rate"/>; the approach is exponential, so it cannot pass the target.
    /// </remarks>
    public static float Step(ref float velocity, float input, float rate, float acceleration, float deceleration, float dt)
    {
        // A zero or negative frame or rate moves nothing and leaves the velocity untouched, and a
        // NaN also fails these tests.
        if (!(dt > 0f) || !(rate > 0f))
        {
            return 0f;
        }

        // Any nonzero input, even a small one, uses the acceleration constant, and only a released
        // stick decelerates.
        var constant = input != 0f ? acceleration : deceleration;
        // Half a stick aims for half the rate, for example 0.5 x 200 = 100 per second.
        var target = input != 0f ? rate * input : 0f;

        // A time constant of zero is "no smoothing": snap straight to the target.
        var lambda = constant / rate;
        if (!(lambda > 0f))
        {
            velocity = target;
            return velocity * dt;
        }

        // v(t) tends to the target exponentially at rate λ per second. The integral over the
        // step is exact, and the gap always shrinks by the same factor.
        var decay = MathF.Exp(-lambda * dt);
        // With λ = 2.5, dt = 0.1 and a start at rest towards 100: decay is about 0.779, the
        // distance about 10 - 100 x 0.221 / 2.5 = 1.15, and the velocity becomes about 22.1.
        var distance = target * dt + (velocity - target) * (1f - decay) / lambda;
        velocity = target + (velocity - target) * decay;

        // The exponential never reaches zero on its own, so a coasting velocity below 0.01 is
        // stopped outright.
        if (input == 0f && MathF.Abs(velocity) < 0.01f)
        {
            velocity = 0f;
        }

        return distance;
    }
}
