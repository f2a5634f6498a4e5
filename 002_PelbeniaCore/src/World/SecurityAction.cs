/*
 * Works a lock with an optional tool. When out of range, it queues a walk, a face step and a fresh
 * copy of itself, all in its own group, and ends. When in range, it faces the target, starts the
 * unlock bark and a timed clip. Once the clip ends, it asks the world to resolve the attempt with
 * the tool and property.
 */
using System;

namespace Pelbenia.Core.World;

/// <summary>A creature working a lock: it moves within range, faces the target, plays an unlock
/// clip, then the attempt is resolved.</summary>
public sealed class SecurityAction : CreatureAction
{
    private const uint InvalidObjectId = 0x7F000000;
    private const int DoorUnlockAnimation = 10128;
    private const int UnlockAnimation = 10131;

    private GameObject target;
    private ItemObject tool;
    private int property;
    private ActionClip _clip;
    private long _clipStart;

    public SecurityAction(GameObject target, ItemObject tool = null, int property = 0)
    {
        this.target = target;
        this.tool = tool;
        this.property = property;
    }

    internal override int ActionId => 38;
    internal override uint TargetObject => target.Id;
    public GameObject Target => target;
    public ItemObject Tool => tool;
    public int ToolProperty => property;
    internal bool ClipStarted => _clip != null;

    /// <summary>
    /// The tool slot falls back to the object stored in Saved, then to the invalid id.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(38, ActionParameter.Object(target.Id),
        ActionParameter.Object(tool?.Id ?? Saved?.Object(1, InvalidObjectId) ?? InvalidObjectId), ActionParameter.Int(property));

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // Only the destroyed flag is checked here; a destroyed target stops any running clip and
        // ends the action without resolving.
        if (target.Destroyed)
        {
            _clip?.End(world, creature);
            return true;
        }
        if (_clip == null)
        {
            if (!world.InRangeOfObject(creature, target, 0f))
            {
                var (spot, range) = world.ApproachPoint(creature, target);
                // The retry is given the same property, so the property is carried through the
                // approach.
                creature.Actions.AddFirst(new SecurityAction(target, tool, property) { GroupRequest = GroupId });
                creature.Actions.AddFirst(new FaceTowardAction(target.Position, target) { GroupRequest = GroupId });
                // Pushed last so it runs first: walk, then face, then the retry.
                creature.Actions.AddFirst(new MoveAction(spot, true, range, target) { GroupRequest = GroupId });
                return true;
            }
            var to = target.Position - creature.Position;
            if (to.X != 0f || to.Y != 0f)
                creature.Facing = GameGeometry.FacingOf(to);
            world.BeginUnlockBark(creature);
            _clip = ActionClip.Start(world, creature, target is DoorObject ? DoorUnlockAnimation
                : UnlockAnimation, 1f, 1.5f, null);
            _clipStart = GridTicks(world);
        }
        // Time is measured from _clipStart, the tick the clip began, so walking time is not
        // counted.
        _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
        if (!ReachedTick(world, _clipStart + _clip.EndTick))
            return false;
        _clip.End(world, creature);
        // Resolution happens only after the clip has ended.
        world.ResolveSecurity(target, creature, tool, property);
        return true;
    }
}
