using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>The HUD's clear-one: drops the last order waiting in the creature's combat queue.
    /// True when there was one.</summary>
    public bool ClearOneAction(CreatureObject creature)
    {
        if (creature.ScheduledAttacks.Count == 0) return false;
        creature.ScheduledAttacks.RemoveAt(creature.ScheduledAttacks.Count - 1);
        return true;
    }

    /// <summary>
    /// The creature's combat queue as the HUD shows it, written into <paramref name="entries"/>: the
    /// order its round is carrying out first, then the orders waiting, as many as fit. The count
    /// written, and whether the first is under way; the slots past the count are cleared.
    /// </summary>
    public (int Count, bool Active) CombatQueue(CreatureObject creature, CombatQueueEntry?[] entries)
    {
        int count = 0;
        bool active = creature.Round.ActionUnderway && creature.Round.Underway is not null;
        if (active && entries.Length > 0)
            entries[count++] = CombatQueueEntry.Of(creature.Round.Underway!);
        foreach (ScheduledAttack scheduled in creature.ScheduledAttacks)
        {
            if (count >= entries.Length) break;
            entries[count++] = CombatQueueEntry.Of(scheduled);
        }
        for (int i = count; i < entries.Length; i++)
            entries[i] = null;
        return (count, active);
    }

    /// <summary>Drops every order waiting in the creature's combat queue.</summary>
    public void ClearWaitingActions(CreatureObject creature) => creature.ScheduledAttacks.Clear();

    /// <summary>Whether a Force Jump the creature makes holds its movement keys.</summary>
    public bool KeysHeldByForceJump(CreatureObject creature) => creature.JumpKeyHold is not null;

    /// <summary>How much of a sound at the point the walls muffle on its way to the leader.</summary>
    public float ObstructionAt(Vector3 source) => Leader is { } leader ? ComputeSoundObstruction(source, leader.Position) : 0f;
}
