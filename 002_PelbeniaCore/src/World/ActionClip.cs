/*
 * Drives one creature action's animation. Start plans the clip and its end time, shows it and
 * returns the object. The caller then calls Tick with the elapsed milliseconds on each update, and
 * End when the action finishes. Tick shows the clip again when the resolved animation changes or a
 * dialogue gesture would cover it. It also plays a single UI cue for lock and mine actions once
 * their cue time has passed. End drops the server idle hold and stops the clip only if the
 * creature still requests it.
 */
namespace Pelbenia.Core.World;

internal sealed class ActionClip
{
    public const int UnlockDoor = 10128;

    public const int UnlockContainer = 10131;
    public const float UnlockDuration = 1.5f;

    public const float LockpickSoundAt = 0.25f;

    public const int DisableMine = 10132;

    public const int DisableDoor = 10134;
    public const int DisablePlaceable = 10135;

    public const int RecoverMine = 10141;

    public const int GetFromGround = 10059;
    public const int GetFromTable = 10060;

    public const int SetMine = 10140;
    public const float MineDuration = 4.5f;
    public const float SetMineDuration = 2f;
    public const float MineSoundAt = 0.75f;

    /// <summary>
    /// Set once the cue time is reached, so Tick checks for and plays its sound at most once per
    /// action.
    /// </summary>
    private bool _sounded;

    /// <summary>
    /// True when a non-looping clip started while the body was held. Resend and End then leave that
    /// clip to play out.
    /// </summary>
    private bool _playsOut;

    private readonly bool _fireForget;
    /// <summary>
    /// Optional predicate that decides whether a clip loops. ClipLoops ignores it for
    /// fire-and-forget actions, so those never loop.
    /// </summary>
    private readonly System.Func<string, bool>? _looping;

    private ActionClip(int id, long endTick, bool fireForget, System.Func<string, bool>? looping)
    {
        Id = id;
        EndTick = endTick;
        _fireForget = fireForget;
        _looping = looping;
    }

    public int Id { get; }
    /// <summary>
    /// The animation id actually displayed, which can differ from Id after
    /// GameWorld.ResolvedAnimation.
    /// </summary>
    public int Shown { get; private set; }
    public string? Clip { get; private set; }
    /// <summary>
    /// The creature's animation serial, captured after each non-one-shot Show.
    /// </summary>
    public int Serial { get; private set; }

    public bool Loops
    {
        get { string? c = Clip; return c != null && ClipLoops(c); }
    }

    public long EndTick { get; }

    /// <summary>
    /// The play decision: the clip to play, how long to count it for, and whether it is
    /// fire-and-forget.
    /// </summary>
    public static (string? Clip, long EndTick, bool FireForget) Plan(
        GameWorld world, CreatureObject creature, int id, float speed, float duration)
    {
        bool fireForget = world.IsCreatureFireForget(creature, id);

        string? named = CombatRules.Clip(world, creature, id);
        string? clip = named != null && world.CreatureHasAnimation(creature, named) ? named : null;
        float length = clip != null ? world.CreatureAnimationLength(creature, clip) : 0f;

        bool held = world.BodyHeld(creature);
        // A held body counts almost no time. Otherwise the clip's length is used, or one second
        // when there is no clip. Speed then divides by its magnitude: a 2 s clip at speed -0.5
        // counts 4 s.
        float seconds = held ? 0.001f : length > 0f ? length : 1f;
        if (speed != 0f)
            seconds /= System.MathF.Abs(speed);
        // A positive explicit duration replaces the computed time, but for fire-and-forget actions
        // only while the body is held.
        if (duration > 0f && (held || !fireForget))
            seconds = duration;

        return (clip, ReferenceFrameGrid.Ms(seconds), fireForget);
    }

    public static ActionClip Start(
        GameWorld world, CreatureObject creature, int id, float intervalSeconds, float endSeconds,
        System.Func<string, bool>? looping = null)
    {
        var (clip, endTick, fireForget) = Plan(world, creature, id, intervalSeconds, endSeconds);

        creature.Motion = CreatureMotion.Idle;

        // The end tick is rounded onto the frame grid by TicksAtLeast.
        var action = new ActionClip(id, ReferenceFrameGrid.TicksAtLeast(endTick), fireForget, looping);

        int shown = GameWorld.ResolvedAnimation(creature, id);
        action.Show(world, creature, shown, action.UnderGesture(world, creature, shown));

        // Must follow Show, because Show is what sets Clip.
        action._playsOut = action.Clip != null && !action.ClipLoops(action.Clip) && world.BodyHeld(creature);

        if (world.Trace)
            world.Log(
                $"[trace] {world.Time:0.000}s {creature}: action clip {id}"
                + (action.Shown != id ? $" (as {action.Shown})" : "")
                + $" {action.Clip ?? "(none)"} for {endTick} ms");

        return action;
    }

    private bool UnderGesture(GameWorld world, CreatureObject creature, int shown)
    {
        // Fire-and-forget actions are never treated as cut by a dialogue gesture.
        if (_fireForget)
            return false;
        var conversation = world.Conversation;
        return conversation != null && !conversation.Ended && conversation.ShowsGestureOver(creature, shown);
    }

    private bool ClipLoops(string clip) => !_fireForget && _looping != null && _looping(clip);

    private void Show(GameWorld world, CreatureObject creature, int shown, bool cut, bool resent = false)
    {
        Shown = shown;
        string? external = CombatRules.Clip(world, creature, shown);
        Clip = external != null && world.CreatureHasAnimation(creature, external) ? external : null;

        // A fire-and-forget clip with a flourish goes through the one-shot queue and returns
        // early, so Serial is not updated.
        if (Clip != null && _fireForget && world.ShowsFlourish(creature))
        {
            creature.ServerAnimation = shown;
            world.QueueOneShot(creature, Clip, shown, false, false);
            return;
        }

        if (Clip != null)
        {
            // When the clip is shown over a gesture (cut), overlap is disabled so it replaces what
            // is playing.
            creature.PlayAnimation(
                Clip, loop: ClipLoops(Clip), overlay: Pelbenia.Core.Game.AnimationIds.IsOverlay(shown),
                rate: 1f, duration: null, id: shown, allowOverlap: !cut,
                fromClient: resent);
        }
        else
        {
            world.HoldClipless(creature, shown);
        }
        Serial = creature.AnimationSerial;
    }

    private void Resend(GameWorld world, CreatureObject creature)
    {
        if (_fireForget || _playsOut || world.RefusesServerAnimation(creature))
            return;

        int actual = GameWorld.ResolvedAnimation(creature, Id);
        bool cut = Clip != null && UnderGesture(world, creature, actual);
        // Nothing is sent when the resolved id is unchanged and no gesture needs cutting.
        if (actual == Shown && !cut)
            return;

        if (world.Trace)
            world.Log($"[trace] {world.Time:0.000}s {creature}: action clip {Id} sent again as {actual}"
                      + (cut ? " over the dialogue's gesture" : ""));
        Show(world, creature, actual, cut, resent: true);
    }

    public void Tick(GameWorld world, CreatureObject creature, long elapsedMs)
    {
        Resend(world, creature);

        if (_sounded)
            return;

        (string? sound, float soundAt) = Id switch
        {
            UnlockDoor or UnlockContainer => ("gui_lockpick", LockpickSoundAt),
            DisableMine or DisableDoor or DisablePlaceable or RecoverMine => ("gui_minedisarm", MineSoundAt),
            SetMine => ("gui_minearm", MineSoundAt),
            _ => (null, 0f)
        };

        // Actions without a cue return here. The others wait until the elapsed milliseconds reach
        // the cue time converted by ReferenceFrameGrid.Ms.
        if (sound == null || elapsedMs < ReferenceFrameGrid.Ms(soundAt))
            return;

        // Marked even when the creature is not the leader, so a follower's cue is skipped for good
        // rather than checked again.
        _sounded = true;

        // Only the leader hears the cue.
        if (creature == world.Leader)
            world.PlayUiSound(sound);
    }

    public void End(GameWorld world, CreatureObject creature)
    {
        world.SetServerIdle(creature, false);

        // The clip is stopped only if the creature still requests it, so a clip started since then
        // is not cut off. A clipless action asks for idle instead.
        if (Clip != null && !_playsOut && creature.RequestedAnimation == Clip)
            creature.PlayAnimation(null);
        else if (Clip == null)
            world.RequestIdle(creature);
    }
}
