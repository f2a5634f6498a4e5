namespace Pelbenia.Core.Scripting;

/// <summary>
/// Helpers on NwType for stack layout and parsing declarations.
/// </summary>
public static class NwTypes
{
    /// <summary>The stack width of a VM value: VECTOR is three floats, ACTION carries no value.</summary>
    public static int Slots(this NwType type) => type switch
    {
        NwType.Void or NwType.Action => 0,
        NwType.Vector => 3,
        _ => 1
    };

    /// <summary>An NWScript type name; <c>object_id</c> is an alias of <c>object</c>.</summary>
    public static NwType Parse(string name) => name.ToLowerInvariant() switch
    {
        "void" => NwType.Void,
        "object_id" => NwType.Object,
        "int" => NwType.Int,
        "float" => NwType.Float,
        "string" => NwType.String,
        "object" => NwType.Object,
        "vector" => NwType.Vector,
        "effect" => NwType.Effect,
        "event" => NwType.Event,
        "location" => NwType.Location,
        "talent" => NwType.Talent,
        "action" => NwType.Action,
        _ => throw new System.IO.InvalidDataException($"Unknown NWScript type '{name}'.")
    };
}
