using System.Numerics;

namespace Pelbenia.Core.Scripting;

/// <summary>
///     A single call of an engine function, handed to its implementation.
///     Arguments are read by parameter index, mapped to their stack slots
///     through the offsets the call was set up with.
/// </summary>
public sealed class EngineCall
{
    /// <summary>
    /// Maps a parameter index to its first slot in _args; a vector parameter takes three slots, so
    /// offsets need not be consecutive.
    /// </summary>
    private int[] _offsets = Array.Empty<int>();

    private ScriptVirtualMachine? _vm;
    private EngineFunction? _function;
    private ScriptValue[] _args = Array.Empty<ScriptValue>();
    private ScriptClosure?[] _actions = Array.Empty<ScriptClosure>();
    private int _passed;
    private ScriptValue _extra;

    internal EngineCall()
    {
        _vm = null;
        _function = null;
    }

    /// <summary>
    ///     Fills the call in.
    /// </summary>
    internal void Set(
        ScriptVirtualMachine vm,
        EngineFunction function,
        int[] offsets,
        ScriptValue[] args,
        ScriptClosure?[] actions,
        int passed,
        ScriptValue extra = default)
    {
        // Stored even when unused; ExtraArgument exposes it only when more arguments were passed
        // than declared.
        _extra = extra;
        _vm = vm;
        _function = function;
        _offsets = offsets;
        _args = args;
        _actions = actions;
        _passed = passed;
    }

    public ScriptVirtualMachine Vm => _vm!;
    public EngineFunction Function => _function!;

    /// <summary>
    ///     The object the script runs on: its OBJECT_SELF.
    /// </summary>
    public uint Caller => _vm!.Caller;

    /// <summary>
    ///     Declared argument count.
    /// </summary>
    public int ArgumentCount => _function!.Parameters.Count;

    /// <summary>
    ///     How many arguments were supplied. Callers can exceed the declaration;
    ///     the extra one is reachable via ExtraArgument.
    /// </summary>
    public int PassedArguments => _passed;

    /// <summary>
    ///     An extra trailing argument. Null when the caller supplied none.
    /// </summary>
    public ScriptValue? ExtraArgument =>
        _passed > _function!.Parameters.Count ? _extra : null;

    /// <summary>
    /// Throws IndexOutOfRangeException for a parameter index outside the offsets the call was set
    /// up with.
    /// </summary>
    private int SlotOf(int parameter) => _offsets[parameter];

    public int GetInt(int parameter) => _args[SlotOf(parameter)].Int;
    public float GetFloat(int parameter) => _args[SlotOf(parameter)].Float;
    public string GetString(int parameter) => _args[SlotOf(parameter)].String;
    public uint GetObject(int parameter) => _args[SlotOf(parameter)].Object;
    public object? GetEngine(int parameter) => _args[SlotOf(parameter)].Engine;

    /// <summary>
    /// Reads the three consecutive slots starting at the parameter's offset, for example offset 4
    /// gives slots 4, 5 and 6.
    /// </summary>
    public Vector3 GetVector(int parameter)
    {
        int slot = SlotOf(parameter);

        return new Vector3(
            _args[slot].Float,
            _args[slot + 1].Float,
            _args[slot + 2].Float);
    }

    /// <summary>
    /// Indexed by parameter, not by slot; an index out of range yields null instead of throwing.
    /// </summary>
    public ScriptClosure? GetAction(int parameter) =>
        (uint)parameter < (uint)_actions.Length ? _actions[parameter] : null;

    /// <summary>
    /// Vectors and actions are formatted separately because their stack slots do not hold a single
    /// printable value.
    /// </summary>
    public override string ToString()
    {
        var parts = new List<string>();

        for (int i = 0; i < Function.Parameters.Count; i++)
        {
            parts.Add(Function.Parameters[i].Type switch
            {
                NwType.Vector => GetVector(i).ToString(),
                NwType.Action => _actions[i] is null ? "<no action>" : "<action>",
                _             => _args[SlotOf(i)].ToString()
            });
        }

        return $"{Function.Name}({string.Join(", ", parts)})";
    }
}
