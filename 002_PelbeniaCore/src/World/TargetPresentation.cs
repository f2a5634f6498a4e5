using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// How the HUD presents a target: whether it counts as hostile, what its name line reads, and the
/// fills its bars take.
/// </summary>
public static class TargetPresentation
{
    /// <summary>Whether the object is a creature hostile to the leader by faction (the hover's art).</summary>
    public static bool IsHostile(GameWorld world, GameObject target)
        => world.Leader is { } leader && target is CreatureObject creature && Factions.IsEnemy(world, creature, leader);

    /// <summary>Whether the focus counts as hostile: a living creature hostile to the leader, the one
    /// the focus's attacks are offered against.</summary>
    public static bool IsHostileFocus(GameWorld world, GameObject focus)
        => world.Leader is { } leader && Targeting.IsHostileTarget(world, focus, leader);

    /// <summary>What the name line reads instead of the target's name: the reason a box entry can't
    /// be used, else the label of the entry pointed at; null for the name itself.</summary>
    public static string? NameOverride(GameObject target, string? reason, string? pointed)
        => reason ?? pointed;

    /// <summary>
    /// The fill texture of the target's health bar; null for the bar's own fill from the GUI. No
    /// other fill is recorded for a hostile or poisoned target, so every target keeps the GUI's.
    /// </summary>
    public static string? HealthBarFill(GameWorld world, GameObject target) => null;

    /// <summary>
    /// The fill texture of a party member's vitality bar; null for the bar's own fill from the GUI.
    /// No other fill is recorded for a poisoned member, so every member keeps the GUI's.
    /// </summary>
    public static string? VitalityBarFill(CreatureObject member) => null;

    /// <summary>What a creature answers to as the target: an attack when it is a hostile focus,
    /// talk otherwise, nothing once dead.</summary>
    public static InteractionAction CreatureAction(CreatureObject creature)
        => creature.IsDead ? InteractionAction.None
            : creature.World is { } world && IsHostileFocus(world, creature) ? InteractionAction.Attack
            : InteractionAction.Talk;

    /// <summary>
    /// The cursor over a hovered object, by the cursor ids of <see cref="GameCursorSource"/>: the
    /// focus shows its action's cursor, another hover the select cursor when it could be targeted,
    /// and the plain pointer otherwise.
    /// </summary>
    public static int Cursor(bool focused, bool candidate, InteractionAction action, bool door)
    {
        if (!focused) return candidate ? 45 : 1; // selectu, defaultu
        return action switch
        {
            InteractionAction.Open or InteractionAction.Close => door ? 23 : 25, // dooru, useu
            InteractionAction.Use => 25, // useu
            InteractionAction.Locked or InteractionAction.Bash => 7, // bashu
            InteractionAction.Talk => 11, // talku
            InteractionAction.Attack => 51, // killu
            InteractionAction.DisableMine => 33, // dismineu
            InteractionAction.RecoverMine => 37, // recmineu
            _ => 45, // selectu
        };
    }
}
