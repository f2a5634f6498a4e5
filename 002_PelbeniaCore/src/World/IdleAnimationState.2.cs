namespace Pelbenia.Core.World;

/// <summary>The per-frame outcome of the idle state: the idle the frame plays, and the
/// fidget one-shot, if any.</summary>
public readonly record struct IdleFrame(int Id, int? Fidget);

/// <summary>The per-anchor idle animation state: the requested idle and the fidget timer.</summary>
public sealed class IdleAnimationState
{
    /// <summary>The requested idle this anchor plays this frame.</summary>
    public int? Current { get; private set; }

    /// <summary>The time since the fidget timer last restarted, in milliseconds.</summary>
    public float FidgetTimerMs { get; private set; }

    /// <summary>The wait before the next fidget, in milliseconds; negative until first drawn.</summary>
    public float FidgetIntervalMs { get; private set; } = -1f;

    /// <summary>Clears the requested idle and restarts the fidget timer.</summary>
    public void Interrupt()
    {
        Current = null;
        FidgetTimerMs = 0f;
    }

    /// <summary>Restarts the fidget timer.</summary>
    public void ResetFidgetTimer() => FidgetTimerMs = 0f;

    /// <summary>A fidget one-shot playing: restarts the fidget timer.</summary>
    public void OneShotPlaying() => FidgetTimerMs = 0f;

    /// <summary>Sets the idle this anchor plays, restarting the fidget timer whenever the request changes.</summary>
    public void Request(int id)
    {
        if (Current != id)
        {
            FidgetTimerMs = 0f;
        }

        Current = id;
    }

    /// <summary>Sets the fidget timer's interval: the timer restarts and the next fidget waits
    /// <paramref name="seconds"/>.</summary>
    public void DelayFidget(float seconds)
    {
        FidgetTimerMs = 0f;
        FidgetIntervalMs = seconds * 1000f;
    }

    /// <summary>Advances the idle to the current frame and returns what plays: the shown
    /// requested idle and the fidget one-shot, if any.
    /// <paramref name="rand"/> is the draw-on-demand source -- the first fidget
    /// interval draws inside, on the first update.</summary>
    public IdleFrame Update(GameWorld world, CreatureObject creature, IdleRole role, float dt,
        Func<int> rand)
    {
        // The first interval is drawn lazily so the random source is used only once the state is
        // updated, not when it is built.
        if (FidgetIntervalMs < 0f)
        {
            FidgetIntervalMs = IdleRules.FirstFidgetIntervalMs(rand());
        }

        // The dead body plays nothing of its own: this advance would overwrite the death
        // clip with its held idle.
        if (creature.IsDead)
        {
            // A dead creature keeps its last requested idle, or Pause, and never fidgets; Current
            // is left untouched.
            return new IdleFrame(Current ?? IdleRules.Pause, null);
        }

        int? fidget = null;

        // The fidget clock runs only while the held idle shows as Pause; any other shown idle
        // resets it to zero.
        if (Current is { } held && IdleRules.Shown(world, creature, held) == IdleRules.Pause)
        {
            FidgetTimerMs += dt * 1000f;

            // Fidgets are held back during a conversation, but the timer keeps counting, so one
            // can fire on the first frame after it ends.
            if (FidgetTimerMs >= FidgetIntervalMs && world.Conversation is null)
            {
                fidget = IdleRules.FidgetId(VisualTurning.IsHumanoid(world, creature), rand());
                FidgetTimerMs = 0f;
                // The fidget draw uses rand before the interval draw; changing that order changes
                // which values feed each one.
                FidgetIntervalMs = IdleRules.NextFidgetIntervalMs(rand());
            }
        }
        else
        {
            FidgetTimerMs = 0f;
        }

        int? previous = Current;
        Current = Chosen(world, creature, role);

        if (Current != previous)
        {
            // Current is never null here because Chosen always returns a value; the loop is
            // requested only when the choice changes, including the first non-null choice.
            world.LoopRequested(creature, Current.Value, false);
        }

        int shown = IdleRules.Shown(world, creature, Current.Value);

        // A fidget is reported only when the final shown idle is still Pause, so a choice that
        // switches away this frame drops it.
        return new IdleFrame(shown, shown == IdleRules.Pause ? fidget : null);
    }

    /// <summary>The shown idle without advancing.</summary>
    public int Peek(GameWorld world, CreatureObject creature, IdleRole role)
    {
        return creature.IsDead ? Current ?? IdleRules.Pause : IdleRules.Shown(world, creature, Chosen(world, creature, role));
    }

    /// <summary>The choice's inputs, in the current frame's live terms.</summary>
    private int Chosen(GameWorld world, CreatureObject creature, IdleRole role)
    {
        int idle = IdleRules.IdleAnimationId(world, creature);
        // A follower whose highest state maps to a state idle goes through the Other rules, so
        // attack, combat and injury still adjust it.
        IdleRole effective = role == IdleRole.Follower
                             && IdleRules.StateIdleId(creature.HighestState, TslRules.Powers(world.Data)) is not null
                                 ? IdleRole.Other
                                 : role;

        return IdleRules.Choose(
            effective,
            Current,
            idle,
            IdleRules.AttackOrCastQueued(creature),
            creature.InCombat,
            CombatRules.Injured(world, creature),
            (world, creature),
            static (s, id) => IdleRules.IsPause(s.Item1, s.Item2, id));
    }
}
