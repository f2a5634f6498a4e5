namespace Pelbenia.Core.World;

/// <summary>
/// Used temporarily while loading a save, this contains the <see cref="SavedAction"/> that it will be replaced with.
/// </summary>
public sealed class UnresolvedAction(SavedAction node) : ObjectAction
{
    internal override int ActionId => node.ActionId;

    /// <summary>
    /// Which parameter holds the target depends on the action kind; unlisted kinds report the
    /// fallback value itself.
    /// </summary>
    internal override uint TargetObject => node.ActionId switch
    {
        0x0C => node.Object(1, GameWorld.Invalid),
        0x0F => node.Object(5, GameWorld.Invalid),
        0x2E => node.Object(3, GameWorld.Invalid),
        0x01 => node.Object(4, GameWorld.Invalid),
        0x11 or 0x14 or 0x15 or 0x18 => node.Object(0, GameWorld.Invalid),
        _ => GameWorld.Invalid,
    };

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        if (world.Trace)
            world.Log($"[trace] {self}: saved action 0x{node.ActionId:X2} can't run: done");

        // For saved action 0x2E, reset a living creature's animation, too
        if (node.ActionId == 0x2E && self is CreatureObject creature && !creature.IsDead)
        {
            world.SetServerIdle(creature, false);
            creature.PlayAnimation(null, true, false, 1f, null, null, true, false, false);
        }

        // Always finishes on its first update.
        return true;
    }

    /// <summary>
    /// The group id comes from this action, not the stored node; everything else is written back as
    /// loaded.
    /// </summary>
    internal override SavedAction Save(GameWorld world) =>
        new SavedAction(node.ActionId, GroupId, node.Parameters) { Extra = node.Extra };

    /// <summary>
    /// The data that will be restored.
    /// </summary>
    internal SavedAction SavedNode => node;
}
