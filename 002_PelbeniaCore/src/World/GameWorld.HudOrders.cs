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

    /// <summary>Drops every order waiting in the creature's combat queue.</summary>
    public void ClearWaitingActions(CreatureObject creature) => creature.ScheduledAttacks.Clear();

    /// <summary>Whether a Force Jump the creature makes holds its movement keys.</summary>
    public bool KeysHeldByForceJump(CreatureObject creature) => creature.JumpKeyHold is not null;

    /// <summary>How much of a sound at the point the walls muffle on its way to the leader.</summary>
    public float ObstructionAt(Vector3 source) => Leader is { } leader ? ComputeSoundObstruction(source, leader.Position) : 0f;
}
