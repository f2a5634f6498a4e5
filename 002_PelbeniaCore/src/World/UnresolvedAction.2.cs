using Pelbenia.Core.Data;

namespace Pelbenia.Core.World;

/// <summary>
/// An action loaded from a saved game whose runtime class the port doesn't
/// implement, or that refers to objects the loader couldn't resolve. It
/// keeps its saved data so it is written back unchanged, and terminates
/// immediately.
/// </summary>
public sealed class UnresolvedAction : ObjectAction
{
    private readonly SavedAction _node;

    public UnresolvedAction(SavedAction node) { _node = node; }

    internal override int ActionId => _node.ActionId;
    /// <summary>
    /// Each known action id keeps its target at a different parameter slot; for example id 0x0F
    /// reads slot 5 and ids 0x11, 0x14, 0x15 and 0x18 read slot 0. Any other id reports 0x7F000000.
    /// </summary>
    internal override uint TargetObject =>
        _node.ActionId switch
        {
            0x0C => _node.Object(1),
            0x0F => _node.Object(5),
            0x2E => _node.Object(3),
            0x01 => _node.Object(4),
            0x11 or 0x14 or 0x15 or 0x18 => _node.Object(0),
            _ => 0x7F000000u,
        };

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        if (world.Trace)
        {
            world.Log($"[trace] {self}: saved action 0x{_node.ActionId:X2} can't run: done");
        }

        // Carries an interrupted living creature back to idle; any other
        // unresolved action terminates without visual side effects.
        if (_node.ActionId == 0x2E
            && self is CreatureObject creature
            && !creature.IsDead)
        {
            world.SetServerIdle(creature, false);
            creature.PlayAnimation(null, true);
        }

        // Returning true ends the action on its first update.
        return true;
    }

    /// <summary>
    /// Rebuilds the node from the saved id, parameters and Extra, but takes the group from this
    /// action's current GroupId.
    /// </summary>
    internal override SavedAction Save(GameWorld world) =>
        new(_node.ActionId, GroupId, _node.Parameters) { Extra = _node.Extra };

    /// <summary>
    /// Exposes the loaded node as it was passed in.
    /// </summary>
    internal SavedAction SavedNode => _node;
}
