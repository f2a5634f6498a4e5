/*
 * Plays a scripted animation. The first update maps the constant to a clip for the installed game
 * and starts it; later updates advance the clip until its end tick, then end it and finish. The
 * kept clip also lets callers ask whether the creature still shows this clip or its loop.
 */
using System.Numerics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>A script-invoked animation on a creature.</summary>
public sealed class PlayAnimationAction : CreatureAction
{
    private int constant;
    private float speed;
    private float duration;
    private ActionClip _clip;

    public PlayAnimationAction(int animation, float speed, float duration)
    {
        constant = animation;
        this.speed = speed;
        this.duration = duration;
    }

    public int Constant => constant;

    /// <summary>True while the action's clip is the creature's current one and loops.</summary>
    internal bool ShowsItsLoop(CreatureObject creature) => ShowsItsClip(creature) && creature.AnimationLoops;

    /// <summary>True once the action has started a clip and that clip loops.</summary>
    internal bool RunsALoop => _clip is { Clip: not null, Loops: true };
    /// <summary>
    /// The serial check tells when another animation has replaced this clip on the creature.
    /// </summary>
    internal bool ShowsItsClip(CreatureObject creature) => _clip is { Clip: not null } && creature.AnimationSerial == _clip.Serial && creature.Animation != null;

    /// <summary>
    /// The last value is 0 once the clip has started, otherwise the value from Saved, defaulting to
    /// 1.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(6, ActionParameter.Int(AnimationIds.CreatureScriptAnimation(constant, world.Data.Install.Game)),
        ActionParameter.Float(speed), ActionParameter.Float(duration),
        ActionParameter.Int(_clip != null ? 0 : Saved?.Int(3, 1) ?? 1));

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        if (_clip == null)
        {
            var clip = AnimationIds.CreatureScriptAnimation(constant, world.Data.Install.Game);
            _clip = ActionClip.Start(world, creature, clip, speed, duration, clip =>
            {
                // Constants below 100 always count as looping; the others ask the combat rules
                // about the clip.
                return constant < 100 || CombatRules.IsLoopingClip(world, clip);
            });
        }
        _clip.Tick(world, creature, ReferenceFrameGrid.ElapsedMs(GridTicks(world)));
        if (!ReachedTick(world, _clip.EndTick))
            return false;
        _clip.End(world, creature);
        return true;
    }
}
