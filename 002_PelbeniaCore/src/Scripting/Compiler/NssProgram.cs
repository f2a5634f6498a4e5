/*
 * Holds one analysed script. NssProgram is a read-only record of the file's items, the nwscript
 * definitions, the entry point, and the globals, functions and callees found for it, and it totals
 * the globals' sizes once when built. NssMemorySources implements INssSources from byte arrays
 * kept in memory and looks up include names without regard to case.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>
/// A parsed NWScript source file (.nss contents): items in source order, with its globals,
/// functions and entry point.
/// </summary>
public sealed class NssProgram
{
    public NssProgram(string fileName, IReadOnlyList<NssStmt> items, NwScriptDefinitions nwscript,
                       NssFunction? entryPoint, bool isStartingConditional,
                       IReadOnlyList<NssVariable> globals,
                       IReadOnlyList<NssDeclarationStmt> globalDeclarations,
                       IReadOnlyList<NssFunction> functions, IReadOnlyList<NssFunction> globalCallees,
                       bool definesStruct)
    {
        FileName = fileName;
        Items = items;
        NwScript = nwscript;
        EntryPoint = entryPoint;
        IsStartingConditional = isStartingConditional;
        Globals = globals;
        GlobalDeclarations = globalDeclarations;
        Functions = functions;
        GlobalCallees = globalCallees;
        DefinesStruct = definesStruct;
        // Summed once from each global's type size. For example, three globals of size 1 give 3.
        GlobalsSize = globals.Sum(g => g.Type.Size);
    }

    public string FileName { get; }
    /// <summary>Top-level items in source order.</summary>
    public IReadOnlyList<NssStmt> Items { get; }
    public NwScriptDefinitions NwScript { get; }
    public NssFunction? EntryPoint { get; }
    public bool IsStartingConditional { get; }
    public IReadOnlyList<NssVariable> Globals { get; }
    public IReadOnlyList<NssDeclarationStmt> GlobalDeclarations { get; }
    public IReadOnlyList<NssFunction> Functions { get; }
    public IReadOnlyList<NssFunction> GlobalCallees { get; }
    public bool DefinesStruct { get; }
    /// <summary>True when the file has globals or defines a struct.</summary>
    public bool HasGlobalsRoutine => Globals.Count > 0 || DefinesStruct;
    public int GlobalsSize { get; }
}

/// <summary>In-memory source resolver.</summary>
public sealed class NssMemorySources : INssSources
{
    /// <summary>
    /// Keys compare case-insensitively, so 'Foo.nss' and 'FOO.NSS' name the same entry and the
    /// later write wins.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly byte[]? _nwscript;

    public NssMemorySources(byte[]? nwscript, IEnumerable<KeyValuePair<string, byte[]>>? includes = null)
    {
        _nwscript = nwscript;
        // Constructor keys are stored exactly as given, without the .nss suffix that With adds.
        // They must already match the names ReadInclude will be asked for.
        if (includes != null)
        {
            foreach (KeyValuePair<string, byte[]> item in includes)
                _files[item.Key] = item.Value;
        }
    }

    public NssMemorySources With(string fileName, byte[] bytes)
    {
        // Appends .nss when it is missing, so 'inc' and 'inc.nss' fill the same entry. Returns
        // this instance, now changed, for chaining.
        _files[fileName.EndsWith(".nss", System.StringComparison.OrdinalIgnoreCase) ? fileName : fileName + ".nss"] = bytes;
        return this;
    }

    /// <summary>
    /// An unknown name gives null.
    /// </summary>
    public byte[]? ReadInclude(string fileName) => _files.GetValueOrDefault(fileName);

    public byte[]? ReadNwScript() => _nwscript;
}
