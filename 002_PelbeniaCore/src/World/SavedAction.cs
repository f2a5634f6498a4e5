/*
 * Converts a saved action between a GFF struct and an in-memory object, and gives typed access to
 * its parameters by index. Read walks the "Paramaters" list, turns each entry into an
 * ActionParameter by its Type code, and keeps every top-level field whose label begins with "Br"
 * as Extra. Write rebuilds the struct from ActionId, Group, the parameter count, those Extra
 * fields and the parameter list. Write needs a GameWorld only to serialize ScriptClosure values.
 */
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// A saved action. It is a struct with the following fields:<br/>
/// - ActionId (DWORD) - the action;
/// - GroupActionId (WORD) - the animation group;
/// - NumParams (WORD) - the number of parameters;
/// - Paramaters (LIST, optional) - parameters in ascending order:<br/>
///   - (0) None (no fields);
///   - (1) Int (Type, Value Int);
///   - (2) Float (Type, Value Float);
///   - (3) Obj_id (Type, Value DWORD);
///   - (4) String (Type, Value String);
///   - (5) Situation script (Type, Value Struct).
/// </summary>
public sealed class SavedAction
{
    /// <summary>
    /// Only Write enforces this limit; Read accepts lists of any length.
    /// </summary>
    public const int MaxParameters = 13;
    public SavedAction(int actionId, int group, IReadOnlyList<ActionParameter> parameters)
    {
        ActionId = actionId;
        Group = group;
        Parameters = parameters;
    }

    public int ActionId { get; }

    public int Group { get; }

    public IReadOnlyList<ActionParameter> Parameters { get; }

    /// <summary>
    /// Extra fields of the action whose labels start with <c>Br</c>. Read together with the action and written back unchanged.
    /// </summary>
    public IReadOnlyList<GffField> Extra { get; init; } = [];

    /// <summary>
    /// Returns the first Extra field whose label matches, widened to long when it holds an integer
    /// type up to long; a ulong, float or other value, or no match, gives the fallback. For
    /// example, a ushort 7 gives 7.
    /// </summary>
    public long ExtraInt(string label, long fallback = 0)
    {
        foreach (var field in Extra)
            if (field.Label == label)
                return field.Value switch
                {
                    byte value => value,
                    sbyte value => value,
                    ushort value => value,
                    short value => value,
                    uint value => value,
                    int value => value,
                    long value => value,
                    _ => fallback
                };

        return fallback;
    }

    /// <summary>
    /// Returns the first match as text; a null value or a missing label both give "".
    /// </summary>
    public string ExtraString(string label)
    {
        foreach (var field in Extra)
            if (field.Label == label)
                return field.Value?.ToString() ?? "";

        return "";
    }

    public bool HasExtra(string label) => Extra.Any(f => f.Label == label);

    /// <summary>
    /// An index at or past Count, or a value of another type, gives the fallback, so Int(2) on an
    /// entry holding a float returns 0.
    /// </summary>
    public int Int(int i, int fallback = 0) => i < Parameters.Count && Parameters[i].Value is int v ? v : fallback;
    public float Float(int i, float fallback = 0f) => i < Parameters.Count && Parameters[i].Value is float v ? v : fallback;
    public uint Object(int i, uint fallback = GameWorld.Invalid) => i < Parameters.Count && Parameters[i].Value is uint v ? v : fallback;
    public string String(int i) => i < Parameters.Count && Parameters[i].Value is string v ? v : "";
    public GffStruct? Situation(int i) => i < Parameters.Count && Parameters[i].Value is GffStruct v ? v : null;

    public static SavedAction Read(GffStruct s)
    {
        var parameters = new List<ActionParameter>();
        foreach (var p in s.GetList("Paramaters"))
        {
            // A missing Type reads as 0, so that entry becomes a None parameter.
            var type = (int)p.GetInteger("Type", 0);
            parameters.Add(type switch
            {
                ActionParameter.NoType => ActionParameter.None,
                ActionParameter.IntType => ActionParameter.Int(p.GetInt("Value", 0)),
                ActionParameter.FloatType => ActionParameter.Float(p.GetFloat("Value", 0)),
                ActionParameter.ObjectType => ActionParameter.Object((uint)p.GetInteger("Value", 0)),
                ActionParameter.StringType => ActionParameter.String(p.GetString("Value", "")),
                ActionParameter.SituationType => ActionParameter.Situation(p.GetStruct("Value") ?? new GffStruct(2)),
                _ => throw new InvalidDataException($"Action {s.GetInteger("ActionId", 0)} has a parameter of type {type}.")
            });
        }

        return new SavedAction(
            actionId: (int)s.GetInteger("ActionId", 0),
            group: (int)s.GetInteger("GroupActionId", 0),
            parameters)
        {
            Extra = s.Fields.Where(f => f.Label.StartsWith("Br", StringComparison.Ordinal)).ToList()
        };
    }

    public GffStruct Write(GameWorld world)
    {
        // The check runs before any struct is built, so an oversized action produces no partial
        // output.
        if (Parameters.Count > MaxParameters)
            throw new InvalidOperationException($"Action 0x{ActionId:X2} has {Parameters.Count} parameters (at most {MaxParameters}).");

        var s = new GffStruct(0)
            .Set("ActionId", GffFieldType.DWord, (uint)ActionId)
            .Set("GroupActionId", GffFieldType.Word, (ushort)Group)
            .Set("NumParams", GffFieldType.Word, (ushort)Parameters.Count);

        // Each Extra field is written back with its own stored type and value.
        foreach (var field in Extra)
            s.Set(field.Label, field.Type, field.Value);

        // With no parameters, the list field is left out and only NumParams 0 records the count.
        if (Parameters.Count == 0)
            return s;

        var list = new GffList();
        foreach (var parameter in Parameters)
        {
            var p = new GffStruct(1)
                .Set("Type", GffFieldType.DWord, (uint)parameter.Type);
            switch (parameter.Value)
            {
                case int v: p.Set("Value", GffFieldType.Int, v); break;
                case float v: p.Set("Value", GffFieldType.Float, v); break;
                case uint v: p.Set("Value", GffFieldType.DWord, v); break;
                case string v: p.Set("Value", GffFieldType.String, v); break;
                // A closure is turned into a struct through the world. A GffStruct that came from
                // Read is written back as it is.
                case ScriptClosure v: p.Set("Value", GffFieldType.Struct, ScriptSituations.Write(world, v, 2)); break;
                case GffStruct v: p.Set("Value", GffFieldType.Struct, v); break;
                default:
                    // Only a None parameter (null value, NoType) is written with just its Type
                    // field; any other value type throws.
                    if (parameter.Value != null || parameter.Type != ActionParameter.NoType)
                        throw new InvalidOperationException($"Action parameter value {parameter.Value}.");
                    break;
            }
            list.Add(p);
        }

        // The label keeps the same spelling Read looks for, so written actions read back.
        s.Set("Paramaters", GffFieldType.List, list);
        return s;
    }
}
