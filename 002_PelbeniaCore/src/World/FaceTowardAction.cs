using System.Numerics;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// The creature turns to face a point or an object. The turn is made on the first tick,
/// and the action then finishes.
/// </summary>
public sealed class FaceTowardAction : CreatureAction
{
    private Vector3 point;
    private GameObject target;

    public FaceTowardAction(Vector3 point, GameObject target = null)
    {
        this.point = point;
        this.target = target;
    }

    /// <summary>
    /// The id follows the save shape: 19 holds an object, 49 holds a point.
    /// </summary>
    internal override int ActionId => target != null ? 19 : 49;

    internal override SavedAction Save(GameWorld world)
        => target != null
            ? Node(19, ActionParameter.Object(target.Id))
            : Node(49, ActionParameter.Float(point.X), ActionParameter.Float(point.Y),
                ActionParameter.Float(point.Z));

    public override bool Update(GameWorld world, CreatureObject creature, float dt)
    {
        // A destroyed target falls back to the stored point rather than its last position.
        Vector3 toward = (target is { Destroyed: false } ? target.Position : point) - creature.Position;
        // Only the horizontal distance counts; a target straight above or below, or at the same
        // spot, keeps the old facing.
        if (toward.X * toward.X + toward.Y * toward.Y > 1e-6f)
        {
            creature.Facing = GameGeometry.FacingOf(toward);
        }
        // Always finishes after one tick, turned or not.
        return true;
    }
}
