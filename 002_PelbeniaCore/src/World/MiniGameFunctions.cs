using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

// The mini-game script functions. None has a handler here yet: a script that calls one is
// answered by the registry's fallback and counted in its MissingCalls, as any function
// without a handler is.
public static class MiniGameFunctions
{
    public static EngineFunctionRegistry RegisterMiniGame(this EngineFunctionRegistry r, GameWorld w) => r;
}
