namespace Pelbenia.Core.Scripting;

/// <summary>One row of the static engine function table: index is the CALLST operand.</summary>
public sealed record EngineFunction(
    int Index,
    string Name,
    NwType ReturnType,
    IReadOnlyList<EngineParameter> Parameters)
{
    /// <summary>
    /// Type names are lower-cased, so the text reads like an NWScript declaration.
    /// </summary>
    public override string ToString() =>
        $"{ReturnType.ToString().ToLowerInvariant()} {Name}({string.Join(", ", Parameters.Select(p => $"{p.Type.ToString().ToLowerInvariant()} {p.Name}"))})";

    /// <summary>The table the row belongs to. The registry caches its bindings per table and index.</summary>
    public EngineFunctionTable? Table { get; internal set; }
}
