using Pelbenia.Core.Content;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>What one frame's idle-animation chooser returns, FUN_00410530's local_34 and local_30.</summary>
public readonly record struct IdleFrame(int Id, int? Fidget);

/// <summary>
/// Idle-animation rules, the two-mode chooser FUN_00410530 (movement.md Area 1).  Case 0x15 picks the idle
/// animation by the creature's highest action state; the follower mode (case 0x1a) recomputes it per creature.
/// </summary>
public static class IdleRules
{
    /// <summary>The looping idle, animations.2da row 0 <c>pause</c> (case 0xe), animation 10000.</summary>
    public const int Pause = 10000;

    /// <summary>The battle-ready idle, row 1 <c>ready</c> (case 0x16).</summary>
    public const int Ready = 10001;

    /// <summary>The injured looping idle, case 0xf.</summary>
    public const int PauseInjured = 10092;

    /// <summary>The strangled loop, case 0x7.</summary>
    public const int Choke = 10150;

    /// <summary>The head-turn fidget pair, cases 0x10 and 0x11.</summary>
    public const int HeadTurnLeft = 10053;

    /// <summary>See <see cref="HeadTurnLeft"/>.</summary>
    public const int HeadTurnRight = 10054;

    /// <summary>The shrug fidget, case 0x12.</summary>
    public const int PauseShrug = 10055;

    /// <summary>The bored fidget, case 0x13.</summary>
    public const int PauseBored = 10056;

    /// <summary>The default fidget, case 0x14 (all of case 0x17, the hand fidget for non-humanoids).</summary>
    public const int PauseFidget = 10147;

    /// <summary>The crushed-under-a-heavy-bulk damage loop, case 0xf (tsl).</summary>
    public const int CrushDamage = 10416;

    /// <summary>
    /// The leader-mode idle animation id, FUN_00410530's local_38 for the idle role: the highest action state's
    /// looping row, else the held-poses state's row, else the battle-ready row while in combat, else the
    /// out-of-combat idle (<see cref="OutOfCombatIdle"/>, the injured idle while injured).  The state ladder runs on
    /// every presented creature, <c>FUN_0057b2d0 @ 0x0057b2d0</c>'s from <c>FUN_00416b70 @ 0x00416b70</c>: there is
    /// no leader, follower or selection test.
    /// </summary>
    public static int IdleAnimationId(GameWorld world, CreatureObject creature)
    {
        // The order is the highest action state's loop first, then the held-pose row, then combat
        // readiness.
        if (StateLoopId(world, creature, creature.HighestState) is { } state)
        {
            return state;
        }

        // Unlike the highest state, the held-pose row is taken without the fire-and-forget filter.
        if (StateIdleId(creature.HeldPoseState, TslRules.Powers(world.Data)) is { } held)
        {
            return held;
        }

        return creature.InCombat ? Ready : OutOfCombatIdle(world, creature);
    }

    /// <summary>The out-of-combat looping idle: the injured idle while injured, else the plain pause (FUN_00410530's case 0xe / 0xf).</summary>
    private static int OutOfCombatIdle(GameWorld world, CreatureObject creature)
        => CombatRules.Injured(world, creature) ? PauseInjured : Pause;

    /// <summary>
    /// The idle actually shown for a chosen one, FUN_00410530's local_40 composition: the battle-ready idle turns to
    /// the out-of-combat idle while the ready stance holds nothing; every other choice is shown as it is.
    /// </summary>
    public static int Shown(GameWorld world, CreatureObject creature, int chosen)
        => chosen == Ready && world.ReadyStanceHoldsNothing(creature) ? OutOfCombatIdle(world, creature) : chosen;

    /// <summary>
    /// The standing pose clip FUN_005fd470 looks up in the creature's model (local_48): the stance's clip for the id,
    /// else the clip of the animation the actor left unless the id is the battle-ready idle, else the pause idle's
    /// clip, else the caller's no-model result.
    /// </summary>
    /// <typeparam name="TState">The caller's model-state type, the predicate's argument.</typeparam>
    /// <param name="previous">The clip of the animation the actor left, FUN_00410530's <c>param_2</c>, or null.</param>
    /// <param name="none">The no-model result the caller carries through (a raw null clip or a reference model's other branch).</param>
    /// <param name="has">The caller's clip-name predicate, its tested named branch of FUN_0041a730.</param>
    public static string StandingClip<TState>(
        GameWorld world, CreatureObject creature, int id, string? previous, string? none, TState state,
        Func<TState, string, bool> has)
    {
        // The stance clip for the id wins, but only if the model actually has it.
        if (CombatRules.StanceClip(world, creature, id) is { } injured && has(state, injured))
        {
            return injured;
        }

        // The battle-ready id never falls back to the clip the actor left.
        if (id != Ready && previous is not null && has(state, previous))
        {
            return previous;
        }

        if (CombatRules.Clip(world, creature, Pause) is { } battleReady && has(state, battleReady))
        {
            return battleReady;
        }

        // This may be null, and it is passed through as the caller gave it.
        return none;
    }

    /// <summary>
    /// The standing pose's overlay base animation, FUN_00410530's case 0xe gates: the idle this frame's job shows
    /// when the pose foundation is not itself a looping clip, else the plain pause idle.  The engine's case 0xe
    /// test is <c>FUN_0057b2d0(actor + 4)._vptr[1] == 0xe</c>, the <c>$isLooping</c> control read.
    /// </summary>
    public static int OverlayBaseId(GameWorld world, CreatureObject creature) =>
        creature.AnimationLoops ? Pause : Shown(world, creature, IdleAnimationId(world, creature));

    /// <summary>
    /// The action state's looping idle animation id, FUN_00410530's per-state ladder: the rows of
    /// <see cref="StateIdleId"/> that are not fire-and-forget for the creature.  The callers run the engine's queue
    /// gates.
    /// </summary>
    public static int? StateLoopId(GameWorld world, CreatureObject creature, int state)
        => StateIdleId(state, TslRules.Powers(world.Data)) is { } id && !world.IsCreatureFireForget(creature, id) ? id : null;

    /// <summary>
    /// The fire-and-forget half of <see cref="StateLoopId"/>'s table (rows from FUN_00410530): the one-shot leader
    /// branch plays these over whatever the foundation shows, the engine's exact <c>FUN_00519c30 @ 0x00519c30(id, &amp;local_24, true)</c>
    /// branch.
    /// </summary>
    public static int? StateOneShotId(GameWorld world, CreatureObject creature, int state)
        => StateIdleId(state, TslRules.Powers(world.Data)) is { } id && world.IsCreatureFireForget(creature, id) ? id : null;

    /// <summary>The table behind both halves: FUN_00410530's case 0x15 state ladder.</summary>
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
        18 when tsl => 10058,
        19 when tsl => 10058,
        _ => null,
    };

    /// <summary>The action queue's <c>FUN_004e98f0</c> attack-or-cast test that switches the ready idle to the pause idle (movement.md Area 1).</summary>
    public static bool AttackOrCastQueued(CreatureObject creature)
    {
        // Any matching action anywhere in the queue counts, not only the head. An empty queue
        // gives false.
        foreach (ObjectAction action in creature.Actions)
        {
            if (action is AttackAction or CastSpellAction or ItemCastAction)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Column <c>pause</c> of animations.2da, the looping-idle bit of the engine's <c>FUN_00409b80</c> test.</summary>
    public static bool IsPause(GameWorld world, CreatureObject creature, int id) =>
        CombatRules.AnimationRow(world, creature, id) is { } row &&
        world.Data.Get2DA("animations").GetInt(row, "pause").GetValueOrDefault() != 0;

    /// <summary>
    /// A creature's effective chosen idle, FUN_00410530's per-role composition: the keyboard follower keeps the
    /// battle-ready or injured idle, else a held pause pose, else the pause idle; the follower keeps the idle as it
    /// is; the leader applies the readiness and injury gates.
    /// </summary>
    /// <param name="role">The leader runs through <see cref="IdleAnimationState.Update"/>; the others through <see cref="IdleAnimationState.Peek"/> as well.</param>
    public static int Choose(
        IdleRole role, int? current, int idle, bool attackOrCast, bool inCombat, bool injured, Func<int, bool> isPause)
        => Choose(role, current, idle, attackOrCast, inCombat, injured,
            isPause, (test, id) => test(id));

    /// <summary>Closure-free overload; the update loop's <c>CombatRules.IsPauseIdle</c>(world, creature) read is an instance method.</summary>
    public static int Choose<TState>(
        IdleRole role, int? current, int idle, bool attackOrCast, bool inCombat, bool injured,
        TState state, Func<TState, int, bool> isPause)
    {
        // Only Keyboard and Follower return here. Every other role falls through to the leader
        // composition.
        switch (role)
        {
            //-- keyboard follower: the battle-ready or injured idle as chosen, else a held pause pose, else the pause idle
            case IdleRole.Keyboard:
                // A keyboard follower ignores combat and queue gates. A held pose survives only if
                // it is a pause row.
                return idle is Ready or PauseInjured
                    ? idle
                    : current is { } posing && isPause(state, posing) ? posing : Pause;

            //-- follower: the chosen idle as it is
            case IdleRole.Follower:
                return idle;
        }

        //-- leader mode (and the camera base <c>FUN_00419cb0</c>): a held pose keeps the foundation's idle
        int shown = current ?? idle;

        //-- out of combat with nothing queued the battle-ready idle falls to the pause idle
        if (shown == Ready && !attackOrCast && !inCombat)
        {
            // This gate runs before the queue gate, so with an attack or cast queued the ready
            // idle is never lowered.
            shown = Pause;
        }

        //-- FUN_00410530's queue gates: a pending attack or cast turns a pause idle to the battle-ready idle; a
        //-- pause idle other than the choke loop turns to the injured idle while injured
        if (isPause(state, shown) && attackOrCast)
        {
            // If the pause idle is raised to ready here, the injury test below then asks whether
            // the ready id itself is a pause row.
            shown = Ready;
        }

        // The choke loop is excluded so a strangled creature keeps that loop while injured.
        return isPause(state, shown) && shown != Choke && injured ? PauseInjured : shown;
    }

    /// <summary>
    /// Whether an id is a dialog animation, the predicate run at <c>FUN_005c7350 @ 0x005c7350</c> (behaviors.md
    /// Conversation advance): ids from <see cref="Pause"/> on are dialoganimations.2da rows, lower ids are
    /// animations.2da rows with the dialog flag and fireforget or loop code, and the ids 1000-1327 and 1400-1727 count
    /// as dialog animations regardless.
    /// </summary>
    public static bool IsDialogAnimation(GameData data, int id) => id >= Pause
        ? DialogRow(data.Get2DA("dialoganimations"), id - Pause)
        : id >= 0 && DialogRow(data.Get2DA("animations"), id) || id is >= 1000 and < 1328 or >= 1400 and < 1728;

    /// <summary>The animations.2da / dialoganimations.2da test: the dialog flag with fireforget or loop code.</summary>
    private static bool DialogRow(Formats.TwoDA.TwoDATable table, int row) =>
        (uint)row < (uint)table.RowCount
        && table.GetInt(row, "dialog") == 1
        && (table.GetInt(row, "fireforget") == 1 || table.GetInt(row, "looping") == 1);

    /// <summary>
    /// The party leader's own cutscene keep of a dialog clip it displays: FUN_00410530's dialog chooser on the
    /// kExternalIntegration path, where the cutscene owns the party's clip but the per-creature animations stay
    /// bound (otherwise the chooser restarts a bark or its own held draw on every cutscene entry).
    /// </summary>
    public static bool FollowerKeepsClip(bool conversationRuns, bool dialogAnimation) =>
        conversationRuns && dialogAnimation;

    /// <summary>FUN_00410530's case 0x14 wait, drawn between 60 and 150 s.</summary>
    public static float FirstFidgetIntervalMs(int rand) => (rand % 4 + 2) * 30000f;

    /// <summary>The wait after a played fidget, drawn between 15 and 30 s.</summary>
    public static float NextFidgetIntervalMs(int rand) => (rand % 4 + 3) * 5000f;

    /// <summary>
    /// FUN_00410530's case 0x14 pick: a seven-way draw for humanoids and a five-way draw otherwise
    /// (cases 0x10-0x14).
    /// </summary>
    /// <param name="humanoid">
    /// Whether the creature is humanoid (<see cref="VisualTurning.IsHumanoid"/>), which selects the seven-way draw.
    /// </param>
    public static int FidgetId(bool humanoid, int rand) => humanoid
        ? (rand % 7) switch
        {
            0 => HeadTurnLeft,
            1 => HeadTurnRight,
            2 => PauseShrug,
            3 => PauseBored,
            _ => PauseFidget,
        }
        : (rand % 5) switch
        {
            0 => HeadTurnLeft,
            1 => HeadTurnRight,
            _ => PauseFidget,
        };
}

/// <summary>
/// FUN_00410530's chooser handler state (movement.md Area 1 case 0x14): the chosen idle and the fidget countdown,
/// armed at first with <see cref="IdleRules.FirstFidgetIntervalMs"/> and rearmed with
/// <see cref="IdleRules.NextFidgetIntervalMs"/> after a played one, resetting whenever the shown idle is not the
/// pause idle or the requested id changes.
/// </summary>
public sealed class IdleAnimationState
{
    /// <summary>The idle animation id currently chosen.</summary>
    public int? Current { get; private set; }

    /// <summary>Case 0x14's gate; negative means still unarmed, the engine's <c>0xbf800000</c> sentinel.</summary>
    public float FidgetIntervalMs { get; private set; } = -1f;

    /// <summary>Milliseconds since the last played fidget, case 0x17's sum.</summary>
    public float FidgetTimerMs { get; private set; }

    /// <summary>A dialog script command's interruption, FUN_00410530's case 0x16.</summary>
    public void Interrupt()
    {
        // Clearing the choice makes the next Update see a change and request the loop again. The
        // fidget interval is kept.
        Current = null;
        FidgetTimerMs = 0f;
    }

    /// <summary>Restart the wait, the engine's write of zero into 0x88 when the conversation starts.</summary>
    public void ResetFidgetTimer() => FidgetTimerMs = 0f;

    /// <summary>Hold the wait until a one-shot idle finishes, case 0x01's <c>cRam00796318.local_100 = 0</c>.</summary>
    public void OneShotPlaying() => FidgetTimerMs = 0f;

    /// <summary>An oriented palette draw's interruption when its id differs, the case-0x17 line. </summary>
    public void Request(int id)
    {
        // Re-requesting the same id keeps the fidget wait running.
        if (Current != id)
        {
            FidgetTimerMs = 0f;
        }

        Current = id;
    }

    /// <summary>Restart the wait with an interval of the given seconds.</summary>
    public void DelayFidget(float seconds)
    {
        FidgetTimerMs = 0f;
        // The new interval stays until the next played fidget rearms it from the random draw.
        FidgetIntervalMs = seconds * 1000f;
    }

    /// <summary>
    /// One frame: choose the idle by its role (<paramref name="rand"/> is the engine RNG's draw, the
    /// FUN_00406400 + FUN_00404a70 continuation that also gates the fidget countdown) and return the frame's shown
    /// idle with any fidget (dead creatures keep their current idle, else the pause idle, movement.md Area 1).
    /// </summary>
    public IdleFrame Update(
        GameWorld world, CreatureObject creature, IdleRole role, float dt, Func<int> rand)
    {
        // The arming draw happens once, before the dead check, so even a dead creature consumes it
        // on its first frame.
        if (FidgetIntervalMs < 0)
        {
            FidgetIntervalMs = IdleRules.FirstFidgetIntervalMs(rand());
        }

        // A dead creature returns before the fidget timer and the choice, so Current is frozen and
        // no loop is requested.
        if (creature.IsDead)
        {
            return new IdleFrame(Current ?? IdleRules.Pause, null);
        }

        //-- FUN_00410530's case 0x14/0x17: fidget once the pause idle has stood out its wait, outside conversations
        int? fidget = null;
        // The timer counts only while the previous frame's choice shows as the pause idle. With no
        // choice yet, the timer resets.
        if (Current is { } playing && IdleRules.Shown(world, creature, playing) == IdleRules.Pause)
        {
            FidgetTimerMs += dt * 1000f;
            // During a conversation the timer keeps growing past the interval, so a fidget fires
            // on the first frame afterwards.
            if (FidgetTimerMs >= FidgetIntervalMs && world.Conversation is null)
            {
                // There are two draws in fixed order, the pick and then the next interval.
                // Reordering them changes every later random result.
                fidget = IdleRules.FidgetId(VisualTurning.IsHumanoid(world, creature), rand());
                FidgetTimerMs = 0f;
                FidgetIntervalMs = IdleRules.NextFidgetIntervalMs(rand());
            }
        }
        else
        {
            FidgetTimerMs = 0f;
        }

        //-- a changed choice requests its loop; the fidget plays only over the pause idle
        int? previous = Current;
        Current = Chosen(world, creature, role);
        // The first Update always requests a loop, because the previous choice is null.
        if (Current != previous)
        {
            world.LoopRequested(creature, Current.Value);
        }

        int shown = IdleRules.Shown(world, creature, Current.Value);
        // The fidget was decided against last frame's choice. It is returned only if this frame's
        // shown idle is still the pause idle. The timer has been reset either way.
        return new IdleFrame(shown, shown == IdleRules.Pause ? fidget : null);
    }

    /// <summary>One inactive frame: the display string there too, the animations step runs on every object.</summary>
    public int Peek(GameWorld world, CreatureObject creature, IdleRole role) =>
        creature.IsDead ? Current ?? IdleRules.Pause : IdleRules.Shown(world, creature, Chosen(world, creature, role));

    private int Chosen(GameWorld world, CreatureObject creature, IdleRole role)
    {
        int idle = IdleRules.IdleAnimationId(world, creature);
        //-- a keyboard follower in an action state with its own idle takes the leader pick
        if (role == IdleRole.Keyboard && IdleRules.StateIdleId(creature.HighestState, TslRules.Powers(world.Data)).HasValue)
        {
            // A keyboard follower in an action state that has its own idle row is routed through
            // the leader composition.
            role = IdleRole.Other;
        }

        // World and creature travel as the tuple state, so the predicate captures nothing.
        return IdleRules.Choose(role, Current, idle, IdleRules.AttackOrCastQueued(creature), creature.InCombat,
            CombatRules.Injured(world, creature), (world, creature), (w, id) => IdleRules.IsPause(w.Item1, w.Item2, id));
    }
}
