using System.Numerics;
using Pelbenia.Core.Formats.Mdl;

namespace Pelbenia.Core.Animation;

/// <summary>
/// A spring on a danglymesh's mesh vertices, pulling each one back toward its rest position.
/// </summary>
public sealed class DanglySimulation
{
    /// <summary>
    /// Rest positions stored on the dangly take precedence; the mesh's own positions stand in only
    /// when none were stored.
    /// </summary>
    public DanglySimulation(MdlDangly dangly, Vector3[] meshPositions)
        : this(dangly.RestPositions ?? meshPositions, dangly.Constraints, dangly.Displacement, dangly.Tightness, dangly.Period) { }

    public DanglySimulation(Vector3[] rest, float[] constraints,
        float displacement, float tightness, float period) {
        _rest = rest;
        _constraints = constraints;
        _displacement = displacement;
        _tightness = tightness;
        _period = period;
        Positions = (Vector3[])rest.Clone();
        _velocities = new Vector3[rest.Length];

        // Two passes: the first counts the non-zero constraints so the moving-vertex arrays are
        // sized exactly, and only vertices covered by both arrays are counted.
        int count = 0;
        for (var i = 0; i < rest.Length && i < constraints.Length; i++)
            count += constraints[i] != 0f ? 1 : 0;

        _moving = new int[count];
        _movingConstraints = new float[count];
        _movingLimits = new float[count];
        int slot = 0;
        for (var i = 0; i < rest.Length && i < constraints.Length; i++) {
            var weight = constraints[i];
            if (weight == 0f)
                continue;
            _moving[slot] = i;
            _movingConstraints[slot] = weight;
            // The travel limit shrinks as the constraint grows: with displacement 2, a weight of
            // 51 allows (1 - 0.2) * 2 = 1.6 and a weight of 255 allows 0.
            _movingLimits[slot] = (1f - weight / 255f) * displacement;
            slot++;
        }
    }

    /// <summary>
    /// A jump beyond this is treated as a teleport, which also settles the mesh outright.
    /// </summary>
    public const float TeleportDistance = 5f;

    /// <summary>
    /// Scale of the wind displacement once it has been rotated into the mesh's frame.
    /// </summary>
    public const float WindScale = 20f;

    /// <see cref="Update"/>
    public const float SpringScale = 0.5f, DampingScale = 1.5f;

    /// <summary>
    /// A vertex whose offset from its anchor passes this is put back at the anchor.
    /// </summary>
    public const float ResetLimit = 1e10f;

    private readonly Vector3[] _rest;
    private readonly float[] _constraints;
    private readonly Vector3[] _velocities;
    private readonly float _displacement;
    private readonly float _tightness;
    private readonly float _period;

    private Vector3 _previousPosition;
    private Quaternion _previousOrientation = Quaternion.Identity;
    private bool _hasReference;

    private readonly int[] _moving;
    private readonly float[] _movingConstraints;
    private readonly float[] _movingLimits;

    /// <summary>
    /// A resting mass, set from a step that produced no motion.
    /// </summary>
    public bool Settled { get; private set; } = true;

    public Vector3[] Positions { get; }
    public ReadOnlySpan<Vector3> Velocities => _velocities;
    public ReadOnlySpan<Vector3> Rest => _rest;
    public Vector3 PreviousPosition => _previousPosition;

    public Quaternion PreviousOrientation => _previousOrientation;

    /// <summary>
    /// Back at rest with the anchors where they now are.
    /// </summary>
    public void Snap(Vector3 position, Quaternion orientation) {
        Array.Copy(_rest, Positions, _rest.Length);
        // Positions go back to rest but velocities are kept, so the mesh only counts as settled
        // when every velocity is already zero.
        Settled = IsStill();
        _previousPosition = position;
        _previousOrientation = orientation;
        _hasReference = true;
    }

    /// <summary>
    /// One step of the simulation. <paramref name="position"/> and <paramref name="orientation"/>
    /// are the node's own world transform; <paramref name="wind"/> is the source's displacement for this
    /// step.
    /// </summary>
    public bool Update(float dt, Vector3 position,
        Quaternion orientation, Vector3 wind) {
        // A jump past the teleport distance snaps the mesh to rest instead of swinging it; the
        // result reports motion only when the mesh was not already settled and at rest.
        if (Vector3.Distance(position, _previousPosition) > TeleportDistance) {
            var moved = !(Settled || PositionsAtRest());
            Snap(position, orientation);
            return moved;
        }

        // When no transform has been seen yet, this step takes the current one as its reference
        // and adds no motion.
        if (!_hasReference) {
            _previousPosition = position;
            _previousOrientation = orientation;
            _hasReference = true;
        }

        var moves = position != _previousPosition || orientation != _previousOrientation;

        // Early out: a settled mesh with no movement and no wind does no work, and false tells the
        // caller nothing changed.
        if (Settled && !moves && wind == Vector3.Zero)
            return false;

        var invOrientation = Quaternion.Conjugate(orientation);

        // The wind vector is rotated into the mesh's frame first.
        var inject = Vector3.Transform(wind, invOrientation) * WindScale;

        Quaternion rotation;
        Vector3 origin;
        if (moves) {
            // Moving the vertices by the node's motion re-expresses them in the new frame, so the
            // mesh lags behind the node rather than travelling rigidly with it.
            rotation = Quaternion.Normalize(invOrientation * _previousOrientation);
            origin = Vector3.Transform(_previousPosition - position,
                Quaternion.Conjugate(_previousOrientation));
        }
        else {
            rotation = Quaternion.Identity;
            origin = Vector3.Zero;
        }

        // Both coefficients are linear in dt, which is why the stepper always passes the fixed
        // step time.
        var springK = _tightness * SpringScale * dt;
        var damping = _period * DampingScale * dt;

        // Settled unless a moving vertex says otherwise; vertices with constraint 0 never take part.
        var positions = Positions;
        var settledNow = true;
        var velocities = _velocities;
        var rest = _rest;

        for (var i = 0; i < _moving.Length; i++) {
            var vertex = _moving[i];
            var weight = _movingConstraints[i];
            var anchor = rest[vertex];
            var local = positions[vertex];
            var old = velocities[vertex];
            if (moves) {
                local = Vector3.Transform(local + origin, rotation);
                old = Vector3.Transform(old, rotation);
            }

            // The spring strength scales with the raw constraint (0 to 255), so heavily
            // constrained vertices are pulled back harder.
            var k = springK * weight;
            var velocity = new Vector3(
                old.X + (k * (anchor.X - local.X) - damping * old.X),
                old.Y + (k * (anchor.Y - local.Y) - damping * old.Y),
                old.Z + (k * (anchor.Z - local.Z) - damping * old.Z));
            velocities[vertex] = velocity;

            var limit = _movingLimits[i];
            var newX = local.X + dt * velocity.X + limit * inject.X - anchor.X;
            var newY = local.Y + dt * velocity.Y + limit * inject.Y - anchor.Y;
            var newZ = local.Z + dt * velocity.Z + limit * inject.Z - anchor.Z;

            // A vertex whose offset has run away is put back on its anchor, but it keeps its
            // velocity and can still keep the mesh unsettled.
            if (newX < -ResetLimit || newX > ResetLimit || newY < -ResetLimit || newY > ResetLimit ||
                newZ < -ResetLimit || newZ > ResetLimit) {
                positions[vertex] = anchor;
                if (settledNow && (velocity.X != 0f || velocity.Y != 0f || velocity.Z != 0f))
                    settledNow = false;
                continue;
            }

            // The offset is clamped per axis, so each vertex stays within its limit of its anchor
            // on every axis.
            var nx = anchor.X + Clamp(newX, limit);
            var ny = anchor.Y + Clamp(newY, limit);
            var nz = anchor.Z + Clamp(newZ, limit);
            positions[vertex] = new Vector3(nx, ny, nz);

            if (settledNow && (nx != anchor.X || ny != anchor.Y || nz != anchor.Z ||
                velocity.X != 0f || velocity.Y != 0f || velocity.Z != 0f)) {
                settledNow = false;
            }
        }

        Settled = settledNow;
        _previousPosition = position;
        _previousOrientation = orientation;
        return true;
    }

    private bool PositionsAtRest() {
        for (var i = 0; i < _rest.Length; i++)
            if (Positions[i] != _rest[i])
                return false;
        return true;
    }

    private bool IsStill() {
        for (var i = 0; i < _velocities.Length; i++)
            if (_velocities[i] != Vector3.Zero)
                return false;
        return true;
    }

    /// <summary>
    /// Clamps to [-limit, limit]; a limit of 0 pins the vertex to its anchor.
    /// </summary>
    private static float Clamp(float value, float limit) =>
        value < -limit ? -limit : value <= limit ? value : limit;
}
