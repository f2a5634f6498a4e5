using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.TwoDA;

namespace Pelbenia.Core.World;

/// <summary>The engine's idle/animation arithmetic: state-to-idle mapping, idle selection,
/// the dialog-animation predicate, and the idle fidget: pure rules over 2DA data and
/// per-frame intent.</summary>
public static class IdleRules
{
    /// <summary>The pause idle (+10000).</summary>
    public const int Pause = 10000;

    /// <summary>The combat ready idle (+10001).</summary>
    public const int Ready = 10001;

    /// <summary>The injured pause idle (+10092).</summary>
    public const int PauseInjured = 10092;

    /// <summary>The choke idle (+10150).</summary>
    public const int Choke = 10150;

    /// <summary>The head-turn fidget.</summary>
    public const int HeadTurnLeft = 10053;

    /// <summary>The head-turn fidget.</summary>
    public const int HeadTurnRight = 10054;

    /// <summary>The humanoid fidgets.</summary>
    public const int PauseShrug = 10055;

    /// <summary>The humanoid fidgets.</summary>
    public const int PauseBored = 10056;

    /// <summary>The shared fidget.</summary>
    public const int PauseFidget = 10147;

    /// <summary>The crush idle (+10416): held on state 15 in TSL.</summary>
    public const int CrushDamage = 10416;

    /// <summary>The idle the owner plugs into the animation overlay: the highest state's
    /// looping idle while it lasts, else the held pose state's idle, else Ready in combat
    /// and the out-of-combat idle out of it.</summary>
    public static int IdleAnimationId(GameWorld world, CreatureObject creature)
    {
        return StateLoopId(world, creature, creature.HighestState)
               ?? StateIdleId(creature.HeldPoseState, TslRules.Powers(world.Data))
               ?? (creature.InCombat ? Ready : OutOfCombatIdle(world, creature));
    }

    /// <summary>A state's looping idle: the state's idle when the creature does not play it
    /// as fire-and-forget.</summary>
    public static int? StateLoopId(GameWorld world, CreatureObject creature, int state)
    {
        // The same state idle is either a loop or a one-shot, never both, depending on the
        // creature's fire-and-forget check.
        return StateIdleId(state, TslRules.Powers(world.Data)) is { } i && !world.IsCreatureFireForget(creature, i) ? i : null;
    }

    /// <summary>A state's one-shot idle: the state's idle when the creature plays it as
    /// fire-and-forget.</summary>
    public static int? StateOneShotId(GameWorld world, CreatureObject creature, int state)
    {
        return StateIdleId(state, TslRules.Powers(world.Data)) is { } i && world.IsCreatureFireForget(creature, i) ? i : null;
    }

    /// <summary>A living out-of-combat character's idle: injured pause when injured, else Pause.</summary>
    private static int OutOfCombatIdle(GameWorld world, CreatureObject creature)
    {
        return CombatRules.Injured(world, creature) ? PauseInjured : Pause;
    }

    /// <summary>The idle the owner should show for <paramref name="chosen"/>: Ready turns into
    /// the out-of-combat idle when the ready stance holds nothing.</summary>
    public static int Shown(GameWorld world, CreatureObject creature, int chosen)
    {
        // Only Ready is remapped; if the stance holds nothing it turns into PauseInjured or Pause,
        // depending on injury.
        return chosen == Ready && world.ReadyStanceHoldsNothing(creature)
            ? OutOfCombatIdle(world, creature)
            : chosen;
    }

    /// <summary>The standing clip the idle resolution plays: the stance clip when present,
    /// else <paramref name="previous"/> (not for Ready), else the pause clip, else
    /// <paramref name="none"/>.</summary>
    public static string? StandingClip<TState>(
        GameWorld world,
        CreatureObject creature,
        int id,
        string? previous,
        string? none,
        TState state,
        Func<TState, string, bool> has)
    {
        string? clip = CombatRules.StanceClip(world, creature, id);
        if (clip is not null && has(state, clip))
        {
            return clip;
        }

        // The previous clip is never reused for Ready, so a ready request falls through to Pause
        // and does not keep a stale clip.
        if (id != Ready && previous is not null && has(state, previous))
        {
            return previous;
        }

        string? pause = CombatRules.Clip(world, creature, Pause);
        return pause is not null && has(state, pause) ? pause : none;
    }

    /// <summary>The overlay target: Pause while the animation loops, else the shown idle.</summary>
    public static int OverlayBaseId(GameWorld world, CreatureObject creature)
    {
        // While the animation loops the overlay base is always Pause, whatever the idle mapping
        // says.
        return creature.AnimationLoops ? Pause : Shown(world, creature, IdleAnimationId(world, creature));
    }

    /// <summary>The idle animation a state requests, if any.</summary>
    public static int? StateIdleId(int state, bool tsl) => state switch
    {
        3 => 10118,
        4 => 10058,
        5 => 10138,
        6 => 10137,
        7 => Choke,
        8 => 10124,
        9 => 10400,
        10 => 10117,
        15 when tsl => CrushDamage,
        18 or 19 when tsl => 10058,
        _ => null
    };

    /// <summary>Whether any action queued on the creature is an attack or a cast.</summary>
    public static bool AttackOrCastQueued(CreatureObject creature)
    {
        return creature.Actions.Any(action =>
            action is AttackAction or CastSpellAction or ItemCastAction);
    }

    /// <summary>Whether an animation row is a pause in the animations table.</summary>
    public static bool IsPause(GameWorld world, CreatureObject creature, int id)
    {
        return CombatRules.AnimationRow(world, creature, id) is { } animation
               && world.Data.Get2DA("animations").GetInt(animation, "pause").GetValueOrDefault() != 0;
    }

    /// <summary>The idle a character plays this frame, per role: the leader keeps an
    /// executed pause, never the ready stance.</summary>
    public static int Choose(
        IdleRole role,
        int? current,
        int idle,
        bool attackOrCast,
        bool inCombat,
        bool injured,
        Func<int, bool> isPause)
    {
        // The wrapper passes the delegate as the state to a static lambda, so the generic path
        // shares this logic without a second copy.
        return Choose(role, current, idle, attackOrCast, inCombat, injured, isPause, static (test, id) => test(id));
    }

    /// <summary>The choice over an allocation-free state.</summary>
    public static int Choose<TState>(
        IdleRole role,
        int? current,
        int idle,
        bool attackOrCast,
        bool inCombat,
        bool injured,
        TState state,
        Func<TState, int, bool> isPause)
    {
        switch (role)
        {
            case IdleRole.Keyboard:
                // The ready and injured idles are taken as they are.
                if (idle == Ready || idle == PauseInjured)
                {
                    // A keyboard leader takes Ready or PauseInjured straight from the mapping; any
                    // other idle comes from the pause check below.
                    return idle;
                }

                // An executed pause replaying holds; everything else holds Pause.
                return current is { } held && isPause(state, held) ? held : Pause;

            case IdleRole.Follower:
                return idle;
        }

        // Other roles keep the current request over the freshly mapped idle; the rules below
        // adjust only that held choice.
        int choice = current ?? idle;

        // Other characters, new-idle-gate rules.
        if (choice == Ready && !attackOrCast && !inCombat)
        {
            // Ready with nothing queued and no combat relaxes to Pause, and that Pause can then
            // become injured below.
            choice = Pause;
        }

        // The checks run in order: a queued attack or cast turns a pause into Ready, so the injury
        // step then sees Ready, a non-pause row, and leaves it.
        if (isPause(state, choice) && attackOrCast)
        {
            choice = Ready;
        }

        // Choke is exempt, so an injured creature that is choking keeps the choke idle even when
        // it reads as a pause.
        if (isPause(state, choice) && choice != Choke && injured)
        {
            choice = PauseInjured;
        }

        return choice;
    }

    /// <summary>Whether an animation id belongs to a dialog's set: 10000+ ids against the
    /// dialoganimations rows; else the dialog rows of the base table; else the wire ids
    /// 1000-1327 and 1400-1727.</summary>
    public static bool IsDialogAnimation(GameData data, int id)
    {
        // Ids from 10000 up index dialoganimations with the 10000 offset removed, so 10150 reads
        // row 150.
        if (id >= AnimationIds.First)
        {
            return DialogRow(data.Get2DA("dialoganimations"), id - AnimationIds.First);
        }

        if (id >= 0 && DialogRow(data.Get2DA("animations"), id))
        {
            return true;
        }

        // The wire ranges end before 1328 and 1728, each 328 ids wide; negatives and ids between
        // fall through to false.
        return (id is >= 1000 and < 1328) || (id is >= 1400 and < 1728);
    }

    private static bool DialogRow(TwoDATable table, int row)
    {
        // The uint cast turns a negative row into a huge value, so one comparison rejects both
        // negative and too-large rows.
        return (uint)row < (uint)table.RowCount && table.GetInt(row, "dialog") == 1
                                                 && (table.GetInt(row, "fireforget") == 1
                                                     || table.GetInt(row, "looping") == 1);
    }

    /// <summary>Whether a follower's play anchor leaves the current animation untouched:
    /// while a conversation runs, the dialog animation in progress is kept.</summary>
    public static bool FollowerKeepsClip(bool conversationRuns, bool dialogAnimation)
    {
        return conversationRuns && dialogAnimation;
    }

    /// <summary>The first fidget interval, in milliseconds: (rand % 4 + 2) times 30 seconds.</summary>
    public static float FirstFidgetIntervalMs(int rand) =>
        (rand % 4 + 2) * 30000f;

    /// <summary>The interval reset after a played fidget: (rand % 4 + 3) times 5 seconds.</summary>
    public static float NextFidgetIntervalMs(int rand) =>
        (rand % 4 + 3) * 5000f;

    /// <summary>The fidget animation id: the humanoid set adds the shrug and bored pauses to
    /// the head turns; the other set has fewer movements.</summary>
    public static int FidgetId(bool humanoid, int rand)
    {
        // Humanoids split 7 ways, so PauseFidget takes 3 of 7 draws; others split 5 ways,
        // PauseFidget taking 3 of 5.
        return humanoid
                   ? (rand % 7) switch
                   {
                       0 => HeadTurnLeft,
                       1 => HeadTurnRight,
                       2 => PauseShrug,
                       3 => PauseBored,
                       _ => PauseFidget
                   }
                   : (rand % 5) switch
                   {
                       0 => HeadTurnLeft,
                       1 => HeadTurnRight,
                       _ => PauseFidget
                   };
    }
}
