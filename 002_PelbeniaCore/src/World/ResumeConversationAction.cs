/*
 * Clears the owner's conversation pause on its first update and finishes.
 */
namespace Pelbenia.Core.World;

/// <summary>Lifts the owner's conversation pause.</summary>
public sealed class ResumeConversationAction : ObjectAction
{
    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        world.SetConversationPaused(self, false);
        return true;
    }
}
