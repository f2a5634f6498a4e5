using System.Globalization;
using System.Text.RegularExpressions;
using Pelbenia.Core.IO;

namespace Pelbenia.Core.Scripting;

public sealed partial class EngineFunctionTable
{
    // The index→function list and the name index both read it.
    private readonly List<EngineFunction> _functions;
    private readonly Dictionary<string, EngineFunction> _byName;
    // Each function's argument layout in the slots it passes its arguments in,
    // from NwTypes.Slots. The layout depends only on the function and never
    // changes, so it is computed once and shared by every run; the array is
    // built the first time a layout is asked for, each layout the first time
    // a function it describes is called.
    private CallLayout?[]? _layouts;

    private EngineFunctionTable(List<EngineFunction> functions, Dictionary<string, object> constants)
    {
        _functions = functions;
        // ToDictionary throws on a repeated function name, so the source must declare each name
        // once.
        _byName = functions.ToDictionary(f => f.Name, StringComparer.Ordinal);
        Constants = constants;

        // Each function is given its table so it can reach layouts and constants through it.
        foreach (EngineFunction function in functions)
            function.Table = this;
    }

    public IReadOnlyList<EngineFunction> Functions => _functions;

    public IReadOnlyDictionary<string, object> Constants { get; }

    /// <summary>The function called by instruction operand <paramref name="index"/>.</summary>
    public EngineFunction? Get(int index)
        => (uint)index < (uint)_functions.Count ? _functions[index] : null;

    /// <summary>The function named, or null if the table has no such one.</summary>
    public EngineFunction? Get(string name) => _byName.GetValueOrDefault(name);

    /// <summary>
    /// Builds the table from the NSS text the installation itself published,
    /// so a script runs against the names that game closed over.
    /// </summary>
    public static EngineFunctionTable Parse(byte[] nss)
        => Parse(KotorEncoding.Default.GetString(nss));

    public static EngineFunctionTable ForGame(byte[] nss)
        => ForGame(KotorEncoding.Default.GetString(nss));

    public static EngineFunctionTable ForGame(string nss)
        => Parse(PelbeniaScriptFunctions.Generate(nss));

    /// <summary>
    /// A parameter's default argument, for when the caller did not pass one. An
    /// object default of OBJECT_SELF is the caller, and a vector default is read
    /// from its written form, "[x,y,z]"; a named int or float default is looked
    /// up among the constants. An action has no default value.
    /// </summary>
    public IEnumerable<ScriptValue> DefaultValue(EngineParameter parameter, uint caller)
    {
        string? text = parameter.Default?.Trim();
        switch (parameter.Type)
        {
            // An action parameter yields no values at all, so its Defaults entry in a layout is an
            // empty array.
            case NwType.Action: yield break;

            case NwType.Vector:
                // Missing or unreadable components become 0, so "[1.0,2.0]" yields 1, 2, 0 and a
                // null default yields three zeros; a trailing "f" suffix is dropped first.
                string[] parts = (text ?? "").Trim('[', ']').Split(',', StringSplitOptions.TrimEntries);
                for (int k = 0; k < 3; k++)
                    yield return ScriptValue.FromFloat(k < parts.Length
                        && float.TryParse(parts[k].TrimEnd('f'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float part)
                        ? part : 0f);
                yield break;
            // Any object default but OBJECT_SELF, including OBJECT_INVALID or none at all, becomes
            // 0x7F000000.
            case NwType.Object: yield return ScriptValue.FromObject(text == "OBJECT_SELF" ? caller : ScriptObjects.Invalid); yield break;
            // The int case resolves named defaults through the constants dictionary, which Parse
            // always builds as a Dictionary, so the cast in _mutableConstants holds for any table
            // made here.
            case NwType.Int:    yield return ScriptValue.FromInt(text is null ? 0 : (ParseInt(text, _mutableConstants) as int?) ?? 0); yield break;
            // A literal float is tried first; otherwise the text is looked up as a float constant,
            // and anything else gives 0.
            case NwType.Float:  yield return ScriptValue.FromFloat(float.TryParse(text?.TrimEnd('f'), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out float f) ? f
                                   : (Constants.GetValueOrDefault(text ?? "") is float cf ? cf : 0)); yield break;
            case NwType.String: yield return ScriptValue.FromString(text?.Trim('"') ?? ""); yield break;
            default:            yield return ScriptValue.Default(parameter.Type); yield break;
        }
    }

    private Dictionary<string, object> _mutableConstants => (Dictionary<string, object>)Constants;

    /// <summary>How a call to this function's arguments fits the slots it passes them in.</summary>
    internal sealed class CallLayout
    {
        public required EngineFunction Function;
        public required int Slots;
        public required int[] Offsets;
        public required ScriptValue[][] Defaults;
        public required bool[] DefaultIsSelf;
        /// <summary>Each parameter's own type, which a default can be read through.</summary>
        public required NwType[] Types;
        /// <summary>True when a parameter is an action, whose slot may hold nothing.</summary>
        public required bool HasActions;
        /// <summary>True when a slot may hold a reference that must be copied on pop.</summary>
        public required bool HoldsReferences;
    }

    internal CallLayout LayoutOf(EngineFunction function)
    {
        _layouts ??= new CallLayout?[_functions.Count];
        // A function from another table, or one whose index no longer points at it, gets a fresh
        // layout that is not cached, so a cached slot only ever describes the function at that
        // index.
        return (uint)function.Index < (uint)_layouts.Length && ReferenceEquals(_functions[function.Index], function)
            ? _layouts[function.Index] ??= BuildLayout(function)
            : BuildLayout(function);
    }

    /// <summary>The function a call word must put the arguments in.</summary>
    internal CallLayout? LayoutAt(int index)
    {
        var layouts = _layouts ??= new CallLayout?[_functions.Count];
        if ((uint)index >= (uint)layouts.Length) return null;
        return layouts[index] ??= BuildLayout(_functions[index]);
    }

    private CallLayout BuildLayout(EngineFunction function)
    {
        int count = function.Parameters.Count;
        var offsets = new int[count];
        var defaults = new ScriptValue[count][];
        var dependsOnSelf = new bool[count];
        var types = new NwType[count];
        bool actions = false;
        bool holdsReferences = false;
        int slots = 0;

        for (int k = 0; k < count; k++)
        {
            EngineParameter parameter = function.Parameters[k];
            types[k] = parameter.Type;
            actions |= parameter.Type == NwType.Action;
            // Strings and engine structures are held by reference; numbers,
            // objects, vectors and actions are not.
            holdsReferences |= parameter.Type is not (NwType.Int or NwType.Float or NwType.Object or NwType.Vector
                              or NwType.Action);
            // Offsets accumulate slot counts, so with an int then a vector then an int, assuming
            // one slot per number and three per vector, the offsets are 0, 1 and 4 and Slots is 5.
            offsets[k] = slots;
            slots += NwTypes.Slots(parameter.Type);
            // The caller knows whose script is running at the call site, but a
            // table has no object of its own to stand in for it.
            defaults[k] = DefaultValue(parameter, ScriptObjects.Invalid).ToArray();
            // Object defaults were built with the invalid object 0x7F000000 above; this flag tells
            // the caller which slots to overwrite with its own object at the call site.
            dependsOnSelf[k] = parameter.Type == NwType.Object && parameter.Default?.Trim() == "OBJECT_SELF";
        }
        return new CallLayout { Function = function, Slots = slots, Offsets = offsets, Defaults = defaults, DefaultIsSelf = dependsOnSelf, Types = types, HasActions = actions, HoldsReferences = holdsReferences };
    }

    public static EngineFunctionTable Parse(string source)
    {
        // Block comments are replaced by a space so tokens on either side stay apart; both kinds
        // go before splitting on ';' so a semicolon inside a comment cannot cut a declaration.
        source = BlockComment().Replace(source, " ");
        source = LineComment().Replace(source, "");

        var functions = new List<EngineFunction>();
        var constants = new Dictionary<string, object>(StringComparer.Ordinal);

        // Each ';' ends one declaration; a declaration spanning lines stays whole because
        // StripDefines joins its lines.
        foreach (string raw in source.Split(';'))
        {
            string decl = StripDefines(raw);
            if (decl.Length == 0)
                continue;

            Match function = FunctionDeclaration().Match(decl);
            if (function.Success)
            {
                var parameters = SplitParameters(function.Groups["params"].Value)
                    .Select(ParseParameter).ToList();
                // A function's index is its order among function declarations only, so constants
                // between them do not shift the operand numbers.
                functions.Add(new EngineFunction(functions.Count,
                    function.Groups["name"].Value, NwTypes.Parse(function.Groups["type"].Value),
                    parameters));
                continue;
            }

            Match constant = ConstantDeclaration().Match(decl);
            if (constant.Success)
            {
                string value = constant.Groups["value"].Value.Trim();
                object? parsed = constant.Groups["type"].Value switch
                {
                    "int" => ParseInt(value, constants),
                    "float" => float.TryParse(value.TrimEnd('f'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float f) ? f : null,
                    "string" => value.Trim('"'),
                    _ => null,
                };
                // A constant whose value cannot be parsed is left out, and a repeated name keeps
                // the last value.
                if (parsed is not null)
                    constants[constant.Groups["name"].Value] = parsed;
            }
        }

        return new EngineFunctionTable(functions, constants);
    }

    private static string StripDefines(string raw)
    {
        // Preprocessor lines are dropped per line, then all whitespace runs collapse to one space
        // so the anchored regexes see a single line.
        return Whitespace().Replace(string.Join(' ',
            raw.Split('\n').Where(l => !l.TrimStart().StartsWith('#'))), " ").Trim();
    }

    private static object? ParseInt(string value, Dictionary<string, object> constants)
    {
        // Hex values are written with a "0x" prefix, which int.TryParse does not take.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex))
            return hex;
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            return number;
        // A value may name an int constant that is already known.
        return constants.TryGetValue(value, out object? known) && known is int known2 ? known2 : null;
    }

    private static IEnumerable<string> SplitParameters(string list)
    {
        if (string.IsNullOrWhiteSpace(list))
            yield break;

        int depth = 0;
        int start = 0;
        for (int i = 0; i < list.Length; i++)
        {
            // Commas inside brackets belong to a vector default such as "[0.0,0.0,0.0]" and do not
            // split parameters.
            if (list[i] == '[') depth++; else if (list[i] == ']') depth--;
            else if (list[i] == ',' && depth == 0) { yield return list[start..i].Trim(); start = i + 1; }
        }
        // The last parameter has no trailing comma, so it is returned after the loop.
        yield return list[start..].Trim();
    }

    private static EngineParameter ParseParameter(string text)
    {
        string? defaultValue = null;
        int equals = text.IndexOf('=');
        if (equals >= 0)
        {
            defaultValue = text[(equals + 1)..].Trim();
            text = text[..equals].Trim();
        }
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A parameter with no name gets an empty name rather than failing.
        return new EngineParameter(NwTypes.Parse(words[0]), words.Length > 1 ? words[1] : "", defaultValue);
    }

    [GeneratedRegex(@"/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex BlockComment();

    [GeneratedRegex(@"//[^\n]*")]
    private static partial Regex LineComment();

    [GeneratedRegex(@"[ \t\r]+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^(?<type>void|int|float|string|object|vector|effect|event|location|talent|action)\s+(?<name>\w+)\s*\((?<params>.*)\)$", RegexOptions.Singleline)]
    private static partial Regex FunctionDeclaration();

    [GeneratedRegex(@"^(?<type>int|float|string)\s+(?<name>\w+)\s*=\s*(?<value>.+)$", RegexOptions.Singleline)]
    private static partial Regex ConstantDeclaration();
}
