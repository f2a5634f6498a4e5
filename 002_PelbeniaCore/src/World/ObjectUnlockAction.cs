/*
 * Resolves an object's unlock attempt in a single update, doing nothing when the owner or target
 * is destroyed or gone from the world.
 */
using System;

namespace Pelbenia.Core.World;

/// <summary>An object's unlock attempt, resolved at once when its turn comes.</summary>
public sealed class ObjectUnlockAction : ObjectAction
{
    private const uint InvalidObjectId = 0x7F000000;

    private GameObject target;
    public ObjectUnlockAction(GameObject target) => this.target = target;
    internal override int ActionId => 38;
    internal override uint TargetObject => target.Id;
    public GameObject Target => target;

    /// <summary>
    /// Shares id 38 with the creature security action; the tool object and the number come from
    /// Saved when set, else the invalid id and 0.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(38,
        ActionParameter.Object(target.Id),
        ActionParameter.Object(Saved?.Object(1, InvalidObjectId) ?? InvalidObjectId),
        ActionParameter.Int(Saved?.Int(2) ?? 0));

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        if (!self.Destroyed && !target.Destroyed && world.Get(target.Id) != null)
            world.ResolveObjectUnlock(target, self);
        return true;
    }
}
