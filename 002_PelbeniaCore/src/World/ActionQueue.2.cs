/*
 * Keeps an object's pending actions in a linked list from front to back, and gives each action a
 * group id when it is added through AddLast or AddFirst. Consecutive actions that share a group
 * form runs, which the counting and lookup helpers walk in queue order. Clearing one group or the
 * whole queue tells the owning creature, when there is one, that queued movement or
 * leader-following has been dropped. The raw add and remove methods skip both the group assignment
 * and these notifications. ScriptAction and ScriptConstant turn the front group into the number
 * that script code sees.
 */
using System.Numerics;
using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

public sealed class ActionQueue : IReadOnlyCollection<ObjectAction> {
  public const int NewGroup = 65535;              // ACTION_GROUP_NEW
  public const int JoinLastGroup = 65534;         // ACTION_GROUP_LAST
  public const int QueueEmpty = 65534;
  public const int NoVisibleAction = 65535;

  /// <summary>
  /// Next id given to a new group; it wraps from 0xFFFF back to 0.
  /// </summary>
  int _counter;
  readonly System.Collections.Generic.LinkedList<ObjectAction> _list = new();

  public ActionQueue() {
  }

  public ActionQueue(GameObject owner) {
    _owner = owner;
  }

  /// <summary>
  /// Null when the parameterless constructor is used; queue times then fall back to NaN and clear
  /// notifications do nothing.
  /// </summary>
  readonly GameObject? _owner;

  public int LastGroup { get; private set; }

  public int Count => _list.Count;
  public System.Collections.Generic.LinkedListNode<ObjectAction>? First => _list.First;
  public System.Collections.Generic.LinkedListNode<ObjectAction>? Last => _list.Last;

  public System.Collections.Generic.LinkedList<ObjectAction>.Enumerator GetEnumerator() => _list.GetEnumerator();
  System.Collections.Generic.IEnumerator<ObjectAction> System.Collections.Generic.IEnumerable<ObjectAction>.GetEnumerator() => _list.GetEnumerator();
  System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();

  public System.Collections.Generic.LinkedListNode<ObjectAction>? Find(ObjectAction action) => _list.Find(action);
  public bool Contains(ObjectAction action) => _list.Contains(action);
  /// <summary>
  /// True only if this exact node is currently linked into this queue's list, not merely if it
  /// holds an equal action.
  /// </summary>
  public bool Holds(System.Collections.Generic.LinkedListNode<ObjectAction> node) => ReferenceEquals(node.List, _list);

  public System.Collections.Generic.LinkedListNode<ObjectAction> AddLast(ObjectAction action) {
    Assign(action);
    return _list.AddLast(action);
  }

  public System.Collections.Generic.LinkedListNode<ObjectAction> AddFirst(ObjectAction action) {
    Assign(action);
    return _list.AddFirst(action);
  }

  /// <summary>
  /// The raw variants insert without Assign, so the caller must already have set the action's group
  /// id and queue time.
  /// </summary>
  public void AddLastRaw(System.Collections.Generic.LinkedListNode<ObjectAction> node) => _list.AddLast(node);

  public System.Collections.Generic.LinkedListNode<ObjectAction> AddBeforeRaw(
    System.Collections.Generic.LinkedListNode<ObjectAction> node, ObjectAction action) =>
    _list.AddBefore(node, action);

  public System.Collections.Generic.LinkedListNode<ObjectAction> AddAfterRaw(
    System.Collections.Generic.LinkedListNode<ObjectAction> node, ObjectAction action) =>
    _list.AddAfter(node, action);

  /// <summary>
  /// Plain removals send no move or follow notification; only ClearGroup and Clear do.
  /// </summary>
  public void Remove(System.Collections.Generic.LinkedListNode<ObjectAction> node) => _list.Remove(node);
  public bool Remove(ObjectAction action) => _list.Remove(action);
  public void RemoveFirstRaw() => _list.RemoveFirst();
  public void RemoveLastRaw() => _list.RemoveLast();

  public int ClearGroup(int group) {
    int cleared = 0;
    for (System.Collections.Generic.LinkedListNode<ObjectAction>? node = First; node is not null;) {
      // Next is read before removal because unlinking a node clears its links.
      System.Collections.Generic.LinkedListNode<ObjectAction>? next = node.Next;
      if (node.Value.GroupId == group) {
        if (node.Value is MoveAction) {
          // Runs once for each matching action, so two removed moves notify twice, unlike Clear.
          MoveCleared();
        }
        else if (node.Value is FollowLeaderAction) {
          FollowCleared();
        }
        Remove(node);
        cleared++;
      }
      node = next;
    }
    return cleared;
  }

  // Counts each run of consecutive same-group queue slots, in queue order.
  internal int GroupRuns() {
    int runs = 0;
    for (System.Collections.Generic.LinkedListNode<ObjectAction>? node = First; node is not null; node = node.Next) {
      if (node.Previous is null || node.Previous.Value.GroupId != node.Value.GroupId) {
        runs++;
      }
    }
    return runs;
  }

  /// <summary>
  /// Returns the first node of the zero-based run; for groups 4,4,7,4, index 2 gives the last node,
  /// while index 3 or a negative index gives null.
  /// </summary>
  internal System.Collections.Generic.LinkedListNode<ObjectAction>? GroupRun(int index) {
    int run = -1;
    for (System.Collections.Generic.LinkedListNode<ObjectAction>? node = First; node is not null;
         node = node.Next) {
      if (node.Previous is null || node.Previous.Value.GroupId != node.Value.GroupId) {
        if (++run == index) {
          return node;
        }
      }
    }
    return null;
  }

  // The last action with a script constant in the run starting at `start`.
  internal static ObjectAction? LastVisibleOfRun(System.Collections.Generic.LinkedListNode<ObjectAction> start) {
    ObjectAction? visible = null;
    // Stops at the first node of another group, so a later run of the same group is not examined,
    // unlike ScriptAction.
    for (System.Collections.Generic.LinkedListNode<ObjectAction>? node = start;
         node is not null && node.Value.GroupId == start.Value.GroupId;
         node = node.Next) {
      if (ScriptConstant(node.Value.ActionId) is not null) {
        visible = node.Value;
      }
    }
    return visible;
  }

  /// <summary>
  /// Removes the same nodes as ClearGroup but neither notifies the owner nor counts.
  /// </summary>
  internal void RemoveGroup(int group) {
    for (System.Collections.Generic.LinkedListNode<ObjectAction>? node = First; node is not null;) {
      System.Collections.Generic.LinkedListNode<ObjectAction>? next = node.Next;
      if (node.Value.GroupId == group) {
        Remove(node);
      }
      node = next;
    }
  }

  public void Clear() {
    bool moving = false, following = false;
    // Scans first so that each notification fires at most once, and before the list is emptied.
    for (System.Collections.Generic.LinkedListNode<ObjectAction>? node = First; node is not null; node = node.Next) {
      moving |= node.Value is MoveAction;
      following |= node.Value is FollowLeaderAction;
    }
    if (moving) {
      MoveCleared();
    }
    if (following) {
      FollowCleared();
    }
    _list.Clear();
  }

  void FollowCleared() {
    if (_owner is CreatureObject creature) {
      GameWorld.FollowCleared(creature);
    }
  }

  void MoveCleared() {
    if (_owner is CreatureObject creature) {
      creature.LastMoveTarget = null;
      creature.AttackApproachRadius = null;
      creature.PathMoveCleared();
    }
  }

  public int ScriptAction() {
    System.Collections.Generic.LinkedListNode<ObjectAction>? first = First;
    if (first is null) {
      return QueueEmpty;
    }

    int visibleGroup = first.Value.GroupId;
    int result = NoVisibleAction;
    // Scans past other groups to the end, so with groups 3,3,5,3 the fourth action also counts;
    // the last action with a constant wins, and 65535 stays if none has one.
    for (System.Collections.Generic.LinkedListNode<ObjectAction>? node = first;
         node is not null;
         node = node.Next) {
      if (node.Value.GroupId != visibleGroup) {
        continue;
      }

      if (ScriptConstant(node.Value.ActionId) is int action) {
        result = action;
      }
    }

    return result;
  }

  // Maps an internal Action id to the script's ACTION_* constant.
  public static int? ScriptConstant(int actionId) =>
    actionId switch {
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

  void Assign(ObjectAction action) {
    // Only actions whose StartTime is NaN get a queue time: infinity while the world is running
    // actions, otherwise the world time, or NaN when there is no owner world.
    if (double.IsNaN(action.StartTime)) {
      action.QueuedAt = _owner?.World is { RunningActions: true } ? double.PositiveInfinity : _owner?.World?.Time ?? double.NaN;
    }
    if (action is JumpAction) {
      if (_owner?.World is GameWorld world) {
        // Every queued jump increments the world's serial, even when its group is already set.
        world.JumpQueueSerial++;
      }
    }
    // A non-negative id is kept as given; only negative ids are resolved from GroupRequest.
    if (action.GroupId >= 0) {
      return;
    }
    switch (action.GroupRequest) {
      case ActionQueue.JoinLastGroup:
        action.GroupId = LastGroup;
        return;
      case ActionQueue.NewGroup:
        action.GroupId = _counter;
        LastGroup = _counter;
        // With _counter at 65535, this action gets 65535 and the next new group gets 0.
        _counter = _counter >= 0xFFFF ? 0 : _counter + 1;
        return;
    }
    // Any other request is used directly as the group id.
    action.GroupId = action.GroupRequest;
  }
}
