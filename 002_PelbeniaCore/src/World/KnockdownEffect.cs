using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Knockdown's lifecycle: the defender's loop — behind (10005) or front (10007) by which side the
/// opponent stands on — a held round, an extended restriction effect, and being uncommandable until
/// the effect ends.
/// </summary>
public sealed class KnockdownEffect
{
    private readonly GameWorld world;

    public const int LoopBehind = 10005;
    public const int LoopFront = 10007;
    public const int ReadyStance = 10001;

    /// <summary>
    /// The restriction mask the derived effect carries.
    /// </summary>
    public const int AiRestrictionMask = ~256;

    /// <summary>
    /// The extra seconds the restriction runs past the knockdown's span.
    /// </summary>
    public const float AiRestrictionExtraSeconds = 1.5f;

    /// <summary>
    /// About cos 45°: opponents within about 45° of the facing count as in front.
    /// </summary>
    public const float FrontCosine = 0.707f;

    public KnockdownEffect(GameWorld world)
    {
        this.world = world;
    }

    /// <summary>
    /// A knockdown establishing: refused on knockdown immunity and plot targets; kept without effect on
    /// creatures refusing server animations; otherwise the round is paused, the restriction applied,
    /// and the loop played.
    /// </summary>
    internal bool OnApply(GameObject target, Effect effect)
    {
        if (target is not CreatureObject creature)
        {
            return true;
        }
        // A destroyed or missing creator counts as no creator, which also means the front loop is
        // picked.
        GameObject? creator = world.Get(effect.Creator) is { Destroyed: false } possible ? possible : null;
        // The immunity check runs before the plot check, so plot targets that are immune still get
        // immune feedback.
        if (world.IsImmune(creature, ImmunityTypes.Knockdown, creator as CreatureObject))
        {
            world.ImmunityFeedback(ImmunityTypes.Feedback(ImmunityTypes.Knockdown), creature, effect.Creator);
            return false;
        }
        if (creature.Plot)
        {
            Trace(creature, "plot: refused");
            return false;
        }
        // The effect stays listed but does nothing, so removal has to handle creatures that were
        // never paused.
        if (world.RefusesServerAnimation(creature))
        {
            Trace(creature, "dead or downed: kept, nothing happens");
            return true;
        }
        // The round is held before the restriction and loop, so the creature does not act within
        // this round.
        GameWorld.Pause(creature.Round, creator, 0f, true);
        var restriction = GameWorld.DerivedEffect(effect, EffectTypes.AiRestriction, AiRestrictionMask, 0);
        // The restriction outlasts the knockdown by 1.5 s. Example: a 3 s knockdown gives a 4.5 s
        // restriction.
        restriction.Duration = effect.Duration + AiRestrictionExtraSeconds;
        world.ApplyCore(creature, restriction);
        creature.Commandable = false;
        var loop = LoopFor(creature, creator);
        SetLoop(creature, loop);
        Trace(creature, $"knocked down ({loop}), round held, uncommandable");
        return true;
    }

    /// <summary>
    /// A knockdown lifting: the round resumes; unless the creature refuses server animations, it goes
    /// idle, its knockdown loop is cleared and it is commandable again.
    /// </summary>
    internal void OnRemove(CreatureObject creature)
    {
        // Resumes only a paused round; removal also runs for knockdowns that never paused it.
        if (creature.Round.Paused)
        {
            GameWorld.UnpauseRound(creature.Round);
        }
        // Commandable stays false here, so a creature downed at removal stays uncommandable.
        if (world.RefusesServerAnimation(creature))
        {
            Trace(creature, "knockdown ends on the dead or downed: uncommandable, animation kept");
            return;
        }
        world.RequestIdle(creature, false);
        // Only this effect's own loops are cleared, so an unrelated loop playing at removal is
        // left alone.
        if (creature.LoopAnimationId is LoopBehind or LoopFront)
        {
            creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false); // clears the downed loop
        }
        creature.Commandable = true;
        Trace(creature, "knockdown ends: ready stance, commandable");
    }

    /// <summary>
    /// The loop by direction: an opponent in front of the target picks 10007, anywhere else 10005;
    /// no opponent, or one at the same spot, picks 10007.
    /// </summary>
    public static int LoopFor(CreatureObject target, GameObject? creator)
    {
        if (creator is null)
        {
            return LoopFront;
        }
        var toward = creator.Position - target.Position;
        // Normalizing a zero vector would give NaN, so a creator at the same spot picks the front
        // loop.
        if (toward.LengthSquared() == 0f)
        {
            return LoopFront;
        }
        return Vector3.Dot(Vector3.Normalize(toward), Targeting.FacingVector(target)) < FrontCosine
            ? LoopBehind
            : LoopFront;
    }

    /// <summary>
    /// Writing the loop: the server animation, the idle request, and the looping clip.
    /// </summary>
    private void SetLoop(CreatureObject creature, int id)
    {
        // The server animation and idle request are set before the clip plays, so the clip runs
        // with the knockdown id.
        creature.ServerAnimation = id;
        var clip = LoopTransitions.KnockdownLoopClip(world, creature);
        creature.IdleState.Request(id);
        creature.PlayAnimation(clip, true, false, 1f, null, id, true, false, false);
    }

    private void Trace(CreatureObject creature, string what)
    {
        if (world.Trace)
        {
            world.Log($"[trace] {world.Time:0.000}s {creature}: knockdown: {what}");
        }
    }
}
