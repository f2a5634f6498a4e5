using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

/// <summary>
/// The ground-tilt presentation, movement.md Area 2, <c>FUN_00512R30</c>: the drawn creature leans to the ground
/// beneath it when the ground tilts away from the vertical beyond a threshold, and the lean is a quaternion slerp
/// toward the upright-toward-ground direction applied to the pose composition and to the transform of every emitter
/// riding the body (<see cref="NodeAttachments.SetEmitterWorldTransform"/> passes the tilt).  The ground sample rides
/// <c>ThisStandAtPoint</c>, the point query <c>FUN_00418J40</c> already issues each frame; the tilt itself is
/// presentation, not the dynamics the rule names out (movement.md Area 3 solid walls and slopes).
/// </summary>
public static class GroundTilt
{
    /// <summary>The slope the living lean rides above, <c>local_38 &gt; 40.000000</c>.</summary>
    public const float LivingMinElevation = 40;

    /// <summary>The corpse lean's lower and upper bounds, <c>local_74 &lt;= 65.000000</c> and <c>local_7c &lt; 80.000000</c>.</summary>
    public const float DeadMinElevation = 65;

    /// <summary>See <see cref="DeadMinElevation"/>.</summary>
    public const float DeadMaxElevation = 80;

    /// <summary>
    /// The dead-case disjunction, <c>FUN_00418J40</c>'s O_1C8_0: dead, or on the field's corpse ring (the O_1A8 list
    /// of corpses that fell under player control, <c>CreatureObject_QueueCorpse</c>, movement.md 3b), or a party
    /// member with no hit points left (TAG disjunct 5).  A fourth disjunct reads two flags on bindings this code
    /// does not model (the field's blood bookkeeping and a creature flag ~46 menu) and is not carried.
    /// </summary>
    public static bool DeadCase(GameWorld world, CreatureObject creature) =>
        creature.IsDead
        || world.CorpseRing.Contains(creature)
        || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature));

    /// <summary>
    /// Whether this creature's ground is sampled at all: the lean's presence disjunction, O_1C8_0 | O_1CC.  The
    /// dead case takes the lean regardless of the graphics-options bit O_1CC (local_34), so a corpse keeps its lean
    /// with the option off; the lean capability bit 0x800000 still gates what the pose can then do with a tilt.
    /// </summary>
    public static bool Samples(bool deadCase, bool groundTilts) => deadCase | groundTilts;

    /// <summary>The walkmesh's elevation above the horizontal, degrees, <c>DAT_007ac1c8 - FUN_005c4720</c>.</summary>
    public static float Elevation(Vector3 normal) =>
        MathF.Atan2(normal.Z, MathF.Sqrt(normal.X * normal.X + normal.Y * normal.Y)) * (180f / MathF.PI);

    /// <summary>
    /// The ground direction the lean rides on: the surface normal when its elevation lies in the band (above 40
    /// degrees for the living, 65 to 80 degrees for the dead case), else the vertical, so a surface outside the band
    /// leaves the creature upright.  The band edges are a boolean hinge on the elevation: with the creature standing
    /// exactly on such an edge the lean switches on and off, the one corner the engine does not smooth.
    /// </summary>
    public static Vector3 Up(Vector3 normal, bool deadCase)
    {
        // Elevation is the normal's angle above the horizontal plane, so flat ground gives 90
        // degrees and a wall gives about 0. A normal of (0.5, 0, 0.866) gives 60 degrees.
        float elevation = Elevation(normal);
        // The dead band is inclusive at both ends, while the living test is strictly above 40. A
        // living creature leans on any surface tilted less than 50 degrees from level. A corpse
        // leans only when the tilt is between 10 and 25 degrees.
        return deadCase
            ? elevation >= DeadMinElevation && elevation <= DeadMaxElevation ? normal : Vector3.UnitZ
            : elevation > LivingMinElevation ? normal : Vector3.UnitZ;
    }

    /// <summary>
    /// The lean quaternion, <c>FUN_00430f50</c> as case 0x16 composes it for the tilt, collapsed to one axis-angle
    /// rotation: the axis is the normalised <c>(-u.y, u.x, 0)</c> and the angle is <c>90 - elevation(u)</c> degrees.
    /// A vertical direction has no axis and yields the identity, so for an upright creature no lean is built
    /// (movement.md Area 2).
    /// </summary>
    public static Quaternion Target(Vector3 up)
    {
        // gamma is the tilt's angle about the surface axis, which is (-u.y, u.x, 0) normalised
        Vector3 axis = new(-up.Y, up.X, 0);
        // A vertical direction, up or down, has no horizontal part and so no rotation axis. The
        // threshold keeps the axis division finite.
        float length = axis.Length();
        if (length < 1e-7f)
        {
            return Quaternion.Identity;
        }

        // The lean angle is the surface's tilt from level. For up (0.5, 0, 0.866) the axis is (0,
        // 1, 0) and gamma is 30 degrees, which turns +Z toward +X onto the normal.
        float gamma = (90f - Elevation(up)) * (MathF.PI / 180);
        return Quaternion.CreateFromAxisAngle(axis / length, gamma);
    }

    /// <summary>
    /// The composed transform's rotation, movement.md Area 2's order: the lean then the world facing, read as the
    /// quaternion <c>tilt * facing</c> this chain uses.
    /// </summary>
    public static Quaternion Orientation(Quaternion tilt, float facing) =>
        tilt * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, facing);
}

/// <summary>
/// The ground-tilt slerp state per creature, <c>byte_00799688</c> (frame) and <c>byte_007994a8</c> (held),
/// <c>FUN_00418J40</c>'s case-0x16 lines 492-528: an accepted normalised quaternion change inserts the half-way
/// step <c>Slerp(target, previous, 0.5)</c> (<c>FUN_005951a0</c> selects the shorter arc and normalises), sets the
/// half-step hold, and both the presented pose and the raw target move to the step.  While the hold runs, a later
/// target returning from the half step to the previous pose lands on the previous pose and is not accepted as a
/// change, re-entering the half step after the hold expires: the engine's two-step reversal hysteresis.
/// </summary>
public sealed class GroundTiltState
{
    /// <summary>The half-step hold, <c>FUN_00451d40(&amp;local_4c, 0, 0)</c>: two frames at 60 per second.</summary>
    public const float HalfStepHold = 1f / 30f;

    private const float HoldSlack = 0.001f;

    private Quaternion _previousTarget = Quaternion.Identity;
    private Quaternion _shown = Quaternion.Identity;
    private float _hold;
    /// <summary>
    /// NaN never compares equal, so the first sample always queries the mesh.
    /// </summary>
    private Vector3 _sampledAt = new(float.NaN);
    private AreaWalkmesh? _sampledMesh;
    private Vector3 _normal = Vector3.UnitZ;

    /// <summary>The presented rotation, <c>FUN_00587040(this + 0x998)</c>, read back by the held slerp.</summary>
    public Quaternion Shown => _shown;

    /// <summary>The raw target last computed, the engine's <c>GetPart0BonesFromToBuffer(this + 0x968)</c>.</summary>
    public Quaternion Target => _previousTarget;

    /// <summary>
    /// One creature's frame: resolve the ground direction beneath it from the current area mesh
    /// (<c>ThisStandAtPoint</c>'s fifth out vector via <see cref="AreaWalkmesh.GroundNormalAt"/>), upright it per
    /// the dead case, and step the slerp.
    /// </summary>
    public Quaternion Update(GameWorld world, CreatureObject creature, Vector3 position, float dt)
    {
        bool deadCase = GroundTilt.DeadCase(world, creature);
        // Without sampling, or with no area mesh, the target is upright, which Target turns into
        // the identity.
        Vector3 up = GroundTilt.Samples(deadCase, creature.Presentation.GroundTilts)
            && world.Walkmesh is { } mesh
            ? GroundTilt.Up(SampleNormal(mesh, position), deadCase)
            : Vector3.UnitZ;
        Quaternion target = GroundTilt.Target(up);
        // The trace is written only on frames where the target differs from the last one, not
        // every frame.
        if (world.Trace && target != _previousTarget)
        {
            world.Log(FormattableString.Invariant(
                $"[trace] tilt: {creature} up ({up.X:0.000}, {up.Y:0.000}, {up.Z:0.000}) ")
                + FormattableString.Invariant($"{90f - GroundTilt.Elevation(up):0.0} deg{(deadCase ? " (dead)" : "")} ")
                + FormattableString.Invariant($"at ({position.X:0.00}, {position.Y:0.00}, {position.Z:0.00})"));
        }

        return Advance(target, dt);
    }

    /// <summary>One frame of the slerp, exposed for the golden case chain.</summary>
    public Quaternion Advance(Quaternion target, float dt)
    {
        // This is exact quaternion equality, so any change in the sampled normal, however small,
        // counts as a new target.
        if (target != _previousTarget)
        {
            // accepted single-shot change: the shorter-arc normalised half-way step, hold, and restart the slerp
            _shown = Quaternion.Slerp(target, _previousTarget, 0.5f);
            // Storing the raw target means the next frame with the same target is not a change, so
            // the hold counts down instead.
            _previousTarget = target;
            _hold = HalfStepHold;
            return _shown;
        }

        if (_hold > 0)
        {
            _hold -= dt;
            // At 60 frames per second, 1/30 - 1/60 leaves about 0.0167 and holds. The next frame
            // leaves about 0, which releases. The slack keeps float residue from adding a third
            // held frame.
            if (_hold > HoldSlack)
            {
                return _shown;
            }

            _hold = 0;
        }

        _shown = target;
        return _shown;
    }

    /// <summary>The ground sample cached per position: the lean rides three queries a frame (pose, attachments, models).</summary>
    private Vector3 SampleNormal(AreaWalkmesh walkmesh, Vector3 position)
    {
        // The cache is keyed on exact position and on the mesh instance, so an area change
        // resamples even at the same point.
        if (position != _sampledAt || !ReferenceEquals(walkmesh, _sampledMesh))
        {
            _sampledAt = position;
            _sampledMesh = walkmesh;
            _normal = walkmesh.GroundNormalAt(position);
        }

        return _normal;
    }
}
