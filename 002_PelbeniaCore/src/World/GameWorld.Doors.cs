using System.Linq;
using Pelbenia.Core.Animation;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>The loaded area plus the objects that inhabit it.</summary>
public sealed partial class GameWorld
{
    /// <summary>Starts a door's swing clip. The door commits at the clip's commit event, or at the
    /// clip's end, and then runs any swing queued meanwhile.</summary>
    private void StartSwing(DoorObject door, string clip, string timing) {
        // Each swing bumps the serial, so the timers of an earlier swing see a stale value and do
        // nothing once a newer swing has started.
        int serial = ++door.SwingSerial;
        door.SwingClip = clip;
        bool opening = clip.StartsWith("opening", System.StringComparison.Ordinal);
        if (Trace) Log($"[trace] {Time:0.00}s {door} starts {(opening ? "opening" : "closing")} ({clip})");
        PlayObjectSound(door, opening ? "opened" : "closed");
        door.RaiseSwingStarted(clip);
        float length = AnimationLength(door.Model, timing);
        System.Nullable<float> commit = AnimationEventTime(door.Model, timing, DoorCommitEvent);
        // A commit event at or past the clip's end is ignored; the end-of-clip timer commits
        // anyway, and since CommitDoor is idempotent the second commit after an early one is
        // harmless.
        if (commit is { } commitAt && commitAt < length)
            After(commitAt, () => { if (door.SwingSerial == serial) CommitDoor(door); });
        After(length, () => {
            if (door.SwingSerial != serial) return;
            CommitDoor(door);
            door.SwingClip = null;
            // A swing queued while this one ran starts only after this clip ends, and never on a
            // destroyed door.
            if (door.QueuedSwing is { } queued && !door.Destroyed) {
                door.QueuedSwing = null;
                StartSwing(door, queued.Item1, queued.Item2);
            }
        });
    }

    /// <summary>Applies the door's target state. Idempotent; also called at the clip's commit
    /// event.</summary>
    internal void CommitDoor(DoorObject door) {
        if (!door.Commit()) return;
        bool closing = door.CommittedOpenState == 0;
        if (Trace) Log($"[trace] {Time:0.00}s {door} has {(closing ? "closed" : "opened")}");
        PushCreaturesOutOfDoor(door, closing);
    }

    private void PushCreaturesOutOfDoor(DoorObject door, bool closing) {
        var walkmesh = Walkmesh;
        var footprints = door.Footprints;
        if (walkmesh is null || footprints is null) return;
        bool any = false;
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        // The closed and both open footprints are merged, so anyone standing in any swing position
        // is checked whatever the direction.
        System.ReadOnlySpan<int> faces = [footprints.Closed, footprints.Open1, footprints.Open2];
        foreach (int faceIndex in faces) {
            if (!walkmesh.TryGetObjectBounds(faceIndex, out Vector3 fmin, out Vector3 fmax)) continue;
            Vector3 nmin = Vector3.Min(min, fmin), nmax = Vector3.Max(max, fmax);
            any = true; max = nmax; min = nmin;
        }
        // When none of the three faces has bounds, nobody is pushed. Only a closing door passes
        // its use points.
        if (any) PushCreaturesOutOfObstacle(walkmesh, door, door.Position, min, max, closing ? footprints.UsePoints : null);
    }

    private void PushCreaturesOutOfBag(PlaceableObject bag) {
        var walkmesh = Walkmesh;
        if (walkmesh is null || !walkmesh.TryGetObjectBounds(bag.Footprint, out Vector3 min, out Vector3 max)) return;
        PushCreaturesOutOfObstacle(walkmesh, bag, bag.Position, min, max, null);
    }

    /// <summary>The creatures worth checking against an obstacle footprint: sorted along x so the
    /// scan stops at the last one in reach of the footprint's right edge instead of reaching the
    /// end of the list. Returned sorted by x.</summary>
    internal static System.Collections.Generic.List<CreatureObject> PushCandidates(
        System.Collections.Generic.List<CreatureObject> creatures, Vector3 position, Vector3 min, Vector3 max) {
        // Sorts the caller's list in place; the early break below depends on this order.
        creatures.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
        // Footprint bounds widened by 3 on each side; with min.X 10 and max.X 14 the X window is
        // [7, 17), with the Y window widened the same way.
        float nearest = min.X - 3f;
        int start = creatures.FindIndex(c => c.Position.X >= nearest);
        var candidates = new System.Collections.Generic.List<CreatureObject>();
        for (int i = start < 0 ? creatures.Count : start; i < creatures.Count; i++) {
            var creature = creatures[i];
            if (creature.Position.X >= max.X + 3f) break;
            if (creature.Position.Y > min.Y - 3f && creature.Position.Y < max.Y + 3f) candidates.Add(creature);
        }
        return candidates;
    }

    /// <summary>Anyone still standing where an obstacle's footprint blocks them is moved to the
    /// nearest safe spot.</summary>
    private void PushCreaturesOutOfObstacle(AreaWalkmesh walkmesh, GameObject obstacle, Vector3 position,
        Vector3 min, Vector3 max, System.Collections.Generic.IReadOnlyList<Vector3> closingUsePoints) {
        var all = new System.Collections.Generic.List<CreatureObject>();
        foreach (var obj in Objects)
            if (obj is CreatureObject creature && creature.AreaId == obstacle.AreaId) all.Add(creature);
        foreach (var creature in PushCandidates(all, position, min, max)) {
            // Creatures already standing clear are never moved.
            if (StandableForPush(walkmesh, creature)) continue;
            Vector3 away;
            if (closingUsePoints is not null) {
                // a closing door clears towards its nearest use point rather than straight on
                // through the opening
                away = position;
                float nearest = float.MaxValue;
                // Squared distances in the XY plane suffice to pick the nearest use point; with an
                // empty list the target stays at the door's position.
                foreach (var use in closingUsePoints) {
                    float d = Vector2.DistanceSquared(new(use.X, use.Y), new(creature.Position.X, creature.Position.Y));
                    if (d < nearest) { nearest = d; away = use; }
                }
            } else {
                var direction = creature.Position - position;
                // One unit away from the obstacle's centre; a creature exactly on the centre is
                // sent along +X, since normalizing a zero vector gives NaN.
                away = creature.Position + (direction.LengthSquared() > 1e-12f ? Vector3.Normalize(direction) : Vector3.UnitX);
            }
            // When no safe spot is found the creature is left where it is.
            if (!TrySafeLocation(away, creature.Size, creature, 10, out Vector3 safe)) continue;
            if (Trace) Log($"[trace] {creature} pushed out of {obstacle} to ({safe.X:0.00}, {safe.Y:0.00})");
            creature.Position = safe;
        }
    }

    /// <summary>Walkable at all, and clear of the bodies that are still in the way.</summary>
    private bool StandableForPush(AreaWalkmesh walkmesh, CreatureObject creature) {
        var xy = new Vector2(creature.Position.X, creature.Position.Y);
        if (!walkmesh.IsPositionWalkable(xy, creature.Position.Z, creature.PersonalSpace, creature.Size.Height, out _)) return false;
        foreach (var blocker in CreatureCollision.Blockers(this, creature)) {
            // Blockers can include the creature itself, which would otherwise always count as in
            // the way.
            if (ReferenceEquals(blocker, creature)) continue;
            float gap = CreatureCollision.ContactDistance(creature.CreaturePersonalSpace, blocker);
            if (Vector2.Distance(new(blocker.Position.X, blocker.Position.Y), xy) < gap) return false;
        }
        return true;
    }
    /// <summary>Closes the door and its transition target, then fires OnClosed.</summary>
    public void CloseDoor(DoorObject door, GameObject closer) {
        if (door.IsDestroyedState) return;
        SetPendingState(door, 0);
        // The linked door of a transition closes with this one, unless it is the same door or
        // already destroyed.
        if (TransitionTarget(door) is DoorObject other && !ReferenceEquals(other, door) && !other.IsDestroyedState)
            SetPendingState(other, 0);
        FireEvent(door, "OnClosed", new() { LastClosedBy = closer.Id });
    }

    /// <summary>Fired when a container has opened - the lid is all the way up and the loot is
    /// listed.</summary>
    public event System.Action<PlaceableObject, CreatureObject> ContainerOpened;

    public void OpenContainer(PlaceableObject container, CreatureObject user, int group = ActionQueue.NewGroup) {
        if (container.Locked) {
            if (UseKey(user, container.Template.KeyName, container.Template.AutoRemoveKey)) container.Locked = false;
            else {
                if (Trace) Log($"[trace] {Time:0.00}s {user} tries locked {container}: it stays shut, OnUsed is posted");
                // The leader gets the locked feedback and OnUsed right away; anyone else only has
                // OnUsed posted, deferred.
                if (ReferenceEquals(user, Leader)) { ShowLocked(container); UsePlaceable(container, user); }
                else Defer(() => UsePlaceable(container, user));
                return;
            }
        }
        // Only the leader opens the lid; anyone else plays the use animation and posts OnUsed
        // while the container stays shut.
        if (!ReferenceEquals(user, Leader)) {
            PlayObjectSound(container, "opened");
            string clip = CombatRules.Clip(this, user, 10075);
            if (clip is not null) user.PlayAnimation(clip, false, false, 1f, null, 10075, true, false, false);
            if (Trace) Log($"[trace] {Time:0.00}s {user} uses {container} without opening it (not the controlled creature)");
            Defer(() => UsePlaceable(container, user));
            return;
        }

        if (container.InventoryOpen) {
            if (Trace) Log($"[trace] {Time:0.00}s {user} uses {container}: already open, nothing happens");
            return;
        }
        if (container.PendingOpen) {
            // used again while the lid is still coming up: finish the open already under way
            // instead of starting a second one
            FinishContainerOpen(container, user, AnimationLength(container.Model, "close2open"),
                0, (float)(Time - container.OpenStartedAt));
            return;
        }
        // Bumping LidStarts invalidates the pending close timers, whose callbacks compare against
        // the value they captured.
        ++container.LidStarts;   // a stale "lid is down" from an earlier close must not fire now
        container.Moving = true;
        container.IsOpen = true;
        container.PendingOpen = true;
        container.OpenStartedAt = Time;
        float sound = PlayObjectSound(container, "opened");
        // close2open's duration is the lid's rotation
        float lid = AnimationLength(container.Model, "close2open");
        float wait = ContainerRules.OpenWait(lid, sound);
        var open = new ContainerOpenPassAction(container, lid, sound, wait) {
            GroupRequest = group,
        };
        // Both actions go to the front, so the wait added second runs before the open pass.
        user.Actions.AddFirst(open);
        user.Actions.AddFirst(new WaitAction(wait) {
            GroupRequest = group == ActionQueue.NewGroup ? open.GroupId : group,
        });
        if (Trace) Log($"[trace] {Time:0.00}s {container} starts opening for {user}: waits {wait:0.000} s (lid {lid:0.000} s, sound {sound:0.000} s)");
    }

    /// <summary>After the wait: the lid is up and OnOpen fires - unless a conversation is still
    /// running, where the container stays shut.</summary>
    internal void FinishContainerOpen(PlaceableObject container, CreatureObject user,
        float lid, float sound, float wait) {
        container.Moving = false;
        container.PendingOpen = false;
        if (Trace) Log($"[trace] {Time:0.00}s {container} has opened for {user} (lid {lid:0.000} s, sound {sound:0.000} s, wait {wait:0.000} s)");
        // While a conversation runs the lid has still moved, but the container is marked shut and
        // neither OnOpen nor ContainerOpened fires; UsePlaceable below runs in both cases.
        if (Conversation is { Ended: false }) container.IsOpen = false;
        else {
            FireEvent(container, "OnOpen", new() { LastOpenedBy = user.Id });
            ContainerOpened?.Invoke(container, user);
        }
        UsePlaceable(container, user);
    }

    /// <summary>Shut after all, before the lid got up - the queued lift stops instead of opening
    /// the container.</summary>
    internal void CancelContainerOpen(PlaceableObject container) {
        if (!container.PendingOpen) return;
        container.CancelPendingOpen();   // OnOpen will not fire: the lift did not happen
        int start = ++container.LidStarts;
        // the lid finishes coming up, then the closing clip plays
        float lid = AnimationLength(container.Model, "close2open");
        float close = AnimationLength(container.Model, "open2close");
        // Remaining lift time, clamped at 0 once the clip has already finished; with a 1.2 s lift
        // begun 0.5 s ago the closing clip starts in 0.7 s.
        float left = System.MathF.Max(0, lid - (float)(Time - container.OpenStartedAt));
        if (Trace) Log($"[trace] {Time:0.00}s {container}: pending open cancelled (no events); close2open ends in {left:0.000} s, then open2close {close:0.000} s");
        After(left, () => {
            // A newer open or close has bumped LidStarts since, so this close sequence is dropped.
            if (container.LidStarts != start) return;
            if (close > 0) PlayObjectSound(container, "closed", CloseSoundRow(container));
            After(close, () => { if (container.LidStarts == start) container.Moving = false; });
        });
    }

    /// <summary>Lid down, closed sound, OnClosed.</summary>
    public void CloseContainer(PlaceableObject container, CreatureObject user, bool takeAll = false) {
        if (!container.InventoryOpen) return;
        if (takeAll) {
            System.Collections.Generic.List<DatapadRead> datapads = null;
            // Taken back to front so removing an item does not shift the slots still to visit.
            for (int slot = container.Inventory.Count - 1; slot >= 0; --slot) {
                if (slot >= container.Inventory.Count) continue;   // taking an item can shrink the inventory
                var item = container.Inventory[slot];
                if (item is null || item.Destroyed) continue;
                if (LootDatapad(container, item) is { } read) (datapads ??= new()).Add(read);
                TakeItem(container, item, user);
            }
            // Datapads read during a take-all are reported once, together, after every item has
            // been taken.
            if (datapads is not null) RaiseDatapadsRead(datapads);
        }
        int start = ++container.LidStarts;   // stale timers from an earlier open must not fire
        container.Moving = true;
        container.IsOpen = false;
        PlayObjectSound(container, "closed", CloseSoundRow(container));
        FireEvent(container, "OnClosed", new() { LastClosedBy = user.Id });
        After(AnimationLength(container.Model, "open2close"), () => {
            if (container.LidStarts == start) container.Moving = false;
        });
        // TrueForAll is true on an empty inventory, so an empty container with DieWhenEmpty is
        // destroyed too; the destruction is deferred until after this close.
        if (container.Template.HasInventory && container.Template.DieWhenEmpty
            && container.Inventory.TrueForAll(i => i is null || i.Destroyed))
            Defer(() => DestroyEvent(container));
    }

    internal void QueueAnimationSend(PlaceableObject placeable) {
        _animationSends.Add(placeable);
    }

    internal void SendServerAnimations() {
        // Only the sends present now are run and removed; placeables queued during SendAnimation
        // stay for the next call.
        int count = _animationSends.Count;
        if (count == 0) return;
        for (int i = 0; i < count; i++) _animationSends[i].SendAnimation();
        _animationSends.RemoveRange(0, count);
    }

    /// <summary>Length of a model animation, 0 when the model or the clip is unknown.</summary>
    public float AnimationLength(string model, string animation) =>
        FindAnimation(model, animation)?.Length ?? 0;

    /// <summary>When in the animation an event fires (first one, case-insensitive), null when the
    /// model is unknown or carries no such event.</summary>
    public float? AnimationEventTime(string model, string animation, string eventName) {
        var clip = FindAnimation(model, animation);
        if (clip is null) return null;
        float? found = null;
        // Events may come in any order; the earliest matching time wins.
        foreach (var (time, name) in clip.Events)
            if (name.Equals(eventName, System.StringComparison.OrdinalIgnoreCase) && (found is null || time < found))
                found = time;
        return found;
    }

    private MdlAnimation FindAnimation(string model, string animation, bool rootDefault = false) {
        // An empty model name resolves to no animation, so lengths come out 0 and event times
        // null.
        if (model.Length == 0) return null;
        _modelAnimations ??= new(CachedModel);
        var resolved = CachedModel(model) is { } root
            ? (rootDefault ? _modelAnimations.FindWithRootDefault(root, animation) : _modelAnimations.Find(root, animation))
            : null;
        return resolved?.Animation;
    }

    /// <summary>Posts OnFailToOpen, and the locked-door feedback when the leader was locked
    /// out. noLockedFeedback suppresses that feedback.</summary>
    public void PostFailToOpen(DoorObject door, GameObject caller, bool noLockedFeedback = false) {
        Defer(() => {
            if (door.Destroyed) return;
            // deferred work is held while the event fires
            bool wasHolding = _holdDeferred;
            _holdDeferred = true;
            try { FireFailToOpen(door, caller); }
            finally { _holdDeferred = wasHolding; }
            // Locked feedback goes only to the leader, and not when the door has its own open
            // action queued.
            if (door.Locked && !noLockedFeedback && caller is CreatureObject && ReferenceEquals(caller, Leader)
                && !OpensItself(door))
                ShowLocked(door);
            else if (Trace) Log($"[trace] {Time:0.000}s {door} tried by {caller}: no locked feedback (locked {door.Locked}, opens itself {OpensItself(door)})");
            // Only the outermost call outside any script drains the deferred queue.
            if (!wasHolding && _scriptDepth == 0) RunDeferred();
        });
    }

    private void FailToOpenEvent(GameObject target, GameObject caller, bool noLockedFeedback = false) {
        if (target is DoorObject door) { PostFailToOpen(door, caller, noLockedFeedback); return; }
        Defer(() => { if (!target.Destroyed) FireFailToOpen(target, caller); });
    }

    private static bool OpensItself(DoorObject door) {
        foreach (var action in door.Actions)
            if (action is ObjectDoorAction { Opens: true, TargetObject: { } target } && target == door.Id) return true;
        return false;
    }

    internal void FireFailToOpen(GameObject target, GameObject opener) {
        // On a door the opener is also stored as LastEntered before OnFailToOpen fires.
        if (target is DoorObject opened) opened.LastEntered = opener.Id;
        FireEvent(target, "OnFailToOpen", new() { LastOpenedBy = opener.Id });
    }

    /// <summary>Opens the door towards the user's side once the lock test passes.</summary>
    public void OpenLockedDoor(DoorObject door, CreatureObject user) {
        if (DoorKeyTest(door, user)) OpenDoor(door, user, door.OpenSideFor(user.Position));
    }

    /// <summary>One door's lock test: the key check, and failing it the post-action
    /// OnFailToOpen. Returns whether the door may open.</summary>
    public bool DoorKeyTest(DoorObject door, CreatureObject opener) {
        if (!door.Locked) return true;
        if (UseKey(opener, door.Template.KeyName, door.Template.AutoRemoveKey)) {
            door.Locked = false;
            return true;
        }
        if (Trace) Log($"[trace] {Time:0.00}s {opener} can't open {door}: locked");
        PostFailToOpen(door, opener);
        return false;
    }

    /// <summary>The locked feedback: the locked sound, a temporary name on the object for a few
    /// seconds, and the locked message.</summary>
    public void ShowLocked(GameObject obj) {
        PlayObjectSound(obj, "locked");
        // The temporary name stays for 5 seconds of game time.
        obj.TemporaryName = Data.Tlk.GetString(LockedStrRef); obj.TemporaryNameUntil = Time + LockedNameSeconds;
        Feedback(Data.Tlk.GetString(ObjectLockedStrRef));
    }

    public event System.Action<string, string, RoomLoopChange> RoomAnimationRequested;

    /// <summary>Sets up a room's loops the first time it loads, restoring the loops kept from the
    /// module .sav when the room's model has them.</summary>
    public System.Collections.Generic.IReadOnlyList<string> StartRoomLoops(string room, System.Collections.Generic.IReadOnlyList<string> animations) {
        // Layers are built only the first time a room loads; later calls return what is playing
        // now.
        if (!_roomLayers.TryGetValue(room, out var layers)) {
            _roomLayers[room] = layers = new RoomLayers(animations);
            // Kept loops are removed as they are used, so a room's saved loops apply only once.
            if (_keptRoomLoops.Remove(room, out var kept)) {
                bool restored = layers.Restore(kept);
                string outcome = restored
                    ? "kept loops " + string.Join(", ", layers.Playing)
                    : "kept loops " + string.Join(", ", kept) + " not in its model, load loops";
                Log($"room {room}: {outcome} (module .sav)");
            }
        }
        return layers.Playing;
    }

    /// <summary>The module .sav's room loops, kept until their rooms load; rooms outside the
    /// area's layout are dropped.</summary>
    internal void RestoreRoomLoops(System.Collections.Generic.IEnumerable<(string Room, System.Collections.Generic.IReadOnlyList<string> Loops)> rooms) {
        foreach (var (room, loops) in rooms) {
            // Room names match case-insensitively; an empty loop list is dropped as well.
            if (!System.Linq.Enumerable.Any(RoomNames, r => r.Equals(room, System.StringComparison.OrdinalIgnoreCase)) || loops.Count == 0) {
                Log($"room {room}: kept loops {string.Join(", ", loops)} dropped (not in the area's layout; module .sav)");
                continue;
            }
            _keptRoomLoops[room] = loops;
        }
    }

    /// <summary>The room loops worth writing back: what plays in each loaded room that moved away
    /// from its load loops, and the kept loops of rooms not loaded yet.</summary>
    public System.Collections.Generic.List<(string Room, System.Collections.Generic.IReadOnlyList<string> Loops)> KeptRoomLoops()
    {
        var result = new System.Collections.Generic.List<(string Room, System.Collections.Generic.IReadOnlyList<string> Loops)>();
        foreach (var room in RoomNames) {
            // Guards against the layout naming the same room twice in different case.
            if (result.Any(k => k.Room.Equals(room, System.StringComparison.OrdinalIgnoreCase))) continue;
            if (_roomLayers.TryGetValue(room, out var layers)) {
                // A loaded room is written back only when it plays something other than its load
                // loops, and as a copy, so later changes do not alter the result.
                if (!layers.AtLoadLoops && layers.Playing.Count > 0) result.Add((room, [.. layers.Playing]));
            } else if (_keptRoomLoops.TryGetValue(room, out var kept)) result.Add((room, kept));
        }
        return result;
    }

    public System.Collections.Generic.IReadOnlyList<string> RoomLoopsOf(string room) =>
        _roomLayers.TryGetValue(room, out var layers) ? layers.Playing : [];

    public void PlayRoomAnimation(string room, int animation)
    {
        string name = System.Linq.Enumerable.FirstOrDefault(RoomNames,
            r => r.Equals(room, System.StringComparison.OrdinalIgnoreCase));
        // Unknown rooms are ignored; known ones go on with the layout's spelling.
        if (name is null) return;
        string clip = RoomAnimationClip(animation);
        var change = RoomLoopChange.None;
        string stopping = "";
        if (_roomLayers.TryGetValue(name, out var layers)) {
            // The playing loops are captured before Request changes them, and only when the trace
            // or a listener will use them.
            if (Trace || RoomAnimationRequested is not null) stopping = string.Join(", ", layers.Playing);
            change = layers.Request(clip, Data.Install.Game);
        }
        if (Trace) Log($"[trace] room {name}: play {clip}: {DescribeRoomChange(change, stopping)}; playing {string.Join(", ", RoomLoopsOf(name))}");
        // Listeners are told even when the room has no layers yet; the change then stays None.
        RoomAnimationRequested?.Invoke(name, clip, change);
    }

    /// <summary>What one PlayRoomAnimation did, for the trace.</summary>
    public static string DescribeRoomChange(RoomLoopChange change, string stoppedLoops)
    {
        if (change.StopAll) return (change.Start ?? "nothing") + $" (stopped {stoppedLoops})";
        if (change.Start is not null) return change.Start;
        return change.Raise < 0 ? "unchanged" : "kept, on top";
    }

    /// <summary>The room clip for a script's animation number, read as unsigned 16 bits and
    /// padded to two digits.</summary>
    public static string RoomAnimationClip(int animation)
    {
        // Read as unsigned: 3 gives "scriptloop03", -1 gives "scriptloop65535".
        int number = (ushort)animation;
        return $"scriptloop{number:00}";
    }

    public AreaMap Map { get; set; }

    /// <summary>Updates the exploration map with the party's positions.</summary>
    public void UpdateMapReveal() { Map?.UpdateParty(PartyMembers); }

    /// <summary>Why the party selection is blocked, in this order: an unescapable area, a party
    /// not gathered with the leader, enemies nearby. 0 when it is not.</summary>
    public int PartySelectionBlock() {
        // Checks run in the documented order and the first match decides the message.
        if (AreaUnescapable) return MapUnavailableStrRef;
        if (!IsPartyGathered()) return MapRejoinPartyStrRef;
        if (EnemiesNearby()) return MapEnemiesNearbyStrRef;
        return 0;
    }

    /// <summary>Why the party tab is blocked. KotOR also blocks it while the player is swapped
    /// out; TSL has its own gates.</summary>
    public int PartyTabBlock(bool fromScript = false) => IsTsl ? TslPartyTabBlock(fromScript)
        : Party.PlayerSwappedOut ? MapUnavailableStrRef : PartySelectionBlock();

    /// <summary>TSL's party tab gates: none for a script; otherwise an unescapable area, a player
    /// not yet created, a party not gathered, then a party engaged in combat.</summary>
    public int TslPartyTabBlock(bool fromScript = false)
    {
        if (fromScript) return 0;
        if (AreaUnescapable) return TslPartyUnableStrRef;
        // A missing, destroyed or not yet created player blocks the tab.
        if (Player is not { Destroyed: false } player || !LevelRules.IsPlayerCreated(player)) return TslPartyUnableStrRef;
        if (!IsPartyGathered()) return TslPartyUnconsciousStrRef;
        if (PartyEngagedInCombat()) return TslPartyInCombatStrRef;
        return 0;
    }

    /// <summary>Whether the player character or any party member is in combat.</summary>
    public bool PartyEngagedInCombat()
    {
        bool Engaged(CreatureObject c) => !c.Destroyed && c.InCombat && c.CombatStateMode == 1;
        if (Player is { } player && Engaged(player)) return true;
        var members = PartyMembers;
        for (int i = 0; i < members.Count; i++) if (Engaged(members[i])) return true;
        return false;
    }

    /// <summary>TSL's return gates: transit disabled, a party not gathered, enemies nearby.</summary>
    public int TslReturnBlock()
    {
        if (AreaDisableTransit) return MapUnavailableStrRef;
        if (!IsPartyGathered()) return MapRejoinPartyStrRef;
        if (EnemiesNearby()) return MapEnemiesNearbyStrRef;
        return 0;
    }

    public bool MapDisabled => Party.DisableMap != 0;

    /// <summary>Whether a creature in the area that is hostile to a party member has seen that
    /// member. Creatures left of every member's perception range along X are skipped.</summary>
    public bool EnemiesNearby()
    {
        var members = PartyMembers;
        if (members.Count == 0) return false;
        float threshold = float.MaxValue;
        // A creature whose X is below every member's X minus that member's largest perception
        // range cannot be in range of any of them; members at X 20 and 50 with ranges 15 and 30
        // give a threshold of 5.
        foreach (var member in members) threshold = System.Math.Min(threshold, member.Position.X - PerceptionRanges(member) switch { var (primary, secondary) => System.Math.Max(primary, secondary) });
        foreach (var o in _objects.Values) {
            // Only creatures in the current area count.
            if (o is not CreatureObject creature || creature.Destroyed || creature.AreaId != Area?.Id || creature.Position.X < threshold) continue;
            foreach (var member in members)
                if (!ReferenceEquals(member, creature) && Factions.IsEnemy(this, member, creature) && creature.Perception.TryGetValue(member.Id, out var seen) && seen.Seen) return true;
        }
        return false;
    }

    public void RunReturnScript() => RunGuiScript(ReturnScript, Invalid);

    /// <summary>Raised for every sound the scene requests.</summary>
    public event System.Action<SoundAtPosition> SoundPlayed;

    /// <summary>
    /// Whatever the read returns is cached, so each resref is read only once.
    /// </summary>
    public SoundFile LoadSound(string resRef) => _soundFiles.TryGetValue(resRef, out var file)
        ? file : _soundFiles[resRef] = Data.TryReadSound(resRef);

    public SoundFile LoadVoice(string resRef) => _voiceFiles.TryGetValue(resRef, out var file)
        ? file : _voiceFiles[resRef] = Data.TryReadVoice(resRef);

    public SoundFile LoadSample(string resRef) => _sampleFiles.TryGetValue(resRef, out var file)
        ? file : _sampleFiles[resRef] = Data.TryReadSample(resRef);

    /// <summary>Whether a resref names a voice stream: c, n or p followed by an underscore.</summary>
    public static bool IsVocalStream(string resRef) => resRef.Length >= 2 && resRef[1] == '_'
        && char.ToLowerInvariant(resRef[0]) is 'c' or 'n' or 'p';
}
