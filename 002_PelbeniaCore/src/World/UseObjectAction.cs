/*
 * Walks a creature into range of a placeable and then uses it. When out of range, the shared
 * UseProgress may give up. Otherwise five actions are pushed so that they run as: a move to the
 * approach point, a move-to-object, facing the placeable, a short wait, and then a retry of this
 * use carrying the same UseProgress. In range, a placeable whose template is not useable ends the
 * action. Containers open their inventory, and other placeables have their use deferred.
 */
using System;
using System.Numerics;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// Walk up to a placeable and use it.
    /// </summary>
    public sealed class UseObjectAction : CreatureAction
    {
        private PlaceableObject _placeable;

        public const float UseWait = 0.5f;

        public UseObjectAction(PlaceableObject placeable)
        {
            _placeable = placeable;
            // A fresh use starts its own progress; retries replace it through the init setter with
            // the shared instance.
            Progress = new UseProgress();
        }

        internal UseProgress Progress { get; init; }

        internal override int ActionId => 40;
        internal override uint TargetObject => _placeable.Id;

        public PlaceableObject Placeable => _placeable;

        internal override SavedAction Save(GameWorld world) => Node(ActionId, ActionParameter.Object(_placeable.Id));

        public override bool Update(GameWorld world, CreatureObject creature, float dt)
        {
            // The use also ends if the placeable is dead or its id no longer resolves in the
            // world.
            if (creature.IsDead || (creature.CurrentHitPoints < 1 && world.IsPartyMember(creature))
                || _placeable.Destroyed || _placeable.IsDead || world.Get(_placeable.Id) is null)
                return true;

            bool withinRange = world.InRangeOfObject(creature, _placeable, 0f);

            if (!withinRange)
            {
                var aim = world.ApproachPoint(creature, _placeable);
                var point = aim.Point;
                // Distance is measured on the ground plane to the approach point, matching how
                // MoveToObjectAction feeds the same UseProgress.
                if (Progress.GiveUp(world, creature, _placeable,
                    Vector2.Distance(new Vector2(creature.Position.X, creature.Position.Y), new Vector2(point.X, point.Y))))
                    return true;
                if (world.Trace)
                {
                    // The sight line is traced 1.5 m above both ends and only feeds the trace log.
                    var eye = new Vector3(0f, 0f, 1.5f);
                    var distance = Vector2.Distance(new Vector2(creature.Position.X, creature.Position.Y), new Vector2(point.X, point.Y));
                    string line = world.TraceLine(creature.Position + eye, point + eye, 0u, 0u, false) is { } hit
                        ? $"blocked by {hit.Kind} {world.Get(hit.Object)} at ({hit.Point.X:0.00}, {hit.Point.Y:0.00}, {hit.Point.Z:0.00})"
                        : "clear";
                    world.Log($"[trace] {world.Time:0.00}s {creature} use {_placeable}: out of range "
                        + $"(at ({creature.Position.X:0.00}, {creature.Position.Y:0.00}, {creature.Position.Z:0.00}), "
                        + $"{distance:0.00} m, line {line}), moving to "
                        + $"({point.X:0.00}, {point.Y:0.00}, {point.Z:0.00}) range {aim.Range:0.00}");
                }
                // Pushed first, so it runs last, after the walk, face and wait.
                creature.Actions.AddFirst(new UseObjectAction(_placeable) { GroupRequest = GroupId, Progress = Progress });
                // The face and wait steps take ActionQueue.JoinLastGroup, not the use's own group.
                creature.Actions.AddFirst(new WaitAction(UseWait) { GroupRequest = ActionQueue.JoinLastGroup });
                creature.Actions.AddFirst(new FaceTowardAction(_placeable.Position, _placeable) { GroupRequest = ActionQueue.JoinLastGroup });
                // Both walks run, using the approach radius as their range. The point move is
                // pushed last, so it goes first, and the object move follows.
                creature.Actions.AddFirst(new MoveToObjectAction(_placeable, true, aim.Range) { GroupRequest = GroupId, UseProgress = Progress });
                creature.Actions.AddFirst(new MoveAction(point, true, aim.Range, _placeable, null, null, false,
                    false) { GroupRequest = GroupId, UseProgress = Progress });
                return true;
            }

            // A placeable in range whose template is not useable ends the action without effect.
            if (!_placeable.Template.Useable)
                return true;

            if (world.Trace)
                world.Log($"[trace] {world.Time:0.00}s {creature} uses {_placeable}");
            creature.Motion = CreatureMotion.Idle;
            // Containers open their inventory; every other use is the placeable's own event.
            if (_placeable.Template.HasInventory)
                world.OpenContainer(_placeable, creature, GroupId);
            else
                world.Defer(() => world.UsePlaceable(_placeable, creature));
            return true;
        }
    }
}
