using System.Collections;

namespace Pelbenia.Core.World;

/// <summary>The per-object action queue: a linked list with tail and head insertion and a wrapping
/// group counter, so actions queued together share one GroupId.</summary>
public sealed class ActionQueue : IReadOnlyCollection<ObjectAction>
{
    /// <summary>
    /// Group requests read from GroupRequest by Assign, and only while the action's GroupId is
    /// negative.
    /// </summary>
    public const int NewGroup = 65535;
    public const int JoinLastGroup = 65534;

    /// <summary>
    /// ScriptAction results. They share numbers with the two group requests above but mean
    /// something else.
    /// </summary>
    public const int QueueEmpty = 65534;
    public const int NoVisibleAction = 65535;

    private readonly LinkedList<ObjectAction> _list = new();
    private readonly GameObject? _owner;
    /// <summary>
    /// Both start at 0, so the first NewGroup gets GroupId 0, and a JoinLastGroup before any
    /// NewGroup also joins group 0.
    /// </summary>
    private int _counter;

    public ActionQueue() { }
    public ActionQueue(GameObject owner) => _owner = owner;

    /// <summary>GroupId the next JoinLastGroup action adopts.</summary>
    public int LastGroup { get; private set; }

    public int Count => _list.Count;

    /// <summary>Action id -> script action constant, else null.</summary>
    public static int? ScriptConstant(int actionId) => actionId switch
    {
        1 => 0,
        7 => 1,
        9 => 2,
        12 => 3,
        15 => 4,
        20 => 5,
        21 => 6,
        24 => 7,
        >= 25 and <= 29 => 8 + (actionId - 25),
        30 => 36,
        38 => 13,
        39 => 14,
        40 => 15,
        41 => 16,
        42 => 17,
        43 => 18,
        46 => 19,
        50 => 31,
        54 => 34,
        55 => 35,
        56 => 33,
        61 => 38,
        63 => 39,
        >= 67 and <= 71 => 40 + (actionId - 67),
        _ => null,
    };

    public LinkedListNode<ObjectAction>? First => _list.First;
    public LinkedListNode<ObjectAction>? Last => _list.Last;

    public LinkedList<ObjectAction>.Enumerator GetEnumerator() => _list.GetEnumerator();
    IEnumerator<ObjectAction> IEnumerable<ObjectAction>.GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();

    public LinkedListNode<ObjectAction>? Find(ObjectAction action) => _list.Find(action);

    public bool Contains(ObjectAction action) => _list.Contains(action);

    /// <summary>True if the handle still refers to a live cell of this queue.</summary>
    public bool Holds(LinkedListNode<ObjectAction> node) => node.List == _list;

    /// <summary>Appends at the tail, assigning the group.</summary>
    public LinkedListNode<ObjectAction> AddLast(ObjectAction action)
    {
        // Stamped before linking, so the cell enters the list already carrying its resolved
        // GroupId.
        Assign(action);
        return _list.AddLast(action);
    }

    /// <summary>Inserts at the head, assigning the group.</summary>
    public LinkedListNode<ObjectAction> AddFirst(ObjectAction action)
    {
        Assign(action);
        return _list.AddFirst(action);
    }

    /// <summary>Appends an existing node at the tail, keeping its own GroupId and identity.</summary>
    public void AddLastRaw(LinkedListNode<ObjectAction> node) => _list.AddLast(node);

    /// <summary>Inserts before a node, keeping the action's own GroupId.</summary>
    public LinkedListNode<ObjectAction> AddBeforeRaw(LinkedListNode<ObjectAction> node, ObjectAction action) =>
        _list.AddBefore(node, action);

    /// <summary>Inserts after a node, keeping the action's own GroupId.</summary>
    public LinkedListNode<ObjectAction> AddAfterRaw(LinkedListNode<ObjectAction> node, ObjectAction action) =>
        _list.AddAfter(node, action);

    /// <summary>Removes one cell.</summary>
    public void Remove(LinkedListNode<ObjectAction> node) => _list.Remove(node);

    /// <summary>
    /// Removes the first equal cell only, and does no move or follow cleanup.
    /// </summary>
    public bool Remove(ObjectAction action) => _list.Remove(action);

    /// <summary>Removes the head cell.</summary>
    public void RemoveFirstRaw() => _list.RemoveFirst();

    /// <summary>Removes the tail cell.</summary>
    public void RemoveLastRaw() => _list.RemoveLast();

    /// <summary>ClearGroup: unlinks every queued action carrying this GroupId (running or not) and
    /// returns how many were removed; a removed move or follow action clears the owner's state.</summary>
    public int ClearGroup(int group)
    {
        int removed = 0;
        for (var node = First; node != null;)
        {
            // Next is taken before removal because a removed node is detached and its Next reads
            // null.
            var next = node.Next;
            if (node.Value.GroupId == group)
            {
                // Cleanup runs once per removed cell, so two queued moves in the group clear the
                // move state twice.
                if (node.Value is MoveAction)
                {
                    MoveCleared();
                }
                else if (node.Value is FollowLeaderAction)
                {
                    FollowCleared();
                }

                _list.Remove(node);
                removed++;
            }

            node = next;
        }

        return removed;
    }

    /// <summary>
    /// Does nothing for a queue built without an owner or owned by a non-creature.
    /// </summary>
    private void FollowCleared()
    {
        if (_owner is CreatureObject creature)
        {
            GameWorld.FollowCleared(creature);
        }
    }

    /// <summary>
    /// Drops the move target, the approach radius and the path together, so none outlives the move.
    /// </summary>
    private void MoveCleared()
    {
        if (_owner is CreatureObject creature)
        {
            creature.LastMoveTarget = null;
            creature.AttackApproachRadius = null;
            creature.PathMoveCleared();
        }
    }

    /// <summary>The script constant of the running group: among the cells sharing the head's GroupId, the
    /// last one that maps to a constant wins; QueueEmpty when empty, NoVisibleAction when none maps.</summary>
    public int ScriptAction()
    {
        var front = First;
        if (front == null)
        {
            return QueueEmpty;
        }

        int group = front.Value.GroupId;
        int result = NoVisibleAction;
        // Scans the whole queue, not just the head run, so a later cell with the head's GroupId
        // can decide the result. With head cells ids 1 then 999 and a later cell id 7 in the same
        // group, the result is 1.
        for (var n = front; n != null; n = n.Next)
        {
            if (n.Value.GroupId == group && ScriptConstant(n.Value.ActionId) is { } code)
            {
                result = code;
            }
        }

        return result;
    }

    /// <summary>Number of runs of consecutive cells sharing a GroupId.</summary>
    internal int GroupRuns()
    {
        int runs = 0;
        for (var n = First; n != null; n = n.Next)
        {
            // Counts runs, not distinct groups: groups A, B, A give 3.
            if (n.Previous == null || n.Previous.Value.GroupId != n.Value.GroupId)
            {
                runs++;
            }
        }

        return runs;
    }

    internal LinkedListNode<ObjectAction>? GroupRun(int index)
    {
        // The index is zero-based; a negative or too-large index gives null.
        int run = -1;
        for (var n = First; n != null; n = n.Next)
        {
            if (n.Previous == null || n.Previous.Value.GroupId != n.Value.GroupId)
            {
                if (++run == index)
                {
                    return n;
                }
            }
        }

        return null;
    }

    /// <summary>The run's last action that maps to a script constant.</summary>
    internal static ObjectAction? LastVisibleOfRun(LinkedListNode<ObjectAction> start)
    {
        ObjectAction? best = null;
        // Stops at the first cell of another group, unlike ScriptAction.
        for (var n = start; n != null && n.Value.GroupId == start.Value.GroupId; n = n.Next)
        {
            if (ScriptConstant(n.Value.ActionId) != null)
            {
                best = n.Value;
            }
        }

        return best;
    }

    /// <summary>Unlinks every action of the group without the move/follow cleanup.</summary>
    internal void RemoveGroup(int group)
    {
        for (var node = First; node != null;)
        {
            // Next is read first for the same reason as in ClearGroup.
            var next = node.Next;
            if (node.Value.GroupId == group)
            {
                _list.Remove(node);
            }

            node = next;
        }
    }

    public void Clear()
    {
        // Unlike ClearGroup, each cleanup runs at most once however many moves or follows are
        // queued.
        bool moves = false;
        bool follows = false;
        for (var n = First; n != null; n = n.Next)
        {
            moves |= n.Value is MoveAction;
            follows |= n.Value is FollowLeaderAction;
        }

        if (moves)
        {
            MoveCleared();
        }

        if (follows)
        {
            FollowCleared();
        }

        _list.Clear();
    }

    /// <summary>Stamps the queue time and the GroupId. A non-negative GroupId is kept; otherwise
    /// JoinLastGroup adopts the last group, NewGroup takes the next counter value (wrapping after
    /// 65535) and any other request is used as is.</summary>
    private void Assign(ObjectAction action)
    {
        // Only actions without a StartTime are stamped. While the world runs actions the stamp is
        // +infinity, and without an owner world it is NaN.
        if (double.IsNaN(action.StartTime))
        {
            action.QueuedAt = _owner?.World is { RunningActions: true } ? double.PositiveInfinity : _owner?.World?.Time ?? double.NaN;
        }

        // Raw inserts bypass Assign, so only AddFirst and AddLast count jumps.
        if (action is JumpAction)
        {
            if (_owner?.World is { } world)
            {
                world.JumpQueueSerial++;
            }
        }

        // A resolved GroupId is kept, so a re-queued action stays in its group.
        if (action.GroupId >= 0)
        {
            return;
        }

        switch (action.GroupRequest)
        {
            case JoinLastGroup:
                action.GroupId = LastGroup;
                break;
            case NewGroup:
                action.GroupId = _counter;
                LastGroup = _counter;
                // The counter runs 0..65535 and then wraps to 0.
                _counter = _counter >= NewGroup ? 0 : _counter + 1;
                break;
            default:
                action.GroupId = action.GroupRequest;
                break;
        }
    }
}
