/*
 * Eases Current toward Target in steps of (Target minus the value where the ramp began) times dt,
 * so any change finishes after about one second of updates, whatever its size; dt is clamped to
 * 0–0.1.
 */
using System;
namespace Pelbenia.Core.Audio
{
    public sealed class AmbientScaleRamp
    {
        public const float MaxStep = 0.1f;
        public float Target { get; set; } = 1;
        public float Current { get; private set; } = 1;
        float _start = 1, _previousTarget = 1;
        public float Update(float dt)
        {
            dt = Math.Clamp(dt, 0, MaxStep);
            // A new target restarts the ramp from the current value, so a change midway still
            // covers the rest in one second.
            if (Target != _previousTarget)
                _start = Current;
            _previousTarget = Target;
            if (Target != Current)
            {
                var f = Current + (Target - _start) * dt;
                Current = Target > Current ? MathF.Min(f, Target) : MathF.Max(f, Target);
            }
            else
                _start = Current;
            return Current;
        }
    }
}
