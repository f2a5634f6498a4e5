/*
 * Runs one script through the whole pipeline: load the nwscript definitions, decode and expand the
 * preprocessor input, parse, require a main or StartingConditional body, check semantically into a
 * program, then generate bytecode. The definitions are either read through the sources on each
 * call or passed in ready-made to skip that reload. One diagnostics collection gathers messages
 * through loading and checking, while code generation uses its own collection, which is appended
 * to the result only when generation fails. The outcome reports Failed, IncludeFile or Checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>
/// In the results built here, Code is non-null only when bytecode was generated.
/// </summary>
public sealed record NssCompileResult(NssOutcome Outcome, byte[] Code, IReadOnlyList<NssDiagnostic> Diagnostics) {
    /// <summary>
    /// Filters lazily, so each enumeration walks the diagnostics again.
    /// </summary>
    public IEnumerable<NssDiagnostic> Errors => Diagnostics.Where(d => d.Severity == NssSeverity.Error);
}

/// <summary>
/// Compiles KotOR .nss sources to NCS bytecode in-process.
/// </summary>
public static class NwScriptCompiler {
    public const string NwScriptFileName   = "nwscript.nss";
    public const string MissingNwScriptMessage = "Unable to load nwscript.nss";

    /// <summary>
    /// Returns null, after recording why, when the nwscript source is missing or its parse reported
    /// any error; otherwise returns the parsed definitions.
    /// </summary>
    public static NwScriptDefinitions LoadNwScript(INssSources sources, NssDiagnostics diagnostics) {
        byte[] source = sources.ReadNwScript();
        if (source == null) {
            diagnostics.Error(NwScriptFileName, 0, MissingNwScriptMessage);
            return null;
        }

        NwScriptDefinitions definitions = NwScriptDefinitions.Parse(source, NwScriptFileName);
        // Copies the parser's messages into the caller's collection; every severity other than
        // Error is recorded as a warning.
        foreach (NssDiagnostic d in definitions.Diagnostics) {
            if (d.Severity == NssSeverity.Error)
                diagnostics.Error(d.File, d.Line, d.Message);
            else
                diagnostics.Warning(d.File, d.Line, d.Message);
        }

        return definitions.HasErrors ? null : definitions;
    }

    /// <summary>Compile one .nss file to NCS.</summary>
    public static NssCompileResult Compile(byte[] source, string fileName, INssSources sources, bool guardIncludes = true) {
        // Reads and parses nwscript again on this call; use the overload that takes definitions to
        // compile many scripts.
        NssCheckResult checkedScript = Check(source, fileName, sources, guardIncludes);
        return Generate(checkedScript);
    }

    /// <summary>Compile with pre-loaded nwscript.nss (avoids reloading per script).</summary>
    public static NssCompileResult Compile(byte[] source, string fileName, NwScriptDefinitions nwscript, INssSources includes, bool guardIncludes = true) {
        NssCheckResult checkedScript = Check(source, fileName, nwscript, includes, guardIncludes);
        return Generate(checkedScript);
    }

    /// <summary>
    /// A failed or include-only check has no program, so its outcome and diagnostics pass through
    /// with no code. A null result from the generator turns the outcome into Failed and joins both
    /// sets of diagnostics.
    /// </summary>
    private static NssCompileResult Generate(NssCheckResult checkedScript) {
        NssProgram program = checkedScript.Program;
        if (program == null)
            return new NssCompileResult(checkedScript.Outcome, null, checkedScript.Diagnostics);

        var diagnostics = new NssDiagnostics();
        byte[] code = NssCodeGenerator.Generate(program, diagnostics);
        if (code == null) {
            NssDiagnostic[] all = checkedScript.Diagnostics.Concat(diagnostics.Items).ToArray();
            return new NssCompileResult(NssOutcome.Failed, null, all);
        }

        // Checked is also the success outcome for a finished compile.
        return new NssCompileResult(NssOutcome.Checked, code, checkedScript.Diagnostics);
    }

    /// <summary>
    /// nwscript messages go into the same collection as the script's, so both appear in one result.
    /// </summary>
    public static NssCheckResult Check(byte[] source, string fileName, INssSources sources, bool guardIncludes = true) {
        var    diagnostics = new NssDiagnostics();
        NwScriptDefinitions builtins = LoadNwScript(sources, diagnostics);
        return builtins == null
            ? new NssCheckResult(NssOutcome.Failed, null, diagnostics.Items)
            : Check(source, fileName, builtins, sources, guardIncludes, diagnostics);
    }

    public static NssCheckResult Check(byte[] source, string fileName, NwScriptDefinitions nwscript, INssSources includes, bool guardIncludes = true) {
        return Check(source, fileName, nwscript, includes, guardIncludes, new NssDiagnostics());
    }

    /// <summary>
    /// Parsing needs the engine type names from nwscript so those names can be read as types.
    /// </summary>
    private static NssCheckResult Check(byte[] source, string fileName, NwScriptDefinitions nwscript, INssSources includes, bool guardIncludes, NssDiagnostics diagnostics) {
        var decoded  = NssPreprocessor.Decode(source);
        var expanded = NssPreprocessor.Expand(decoded, fileName, includes, diagnostics, guardIncludes);
        var ast      = NssParser.Parse(expanded, nwscript.EngineTypeNames, diagnostics);
        // Stops on any error so far, even if the parser still returned a tree.
        if (ast == null || diagnostics.HasErrors)
            return new NssCheckResult(NssOutcome.Failed, null, diagnostics.Items);

        // Only a function named exactly main or StartingConditional that has a body counts. A file
        // with only helpers, or only a main prototype, is reported as IncludeFile and is not
        // checked further.
        if (!ast.Any(i => i is NssFunctionDeclaration { Body: not null } f
                          && (f.Name == "main" || f.Name == "StartingConditional"))) {
            return new NssCheckResult(NssOutcome.IncludeFile, null, diagnostics.Items);
        }

        // The checker returns null on failure; its messages are already in the shared diagnostics.
        NssProgram program = NssChecker.CheckScript(fileName, ast, nwscript, diagnostics);
        return program != null
            ? new NssCheckResult(NssOutcome.Checked, program, diagnostics.Items)
            : new NssCheckResult(NssOutcome.Failed, null, diagnostics.Items);
    }

}
