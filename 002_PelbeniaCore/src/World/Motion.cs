using System;
using System.Collections.Generic;
using System.Numerics;

namespace Pelbenia.Core.World;

/// The step a creature takes one frame on the way to facing another way.
public readonly record struct TurnStep(float Facing, int Side, bool Snapped);

/// Turns a character rather than snapping it, one frame at a time.
public static class VisualTurning
{
    /// Radians we swing per millisecond at full speed.
    public const float RadiansPerMs = 0.004f;

    /// Slowest we turn, reached when we are already nearly facing the way we mean to go. The
    /// curve is `\mathrm{clamp}(3(1 - d), 0.55, 1)`.
    public const float MinFactor = 0.55f;

    public const float MaxFactor = 1f;

    /// A turn whose headings differ by more than this many degrees counts as a large turn.
    public const float ClipThresholdDegrees = 15f;

    /// How fast a creature in a fight turns to face the one it means to strike, in degrees
    /// per millisecond.
    public const float CombatDegreesPerMs = 0.9f;

    /// The `anims.2da` rows of a creature's turning clips.
    public const int TurnLeftRow = 367;
    public const int TurnRightRow = 368;

    /// How long one slot of the turning clip lasts: the thirty-three-millisecond beat.
    public const float SlotMs = 33.333336f;

    /// How one step is charged from the way the character already faces: three times one
    /// minus the dot, doubled when running, clamped into `[0.55, 1]`.
    public static float Factor(float dot, bool running)
    {
        // The dot is the cosine of the gap. With a dot of 0.9 the value is 0.3, raised to the 0.55
        // floor; with a dot of 0.7 it is 0.9, and with a dot of 0 or below it is held at 1.
        // Running doubles the value before the clamp, so a running turn reaches full speed from a
        // dot of about 0.83.
        float value = 3f * (1f - dot);

        if (running)
        {
            value *= 2f;
        }

        return Math.Clamp(value, MinFactor, MaxFactor);
    }

    /// <summary>
    /// Facing 0 points along +Y, and a positive facing turns toward -X.
    /// </summary>
    public static Vector2 Direction(float facing) =>
        new(-MathF.Sin(facing), MathF.Cos(facing));

    /// One step of turning, charged by the milliseconds of this frame.
    public static TurnStep Step(float facing, Vector2 wanted, float dtMs, bool running)
    {
        // A wanted direction of near zero length cannot be normalized, so the facing is kept
        // unchanged.
        if (wanted.LengthSquared() < 1e-12f)
        {
            return new TurnStep(facing, 0, false);
        }

        Vector2 target = Vector2.Normalize(wanted);
        Vector2 now = Direction(facing);
        float dot = Math.Clamp(Vector2.Dot(target, now), -1f, 1f);
        // The sign of the 2D cross product of the current and the wanted direction picks the side.
        // A gap of exactly zero or exactly a half turn counts as +1.
        int side = now.X * target.Y - now.Y * target.X >= 0f ? 1 : -1;

        // Lined up already.
        if (dot >= 1f)
        {
            return new TurnStep(facing, 0, false);
        }

        float angle = dtMs * Factor(dot, running) * RadiansPerMs;

        // Keep stepping only while one step of this size still falls short of the gap; once
        // cos(angle) is no more than dot, the step would pass the target, so the step snaps onto
        // it instead. For example, 16 ms at factor 1 gives 0.064 rad, and that snaps once the gap
        // is under 0.064 rad.
        if (MathF.Cos(angle) > dot)
        {
            return new TurnStep(Wrap(facing + angle * side), side, false);
        }

        return new TurnStep(GameGeometry.FacingOf(target), side, true);
    }

    /// One step of turning, stepped slot by slot the way a turning clip is stepped.
    /// `clock` carries the slot between frames.
    public static TurnStep Advance(
        ref TurnClock clock,
        float facing,
        Vector2 wanted,
        float dtMs,
        bool running)
    {
        if (wanted.LengthSquared() < 1e-12f)
        {
            return new TurnStep(facing, 0, false);
        }

        Vector2 target = Vector2.Normalize(wanted);
        int side = 0;
        float left = dtMs;

        // This loop spends the frame's milliseconds slot by slot. Leftovers under a microsecond
        // are dropped, so the loop always ends.
        while (left > 1e-3f)
        {
            Vector2 now = Direction(facing);
            float dot = Math.Clamp(Vector2.Dot(target, now), -1f, 1f);

            if (dot >= 1f)
            {
                clock.Reset();

                return new TurnStep(facing, side, false);
            }

            int step = now.X * target.Y - now.Y * target.X >= 0f ? 1 : -1;
            side = step;

            // A new slot starts once the previous one has played out.
            if (clock.SlotLeftMs <= 1e-3f)
            {
                // The pace is fixed once for each slot from the dot at its start, and kept until
                // the slot has played out. This keeps a turn at the same pace whether a frame
                // covers part of a slot or several slots.
                float angle = SlotMs * Factor(dot, running) * RadiansPerMs;
                clock.Snapping = MathF.Cos(angle) <= dot;

                // For a snapping slot the pace is set so that the slot's 33.3 ms covers exactly
                // the remaining arc, Acos(dot), which makes it land on the target when the slot
                // ends.
                clock.RadiansPerMs = clock.Snapping
                    ? MathF.Acos(dot) / SlotMs
                    : angle / SlotMs;

                clock.SlotLeftMs = SlotMs;
            }

            float spend = MathF.Min(left, clock.SlotLeftMs);
            float arc = spend * clock.RadiansPerMs;
            clock.SlotLeftMs -= spend;
            left -= spend;

            // The test snaps on reaching or passing the target in this spend, or when a snapping
            // slot has run out, so float drift cannot leave it a hair short.
            if (MathF.Cos(arc) <= dot || (clock.Snapping && clock.SlotLeftMs <= 1e-3f))
            {
                clock.Reset();

                return new TurnStep(GameGeometry.FacingOf(target), step, true);
            }

            facing = Wrap(facing + arc * step);
        }

        return new TurnStep(facing, side, false);
    }

    /// How a creature in a fight swings round to face its target: the short way, at a fixed
    /// pace, snapping onto the target's facing once the gap fits in one step.
    public static TurnStep CombatStep(float facing, Vector2 wanted, float dtMs)
    {
        if (wanted.LengthSquared() < 1e-12f)
        {
            return new TurnStep(facing, 0, false);
        }

        float wantedFacing = GameGeometry.FacingOf(wanted);
        // Wrapping the gap into (-π, π] makes the combat turn go the short way round.
        float gap = Wrap(wantedFacing - facing);
        // 0.9 degrees per millisecond is about 0.0157 rad per ms, so a 16 ms frame turns about
        // 0.25 rad.
        float step = dtMs * CombatDegreesPerMs * (MathF.PI / 180f);

        if (MathF.Abs(gap) <= step)
        {
            return new TurnStep(wantedFacing, Math.Sign(gap), true);
        }

        int side = gap > 0f ? 1 : -1;

        return new TurnStep(Wrap(facing + step * side), side, false);
    }

    /// Whether a turn to where we mean to go is past the clip threshold.
    public static bool IsLargeTurn(float facing, Vector2 wanted)
    {
        if (wanted.LengthSquared() < 1e-12f)
        {
            return false;
        }

        Vector2 target = Vector2.Normalize(wanted);
        Vector2 now = Direction(facing);

        if (Vector2.Dot(target, now) >= 1f)
        {
            return false;
        }

        // This is a plain difference of headings, with no wrap. Headings near the seam of the
        // heading range can read as a large turn even when the real gap is small.
        float degrees = Math.Abs(
            GameGeometry.HeadingDegrees(now) - GameGeometry.HeadingDegrees(target));

        return degrees > ClipThresholdDegrees;
    }

    /// Which clip stands for the way we are turning, if the way we are turning is one we play.
    public static TurnClipChoice ChooseClip(TurnAnimationKind current, bool humanoid, int side)
    {
        return current switch
        {
            TurnAnimationKind.HeadTurn => TurnClipChoice.StopHeadTurn,

            TurnAnimationKind.Ready => side > 0
                ? TurnClipChoice.TurnLeft
                : TurnClipChoice.TurnRight,

            TurnAnimationKind.Idle when humanoid => side > 0
                ? TurnClipChoice.TurnLeft
                : TurnClipChoice.TurnRight,

            _ => TurnClipChoice.None
        };
    }

    /// Which way the character turns when it swings from where it faces to where it means to
    /// go (+1 for one, -1 for the other).
    public static int SideOf(float facing, Vector2 wanted)
    {
        Vector2 now = Direction(facing);

        return now.X * wanted.Y - now.Y * wanted.X >= 0f ? 1 : -1;
    }

    /// Whether it faces the enemy it means to strike: in a fight, with no move queued and a
    /// live hostile target other than itself.
    public static bool InCombatFacing(GameWorld world, CreatureObject creature)
    {
        if (!creature.InCombat || HasMoveQueued(creature))
        {
            return false;
        }

        GameObject? target = creature.AttemptedAttackTarget;

        return target is not null
            && !target.Destroyed
            && !ReferenceEquals(target, creature)
            && Factions.IsEnemy(world, creature, target);
    }

    private static bool HasMoveQueued(CreatureObject creature)
    {
        foreach (ObjectAction action in creature.Actions)
        {
            if (action is MoveAction)
            {
                return true;
            }
        }

        return false;
    }

    /// Whether this creature is held still: a dead creature does not turn.
    public static bool Frozen(CreatureObject creature) => creature.IsDead;

    /// The clip ids that count as idling.
    public static readonly int[] IdleIds = [10000, 10030, 10038, 10039, 10040, 10041, 10042, 10154, 10155];

    /// The clip ids that count as a head turn.
    public static readonly int[] HeadTurnIds = [10053, 10054];

    /// Whether it is humanoid: its appearance's model type starts with a B or an F.
    public static bool IsHumanoid(GameWorld world, CreatureObject creature)
    {
        string model = world.Data.Get2DA("appearance")
            .GetString(creature.AppearanceType, "modeltype") ?? "";

        if (model.Length == 0)
        {
            return false;
        }

        return model[0] is 'B'
            or 'F'
            or 'b'
            or 'f';
    }

    public static TurnAnimationKind Classify(
        GameWorld world,
        CreatureObject creature,
        string clip)
    {
        // The checks run in order and the first match wins, so a clip that is both a ready stance
        // and an idle one counts as Ready.
        if (Matches(world, CombatRules.StanceClip(world, creature, 10001), clip))
        {
            return TurnAnimationKind.Ready;
        }

        if (Matches(world, CombatRules.AnimationName(world, TurnLeftRow), clip)
            || Matches(world, CombatRules.AnimationName(world, TurnRightRow), clip))
        {
            return TurnAnimationKind.TurnClip;
        }

        foreach (int id in IdleIds)
        {
            if (Matches(world, CombatRules.Clip(world, creature, id), clip))
            {
                return TurnAnimationKind.Idle;
            }
        }

        foreach (int id in HeadTurnIds)
        {
            if (Matches(world, CombatRules.Clip(world, creature, id), clip))
            {
                return TurnAnimationKind.HeadTurn;
            }
        }

        if (Matches(world, CombatRules.Clip(world, creature, 10004), clip))
        {
            return TurnAnimationKind.Running;
        }

        return TurnAnimationKind.Other;
    }

    /// <summary>
    /// A null name never matches. Names are compared without regard to case.
    /// </summary>
    private static bool Matches(GameWorld world, string? name, string clip) =>
        name is not null && string.Equals(name, clip, StringComparison.OrdinalIgnoreCase);

    /// Whether the creature turns to follow the look of the one it follows: its first queued
    /// action is following a leader and no conversation shot holds its facing.
    public static bool TurnsToFollowLook(GameWorld world, CreatureObject creature)
    {
        LinkedListNode<ObjectAction>? next = creature.Actions.First;

        if (next?.Value is not FollowLeaderAction)
        {
            return false;
        }

        // A conversation shot that holds the facing wins over the follow look.
        if (world.Conversation?.HoldsShotFacing(creature) == true)
        {
            return false;
        }

        return true;
    }

    /// The way it means to go: the look of its follow entry while it follows one, otherwise
    /// the way it already faces.
    public static Vector2 WantedDirection(GameWorld world, CreatureObject creature)
    {
        // A null world skips the follow look and keeps the current facing. An unoccupied follow
        // entry does the same.
        if (world is not null && TurnsToFollowLook(world, creature))
        {
            FollowEntry? entry = world.Following.EntryOf(creature);

            if (entry is not null && entry.Occupied)
            {
                return entry.Look;
            }
        }

        return Direction(creature.Facing);
    }

    private static float Wrap(float radians)
    {
        // Adding or removing whole turns brings any input into (-π, π]. An input of exactly -π
        // becomes π.
        while (radians > MathF.PI) { radians -= 2f * MathF.PI; }
        while (radians <= -MathF.PI) { radians += 2f * MathF.PI; }

        return radians;
    }

    /// How far a turn has run, carried from one frame to the next, so the turn keeps the
    /// same pace whatever the frame rate.
    public struct TurnClock
    {
        /// Milliseconds left of the current slot of the turning clip.
        public float SlotLeftMs;

        /// Ends the current slot, so the next step starts a new one.
        public void Reset() => SlotLeftMs = 0f;

        /// The radians turned per millisecond within the current slot.
        public float RadiansPerMs;

        /// Whether the current slot ends on the wanted facing.
        public bool Snapping;
    }
}

/// Which clips a character is walked and run with, worked out again only when its model,
/// appearance or held weapons change.
public sealed class WeaponMotionClips
{
    public const string PlainWalk = "walk";
    public const string PlainRun = "run";

    private bool _chosen;
    private object? _model;
    private int _appearance;
    private ItemObject? _right;
    private ItemObject? _left;
    private bool _rightPowered;
    private bool _leftPowered;

    public string Walk { get; private set; } = PlainWalk;
    public string Run { get; private set; } = PlainRun;
    public string PlainWalkClip { get; private set; } = PlainWalk;
    public string PlainRunClip { get; private set; } = PlainRun;

    public void Refresh(
        GameWorld world,
        CreatureObject creature,
        object? model,
        Func<string, bool> modelHas)
    {
        ItemObject? right = KeptHands.Shown(creature, InventorySlots.RightWeapon);
        ItemObject? left = KeptHands.Shown(creature, InventorySlots.LeftWeapon);
        bool rightPowered = right is not null && right.Powered;
        bool leftPowered = left is not null && left.Powered;

        // The choice is worked out again only when one of the cached inputs differs. The weapons
        // are compared by reference, so a different item object with the same contents still
        // counts as a change.
        if (_chosen
            && model == _model
            && creature.AppearanceType == _appearance
            && ReferenceEquals(right, _right)
            && ReferenceEquals(left, _left)
            && rightPowered == _rightPowered
            && leftPowered == _leftPowered)
        {
            return;
        }

        _chosen = true;
        _model = model;
        _appearance = creature.AppearanceType;
        _right = right;
        _left = left;
        _rightPowered = rightPowered;
        _leftPowered = leftPowered;

        // Only a creature that is not humanoid walks and runs with its own plain clips.
        bool humanoid = world is null || VisualTurning.IsHumanoid(world, creature);

        PlainWalkClip = humanoid
            ? PlainWalk
            : Own(world, creature, 10002, modelHas) ?? PlainWalk;

        PlainRunClip = humanoid
            ? PlainRun
            : Own(world, creature, 10004, modelHas) ?? PlainRun;

        // A mapped clip the model lacks falls back to the plain clip chosen above, which for a
        // creature that is not humanoid may be its own clip.
        Walk = Mapped(world, creature, 10002, modelHas) ?? PlainWalkClip;
        Run = Mapped(world, creature, 10004, modelHas) ?? PlainRunClip;
    }

    /// The creature's clip for this id if its model carries it.
    private static string? Own(GameWorld world, CreatureObject creature, int id, Func<string, bool> modelHas)
    {
        string? name = CombatRules.Clip(world, creature, id);

        return name is not null && modelHas(name) ? name : null;
    }

    private static string? Mapped(GameWorld world, CreatureObject creature, int id, Func<string, bool> modelHas)
    {
        string? name = world is null
            ? null
            : CombatRules.MotionClip(world, creature, id);

        return name is not null && modelHas(name) ? name : null;
    }

    /// The walk clip to stand in: the plain walk when the run shows a walk, otherwise the
    /// mapped walk.
    public string StandInWalk(bool runShowsWalk) => runShowsWalk ? PlainWalkClip : Walk;

    /// The clip to play this frame: a hurt creature's clip when there is one, otherwise the
    /// stealth clip, otherwise the walk or the run.
    public MotionClipChoice Choose(bool running, InjuredMotionClip? injured, string? stealth)
    {
        // An injured clip wins over stealth even when stealth is set. Only the plain run reports
        // PlainRun as true.
        string? clip = injured.HasValue ? injured.Value.Name : stealth;

        if (clip is not null)
        {
            return new MotionClipChoice(clip, false);
        }

        return running
            ? new MotionClipChoice(Run, true)
            : new MotionClipChoice(Walk, false);
    }
}

/// `PlainRun` is true when the clip is the ordinary run, with no hurt or stealth clip in its
/// place.
public readonly record struct MotionClipChoice(string Name, bool PlainRun);
