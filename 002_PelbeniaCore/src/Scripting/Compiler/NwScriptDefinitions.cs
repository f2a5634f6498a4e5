/*
 * Turns the raw bytes of an NWScript definitions file into a lookup table of engine types,
 * functions and constants. Parse decodes and preprocesses the text, collecting engine type names,
 * then parses it with those names and lets the checker fill the symbol dictionary and function
 * list. One diagnostics collector is shared by every stage, and HasErrors reports whether any
 * entry is an error.
 */
namespace Pelbenia.Core.Scripting.Compiler;

public sealed class NwScriptDefinitions
{
    private readonly Dictionary<string, NssSymbol> _symbols;

    private NwScriptDefinitions(IReadOnlyList<NssType> engineTypes, IReadOnlyList<NssFunction> functions, Dictionary<string, NssSymbol> symbols, IReadOnlyList<NssDiagnostic> diagnostics)
    {
        EngineTypes = engineTypes;
        Functions = functions;
        _symbols = symbols;
        Diagnostics = diagnostics;
        // Ordinal set, so type-name checks are case-sensitive.
        EngineTypeNames = new HashSet<string>(engineTypes.Select(t => t.Name), StringComparer.Ordinal);
    }

    public IReadOnlyList<NssType> EngineTypes { get; }
    public IReadOnlySet<string> EngineTypeNames { get; }
    public IReadOnlyList<NssFunction> Functions { get; }
    public IReadOnlyList<NssDiagnostic> Diagnostics { get; }
    public bool HasErrors => Diagnostics.Any(d => d.Severity == NssSeverity.Error);

    public NssSymbol? Find(string name) => _symbols.GetValueOrDefault(name);
    /// <summary>
    /// Null both when the name is unknown and when it names a non-function symbol.
    /// </summary>
    public NssFunction? Function(string name) => Find(name) as NssFunction;
    public NssConstant? Constant(string name) => Find(name) as NssConstant;
    public IEnumerable<NssConstant> Constants => _symbols.Values.OfType<NssConstant>();
    public NssType? EngineType(string name) => EngineTypes.FirstOrDefault(t => t.Name == name);

    public static NwScriptDefinitions Parse(byte[] bytes, string fileName = "nwscript.nss")
    {
        var diagnostics = new NssDiagnostics();
        var expanded = NssPreprocessor.ExpandNwScript(NssPreprocessor.Decode(bytes), fileName, diagnostics, out var engineTypeNames);
        // Each engine type's index is its position in the preprocessor's name list.
        var engineTypes = engineTypeNames.Select((name, index) => NssType.Engine(index, name)).ToList();
        var symbols = new Dictionary<string, NssSymbol>(StringComparer.Ordinal);
        var functions = new List<NssFunction>();
        var statements = NssParser.Parse(expanded, new HashSet<string>(engineTypeNames, StringComparer.Ordinal), diagnostics);
        // If parsing yields null, the result still builds, with empty symbols, carrying the
        // diagnostics.
        if (statements is not null) NssChecker.ReadNwScript(statements, engineTypes, symbols, functions, diagnostics);
        return new NwScriptDefinitions(engineTypes, functions, symbols, diagnostics.Items);
    }
}
