/*
 * Runs a lock attempt in stages: a creature owner walks to the target, faces it and plays a timed
 * clip before the world resolves the lock. Any other owner, or a creature locking itself, resolves
 * at once. The approach move and the clip are kept in fields across updates, so each tick resumes
 * where the last one stopped.
 */
using System;

namespace Pelbenia.Core.World;

/// <summary>Locks a target. A creature other than the target walks within 2.5 m, faces it and
/// plays the attempt clip before the lock is resolved.</summary>
public sealed class LockAction : ObjectAction
{
    private const int DoorUnlockAnimation = 10128;
    private const int UnlockAnimation = 10131;

    private GameObject target;
    private MoveAction _approach;
    private ActionClip _clip;
    private long _clipStart;

    public LockAction(GameObject target) => this.target = target;

    internal override int ActionId => 39;
    internal override uint TargetObject => target.Id;
    internal bool ClipStarted => _clip != null;
    public GameObject Target => target;

    internal override SavedAction Save(GameWorld world) => Node(39, ActionParameter.Object(target.Id));

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        // A vanished target ends the action without resolving, and stops any clip already running.
        if (target.Destroyed || world.Get(target.Id) == null)
        {
            if (self is CreatureObject gone && _clip != null)
                _clip.End(world, gone);
            return true;
        }
        if (self is CreatureObject creature && target != self)
        {
            if (creature.IsDead || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature)))
                return true;
            if (_clip == null)
            {
                // Walk within 2.5 m of the target first.
                _approach ??= new MoveAction(target.Position, true, 2.5f, null);
                // The same move is updated every tick until it reports done; returning false keeps
                // this action running.
                if (!_approach.Update(world, creature, dt))
                    return false;
                var to = target.Position - creature.Position;
                if (to.X != 0f || to.Y != 0f)
                    creature.Facing = GameGeometry.FacingOf(to);
                _clip = ActionClip.Start(world, creature, target is DoorObject ? DoorUnlockAnimation
                    : UnlockAnimation, 1f, 1.5f, null);
                // _clipStart is subtracted from elapsed time and added to the end tick, so time
                // spent walking does not count toward the clip.
                _clipStart = GridTicks(world);
            }
            _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
            if (!ReachedTick(world, _clipStart + _clip.EndTick))
                return false;
            _clip.End(world, creature);
        }
        world.ResolveLock(target, self);
        return true;
    }
}
