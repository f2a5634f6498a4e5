using System;
using System.Collections.Generic;
using System.Numerics;
namespace Pelbenia.Core.World;
using Pelbenia.Core.Formats.Mdl;

/// Plays a placeable's animation: an animation id, a speed multiplier and a duration. The run lasts the model's animation
/// length (one second when it has none) divided by the speed; a positive duration replaces that, except for fire-and-forget
/// animations, which keep the model's length.
public sealed class PlaceableAnimationAction : ObjectAction
{
    /// <summary>
    /// NaN marks a run not started yet; the length is worked out on the first Update.
    /// </summary>
    float _remaining = float.NaN;

    public PlaceableAnimationAction(int id, float speed, float duration)
    {
        Id = id;
        Speed = speed;
        Duration = duration;
    }
    internal override int ActionId => 6;
    public int Id { get; }
    public float Speed { get; }
    public float Duration { get; }
    public float Remaining => _remaining;

    /// <summary>
    /// The fourth parameter is 0 once the run has started; before that it keeps what a loaded save
    /// gave, else 1.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(6, ActionParameter.Int(Id), ActionParameter.Float(Speed), ActionParameter.Float(Duration), ActionParameter.Int(!float.IsNaN(_remaining) ? 0 : Saved?.Int(3, 1) ?? 1));

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        // On an object that is not a placeable the action ends at once.
        if (self is not PlaceableObject placeable) return true;
        // Long holds drop identical requests queued right behind them.
        if (Duration >= 30) RemoveRepeatsBehind(world, placeable);
        if (float.IsNaN(_remaining))
        {
            var length = world.PlaceableAnimationLength(placeable, Id);
            // An example: length 2 s at speed -0.5 gives 4 s; a duration of 10 gives 10 s unless
            // the animation is fire-and-forget.
            var remaining = length > 0 ? length : 1;
            // A speed of 0 leaves the length as it is, which keeps the division away from zero.
            if (Speed != 0) remaining /= MathF.Abs(Speed);
            if (Duration > 0 && !world.IsPlaceableFireForget(Id)) remaining = Duration;
            _remaining = remaining;
            if (world.Trace) world.Log($"[trace] {world.Time:0.000}s {placeable}: animation {Id} at speed {Speed} for {remaining:0.###} s");
        }
        // The animation is set again on every tick, so it stays set for the whole run.
        placeable.SetAnimation(Id, Speed);
        _remaining -= dt;
        return _remaining <= 0;
    }

    /// Drops the requests with the same id and speed queued directly behind this one, while this one is playing.
    void RemoveRepeatsBehind(GameWorld world, PlaceableObject placeable)
    {
        var node = placeable.Actions.First;
        // Repeats are dropped only while this action is at the head of the queue.
        if (node is null || node.Value != this) return;
        while (node.Next is { Value: PlaceableAnimationAction repeat } behind && repeat.Id == Id && repeat.Speed == Speed)
        {
            placeable.Actions.Remove(node.Next);
            if (world.Trace) world.Log($"[trace] {world.Time:0.000}s {placeable}: repeated animation {Id} request dropped");
        }
    }
}
