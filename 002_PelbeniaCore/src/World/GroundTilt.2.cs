using System.Globalization;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>The standing ground tilt: the creature's up follows the walkmesh normal.</summary>
/// <remarks>
/// The standing quaternion reads `up = walkmesh normal` at the drawn position (Z-up model).
/// </remarks>
public static class GroundTilt
{
    /// <summary>The living lower bound, in degrees of normal elevation: 90 is flat ground,
    /// 0 is a wall. A normal at or below this reads as level ground rather than tilting
    /// the creature against the incline.</summary>
    public const float LivingMinElevation = 40f;

    /// <summary>The lower bound of the elevation window a dead creature's normal must fall in.</summary>
    public const float DeadMinElevation = 65f;

    /// <summary>The upper bound of the elevation window a dead creature's normal must fall in;
    /// a flatter floor leaves the body lying level.</summary>
    public const float DeadMaxElevation = 80f;

    /// <summary>The dead-body case the tilt-up gate is asked about: dead, already in the
    /// corpse ring, or an empty-hp party member.</summary>
    public static bool DeadCase(GameWorld world, CreatureObject creature)
    {
        // A party member with hit points below 1 counts as dead for tilting even if IsDead is
        // still false.
        return creature.IsDead
               || world.CorpseRing.Contains(creature)
               || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature));
    }

    /// <summary>The floor-sample gate: the dead-body case, or the GroundTilts setting
    /// (which toggles the walking case only).</summary>
    public static bool Samples(bool deadCase, bool groundTilts) => deadCase || groundTilts;

    /// <summary>The elevation, in degrees, of <paramref name="normal"/> above the horizontal plane
    /// (Z-up): 90 for a flat floor, lower for a steeper slope.</summary>
    public static float Elevation(Vector3 normal) => MathF.Atan2(normal.Z, MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y))
                                                     * (180f / MathF.PI);

    /// <summary>The up vector the tilt records: the sampled normal while its elevation is
    /// meaningful, +Z otherwise. A living creature needs an elevation past
    /// <see cref="LivingMinElevation"/>; a dead creature takes the
    /// <see cref="DeadMinElevation"/>..<see cref="DeadMaxElevation"/> window.</summary>
    public static Vector3 Up(Vector3 normal, bool deadCase)
    {
        float elevation = Elevation(normal);
        // Dead bodies use a closed window, so 65 and 80 both tilt, while living creatures need
        // strictly more than 40; a flat 90 degree floor gives +Z either way.
        bool meaningful = deadCase
                              ? elevation >= DeadMinElevation && elevation <= DeadMaxElevation
                              : elevation > LivingMinElevation;
        // Any normal outside the window becomes +Z, which Target turns into identity.
        return meaningful ? normal : Vector3.UnitZ;
    }

    /// <summary>The tilt for <paramref name="up"/> (minimum arc from +Z): the rotation about
    /// the axis perpendicular to both +Z and up by the angle between them, so the model's
    /// z maps onto up. The degenerate case -- parallel or opposite vectors -- falls back
    /// to identity.</summary>
    public static Quaternion Target(Vector3 up)
    {
        // Axis is +Z crossed with up, so it lies in the XY plane; its length is the horizontal
        // part of up, which is zero only for a straight-up or straight-down normal.
        Vector3 axis = new(-up.Y, up.X, 0f);
        float length = axis.Length();

        // A near-zero axis cannot be normalized, so both +Z and -Z fall back to identity rather
        // than dividing by zero.
        if (length < 1e-7f)
        {
            return Quaternion.Identity;
        }

        // The tilt angle is 90 minus the elevation: a normal at 70 degrees leans the model 20
        // degrees, about 0.349 radians.
        float radians = (90f - Elevation(up)) * (MathF.PI / 180f);

        return Quaternion.CreateFromAxisAngle(axis / length, radians);
    }

    /// <summary>The world orientation the tilt yields around <paramref name="facing"/>: the
    /// lean rides the heading, so facing rotates within the tilted frame the same way it
    /// did when the frame was the horizontal plane.</summary>
    public static Quaternion Orientation(Quaternion tilt, float facing)
    {
        // The tilt is applied after the heading turn about +Z, so facing changes spin the creature
        // inside the leaned frame instead of swinging the lean around.
        return tilt * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, facing);
    }
}

/// <summary>The shown ground tilt and its half-step swap bookkeeping, per creature.</summary>
/// <remarks>
/// A new target swaps in halfway between the previous target and the new one, holds
/// there for <see cref="HalfStepHold"/>, and then lands on the full target.
/// </remarks>
public sealed class GroundTiltState
{
    /// <summary>The time, in seconds, a freshly swapped-in half-step is shown before the
    /// full target lands.</summary>
    public const float HalfStepHold = 1f / 30f;

    private const float HoldSlack = 0.001f;

    /// <summary>The last committed target, which a detected target change swaps against.
    /// Initially identity.</summary>
    private Quaternion _previousTarget = Quaternion.Identity;

    private float _hold;
    private Quaternion _shown = Quaternion.Identity;

    /// <summary>The last sample memo: consecutive reads at the same position and walkmesh
    /// resolve one floor sample. The initial NaN position never matches, so the first
    /// read always samples.</summary>
    private Vector3 _sampledAt = new(float.NaN);
    private Pelbenia.Core.Formats.Walkmesh.AreaWalkmesh? _sampledMesh;
    private Vector3 _normal = Vector3.UnitZ;

    /// <summary>What the creature's standing rotation carries: with no pending hold it is the
    /// full target; during the hold it is halfway between the new target and the previous one.</summary>
    public Quaternion Shown => _shown;

    /// <summary>The committed target; <see cref="Shown"/> is the half-step presentation of it.</summary>
    public Quaternion Target => _previousTarget;

    /// <summary>Advances the standing tilt to the current frame: reads the floor normal at
    /// <paramref name="position"/> on the walkmesh, takes the target from the living/dead
    /// thresholds, and half-steps it in.</summary>
    public Quaternion Update(GameWorld world, CreatureObject creature, Vector3 position, float dt)
    {
        bool deadCase = GroundTilt.DeadCase(world, creature);

        // The walkmesh is sampled only when the gate allows it and a walkmesh exists; otherwise
        // the creature stands upright.
        Vector3 up = GroundTilt.Samples(deadCase, creature.Presentation.GroundTilts) && world.Walkmesh is { } walkmesh
                             ? GroundTilt.Up(SampleNormal(walkmesh, position), deadCase)
                             : Vector3.UnitZ;
        Quaternion target = GroundTilt.Target(up);

        // The trace fires only on a target change, so a creature resting on one slope logs once
        // and not every frame.
        if (world.Trace && target != _previousTarget)
        {
            world.Log(string.Create(CultureInfo.InvariantCulture,
                $"[trace] tilt: {creature} up ({up.X:0.000}, {up.Y:0.000}, {up.Z:0.000}) {90f - GroundTilt.Elevation(up):0.0} deg{(deadCase ? " (dead)" : "")} at ({position.X:0.00}, {position.Y:0.00}, {position.Z:0.00})"));
        }

        return Advance(target, dt);
    }

    /// <summary>Half-step presentation alone: a fresh target swaps in halfway, holding for
    /// <see cref="HalfStepHold"/> before landing. Split out of <see cref="Update"/>'s floor
    /// sampling so it can be driven without a walkmesh.</summary>
    public Quaternion Advance(Quaternion target, float dt)
    {
        if (target != _previousTarget)
        {
            // Slerp at 0.5 shows the midpoint between the new and previous target; this happens
            // before the previous target is overwritten, which the midpoint needs.
            _shown = Quaternion.Slerp(target, _previousTarget, 0.5f);
            _previousTarget = target;
            _hold = HalfStepHold;
            // The swap frame returns at once without spending dt, so the half-step always shows
            // for at least one full frame.
            return _shown;
        }

        if (_hold > 0f)
        {
            _hold -= dt;
            // HoldSlack treats a leftover under a millisecond as finished, so float drift from
            // 1/30 minus frame times does not cost an extra frame of half-step.
            if (_hold > HoldSlack)
            {
                return _shown;
            }

            _hold = 0f;
        }

        // A new target arriving during a hold restarts the half-step against the last committed
        // target rather than against the shown midpoint.
        _shown = target;
        return _shown;
    }

    private Vector3 SampleNormal(Pelbenia.Core.Formats.Walkmesh.AreaWalkmesh walkmesh, Vector3 position)
    {
        // The cache key includes walkmesh identity, so swapping area meshes at an unchanged
        // position still takes a fresh sample.
        if (position != _sampledAt || !ReferenceEquals(walkmesh, _sampledMesh))
        {
            _sampledAt = position;
            _sampledMesh = walkmesh;
            _normal = walkmesh.GroundNormalAt(position);
        }

        return _normal;
    }
}
