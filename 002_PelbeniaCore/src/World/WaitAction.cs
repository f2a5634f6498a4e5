using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>Waits a number of seconds; a creature stands idle meanwhile.</summary>
public sealed class WaitAction : ObjectAction
{
    private float seconds;
    private bool _started;

    public WaitAction(float seconds) => this.seconds = seconds;

    /// <summary>The seconds to wait.</summary>
    public float Seconds => seconds;

    /// <summary>The animation saved with the wait, if any; a wait with one is saved as a
    /// play-animation action.</summary>
    internal (int animation, float speed, float duration)? Animation { get; init; }

    /// <summary>
    /// A wait carrying an animation is saved as action 6 with the play-animation layout, otherwise
    /// as action 30.
    /// </summary>
    internal override int ActionId => Animation != null ? 6 : 30;

    internal override SavedAction Save(GameWorld world) => Animation is { } show
        ? Node(6, ActionParameter.Int(show.animation), ActionParameter.Float(show.speed), ActionParameter.Float(show.duration), ActionParameter.Int(_started ? 0 : Saved?.Int(3, 1) ?? 1))
        : Node(30, ActionParameter.Float(seconds));

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        // Marks the wait as begun, so a save from now on writes 0 as the fourth play-animation
        // parameter.
        _started = true;
        if (self is CreatureObject creature)
            creature.Motion = CreatureMotion.Idle;
        // The seconds are rounded up to whole grid ticks, so a wait never ends early.
        return ReachedTick(world, ReferenceFrameGrid.TicksAtLeast(ReferenceFrameGrid.Ms(seconds)));
    }
}
