/*
 * Queues a one-shot bark: its first update hands the string reference to the world's bark for the
 * owner and finishes. It saves as action 62.
 */
namespace Pelbenia.Core.World;

/// <summary>Barks a string reference over the owner.</summary>
public sealed class BarkStringAction : ObjectAction
{
    private int strRef;
    public BarkStringAction(int strRef) => this.strRef = strRef;
    public int StrRef => strRef;
    internal override int ActionId => 62;
    internal override SavedAction Save(GameWorld world) => Node(62, ActionParameter.Int(strRef));
    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        world.BarkStrRef(self, strRef);
        return true;
    }
}
