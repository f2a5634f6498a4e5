using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Native 39, open lock: a creature runs close to the target, faces it and plays the pick clip,
/// then the lock resolves; any other actor resolves it at once.
/// </summary>
public sealed class LockAction : ObjectAction
{
    private readonly GameObject _target;
    private MoveAction? _approach;
    private ActionClip? _clip;
    private long _clipStart;

    /// <summary>The action on its destination.</summary>
    public LockAction(GameObject target)
    {
        _target = target;
    }

    /// <summary>Native 39, lock action.</summary>
    internal override int ActionId => 39;

    /// <summary>The destination.</summary>
    internal override uint TargetObject => _target.Id;

    /// <summary>Whether the clip has started.</summary>
    internal bool ClipStarted => _clip != null;

    /// <summary>The destination being picked.</summary>
    public GameObject Target => _target;

    /// <summary>The action on its destination.</summary>
    internal override SavedAction Save(GameWorld world) => Node(39, ActionParameter.Object(_target.Id));

    /// <summary>A creature runs close to the target, faces it and plays the clip, then the lock resolves.</summary>
    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        if (_target.Destroyed || world.Get(_target.Id) == null)
        {
            // Only a creature whose clip has started has a clip to end.
            if (self is CreatureObject abandoned && _clip != null)
            {
                _clip.End(world, abandoned);
            }

            return true;
        }

        // A non-creature, or a creature picking itself, skips the approach and clip and resolves
        // at once.
        if (self is CreatureObject creature && !ReferenceEquals(_target, self))
        {
            // A dead or downed party member ends without resolving the lock.
            if (creature.IsDead || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature)))
            {
                return true;
            }

            if (_clip == null)
            {
                // The move is created once and updated inline on every pass, to within 2.5 of the
                // target.
                _approach ??= new MoveAction(_target.Position, true, 2.5f);
                if (!_approach.Update(world, creature, dt))
                {
                    return false;
                }

                Vector3 toward = _target.Position - creature.Position;
                if (toward.X != 0f || toward.Y != 0f)
                {
                    creature.Facing = GameGeometry.FacingOf(toward);
                }

                // Doors get one pick clip, every other target another.
                _clip = ActionClip.Start(world, creature, _target is DoorObject ? 10128 : 10131, intervalSeconds: 1f, endSeconds: 1.5f);
                _clipStart = GridTicks(world);
            }

            _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world) - _clipStart));
            if (!ReachedTick(world, _clipStart + _clip.EndTick))
            {
                return false;
            }

            _clip.End(world, creature);
        }

        world.ResolveLock(_target, self);
        return true;
    }
}
