namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>The leader's focus as the targeting shows it, pushed each frame before
    /// <see cref="UpdateCombatModes"/>.</summary>
    public void SetLeaderFocus(GameObject? focus)
    {
        if (Leader is { } leader) leader.PartyFocus = focus;
    }

    /// <summary>
    /// Per frame: a party member's combat mode lasts only while it is going at someone
    /// (<see cref="Holds"/>); one that no longer is leaves combat mode.
    /// </summary>
    public void UpdateCombatModes()
    {
        foreach (CreatureObject member in PartyMembers)
        {
            bool isLeader = ReferenceEquals(member, Leader);
            if (!member.CombatMode || Holds(member, isLeader)) continue;
            member.CombatMode = false;
            member.SwitchCombatHold = false;
            if (Trace) Log($"[trace] {Time:0.000}s {member}: combat mode off, no one to fight");
        }
        ClearAttackOrderTimerOutOfCombat();
    }

    /// <summary>The HUD's Disengage: combat mode off and the creature's targets cleared.</summary>
    public void Disengage(CreatureObject creature)
    {
        creature.CombatMode = false;
        creature.SwitchCombatHold = false;
        ClearCombatTargets(creature);
        if (ReferenceEquals(creature, Leader))
        {
            StopDeadTargetTimer();
            ClearAttackOrderTimerOutOfCombat();
        }
        if (Trace) Log($"[trace] {Time:0.000}s {creature}: disengaged");
    }

    /// <summary>Whether the creature's last target is still one to fight: not a dead creature,
    /// and an enemy of it.</summary>
    private bool LastTargetStillHostile(CreatureObject creature, GameObject target) =>
        target is not CreatureObject { IsDead: true } && Factions.IsEnemy(this, creature, target);
}
