using System.Numerics;
using Pelbenia.Core.Formats.Walkmesh;

namespace Pelbenia.Core.World;

/// <summary>
/// Places a mine from a kit: closes on the target object, or on a stand-off in front of the
/// target point when there is no object, faces it, plays the placing clip and resolves the
/// placement once the clip has run out.
/// </summary>
public sealed class SetMineAction : CreatureAction
{
    private const int ClipSetMine = 10140;
    /// <summary>
    /// Stands in for the target's id in the saved parameters and in TargetObject when the placement
    /// has only a point.
    /// </summary>
    private const uint NoObject = 0x7F000000u;

    private readonly ItemObject _kit;
    private readonly int _propertyIndex;
    private readonly GameObject _target;
    private readonly Vector3 _point;
    /// <summary>How close the setter has to be to a target object.</summary>
    public const float ObjectRange = 0.5f;
    public const float ApproachDistance = 1.5f;
    /// <summary>How close the walk toward a point's stand-off has to come.</summary>
    public const float PointMoveRange = 1.0f;
    /// <summary>
    /// Below this squared flat distance to the target the setter is not turned toward it.
    /// </summary>
    private const float FaceEpsilonSquared = 1e-5f;
    private ActionClip _clip;
    private long _clipStart;

    public SetMineAction(ItemObject kit, int propertyIndex, GameObject target, Vector3 point)
    {
        _kit = kit;
        _propertyIndex = propertyIndex;
        _target = target;
        _point = point;
    }
    internal override int ActionId => 29;
    /// <summary>
    /// Placement at a point has no target object, so the placeholder id is reported instead.
    /// </summary>
    internal override uint TargetObject => _target?.Id ?? NoObject;
    internal override SavedAction Save(GameWorld world) => Node(ActionId,
        ActionParameter.Object(_kit.Id), ActionParameter.Object(_target?.Id ?? NoObject),
        ActionParameter.Float(_point.X), ActionParameter.Float(_point.Y), ActionParameter.Float(_point.Z));
    /// <summary>Whether Update has begun the clip; false while it is still walking up to the target.</summary>
    internal bool ClipStarted => _clip is not null;

    /// <summary>
    /// The stand-off for a target point: one unit out from the point toward the setter, or
    /// along the X axis when the setter stands on the point itself.
    /// </summary>
    public static Vector3 PointStand(Vector3 setter, Vector3 point)
    {
        // With the setter at (3, 0, 0) and the point at the origin, away has length 3 and the
        // stand-off is (1, 0, 0).
        var away = setter - point;
        var length = away.Length();
        var direction = length > 0 ? away / length : Vector3.UnitX;
        return point + direction;
    }

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // A destroyed target counts as none, so the action falls back to the point, or gives up
        // when the point is the zero vector.
        var target = _target is { Destroyed: false } ? _target : null;
        if (_kit.Destroyed ||
            target is null && _point == Vector3.Zero ||
            creature.IsDead ||
            !world.CanPlaceMine ||
            (uint)_propertyIndex >= (uint)_kit.Properties.Count ||
            !_kit.Properties[_propertyIndex].Useable)
        {
            _clip?.End(world, creature);
            return true;
        }
        if (_clip is null)
        {
            if (target is not null)
            {
                if (!world.InRangeOfObject(creature, target, ObjectRange))
                {
                    var (stop, when) = world.ApproachPoint(creature, target, false);
                    creature.Actions.AddFirst(new SetMineAction(_kit, _propertyIndex, _target, _point) { GroupRequest = GroupId });
                    creature.Actions.AddFirst(new FaceTowardAction(target.Position, target) { GroupRequest = GroupId });
                    creature.Actions.AddFirst(new MoveAction(stop, true, when,
                        target) { GroupRequest = GroupId });
                    // Set before the walk because the queued FaceTowardAction already turns the
                    // setter, so the later in-place turn is skipped.
                    creature.SetMineFaced = true;
                    return true;
                }
                if (!creature.SetMineFaced)           // face the target once per placement
                {
                    var toward = target.Position - creature.Position;
                    // The turn is skipped when the setter stands almost on the target's flat
                    // position, because FacingOf would get a near-zero vector.
                    if (toward.X * toward.X + toward.Y * toward.Y >= FaceEpsilonSquared)
                        creature.Facing = GameGeometry.FacingOf(toward);
                    creature.SetMineFaced = true;
                }
            }
            else
            {
                var stand = PointStand(creature.Position, _point);
                // Counts as arrived within 1.5 units of the stand-off, but the walk only closes to
                // 1.0, leaving room so the copy re-queued here does not walk again.
                if (Vector3.DistanceSquared(creature.Position, stand) >= ApproachDistance * ApproachDistance)
                {
                    creature.Actions.AddFirst(new SetMineAction(_kit, _propertyIndex, _target, _point) { GroupRequest = GroupId });
                    creature.Actions.AddFirst(new FaceTowardAction(_point) { GroupRequest = GroupId });
                    creature.Actions.AddFirst(new MoveAction(stand, true, PointMoveRange) { GroupRequest = GroupId });
                    return true;
                }
            }
            _clip = ActionClip.Start(world, creature, ClipSetMine, 1, 2f);
            _clipStart = GridTicks(world);
        }
        _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
        if (!ReachedTick(world, _clipStart + _clip.EndTick))
            return false;   // still inside the clip
        _clip.End(world, creature);
        world.ResolveSetMine(creature, _kit, _propertyIndex, target);
        // Cleared only on success; an early drop above leaves the flag as it was.
        creature.SetMineFaced = false;  // this placement is finished; the next one faces afresh
        return true;
    }
}
