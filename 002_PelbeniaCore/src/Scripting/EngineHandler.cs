/*
 * Declares the shape of a handler that turns one engine call into its result.
 */
namespace Pelbenia.Core.Scripting;

public delegate EngineResult EngineHandler(EngineCall call);
