using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pelbenia.Core.Scripting.Compiler;

/// <summary>
/// Expands a script's <c>#include</c> directives by inlining the named files' tokens, depth-first.
/// nwscript.nss is expanded separately by <see cref="ExpandNwScript"/>, which reads its
/// <c>ENGINE_NUM_STRUCTURES</c> and <c>ENGINE_STRUCTURE_i</c> definitions.
/// Expansion ends with exactly one end-of-file token.
/// </summary>
public static class NssPreprocessor
{
    /// <summary>
    /// Includes nested deeper than this are reported instead of being read.
    /// </summary>
    public const int MaxIncludeDepth = 32;

    /// <summary>Decodes a source file's bytes for the lexer as Latin-1.</summary>
    public static string Decode(byte[] bytes) => Encoding.Latin1.GetString(bytes);

    /// <param name="guardIncludes">When set, each file is included at most once.</param>
    public static List<NssToken> Expand(string text, string file, INssSources includes,
                                        NssDiagnostics diagnostics, bool guardIncludes = true)
    {
        List<NssToken> output = new();
        HashSet<string>? included = null;
        if (guardIncludes)
        {
            // The root file is seeded with its .nss name so that a file including itself is
            // skipped when guarded.
            string rootName = Path.GetFileName(file);
            included = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { rootName.EndsWith(".nss", StringComparison.OrdinalIgnoreCase) ? rootName : rootName + ".nss" };
        }

        // Only the root file's EndOfFile token is added. Nested calls drop theirs, so the output
        // ends with exactly one EndOfFile token.
        output.Add(ExpandInto(output, text, file, includes, diagnostics, 0, included));
        return output;
    }

    private static NssToken ExpandInto(List<NssToken> output, string text, string file, INssSources includes,
                                        NssDiagnostics diagnostics, int depth, HashSet<string>? included)
    {
        List<NssToken> tokens = NssLexer.Lex(text, file, diagnostics);
        foreach (NssToken token in tokens)
        {
            // Any tokens after EndOfFile in a lexed list are ignored.
            if (token.Kind == NssTokenKind.EndOfFile)
                return token;

            if (token.Kind != NssTokenKind.Directive)
            {
                output.Add(token);
                continue;
            }

            if (token.Text == "define")
            {
                diagnostics.Error(token, "#define unknown or invalid definition");
                continue;
            }

            // The argument must begin with a quoted, non-empty name. For example, "\"x\" rest"
            // gives x, while "\"\"" and "<x>" are rejected.
            string? referenced = IncludeName(token.StringValue ?? "");
            if (referenced == null)
            {
                diagnostics.Error(token, "Syntax error at \"" + token.StringValue + "\"");
                continue;
            }

            string name = referenced.EndsWith(".nss", StringComparison.OrdinalIgnoreCase)
                ? referenced
                : referenced + ".nss";

            // When guarded, each name is included at most once; a failed include still counts as read.
            if (included != null && !included.Add(name))
                continue;

            // At the depth limit the include is not read at all, and the missing source is
            // reported as nesting that goes too deep.
            byte[]? source = depth < MaxIncludeDepth ? includes.ReadInclude(name) : null;
            if (source == null)
            {
                diagnostics.Error(token, depth < MaxIncludeDepth
                    ? $"Unable to open the include file \"{referenced}\""
                    : $"Include files nested too deeply at \"{referenced}\"");
                continue;
            }

            ExpandInto(output, Decode(source), name, includes, diagnostics, depth + 1, included);
        }

        // Reached only when the lexer output has no EndOfFile token. The last token is then
        // returned as the end marker.
        return tokens[^1];
    }

    private static string? IncludeName(string argument)
    {
        if (argument.Length < 2 || argument[0] != '"')
            return null;
        int end = argument.IndexOf('"', 1);
        return end <= 1 ? null : argument.Substring(1, end - 1);
    }

    /// <param name="engineStructures">The <c>ENGINE_STRUCTURE_i</c> structs declared by the file's
    /// <c>#define</c>s, ascending by index — empty when the file declares none.</param>
    public static List<NssToken> ExpandNwScript(string text, string file, NssDiagnostics diagnostics,
                                                 out List<string> engineStructures)
    {
        List<NssToken> tokens = NssLexer.Lex(text, file, diagnostics);
        List<NssToken> result = new(tokens.Count);
        SortedDictionary<int, string> structures = new();
        int declaredCount = -1;
        foreach (NssToken token in tokens)
        {
            if (token.Kind != NssTokenKind.Directive)
            {
                result.Add(token);
                continue;
            }

            string[] parts = (token.StringValue ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (token.Text == "define" && parts.Length == 2 && parts[0] == "ENGINE_NUM_STRUCTURES"
                && int.TryParse(parts[1], out int count))
            {
                declaredCount = count;
            }
            else if (token.Text == "define" && parts.Length == 2 && parts[0].StartsWith("ENGINE_STRUCTURE_", StringComparison.Ordinal)
                     && int.TryParse(parts[0]["ENGINE_STRUCTURE_".Length..], out int index) && index is >= 0 and < 10)
            {
                structures[index] = parts[1];
            }
            else
            {
                // Any other #define, and any #include, is reported; includes are not expanded here.
                diagnostics.Error(token, token.Text == "define"
                    ? "#define unknown or invalid definition"
                    : "#include not allowed in nwscript.nss");
            }
        }

        engineStructures = new List<string>();
        // Takes indexes in order from 0 and stops at the first gap. For example, defines for 0, 1
        // and 3 give two names and an error for index 2.
        for (int index = 0; index < structures.Count; index++)
        {
            if (!structures.TryGetValue(index, out string? name))
            {
                diagnostics.Error(file, 1, $"#define ENGINE_STRUCTURE_{index} missing");
                break;
            }
            engineStructures.Add(name);
        }

        // A count is checked only when ENGINE_NUM_STRUCTURES was defined, and it is compared with
        // the contiguous run, not with every define found.
        if (declaredCount >= 0 && declaredCount != engineStructures.Count)
            diagnostics.Error(file, 1, "#define unknown or invalid definition");
        return result;
    }
}
