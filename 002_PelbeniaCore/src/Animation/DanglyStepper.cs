using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// Runs <see cref="DanglySimulation.Update"/> at the original frame grid rather than our own.
/// </summary>
/// <remarks>
/// Every one of the bound coefficients is linear in the step (<see cref="DanglySimulation.Update"/>), so
/// stepping at a different rate changes how the mesh moves; a fixed step keeps it the same at any frame rate.
/// </remarks>
public sealed class DanglyStepper
{
    /// <summary>
    /// Our own clock's step, so a fixed-dt caller advances exactly this far per <see cref="Advance"/>.
    /// </summary>
    public const float StepTime = 1f / 30f;

    /// <summary>
    /// The most steps one frame will be spent on. Longer than this and the motion is going to be shaped by
    /// the game running below full rate however it is done.
    /// </summary>
    public const int MaxSteps = 3;

    private double _clock;
    private bool _started;
    private Vector3 _framePosition;
    private Quaternion _frameOrientation = Quaternion.Identity;

    /// <summary>
    /// Steps the last <see cref="Advance"/> ran. Zero on every frame the clock did not reach.
    /// </summary>
    public int LastSteps { get; private set; }

    /// <summary>
    /// Time on the clock not yet taken as a step. Held so a resumed playback continues on the grid.
    /// </summary>
    public double Remainder => _clock;

    /// <summary>
    /// Runs <paramref name="simulation"/> to the game clock's step or steps and where its node actually is.
    /// </summary>
    /// <remarks>
    /// The node is interpolated between the two ends of the frame rather than taken at its final transform.
    /// </remarks>
    public bool Advance(DanglySimulation simulation, float dt,
        Vector3 position, Quaternion orientation, WindField? wind)
    {
        // On the first call the frame's start is the current transform, so nothing is interpolated
        // from the origin.
        if (!_started) {
            _started = true;
            _framePosition = position;
            _frameOrientation = orientation;
        }

        var settled = false;
        // This repeats the simulation's own teleport test against the frame start, so the
        // interpolated steps that follow never span the jump.
        if (Vector3.Distance(position, _framePosition) > DanglySimulation.TeleportDistance) {
            settled = !simulation.Settled;
            simulation.Snap(position, orientation);
            _framePosition = position;
            _frameOrientation = orientation;
        }

        LastSteps = 0;
        // A zero or negative dt runs no steps and leaves the clock untouched.
        if (dt <= 0f)
            return settled;

        var clockBefore = _clock;
        var steps = Formats.Mdl.EmitterClock.Ticks(ref _clock, dt);

        // Accumulated before the cap is known, so a frame held to three steps for its length still hands
        // over the whole sustained run it covered when it does next reach one.
        if (wind is not null && !wind.IsCalm)
            _pendingSources += wind.SourcesAt(position);

        // Past the cap, the steps are spread evenly over the frame instead of following grid
        // times, and the clock time beyond them is dropped.
        var over = steps > MaxSteps;
        if (over)
            steps = MaxSteps;
        LastSteps = steps;

        for (var n = 0; n < steps; n++) {
            // The parameter on the node's own path at this grid time.
            var f = over
                ? (n + 1f) / steps
                : Math.Clamp((float)(((n + 1) / 30d - clockBefore) / dt),
                    0f, 1f);

            var at = position == _framePosition || f >= 1f
                ? position
                : Vector3.Lerp(_framePosition, position, f);
            var orient = orientation == _frameOrientation || f >= 1f
                ? orientation
                : Quaternion.Normalize(Quaternion.Slerp(_frameOrientation, orientation, f));

            var displacement = Vector3.Zero;
            if (wind is not null) {
                // The share of what accumulated since the last step, which is the mean over the span
                // between them rather than the value at this instant.
                var share = _pendingSources / (steps - n);
                _pendingSources -= share;
                displacement = wind.Displacement(at, StepTime, share);
            }

            settled |= simulation.Update(StepTime, at, orient, displacement);
        }

        // The end of this frame becomes the start of the next frame's interpolation.
        _framePosition = position;
        _frameOrientation = orientation;
        return settled;
    }

    /// <summary>
    /// Wind-source centres accumulated since the last step that went ahead, handed out in shares over the
    /// steps that follow.
    /// </summary>
    private Vector3 _pendingSources;
}
