using System.Numerics;

namespace Pelbenia.Core.Scripting;

/// <summary>
///     The return value of an engine function: a script value, or a vector
///     for a function that returns one.
/// </summary>
public readonly record struct EngineResult(
    ScriptValue Value,
    Vector3? Vector = null)
{
    /// <summary>
    /// The default value carries no vector, so Vector being null marks a result that is not a
    /// vector.
    /// </summary>
    public static readonly EngineResult Void = default;

    public static EngineResult Of(ScriptValue value) => new(value);
    public static EngineResult Of(int value) => new(ScriptValue.FromInt(value));
    public static EngineResult Of(float value) => new(ScriptValue.FromFloat(value));
    public static EngineResult Of(string value) => new(ScriptValue.FromString(value));
    public static EngineResult OfObject(uint id) => new(ScriptValue.FromObject(id));
    /// <summary>
    /// The scalar Value stays default; a caller has to check Vector first to tell the two kinds
    /// apart.
    /// </summary>
    public static EngineResult Of(Vector3 vector) => new(default, vector);
}
