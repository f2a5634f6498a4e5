using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;

namespace Pelbenia.Core.World;

public sealed partial class GameWorld {
  /// <summary>
  /// Changes the subareas of one creature to those at its position now, posting the event
  /// handlers of each trigger and encounter entered and left.
  /// </summary>
  /// <param name="creature">The creature whose subareas change.</param>
  /// <param name="from">
  /// The position moved from, or null when unknown, skipping the crossing test.
  /// </param>
  /// <param name="to">The position moved to.</param>
  /// <param name="stepSeconds">The game time the journey had, when it had some.</param>
  /// <param name="corners">The round's turning points, when the journey had some.</param>
  private void UpdateSubareas(CreatureObject creature, Vector2? from, Vector2 to, float? stepSeconds,
      List<Vector2>? corners = null) {
    // These buffers are shared fields reused by each call, so their contents are only valid until
    // the next one.
    var inside = _subareaInside;
    var crossed = _subareaCrossed;
    var old = _subareaOld;
    inside.Clear();
    crossed.Clear();
    old.Clear();
    // Destroyed subareas are dropped from the old set, so they never post a leave event.
    foreach (GameObject subarea in creature.Subareas) {
      if (!subarea.Destroyed) {
        old.Add(subarea);
      }
    }
    // The trigger and door buffers must already be snapshotted by the caller.
    foreach (GameObject trigger in _triggerBuffer) {
      if (SubareaContains(trigger, to)) {
        inside.Add(trigger);
      }
    }
    foreach (DoorObject door in _doorBuffer) {
      if (door.Footprint is { } footprint && Transitions.PolygonContains(footprint, to)) {
        inside.Add(door);
      }
    }
    // The crossing test needs a known start, and a move or corners; placements pass null and skip
    // it.
    if (from is { } start && (start != to || corners is { Count: > 0 })) {
      foreach (GameObject trigger in _triggerBuffer) {
        // Doors are only tested by footprint, never for crossing.
        if (trigger is not (TriggerObject or EncounterObject)) {
          continue;
        }
        Vector2 previous = start;
        bool crosses = false;
        // The loop runs one past the last corner so the final segment ends at the destination;
        // with two corners it tests start to c0, c0 to c1, and c1 to the destination.
        for (int i = 0; !crosses && i <= (corners?.Count ?? 0); ++i) {
          Vector2 next = corners is not null && i < corners.Count ? corners[i] : to;
          // Zero-length segments are skipped and cannot cross.
          if (previous != next) {
            crosses = trigger is TriggerObject triggerObject
              ? Transitions.SegmentCrossesPolygon(triggerObject.Area.Polygon, previous, next)
              : ((EncounterObject)trigger).Crosses(previous, next);
          }
          previous = next;
        }
        if (crosses) {
          crossed.Add(trigger);
        }
      }
    }
    // Nothing held before or after, so no events and the repeat list is dropped.
    if (old.Count == 0 && inside.Count == 0 && crossed.Count == 0) {
      creature.Subareas.Clear();
      creature.SubareaRepeats = null;
      return;
    }
    var diff = _subareaDiff;
    diff.Clear();
    bool changed = false;
    // Leaving a door changes membership but posts nothing; only triggers and encounters post leave
    // events.
    foreach (GameObject subarea in old) {
      if (!inside.Contains(subarea)) {
        changed = true;
        if (subarea is TriggerObject or EncounterObject) {
          diff.Add((subarea, false));
        }
      }
    }
    foreach (GameObject subarea in inside) {
      if (old.Contains(subarea)) {
        continue;
      }
      if (subarea is TriggerObject or EncounterObject) {
        changed = true;
        diff.Add((subarea, true));
      } else if (subarea is DoorObject) {
        // Entering a door footprint posts only for the leader.
        if (ReferenceEquals(creature, Leader)) {
          changed = true;
          diff.Add((subarea, true));
        } else {
          changed |= !IsPartyMember(creature);
        }
      }
    }
    var repeats = creature.SubareaRepeats;
    int rounds = 1;
    if (repeats is not null && stepSeconds is { } seconds) {
      float credit = creature.SubareaRepeatCredit + 30f * seconds;
      // Game time earns 30 repeat rounds per second, carried across calls. Crediting 0.2 with 0.05
      // s gives 0.2 + 1.5 = 1.7; whatever whole rounds are taken come off, and the rest is clamped
      // at zero because the added 0.001 can take more than was earned.
      rounds = (int)MathF.Floor(credit + 0.001f);
      creature.SubareaRepeatCredit = MathF.Max(0f, credit - rounds);
    }
    for (int i = 0; i < diff.Count; ++i) {
      // With no whole round earned, entries already in the repeat list wait; new entries still
      // post.
      if (rounds > 0 || repeats is null || !repeats.Contains(diff[i])) {
        PostSubareaDiff(creature, diff[i]);
      }
    }
    // These subareas' membership did not change but the path went through them. Passing over one
    // posts enter then exit, and leaving and coming back into one posts exit then enter.
    foreach (GameObject subarea in crossed) {
      bool wasInside = old.Contains(subarea);
      bool isInside = inside.Contains(subarea);
      if (!wasInside && !isInside) {
        PostSubareaDiff(creature, (subarea, true));
        PostSubareaDiff(creature, (subarea, false));
      } else if (wasInside && isInside) {
        PostSubareaDiff(creature, (subarea, false));
        PostSubareaDiff(creature, (subarea, true));
      }
    }
    // Rounds after the first post only the entries held in the repeat list.
    for (int round = 1; round < rounds && repeats is not null; ++round) {
      for (int i = 0; i < diff.Count; ++i) {
        if (repeats.Contains(diff[i])) {
          PostSubareaDiff(creature, diff[i]);
        }
      }
    }
    // The stored list is replaced only when membership changed; any pending repeat list is
    // discarded.
    if (changed) {
      creature.Subareas.Clear();
      creature.Subareas.AddRange(inside);
      creature.SubareaRepeats = null;
      return;
    }
    if (diff.Count == 0) {
      creature.SubareaRepeats = null;
      return;
    }
    // Membership is left as it was, so the next call finds the same diff; it is kept as the repeat
    // list, reusing the old list when there is one, and the credit restarts only with a new list.
    if (repeats is null) {
      creature.SubareaRepeatCredit = 0f;
      repeats = new List<(GameObject Trigger, bool Entered)>(diff.Count);
    }
    repeats.Clear();
    repeats.AddRange(diff);
    creature.SubareaRepeats = repeats;
  }

  /// <summary>
  /// Doors give false here; their footprints are tested on their own.
  /// </summary>
  private static bool SubareaContains(GameObject subarea, Vector2 point) => subarea switch {
    TriggerObject trigger => trigger.Area.Contains(point),
    EncounterObject encounter => encounter.Contains(point),
    _ => false,
  };

  /// <summary>
  /// Finds which subareas hold a creature at its position, and runs the events this posts.
  /// </summary>
  public void TestPlacementSubareas(CreatureObject creature) {
    if (creature.Destroyed) {
      return;
    }
    // UpdateSubareas reads these buffers, so both snapshots come first.
    SnapshotSubareas();
    this.Snapshot(_doorBuffer);
    Vector3 position = creature.Position;
    creature.SubareaTestedAt = position;
    creature.SubareaPlaced = false;
    UpdateSubareas(creature, from: null, new Vector2(position.X, position.Y), stepSeconds: null);
    RunPostedEvents();
  }

  /// <summary>
  /// Marks the whole party as subarea-tested at its current positions, without a test.
  /// </summary>
  public void PlacePartyWithoutSubareaTest() {
    foreach (CreatureObject creature in PartyMembers) {
      creature.SubareaTestedAt = creature.Position;
      creature.SubareaPlaced = false;
    }
  }

  /// <summary>Sets the subareas of one creature to those at its position, without posting
  /// their event handlers.</summary>
  public void PlaceWithoutSubareaEvents(CreatureObject creature) {
    Vector2 point = new(creature.Position.X, creature.Position.Y);
    var subareas = creature.Subareas;
    subareas.Clear();
    // This scans every object rather than the snapshot buffers.
    foreach (var candidate in Objects) {
      if (candidate.Destroyed) {
        continue;
      }
      GameObject obj = candidate;
      if (obj is TriggerObject or EncounterObject && SubareaContains(obj, point)) {
        subareas.Add(obj);
      } else if (obj is DoorObject door && door.Footprint is { } shape && Transitions.PolygonContains(shape, point)) {
        subareas.Add(door);
      }
    }
    creature.SubareaTestedAt = creature.Position;
    creature.SubareaPlaced = false;
  }

  /// <summary>Whether the straight line between two points is unobstructed.</summary>
  public Func<Vector3, Vector3, bool> PointLineOfSight {
    // Built once on first use; a set value replaces it.
    get => _pointLineOfSight ??= (a, b) => !TraceLine(a, b, 0, 0, false).HasValue;
    set => _pointLineOfSight = value;
  }

  /// <summary>Whether a unit is within range of an object.</summary>
  /// <param name="mover">The unit expected in range.</param>
  /// <param name="obj">The object it's expected in range of.</param>
  /// <param name="extra">Added to the compared range.</param>
  public bool InRangeOfObject(CreatureObject mover, GameObject obj, float extra = 0) {
    if (obj.Destroyed || obj.AreaId != mover.AreaId) {
      return false;
    }
    Vector2 foot = new(mover.Position.X, mover.Position.Y);
    // A transition trigger counts as in range only when the unit stands inside its polygon.
    if (obj is TriggerObject { IsAreaTransition: true } transition) {
      return transition.Area.Contains(foot);
    }
    var (point, range) = ApproachPoint(mover, obj, false);
    return InReachOf(mover.Position, point, range + extra);
  }

  /// <summary>Whether a unit point is within range of a point, in both 2D and eye line-of-sight.</summary>
  public bool InReachOf(Vector3 at, Vector3 point, float range) {
    // 0.1 units of slack over the range.
    if (Vector2.Distance(new(at.X, at.Y), new(point.X, point.Y)) > range + 0.1f) {
      return false;
    }
    // Eye line-of-sight.
    Vector3 eye = new(0, 0, 1.5f);
    // Both points are raised 1.5 units so low floor geometry does not block the line.
    return PointLineOfSight(at + eye, point + eye);
  }

  /// <summary>Queues a walk to an object, when the unit takes commands.</summary>
  public void QueueMoveToObject(CreatureObject self, GameObject target, bool run, float range,
      float? forceTimeout = null) {
    if (!self.Commandable) {
      return;
    }
    // The walk range is never less than the object's own approach range.
    range = MathF.Max(range, ApproachPoint(self, target).Range);
    self.Actions.AddLast(new MoveAction(target.Position, run, range, target,
      forceTimeout, null, false, true));
    self.Actions.AddLast(new MoveToObjectAction(target, run, range){GroupRequest = ActionQueue.JoinLastGroup});
  }

  /// <summary>The point to walk to, and the range at which an object stops being worth walking to.</summary>
  public (Vector3 Point, float Range) ApproachPoint(CreatureObject mover, GameObject obj,
      bool forAttack = false) {
    Vector2 foot = new(mover.Position.X, mover.Position.Y);
    switch (obj) {
    case TriggerObject { IsTrap: true } trap:
      return (TrapPerimeterPoint(trap, mover.Position), mover.PersonalSpace + 0.5f);
    case TriggerObject trigger: {
      Vector2 nearest = Transitions.NearestPerimeterPoint(trigger.Area.Polygon, foot);
      return (new Vector3(nearest, trigger.Position.Z), mover.PersonalSpace + 0.5f);
    }
    case DoorObject door: {
      Vector3 point = DoorUsePoint(door, mover.Position);
      // The door point is moved onto the walkmesh floor when one is found below it.
      if (Walkmesh is { } walkmesh && walkmesh.TryFindFloor(new Vector2(point.X, point.Y), point.Z,
          out float floorZ))
        point.Z = floorZ;
      // An attack approach radius set for this very door overrides the usual range.
      if (mover.AttackApproachRadius is ({ } radiusObject, var radiusRange) &&
          ReferenceEquals(radiusObject, door)) {
        return (point, radiusRange + mover.PersonalSpace);
      }
      // A locked door with precise use makes the unit reach its exact point when it can stand
      // there.
      bool standable = !forAttack && door.PreciseUse && door.Locked &&
        StandableFor(mover, point);
      return (point, standable ? 0.1f : mover.PersonalSpace + 0.75f);
    }
    case PlaceableObject placeable: {
      Vector3 point = PlaceableUsePoint(placeable.UsePoints, placeable.Position, mover.Position);
      bool standable = !forAttack && placeable.PreciseUse && StandableFor(mover, point);
      float range = standable ? 0.1f : mover.PersonalSpace + 0.75f;
      // Corpses can be used from 5 units farther away.
      if (placeable.IsCorpse)
        range += 5;
      return (point, range);
    }
    // A creature approaching itself falls through to the default.
    case CreatureObject creature when !ReferenceEquals(creature, mover):
      return (creature.Position, CombatRules.CreatureApproachRange(mover, creature));
    default:
      return (obj.Position, mover.PersonalSpace);
    }
  }

  /// <summary>Whether a unit could stand at a point.</summary>
  public bool StandableFor(CreatureObject mover, Vector3 point) {
    Vector2 at = new(point.X, point.Y);
    if (Walkmesh is not { } walkmesh
      || !walkmesh.IsPositionWalkableAt(at, point.Z, mover.PersonalSpace, mover.Size.Height))
      return false;
    // A blocker closer than contact distance makes the point unstandable.
    foreach (CreatureObject blocker in CreatureCollision.Blockers(this, mover))
      if (Vector2.Distance(new(blocker.Position.X, blocker.Position.Y), at) <
        CreatureCollision.ContactDistance(mover.CreaturePersonalSpace, blocker))
        return false;
    return true;
  }

  /// <summary>The use hook nearer the mover, else the first, else the position.</summary>
  public static Vector3 PlaceableUsePoint(IReadOnlyList<Vector3> hooks, Vector3 position, Vector3 mover) {
    // A zero hook counts as absent; ties between the two hooks go to the second.
    if (hooks.Count == 0 || hooks[0] == Vector3.Zero)
      return position;
    if (hooks.Count < 2 || hooks[1] == Vector3.Zero ||
      Vector3.DistanceSquared(mover, hooks[0]) < Vector3.DistanceSquared(mover, hooks[1]))
      return hooks[0];
    return hooks[1];
  }

  /// <summary>
  /// The point a door is walked to, from its state hooks: a walkable hook of the chosen state,
  /// else a walkable closed hook, else zero. Without state hooks, the use point nearest the
  /// mover, or the door's position.
  /// </summary>
  public Vector3 DoorUsePoint(DoorObject door, Vector3 from, bool closedState = false) {
    if (door.Footprints?.StateHooks is not { } hooks)
      return NearestUsePoint(door.Footprints?.UsePoints, door.Position, new Vector2(from.X, from.Y));
    int state;
    if (!closedState) {
      int openState = door.OpenState;
      // Only states 0 to 2 index the state hooks; any other gives no current hooks, so only closed
      // hooks can be chosen.
      state = openState is >= 0 and <= 2 ? door.OpenState : -1;
    } else
      state = 0;
    IReadOnlyList<Vector3> current = state < 0 ? [] : hooks[state];
    Vector3? point = ChooseDoorUsePoint(from, state == 0, current, hooks[0],
      WalkableAt);
    // Zero is returned when no hook is walkable.
    return point ?? Vector3.Zero;
  }

  private bool WalkableAt(Vector3 point) => Walkmesh is { } walkmesh &&
    walkmesh.HasRoomFloor(new Vector2(point.X, point.Y), point.Z);

  /// <summary>
  /// The nearer walkable hook of the current state, else a nearer walkable closed hook, when
  /// walking to a door. Null when no hook is walkable.
  /// </summary>
  public static Vector3? ChooseDoorUsePoint(Vector3 from, bool closed,
      IReadOnlyList<Vector3> current, IReadOnlyList<Vector3> closedHooks,
      Func<Vector3, bool> walkable) {
    Vector3? point = null;
    // This is a squared distance, so a closed hook farther than about 31.6 units is never chosen.
    float best = 1000;
    if (current.Count >= 2) {
      Vector3 a = current[0];
      Vector3 b = current[1];
      float distanceA = Vector3.DistanceSquared(from, a);
      float distanceB = Vector3.DistanceSquared(from, b);
      // When the nearer hook of a pair is not walkable, the other is taken if walkable.
      if (distanceA < distanceB && walkable(a)) {
        point = a;
        best = distanceA;
      } else if (walkable(b)) {
        point = b;
        best = distanceB;
      } else if (walkable(a)) {
        point = a;
        best = distanceA;
      }
    }
    // Closed hooks are only tried for a state other than closed, and only when nearer than the
    // hook already chosen.
    if (!closed && closedHooks.Count >= 2) {
      Vector3 a = closedHooks[0];
      Vector3 b = closedHooks[1];
      if (Vector3.DistanceSquared(from, a) < best && walkable(a))
        point = a;
      else if (Vector3.DistanceSquared(from, b) < best && walkable(b))
        point = b;
    }
    return point;
  }

  private static Vector3 NearestUsePoint(IReadOnlyList<Vector3>? points,
      Vector3 position, Vector2 at) {
    if (points is null || points.Count <= 0)
      return position;
    Vector3 best = points[0];
    foreach (var point in points) {
      // Distance is measured in XY only; ties keep the earlier point.
      if (Vector2.DistanceSquared(new(point.X, point.Y), at)
          < Vector2.DistanceSquared(new(best.X, best.Y), at))
        best = point;
    }
    return best;
  }

  /// <summary>Queues a subarea event, skipped when the creature is destroyed by the time it runs.</summary>
  private void PostSubareaEvent(Action post, CreatureObject creature) {
    // Destruction is checked when the event runs, not when it is queued.
    _subareaPosts.Add(() => {
      if (!creature.Destroyed) {
        post();
      }
    });
  }

  /// <summary>Runs the queued subarea and posted events, in the order posted.</summary>
  private void RunPostedEvents() {
    if (_subareaPosts.Count == 0 && _postedEvents.Count == 0) {
      return;
    }
    // Both queues are moved out before running, so events posted while running wait for the next
    // call; subarea posts run before other posted events.
    _runningPostedEvents.AddRange(_subareaPosts);
    _subareaPosts.Clear();
    _runningPostedEvents.AddRange(_postedEvents);
    _postedEvents.Clear();
    try {
      foreach (Action run in _runningPostedEvents) {
        run();
      }
    } finally {
      // The running list is cleared even when an event throws, dropping the ones not yet run.
      _runningPostedEvents.Clear();
    }
  }

  /// <summary>Fires a trigger's event handler while a creature enters it.</summary>
  private void TriggerEntered(TriggerObject trigger, CreatureObject creature, bool force = false) {
    if (trigger.Destroyed) {
      return;
    }
    trigger.LastEntered = creature.Id;
    if (trigger.IsAreaTransition) {
      HandleTransitionEvent(trigger, trigger.Area.Link, creature);
    } else if (trigger.IsTrap) {
      EnterTrap(trigger, creature, force);
    } else {
      FireEvent(trigger, "ScriptOnEnter", null);
    }
    trigger.DeleteStyle = 1;
  }

  /// <summary>Fires a trigger's event handler while a creature leaves it.</summary>
  private void TriggerExited(TriggerObject trigger, CreatureObject creature) {
    if (trigger.Destroyed) {
      return;
    }
    trigger.LastExited = creature.Id;
    FireEvent(trigger, "ScriptOnExit", null);
  }

  /// <summary>Fires a trigger's event handler while a creature enters it, from the console.</summary>
  public void ConsoleTriggerEnter(TriggerObject trigger, CreatureObject creature) => TriggerEntered(trigger, creature);
  /// <summary>Fires a trigger's event handler while a creature leaves it, from the console.</summary>
  public void ConsoleTriggerExit(TriggerObject trigger, CreatureObject creature) => TriggerExited(trigger, creature);

  /// <summary>The nearest area-transition exit a forward ray meets: a transition trigger whose
  /// polygon it enters, or a transition door it reaches.</summary>
  /// <param name="from">The position the ray starts at.</param>
  /// <param name="direction">A unit direction, in the XY plane.</param>
  /// <param name="hit">Where the ray meets the exit.</param>
  /// <param name="visible">Whether an exit met at a point may be chosen; every exit when null.</param>
  public GameObject? FindTransitionExit(Vector3 from, Vector2 direction, out Vector3 hit,
      Func<GameObject, Vector3, bool>? visible = null) {
    hit = default;
    Vector2 origin = new(from.X, from.Y);
    // The ray reaches 8 units from the start.
    Vector2 ray = direction * 8;
    _exitBuffer.Clear();
    foreach (var candidate in _objects.Values) {
      if (candidate.Destroyed)
        continue;
      Vector2? entry = candidate switch {
        TriggerObject { IsAreaTransition: true } trigger => Transitions.TriggerHit(
            trigger.Area.Polygon, origin, ray),
        DoorObject door when door.IsAreaTransition => DoorHit(door, origin, direction, ray),
        _ => null,
      };
      if (entry is not { } point)
        continue;
      float distance = Vector2.DistanceSquared(point, origin);
      int slot = _exitBuffer.Count;
      // Insertion keeps exits sorted by squared distance; equal distances keep their scan order.
      while (slot > 0 && _exitBuffer[slot - 1].Distance > distance)
        --slot;
      _exitBuffer.Insert(slot, (candidate, new Vector3(point, from.Z), distance));
    }
    // The nearest exit the filter accepts wins.
    foreach (var (exit, point, _) in _exitBuffer) {
      if (visible is null || visible(exit, point)) {
        hit = point;
        return exit;
      }
    }
    return null;
  }

  /// <summary>Where a ray meets an open door: across its width when known, else at its position
  /// when it stands within range and near the ray's direction.</summary>
  private Vector2? DoorHit(DoorObject door, Vector2 origin, Vector2 direction, Vector2 ray) {
    // Only doors in open state 1 or 2 are hit.
    if (door.OpenState is not (1 or 2))
      return null;
    Vector2 toDoor = new Vector2(door.Position.X, door.Position.Y) - origin;
    // Doors at or behind the start are never hit.
    if (Vector2.Dot(toDoor, direction) <= 0)
      return null;
    if (DoorWidth(door) is { } width) {
      if (Transitions.SegmentCrossing(origin, ray, width.Item1, width.Item2 - width.Item1) is not { } along)
        return null;
      // The crossing's value is a fraction of the ray, so the hit is that far along it.
      return origin + ray * along;
    }
    float distance = toDoor.Length();
    // Without a known width the door must lie within 8 units and inside the cone set by
    // TransitionPanelModellessCosine.
    if (distance > 8 || distance <= 0 ||
        Vector2.Dot(toDoor / distance, direction) < TransitionPanelModellessCosine)
      return null;
    return origin + toDoor;
  }

  /// <summary>The door's width segment in the area, from its model's bounds, resolved once.</summary>
  private (Vector2, Vector2)? DoorWidth(DoorObject door) {
    // This is marked resolved before loading, so a door without a model is never looked up again
    // and keeps a null width.
    if (!door.WidthResolved) {
      door.WidthResolved = true;
      if (door.Model.Length > 0 && CachedModel(door.Model) is { } model) {
        Matrix3x2 placement = Matrix3x2.CreateRotation(door.Facing) *
          Matrix3x2.CreateTranslation(door.Position.X, door.Position.Y);
        // The model's X bounds, rotated by facing and moved to the door's position, give the span.
        door.WidthSegment = (Vector2.Transform(new Vector2(model.BoundsMin.X, 0), placement),
          Vector2.Transform(new Vector2(model.BoundsMax.X, 0), placement));
      }
    }
    return door.WidthSegment;
  }

  /// <summary>Looks up a cached animation model by name.</summary>
  public bool TryGetCachedModel(string name, out MdlModel model) =>
      _animationModels.TryGetValue(name, out model);

  /// <summary>Shares a loaded model with the cache, unless one is cached under the name.</summary>
  public void ShareModel(string name, MdlModel model) =>
      _animationModels.TryAdd(name, model);

  internal MdlModel? CachedModel(string name) {
    if (!_animationModels.TryGetValue(name, out MdlModel? model)) {
      using (Profiler.Scope("World.ModelRead")) {
        _animationModels[name] = model = ModelLoader.Load(Data.Resources, name);
      }
    }
    return model;
  }

  /// <summary>The text behind an exit's transition destination panel.</summary>
  public static string TransitionPanelText(GameObject exit) =>
      Transitions.PanelText(exit switch {
        DoorObject door => door.TransitionDestination,
        TriggerObject trigger => trigger.TransitionDestination,
        _ => "",
      });

  /// <summary>
  /// Starts the party following at a module start, placing the members in formation around
  /// the player unless solo mode was kept.
  /// </summary>
  /// <param name="formation">Whether to place in formation; by default, unless solo was kept.</param>
  public void PlacePartyInFormation(bool? formation = null) {
    if (Leader is not { } leader) {
      return;
    }
    // Keeping solo lasts for one placement, then the flag is cleared.
    bool keepSolo = Party.KeepSoloOnPlacement;
    if (keepSolo) {
      Party.KeepSoloOnPlacement = false;
    } else {
      SetSoloMode(false, true);
    }
    bool inFormation = formation ?? !keepSolo;
    Following.ModuleStarted(inFormation);
    if (!inFormation) {
      return;
    }
    PlaceMembersAroundPlayer(Player ?? leader);
  }

  /// <summary>Places each party member at its following slot behind the player, facing alike.</summary>
  private void PlaceMembersAroundPlayer(CreatureObject pc) {
    float facingDegrees = pc.Facing * 57.295776f; // radians to degrees
    var entries = Following.Entries;
    // Entry 0 is skipped; member i takes entry i + 1, and the loop stops when members or entries
    // run out.
    for (int i = 0; i < Party.Members.Count && i + 1 < entries.Count; ++i) {
      if (PartyCreature(Party.Members[i]) is { } member && !ReferenceEquals(member, pc)) {
        Vector3 slot = LeaderTrail.Offset(pc.Position, facingDegrees, entries[i + 1].Offset);
        member.Position = SafeLocation(slot, member.Size, member, 10f, false);
        member.Placed();
        member.Facing = pc.Facing;
      }
    }
    // Puppets go after the members so they land beside their owners' final positions.
    PlacePuppetsBesideOwners();
  }
}
