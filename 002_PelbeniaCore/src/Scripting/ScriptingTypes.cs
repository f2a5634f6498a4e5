/*
 * Value sets for script hooks: hook point kinds, the value types a hook takes, and script value
 * types.
 */
namespace Pelbenia.Core.Scripting;

public enum HookPointKind {
    Rule,
    Event,
    Dispatch,
}

public enum HookType {
    Int,
    Float,
    Object,
    String,
}

public enum NwType {
    Void,
    Int,
    Float,
    String,
    Object,
    Vector,
    Effect,
    Event,
    Location,
    Talent,
    Action,
}
