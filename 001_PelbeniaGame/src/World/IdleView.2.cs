using System;
using Pelbenia.Animation;
using Pelbenia.Core;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Game.World
{
    /// <summary>One frame's pose request: the clip to play, whether it loops, whether it restarts,
    /// and how turn animations are keyed to it.</summary>
    public readonly record struct IdleClip(string Name, bool Loop, bool Restart, TurnAnimationKind Kind);

    /// <summary>Picks a creature's idle animation: the standing loop, or a one-shot fidget clip.</summary>
    public sealed class IdleView
    {
        private string _fidget;
        private int _fidgetId;
        private string _shown;
        private float _fidgetLeft;
        private GameWorld _randWorld;
        private Func<int> _rand;

        /// <summary>
        /// The generator is built per world so draws come from that world's Random.
        /// </summary>
        private static Func<int> RandOf(GameWorld world) => () => BasicFunctions.CrtRand(world.Random);

        /// <summary>Cancels the idle state and any running fidget.</summary>
        public void Interrupt(CreatureObject core)
        {
            core.IdleState.Interrupt();
            _fidget = null;
        }
        /// <summary>A turn clip started: restarts the fidget timer and ends any running fidget.</summary>
        public void TurnClipPlaying(CreatureObject core)
        {
            core.IdleState.ResetFidgetTimer();
            _fidget = null; // the turn interrupted any in-flight fidget
        }
        /// <summary>Any other clip started: a one-shot keeps the idle state, anything else interrupts it.</summary>
        public void OtherClipPlaying(CreatureObject core, bool oneShot)
        {
            if (oneShot)
            {
                core.IdleState.OneShotPlaying();
                _fidget = null;
            }
            else Interrupt(core);
        }

        /// <summary>One frame's pose: a fidget plays once when the idle state asks for one and the
        /// body has the clip; otherwise the standing loop for the current idle state.</summary>
        public IdleClip Next(GameWorld world, CreatureObject core, Creature visual, IdleRole role, float dt)
        {
            // The rand closure is rebuilt only when the world changes, so a new world never draws
            // from the old world's random state.
            if (_randWorld != world) { _randWorld = world; _rand = RandOf(world); }
            IdleFrame frame = core.IdleState.Update(world, core, role, dt, _rand);

            // A running fidget ends when its clip has played out or the idle state leaves standing.
            if (_fidget != null)
            {
                _fidgetLeft -= dt;
                // Id 10000 is the standing state; any other id ends the fidget early, even while
                // its clip still has time left.
                if (_fidgetLeft <= 0 || frame.Id != 10000) _fidget = null;
            }
            bool oneShot = false;
            if (frame.Fidget is int fidget)
            {
                string name = CombatRules.Clip(world, core, fidget);
                if (name != null)
                {
                    ClipBinding clip = visual.Resolve(name);
                    // A fidget starts only when the body resolves the clip and it has a positive
                    // length; otherwise the frame falls back to the standing loop and the fidget
                    // request is dropped.
                    if (clip?.Clip is { Length: > 0 })
                    {
                        _fidget = name;
                        _fidgetId = fidget;
                        // The countdown uses the clip length in seconds, and dt comes off it each
                        // frame, so the fidget is held for exactly one playthrough.
                        _fidgetLeft = clip.Clip.Length;
                        oneShot = true;
                        if (world.Trace || world.TraceFollowers)
                        {
                            string tag = (core.Tag.Length > 0) ? core.Tag : "player";
                            ConsoleLog.Print($"fidget: t {world.Time:0.00} {tag} {name}");
                        }
                    }
                }
            }
            if (_fidget != null)
            {
                // Fidgets 10053 and 10054 run the step-scaled turn animation.
                int fidgetId = _fidgetId;
                TurnAnimationKind kind = fidgetId == 10053 || fidgetId == 10054
                    ? TurnAnimationKind.StepScaled : TurnAnimationKind.None;
                // Restart is true only on the frame the fidget starts, and later frames keep the
                // clip going without restarting it; Loop is false because a fidget plays once.
                return new IdleClip(_fidget, false, oneShot, kind);
            }

            string standing = StandingClip(world, core, visual, frame.Id);
            // The last standing clip is passed to IdleRules on the next call as the previously
            // shown clip.
            _shown = standing;
            // Standing id 10000 keys turns to step scaling and 10001 to velocity, while any other
            // id gets no turn animation.
            TurnAnimationKind kindOfFrame = frame.Id switch { 10000 => TurnAnimationKind.StepScaled, 10001 => TurnAnimationKind.Velocity, _ => TurnAnimationKind.None };
            return new IdleClip(standing, true, false, kindOfFrame);
        }

        private string StandingClip(GameWorld world, CreatureObject core, Creature visual, int id)
            => IdleRules.StandingClip(world, core, id, _shown, "pause1", visual, static (v, name) => v.Resolve(name) != null);

        /// <summary>The loop to hold during a reaction: the cast loop if there is one, else the
        /// standing loop for the idle state's next id.</summary>
        public string ReactionLoop(GameWorld world, CreatureObject core, Creature visual, IdleRole role)
        {
            string cast = world.CastLoopClip(core);
            // Peek gives the idle state's next id, which is used for the standing loop when there
            // is no cast loop.
            return cast ?? StandingClip(world, core, visual, core.IdleState.Peek(world, core, role));
        }

        /// <summary>The standing clip for an idle id, with no previously shown clip.</summary>
        public static string ClipFor(GameWorld world, CreatureObject core, Creature visual, int id)
            => IdleRules.StandingClip(world, core, id, null, "pause1", visual, static (v, name) => v.Resolve(name) != null);
    }
}
