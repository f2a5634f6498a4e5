/*
 * Compiles each script listed in the patch ini's [CompileList] section and installs the resulting
 * .ncs bytes through TslInstallList.Place. The nwscript definitions are loaded once from patchRoot
 * and shared by every entry. Each source, and every include it pulls in, is read from the patch
 * data folder through SubstitutedSources, which replaces #2DAMEMORYn# and #StrRefn# tokens with
 * values from the patch context and caches the result. Tokens that cannot be resolved are gathered
 * between StartTracking and StopTracking, and any of them fails the entry.
 */
using System.Text;
using System.Text.RegularExpressions;

using Pelbenia.Core.IO;
using Pelbenia.Core.Scripting.Compiler;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// [CompileList]: each entry compiles a source script and places the resulting .ncs.
/// </summary>
internal static partial class TslCompileList
{
    public const bool GuardIncludes = true;

    /// <summary>The keys a [CompileList] script's section may hold. Reading a source from elsewhere is refused.</summary>
    private static readonly HashSet<string> SectionKeys =
        new(StringComparer.OrdinalIgnoreCase) { "!Destination", "!SaveAs", "!SourceFolder" };

    /// <summary>#2DAMEMORYn# is replaced by the value of memory token n, #StrRefn# by that StrRef.</summary>
    [GeneratedRegex("#(2DAMEMORY|StrRef)(\\d+)#", RegexOptions.IgnoreCase)]
    private static partial Regex SourceToken();

    public static void Apply(TslPatchContext context, string patchRoot)
    {
        IniSection? section = context.Ini.Section("CompileList");

        // A missing or empty section means there is nothing to compile.
        if (section is null || section.Entries.Count == 0)
        {
            return;
        }

        var files = TslPatchContext.FileKeys(section, "CompileList").ToList();
        var nssDiagnostics = new NssDiagnostics();

        // When nwscript.nss fails to load, the result is null and its errors stay in
        // nssDiagnostics, which Compile then reports for every entry.
        NwScriptDefinitions? nwscript = NwScriptCompiler.LoadNwScript(
            new NssFolderSources(patchRoot, PathUtil.ResolveCaseInsensitive(patchRoot, "nwscript.nss")),
            nssDiagnostics);

        // One instance serves all entries, so a file included by several scripts is read and
        // substituted only once.
        var sources = new SubstitutedSources(context);

        foreach ((string _, string name, bool replace) in files)
        {
            // A TslEditException fails only this entry and counts it as compile.failed, while a
            // TslPatchException goes to context.Refuse; in both cases the loop moves on to the
            // next entry.
            try
            {
                Compile(context, sources, nwscript, nssDiagnostics, name, replace);
            }
            catch (TslEditException e)
            {
                context.Report.Error($"{name}: {e.Message}");
                context.Report.Count("compile.failed");
            }
            catch (TslPatchException e)
            {
                context.Refuse(e);
            }
        }
    }

    private static void Compile(
        TslPatchContext context,
        SubstitutedSources sources,
        NwScriptDefinitions? nwscript,
        NssDiagnostics nwscriptDiagnostics,
        string name,
        bool replace)
    {
        IniSection? entry = context.Ini.Section(name);

        // A name without its own section yields no keys, so the defaults below apply.
        foreach (KeyValuePair<string, string> pair in entry?.Entries ?? [])
        {
            string key = pair.Key;
            string value = pair.Value;
            if (!SectionKeys.Contains(key))
            {
                throw new TslPatchException($"[{name}] has a key Pelbenia doesn't know for a script to compile: {key}");
            }

            // Only an empty value or "." is accepted, since both mean the data folder itself; for
            // example, "scripts" throws.
            if (key.Equals("!SourceFolder", StringComparison.OrdinalIgnoreCase) && value is not ("" or "."))
            {
                throw new TslPatchException($"[{name}] reads its source from {value}: Pelbenia compiles only from the data folder");
            }
        }

        TslDestination destination = TslDestination.Parse(entry?.Get("!Destination") ?? "override");

        string? saveAs = entry?.Get("!SaveAs");
        // An empty or missing !SaveAs falls back to the entry name, so "k_act.nss" becomes
        // "k_act.ncs".
        string output = Path.ChangeExtension(saveAs is { Length: > 0 } ? saveAs : name, ".ncs");

        // This check runs after key validation, so a malformed section is still refused when
        // nwscript failed to load.
        if (nwscript is null)
        {
            foreach (NssDiagnostic diagnostic in nwscriptDiagnostics.Items.Where(d => d.Severity == NssSeverity.Error))
            {
                context.Report.Error($"{name}: {diagnostic.Message}");
            }

            context.Report.Count("compile.failed");
            return;
        }

        byte[]? source = sources.ReadInclude(name);
        if (source is null)
        {
            throw new TslEditException("not in tslpatchdata");
        }

        // ReadInclude above ran while tracking was off, so StartTracking adds the main file's
        // unresolved tokens from the cache; includes read during Compile add their own.
        sources.StartTracking(name);
        NssCompileResult result = NwScriptCompiler.Compile(source, name, nwscript, sources);
        var unset = sources.StopTracking();

        foreach (NssDiagnostic diagnostic in result.Diagnostics.Where(d => d.Severity == NssSeverity.Warning))
        {
            context.Report.Warn($"{name}: {diagnostic}");
        }

        // An unresolved token fails the entry whatever the compile outcome, because the source
        // still holds the literal #token# text.
        if (unset.Count > 0)
        {
            foreach (string message in unset)
            {
                context.Report.Error($"{name}: {message}");
            }

            context.Report.Count("compile.failed");
            return;
        }

        // Outcomes other than IncludeFile and Failed fall through to placement.
        switch (result.Outcome)
        {
            case NssOutcome.IncludeFile:
                context.Report.Info($"{name}: File is an include file, ignored");
                context.Report.Count("compile.includes");
                return;
            case NssOutcome.Failed:
                foreach (NssDiagnostic error in result.Errors)
                {
                    context.Report.Error($"{name}: {error}");
                }

                context.Report.Count("compile.failed");
                return;
        }

        context.Report.Count("compile.compiled");
        TslInstallList.Place(
            context,
            destination,
            output,
            replace: replace,
            copyFrom: null,
            data: result.Code!,
            counter: "compile");
    }

    /// <summary>The [CompileList] sources, with the memory tokens substituted into them.</summary>
    private sealed class SubstitutedSources : INssSources
    {
        /// <summary>
        /// Keys are compared case-insensitively. A null value records a file that was not found, so
        /// that lookup is not repeated. Otherwise the entry holds the substituted bytes and the
        /// messages for tokens that could not be resolved.
        /// </summary>
        private readonly Dictionary<string, (byte[] Bytes, List<string> References)?> _files = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This is non-null only between StartTracking and StopTracking, and only then does
        /// ReadInclude record references.
        /// </summary>
        private List<string>? _tracked;
        private TslPatchContext _context;

        public SubstitutedSources(
            TslPatchContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Report everything the source names that isn't set, not only the first.
        /// </summary>
        public void StartTracking(string first)
        {
            this._tracked = [];
            (_, var references) = Get(first) ?? (null, null);
            if (references is not null)
            {
                this._tracked.AddRange(references);
            }
        }

        public List<string> StopTracking()
        {
            // Calling StopTracking without StartTracking returns an empty list. Distinct removes
            // duplicates left when the same include is read more than once.
            List<string> unset = this._tracked ?? [];
            this._tracked = null;

            return [.. unset.Distinct()];
        }

        public byte[]? ReadInclude(string fileName)
        {
            (byte[] bytes, var references) = Get(fileName) ?? (null, null);
            if (bytes is null || references is null)
            {
                return null;
            }

            this._tracked?.AddRange(references);
            return bytes;
        }

        /// <summary>
        /// Apply loads the definitions separately through NssFolderSources.
        /// </summary>
        public byte[]? ReadNwScript() => null;

        private (byte[] Bytes, List<string> References)? Get(string fileName)
        {
            if (this._files.TryGetValue(fileName, out var cached))
            {
                return cached;
            }

            (byte[], List<string>)? result = null;

            if (_context.DataFile(fileName) is { } path)
            {
                var unset = new List<string>();
                // Latin-1 maps each byte to exactly one char and back, so non-ASCII bytes survive
                // the regex pass unchanged.
                string text = Encoding.Latin1.GetString(File.ReadAllBytes(path));

                text = SourceToken().Replace(text, m =>
                {
                    string token = m.Groups[1].Value + m.Groups[2].Value;
                    try
                    {
                        // Group 1 matches case-insensitively and is normalised, so "#strref5#"
                        // looks up "StrRef5" and "#2damemory3#" looks up "2DAMEMORY3".
                        string value = _context.Value(m.Groups[1].Value.ToUpperInvariant() == "STRREF"
                            ? "StrRef" + m.Groups[2].Value
                            : "2DAMEMORY" + m.Groups[2].Value);
                        // The value is encoded with the game encoding and then widened to Latin-1
                        // chars, so the final GetBytes writes exactly those bytes.
                        return Encoding.Latin1.GetString(KotorEncoding.Default.GetBytes(value));
                    }
                    catch (TslEditException e)
                    {
                        // The failure is recorded and the token is left as it was, so every unset
                        // token in the file is reported, not only the first.
                        unset.Add($"#{token}# in {Path.GetFileName(path)}: {e.Message}");
                        return m.Value;
                    }
                });

                result = (Encoding.Latin1.GetBytes(text), unset);
            }

            this._files[fileName] = result;
            return result;
        }
    }
}
