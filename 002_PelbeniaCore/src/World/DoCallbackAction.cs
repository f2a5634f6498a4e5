using System;

namespace Pelbenia.Core.World;

/// <summary>Runs a callback on the owner when its turn comes.</summary>
public sealed class DoCallbackAction : ObjectAction
{
    private Action<GameObject> callback;
    public DoCallbackAction(Action<GameObject> callback) => this.callback = callback;
    public override bool Update(GameWorld world, GameObject self, float dt)
    {
        // Runs once and finishes; a throwing callback propagates out of the update.
        callback(self);
        return true;
    }
}
