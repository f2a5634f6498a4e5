/*
 * Declares one entry point: an EngineCall goes in and an EngineResult comes back.
 */
namespace Pelbenia.Core.Scripting;

public interface IScriptEngine {
    EngineResult Call(EngineCall call);
}
