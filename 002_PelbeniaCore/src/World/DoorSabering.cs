using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// Cutting through a locked, closed door with a lightsaber: the Use Lightsaber entry offered while
/// a door is selected, the command that has a creature spend its saber on it, and the finish once
/// it is at the door.
/// </summary>
public static class DoorSabering
{
    /// <summary>The string row of the Use Lightsaber entry.</summary>
    public const uint UseLightsaberStrRef = 48208u;
    /// <summary>The icon the entry draws.</summary>
    public const string Icon = "i_doorsaber";
    /// <summary>The entry's type.</summary>
    public const int EntryType = 1031;
    /// <summary>The burn animation played at the door.</summary>
    public const int BurnAnimation = 10429;
    /// <summary>The clip's length up to the door opening.</summary>
    public const float BurnSeconds = 2f;
    /// <summary>The itemtype of a double-bladed lightsaber.</summary>
    public const int DoubleSaberItemType = 39;
    /// <summary>The itemtype of a short lightsaber.</summary>
    public const int ShortSaberItemType = 40;
    /// <summary>The itemtype of a single-bladed lightsaber.</summary>
    public const int SaberItemType = 41;
    /// <summary>The string row sent when the door isn't locked.</summary>
    public const uint NotLockedStrRef = 1430u;

    /// <summary>
    /// Whether the item cuts doors open: flagged for it, or a lightsaber by its itemtype.
    /// </summary>
    public static bool Sabers(GameWorld world, ItemObject item)
    {
        if (item == null || item.Destroyed)
        {
            return false;
        }

        // The flag is tested first; without it, only the three lightsaber itemtypes count.
        return item.DoorSabering || item.BaseInt(world.Data, "itemtype") is DoubleSaberItemType or ShortSaberItemType or SaberItemType;
    }

    /// <summary>
    /// Whether the selected object offers the entry: a locked, closed, non-static, non-plot door,
    /// the leader's equipped item a saber.
    /// </summary>
    public static bool OffersUseLightsaber(GameWorld world, GameObject target, CreatureObject leader)
    {
        // Offered only when world.IsTsl is true and there is a leader.
        if (!world.IsTsl || leader == null)
        {
            return false;
        }

        // A missing entry in equipment slot 4 comes back as null, and Sabers answers false for
        // null.
        return target is DoorObject door && !door.IsOpen && !door.Template.Static && door.Locked && !door.Plot
            && Sabers(world, leader.Equipment.GetValueOrDefault(InventorySlots.RightWeapon));
    }

    /// <summary>
    /// Orders a creature to cut the door open: its combat targets and actions clear, then the
    /// action is queued. False when the creature can't be commanded or the target is no locked door.
    /// </summary>
    public static bool Order(GameWorld world, CreatureObject creature, GameObject target)
    {
        // Combat targets clear even when the creature can't be commanded and the order is refused.
        world.ClearCombatTargets(creature);
        if (!creature.Commandable)
        {
            return false;
        }

        // The queue is cleared before the target is checked, so a refused target still leaves the
        // creature with no actions.
        world.ClearActionsForCommand(creature);
        if (target is not DoorObject door || target.Destroyed || !door.Locked)
        {
            return false;
        }

        if (world.Trace)
        {
            world.Log($"[trace] {world.Time:0.000}s {creature}: use lightsaber on {door}");
        }
        _ = creature.Actions.AddLast(new ForceOpenDoorAction(door));
        return true;
    }

    /// <summary>
    /// The clip ends: a stranger's trapped door fires its trap; out of range nothing opens; an
    /// unlocked door sends a feedback line; otherwise the lock comes off, the door opens to the
    /// actor's side and the unlock bark plays.
    /// </summary>
    public static bool Finish(GameWorld world, CreatureObject actor, DoorObject door)
    {
        // The trap is tested before range and lock. It fires only for a trapped door when
        // reputation is under 90 and the factions differ; the door then stays locked.
        if (door.TrapFlag
            && Factions.Reputation(world, door, actor) < 90
            && Factions.FactionOf(world, door) != Factions.FactionOf(world, actor))
        {
            if (world.Trace)
            {
                world.Log($"[trace] {world.Time:0.000}s {actor}: use lightsaber on {door}: trapped, its trap fires");
            }

            world.PostObjectTrapEvent(door, actor, false);
            return false;
        }

        // Range is checked again once the clip has played; out of range, the door stays locked and
        // closed.
        if (!world.InRangeOfObject(actor, door))
        {
            if (world.Trace)
            {
                world.Log($"[trace] {world.Time:0.000}s {actor}: use lightsaber on {door}: out of range after the clip, nothing opened");
            }

            return false;
        }

        // The lock was only checked when the order was given, so the door may have been unlocked
        // since.
        if (!door.Locked)
        {
            world.SendFeedbackLine(actor, world.Data.Tlk.GetString(NotLockedStrRef));
            return false;
        }

        door.Locked = false;
        if (world.Trace)
        {
            world.Log($"[trace] {world.Time:0.000}s {actor}: lightsaber opens {door}");
        }

        // The door swings to the side the actor stands on.
        world.OpenDoor(door, actor, door.OpenSideFor(actor.Position));
        world.UnlockResultBark(actor, true);
        return true;
    }

    /// <summary>
    /// The conversation start's clear of the leader: a lightsaber order at the queue front, with
    /// the actions of its group ahead of it, survives; everything else and the combat targets go.
    /// A kept move restores the path request.
    /// </summary>
    public static void ClearLeaderForConversation(GameWorld world, CreatureObject leader)
    {
        // A leader that can't be commanded keeps nothing.
        int keep = leader.Commandable ? KeptSaberOrder(leader.Actions) : 0;
        List<ObjectAction>? kept = null;
        // Read before the clear, so a kept move can put them back afterwards.
        Vector3? destination = leader.PathRequestDestination;
        bool stopped = leader.PathRequestStopped;
        if (keep > 0)
        {
            kept = new List<ObjectAction>(keep);
            for (int i = 0; i < keep; i++)
            {
                // Taking from the front keeps the kept actions in queue order.
                kept.Add(leader.Actions.First!.Value);
                leader.Actions.RemoveFirstRaw();
            }

            if (world.Trace)
            {
                // The last kept action is always the lightsaber action, since the count ends on
                // it.
                world.Log($"[trace] {world.Time:0.000}s {leader}: use lightsaber on {((ForceOpenDoorAction)kept[^1]).Door} ({string.Join(", ", kept.Select(a => $"0x{a.ActionId:x2}"))}) kept through the conversation start's leader clear");
            }
        }

        // The kept actions are already off the queue, so this clear doesn't touch them.
        world.ClearAllActions(leader);
        world.ClearCombatTargets(leader);
        if (kept == null)
        {
            return;
        }

        // Each one goes before the same node, which keeps the original order. Kept [move, face,
        // saber] ahead of [x] gives [move, face, saber, x]; an empty queue gets them appended in
        // order.
        LinkedListNode<ObjectAction>? node = leader.Actions.First;
        foreach (ObjectAction action in kept)
        {
            if (node != null)
            {
                _ = leader.Actions.AddBeforeRaw(node, action);
            }
            else
            {
                leader.Actions.AddLastRaw(new LinkedListNode<ObjectAction>(action));
            }
        }

        // The path request comes back only when a move heads the kept actions.
        if (kept[0] is MoveAction)
        {
            leader.RestorePathRequest(destination, stopped);
        }
    }

    /// <summary>
    /// How many actions at the queue front to keep: up to and including the first lightsaber
    /// action when every action ahead of it shares its group; 0 otherwise.
    /// </summary>
    internal static int KeptSaberOrder(ActionQueue queue)
    {
        // Only the first lightsaber action is looked at. [move g5, face g5, saber g5, other] gives
        // 3; [other g2, saber g5] gives 0; no lightsaber action gives 0.
        int count = 0;
        for (LinkedListNode<ObjectAction>? node = queue.First; node != null; node = node.Next)
        {
            count++;
            if (node.Value is ForceOpenDoorAction use)
            {
                for (LinkedListNode<ObjectAction>? earlier = queue.First; earlier != null && !ReferenceEquals(earlier, node); earlier = earlier.Next)
                {
                    if (earlier.Value.GroupId != use.GroupId)
                    {
                        return 0;
                    }
                }

                return count;
            }
        }

        return 0;
    }
}
