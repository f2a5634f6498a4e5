using System;
using Pelbenia.Core;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Game.World;

/// <summary>
/// A decision the idle machine has made: which clip to play next and how.
/// </summary>
public readonly record struct IdleClip(string Name, bool Loop, bool Restart, TurnAnimationKind Kind);

/// <summary>
/// Decides a standing creature's idle clip: the clip of the creature's idle state, with fidgets played on top
/// while they last.
/// </summary>
public sealed class IdleView
{
    string _fidget;
    int _fidgetId;
    string _shown;
    float _fidgetLeft;

    /// <summary>The world whose random stream the idle machine draws from.</summary>
    GameWorld _randWorld;
    Func<int> _rand;

    /// <summary>
    /// IdleRandom is used when set, otherwise the world's main Random.
    /// </summary>
    static Func<int> RandOf(GameWorld world) =>
        () => BasicFunctions.CrtRand(world.IdleRandom ?? world.Random);

    /// <summary>
    /// Something other than the idle poses was told to play, so reset the idle state and stop any fidget.
    /// </summary>
    public void Interrupt(CreatureObject core)
    {
        core.IdleState.Interrupt();
        _fidget = null;
    }

    /// <summary>
    /// A turn clip is playing on the body: reset the fidget timer and stop any fidget.
    /// </summary>
    public void TurnClipPlaying(CreatureObject core)
    {
        core.IdleState.ResetFidgetTimer();
        _fidget = null;
    }

    /// <summary>
    /// Another clip is playing over a standing figure: a one-shot lets the idle state wait it out, anything
    /// else interrupts the idle state.
    /// </summary>
    public void OtherClipPlaying(CreatureObject core, bool oneShot)
    {
        // A one-shot clears the fidget but leaves the idle state to wait the clip out.
        if (oneShot) { core.IdleState.OneShotPlaying(); _fidget = null; }
        else Interrupt(core);
    }

    /// <summary>
    /// The clip the body should play now, state machine first and fidget on top. The fidget only overrides while
    /// it has time left to play, so its own clock runs off <paramref name="dt"/>.
    /// </summary>
    public IdleClip Next(GameWorld world, CreatureObject core, Creature visual, IdleRole role, float dt)
    {
        // The draw function is only rebuilt when the world changes, not allocated on every call.
        if (!ReferenceEquals(_randWorld, world))
        {
            _randWorld = world;
            _rand = RandOf(world);
        }
        IdleFrame frame = core.IdleState.Update(world, core, role, dt, _rand);

        if (_fidget != null)
        {
            _fidgetLeft -= dt;
            // A running fidget ends when its clip time runs out or the frame id is no longer
            // 10000.
            if (_fidgetLeft <= 0 || frame.Id != 10000)
                _fidget = null;
        }

        bool restart = false;
        // A new fidget is only taken when its id maps to a clip that resolves on this body with a
        // positive length. It replaces any fidget already running, and Restart makes the clip
        // start over.
        if (frame.Fidget is int fidgetId && CombatRules.Clip(world, core, fidgetId) is { } fidget
            && visual.Resolve(fidget) is { Clip.Length: > 0 } binding)
        {
            _fidget = fidget;
            _fidgetId = fidgetId;
            _fidgetLeft = binding.Clip.Length;
            restart = true;
            if (world.Trace || world.TraceFollowers)
                ConsoleLog.Print($"fidget: t {world.Time:0.00} {(core.Tag.Length > 0 ? core.Tag : "player")} {fidget}");
        }

        if (_fidget != null)
        {
            // Only fidget ids 10053 and 10054 report HeadTurn.
            bool action = _fidgetId is 10053 or 10054;
            return new IdleClip(_fidget, Loop: false, Restart: restart,
                Kind: action ? TurnAnimationKind.HeadTurn : TurnAnimationKind.Other);
        }

        // _shown is only updated on the standing path and is passed back as the last clip shown.
        _shown = StandingClip(world, core, visual, frame.Id);
        TurnAnimationKind kind = frame.Id switch
        {
            10000 => TurnAnimationKind.Idle,
            10001 => TurnAnimationKind.Ready,
            _ => TurnAnimationKind.Other,
        };
        return new IdleClip(_shown, Loop: true, Restart: false, Kind: kind);
    }

    // The standing clip for an idle id on this body, given the clip shown last.
    string StandingClip(GameWorld world, CreatureObject core, Creature visual, int id) =>
        IdleRules.StandingClip(world, core, id, _shown, "pause1",
            visual, (v, name) => v.Resolve(name) != null);

    /// <summary>
    /// The clip to hold while a cast is underway: the world's cast loop clip, else the standing clip for the
    /// idle state's next id.
    /// </summary>
    public string ReactionLoop(GameWorld world, CreatureObject core, Creature visual, IdleRole role) =>
        world.CastLoopClip(core)
        ?? StandingClip(world, core, visual, core.IdleState.Peek(world, core, role));

    /// <summary>
    /// The clip an idle id plays on <paramref name="visual"/>, with no clip shown before.
    /// </summary>
    public static string ClipFor(GameWorld world, CreatureObject core, Creature visual, int id) =>
        IdleRules.StandingClip(world, core, id, null, "pause1",
            visual, (v, name) => v.Resolve(name) != null);
}
