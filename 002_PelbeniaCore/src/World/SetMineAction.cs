using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Native 29, place mine: the setter walks up to the targeted object and faces it, or to a stand
/// point by the targeted point, plays the clip, then the mine is placed.
/// </summary>
public sealed class SetMineAction : CreatureAction
{
    /// <summary>The kit being placed.</summary>
    private readonly ItemObject _kit;

    /// <summary>The kit's property used to place the mine.</summary>
    private readonly int _propertyIndex;

    /// <summary>The targeted object, if any.</summary>
    private readonly GameObject? _target;

    /// <summary>The targeted point.</summary>
    private readonly Vector3 _point;

    /// <summary>The action on a targeted object or point.</summary>
    public SetMineAction(ItemObject kit, int propertyIndex, GameObject target, Vector3 point)
    {
        _kit = kit;
        _propertyIndex = propertyIndex;
        _target = target;
        _point = point;
    }

    /// <summary>Native 29, place mine.</summary>
    internal override int ActionId => 29;

    /// <summary>The targeted object, or the invalid object id when there is none.</summary>
    internal override uint TargetObject => _target?.Id ?? GameWorld.Invalid;

    /// <summary>The used action: native plus the kit, the targeted object and the point.</summary>
    internal override SavedAction Save(GameWorld world) => Node(ActionId, ActionParameter.Object(_kit.Id), ActionParameter.Object(_target?.Id ?? GameWorld.Invalid), ActionParameter.Float(_point.X), ActionParameter.Float(_point.Y), ActionParameter.Float(_point.Z));

    /// <summary>Whether the clip has started.</summary>
    internal bool ClipStarted => _clip != null;
    private ActionClip? _clip;
    private long _clipStart;

    /// <summary>The range to a targeted object within which the mine is placed.</summary>
    public const float ObjectRange = 0.5f;

    /// <summary>The distance from the stand point beyond which the setter walks there first.</summary>
    public const float ApproachDistance = 1.5f;

    /// <summary>The move range used when walking to the stand point.</summary>
    public const float PointMoveRange = 1f;

    /// <summary>The smallest squared horizontal offset the setter turns toward.</summary>
    private const float FaceEpsilonSquared = 1e-5f;

    /// <summary>
    /// The stand point one unit from the targeted point, along the line toward the setter.
    /// </summary>
    public static Vector3 PointStand(Vector3 setter, Vector3 point)
    {
        // For setter (5,0,0) and point (1,0,0): away is (4,0,0), axis (1,0,0), stand (2,0,0). When
        // the two coincide, UnitX is used and the stand point is the targeted point plus (1,0,0).
        Vector3 away = setter - point;
        float length = away.Length();
        Vector3 axis = length > 0f ? away / length : Vector3.UnitX;
        return point + axis;
    }

    /// <summary>
    /// Walk to the target, face it, play the clip, then place.
    /// </summary>
    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // A destroyed target counts as none, so the targeted point is used instead.
        GameObject? target = _target != null && !_target.Destroyed ? _target : null;
        // Checked on every update, mid-clip included. With no target, a zero point counts as no
        // destination. The unsigned cast also rejects a negative index: -1 becomes 4294967295.
        if (_kit.Destroyed || (target == null && _point == Vector3.Zero) || creature.IsDead || !world.CanPlaceMine || (uint)_propertyIndex >= (uint)_kit.Properties.Count || !_kit.Properties[_propertyIndex].Useable)
        {
            _clip?.End(world, creature);
            return true;
        }

        if (_clip == null)
        {
            if (target != null)
            {
                if (!world.InRangeOfObject(creature, target, ObjectRange))
                {
                    (Vector3 point, float radius) = world.ApproachPoint(creature, target);
                    _ = creature.Actions.AddFirst(new SetMineAction(_kit, _propertyIndex, _target, _point) { GroupRequest = GroupId });
                    _ = creature.Actions.AddFirst(new FaceTowardAction(target.Position, target) { GroupRequest = GroupId });
                    _ = creature.Actions.AddFirst(new MoveAction(point, true, radius, target) { GroupRequest = GroupId });
                    // Set before queuing the face step, so the later in-range pass skips its own
                    // turn. The flag sits on the creature and resets only once the mine is placed.
                    creature.SetMineFaced = true;
                    return true;
                }

                if (!creature.SetMineFaced)
                {
                    Vector3 toward = target.Position - creature.Position;
                    // Offsets under about 0.003 horizontally leave the facing alone.
                    if ((toward.X * toward.X) + (toward.Y * toward.Y) >= FaceEpsilonSquared)
                    {
                        creature.Facing = GameGeometry.FacingOf(toward);
                    }

                    creature.SetMineFaced = true;
                }
            }
            else
            {
                Vector3 stand = PointStand(creature.Position, _point);
                // Squared comparison: the setter walks first when it is 1.5 or more from the stand
                // point.
                if (Vector3.DistanceSquared(creature.Position, stand) >= ApproachDistance * ApproachDistance)
                {
                    _ = creature.Actions.AddFirst(new SetMineAction(_kit, _propertyIndex, _target, _point) { GroupRequest = GroupId });
                    // It turns toward the targeted point, not toward the stand point.
                    _ = creature.Actions.AddFirst(new FaceTowardAction(_point) { GroupRequest = GroupId });
                    _ = creature.Actions.AddFirst(new MoveAction(stand, true, PointMoveRange) { GroupRequest = GroupId });
                    return true;
                }
            }

            _clip = ActionClip.Start(world, creature, 10140, intervalSeconds: 1f, endSeconds: 2f);
            _clipStart = GridTicks(world);
        }

        _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
        if (!ReachedTick(world, _clipStart + _clip.EndTick))
        {
            return false;
        }

        _clip.End(world, creature);
        // target is null when there was none or it was destroyed.
        world.ResolveSetMine(creature, _kit, _propertyIndex, target);
        creature.SetMineFaced = false;
        return true;
    }
}
