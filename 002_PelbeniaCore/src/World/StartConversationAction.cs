using System;
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Starts a conversation with a target once the game is out of a conversation. An owner that does
/// not ignore range walks within <see cref="StartRange"/> of the target first. With a swap leader
/// set, the lead is handed over before the conversation starts.
/// </summary>
public sealed class StartConversationAction : ObjectAction
{
    /// <summary>
    /// Marks no target or no swap leader.
    /// </summary>
    private const uint InvalidObjectId = 0x7F000000;

    private string resRef;
    private uint target;
    private bool ignoreRange;
    private bool isPrivate;
    private uint swapLeader;
    /// <summary>The conversation type, 0 normal.</summary>
    private int _conversationType;
    /// <summary>The distance within which a normal conversation starts.</summary>
    public const float StartRange = 10f;
    private MoveAction _approach;
    /// <summary>Extra reach added to the range of a talk walk.</summary>
    public const float ApproachMoveExtra = 1f;
    /// <summary>
    /// Extra reach for a talk started by a click.
    /// </summary>
    public const float TalkClickExtra = 1f;

    public StartConversationAction(string resRef, uint target = InvalidObjectId, bool ignoreRange = true,
        bool isPrivate = false, int conversationType = 0, uint swapLeader = InvalidObjectId)
    {
        this.resRef = resRef;
        this.target = target;
        this.ignoreRange = ignoreRange;
        this.isPrivate = isPrivate;
        this.swapLeader = swapLeader;
        _conversationType = conversationType;
    }

    /// <summary>The creature the lead goes to; the invalid id when none.</summary>
    public uint SwapLeader => swapLeader;

    internal override int ActionId => 24;
    internal override uint TargetObject => target;

    internal override SavedAction Save(GameWorld world) => Node(24, ActionParameter.Object(target),
        ActionParameter.String(resRef), ActionParameter.Int(isPrivate ? 1 : 0), ActionParameter.Int(_conversationType),
        ActionParameter.Int(ignoreRange ? 1 : 0), ActionParameter.Object(swapLeader == InvalidObjectId ? (Saved?.Object(5, InvalidObjectId) ?? world.Leader?.Id ?? InvalidObjectId) : swapLeader));

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        var other = world.Get(target);

        // A pending leader swap skips all range and target checks.
        if (swapLeader != InvalidObjectId)
            return UpdateSwap(world, self, other);

        // The target is gone or dead, or the party is all down.
        if (IsDead(world, self) || !world.AnyPartyMemberStanding || other == null || !other.Commandable || IsDead(world, other))
        {
            if (world.Trace)
                world.Log($"[trace] {self}: start conversation with {other?.ToString() ?? target.ToString("x")} ended");
            world.SetDialogState(false);
            return true;
        }

        // Waits without ending while loading or paused.
        if (world.Loading || world.IsPaused)
            return false;

        // Puts the game in dialog state unless a conversation is running now.
        if (world.Conversation is not { Ended: false })
            world.SetDialogState(true);

        // An owner that does not ignore range walks within reach of the target first.
        if (self is CreatureObject { } approaching && !ignoreRange && other != approaching)
        {
            if (_approach != null)
            {
                if (!_approach.Update(world, approaching, dt))
                    return false;
                // Read before the approach is cleared, since the next check needs them.
                var failed = _approach.Failed;
                var unreachable = _approach.TalkUnreachable;
                _approach = null;
                if (unreachable)
                {
                    if (world.Trace)
                        world.Log($"[trace] {self}: talk with {other} dropped: no spot within {StartRange:0} m reachable");
                    world.SetDialogState(false);
                    return true;
                }
                // A failed walk that is not unreachable leaves the action queued to try again.
                if (failed)
                    return false;
            }
            if (!InStartRange(world, approaching, other))
            {
                // Once a walk is needed the conversation falls back to type 0, so later range
                // tests use the distance check.
                _conversationType = 0;
                _approach = ApproachMove(world, approaching, other);
                return false;
            }
        }

        // A conversation still running keeps this one waiting.
        if (world.Conversation is { Ended: false })
            return false;
        // Removed from the queue before the conversation starts so it cannot run twice.
        self.Actions.Remove(this);

        if (world.TakesConversationSwap(self, other))
        {
            // Requeued as a swap with the current leader, or the owner when none, as the one that
            // gets the lead.
            world.BeginConversationSwap(new StartConversationAction(resRef, target, ignoreRange, isPrivate,
                _conversationType, world.Leader?.Id ?? self.Id));
            return true;
        }

        world.SwitchToPlayerForTalk(self, other);

        // A party member on the other side has its stand saved for when the conversation ends.
        if (other is CreatureObject talker && world.IsPartyMember(talker))
        {
            talker.SaveConversationStand();
            if (world.Trace || world.TraceFollowers)
                world.Log($"[look] conversation start: {talker} saved at {talker.Position} facing {talker.Facing * 180 / MathF.PI:0.0}°");
        }

        world.PostConversationEvent(self, other, resRef, isPrivate, ignoreRange);
        return true;
    }

    /// <summary>The leader swap: waits until no fade, load, pause or conversation is running,
    /// hands the lead over, then starts the conversation.</summary>
    private bool UpdateSwap(GameWorld world, GameObject self, GameObject other)
    {
        if (IsDead(world, self) || !world.AnyPartyMemberStanding)
        {
            world.SetDialogState(false);
            return true;
        }
        if (world.IsFadeRunning || world.Loading || world.IsPaused || world.Conversation is { Ended: false })
            return false;
        // Removed before the swap so the handover cannot fire again.
        self.Actions.Remove(this);
        if (self is CreatureObject owner)
            world.CompleteConversationSwap(owner, other, world.Get(swapLeader));
        // A target gone after the swap ends the dialog state without a conversation.
        if (other == null)
        {
            world.SetDialogState(false);
            return true;
        }
        world.PostConversationEvent(self, other, resRef, isPrivate, ignoreRange);
        return true;
    }

    /// <summary>The talk walk: a move to the middle between the approach point and the creature,
    /// with the approach range plus <see cref="ApproachMoveExtra"/> as its reach.</summary>
    public static MoveAction ApproachMove(GameWorld world, CreatureObject creature, GameObject other)
    {
        var (spot, range) = world.ApproachPoint(creature, other);
        // Aims halfway between the creature and the approach point, with one metre added to the
        // reach.
        return new MoveAction((spot + creature.Position) * 0.5f, true, range + ApproachMoveExtra, other, null, null, false, true)
        {
            TalkReach = other is CreatureObject
                ? StartRange
                : null
        };
    }

    /// <summary>A typed conversation tests the two objects' own radii, a normal one the distance
    /// against <see cref="StartRange"/>.</summary>
    private bool InStartRange(GameWorld world, CreatureObject creature, GameObject other)
    {
        if (_conversationType != 0)
            return world.InRangeOfObject(creature, other, 1f);
        // For example, 10 m apart starts the conversation; 10.1 m does not.
        return Vector3.Distance(creature.Position, other.Position) <= StartRange;
    }

    /// <summary>True for a dead creature outside the party.</summary>
    private static bool IsDead(GameWorld world, GameObject obj) => obj is CreatureObject { IsDead: true } creature && !world.IsPartyMember(creature);
}
