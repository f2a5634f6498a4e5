using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>Runs a queued script closure on the owner when its turn comes.</summary>
public sealed class DoCommandAction : ObjectAction
{
    private ScriptClosure closure;
    public DoCommandAction(ScriptClosure closure) => this.closure = closure;
    internal override int ActionId => 37;
    public ScriptClosure Closure => closure;

    /// <summary>
    /// The closure is saved as a situation parameter so it can be run again after a load.
    /// </summary>
    internal override SavedAction Save(GameWorld world) => Node(37, ActionParameter.Situation(closure));

    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        // The closure runs with the owner's id as its caller.
        world.RunClosure(closure, self.Id);
        return true;
    }
}
