using System.Text;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// The K1 feats and powers tables, built on TSL's own rows instead of
/// K1's. It runs only on a K1 install with a TSL installation beside it, when
/// the mod list asks for the TSL layer and a mod edits a table's rows by index.
/// </summary>
public sealed class TslTableMerge : IDisposable
{
    /// <summary>The format this module's fingerprints speak: a change set's
    /// fingerprint changes with the module's format.</summary>
    public const int Format = 1;

    // Both sides are read through delegates, so the unit tests hand in fixed bytes.
    private readonly Func<ResourceId, byte[]?> _readForeign;
    private readonly Func<ResourceId, byte[]?> _readVanilla;
    // The script name a merged script cell is written as; null or "" when there is none.
    private readonly Func<string, string?> _scriptName;
    private readonly Dictionary<string, List<ModTableFrom>> _edits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The raw bytes are cached next to the parsed table so the fingerprint can hash exactly what
    /// was parsed.
    /// </summary>
    private readonly Dictionary<ResourceId, (byte[]? Data, TwoDATable? Table)> _foreign = new();
    private readonly Dictionary<ResourceId, TwoDATable?> _vanilla = new();
    private readonly Dictionary<string, string?> _fingerprints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single lock guards all three caches, and every read of a delegate happens while it is
    /// held, so each file is read at most once.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The layer and the base data opened in For are owned here and are released by Dispose.
    /// </summary>
    private readonly IDisposable[] _owned;

    internal TslTableMerge(IEnumerable<ModTableFrom> edits,
        Func<ResourceId, byte[]?> readForeign, Func<ResourceId, byte[]?> readVanilla,
        Func<string, string?> scriptName, params IDisposable[] owned)
    {
        // only the edits that place rows by index
        foreach (var edit in edits.Where(ModTableMerge.PlacesRowsByIndex))
        {
            var file = edit.File.ToString();
            if (!_edits.TryGetValue(file, out var list)) _edits[file] = list = new();
            list.Add(edit);
        }
        _readForeign = readForeign; _readVanilla = readVanilla;
        _scriptName = scriptName; _owned = owned;
    }

    /// <summary>The merge for this install: only K1 installs with a TSL installation
    /// have the layer, and only when the mods ask for it and edit rows by index.</summary>
    public static TslTableMerge? For(GameInstall install, IReadOnlyList<Mod> mods,
        Action<string>? log = null)
    {
        // Only a K1 install that has a TSL path set can merge; everywhere else the tables remain
        // K1's own.
        if (install.Game != GameKind.K1 || install.TslInstallPath is not { } tsl) return null;
        ModIndex index;
        try { index = new ModIndex(mods, install.Game); }
        catch (InvalidDataException) { return null; } // a damaged mod is the mod layer's notice
        if (!EngineFeatures.From(index.Mods).TslLayer) return null;
        // Only edits that place rows by index depend on the row layout, so only they call for
        // TSL's rows.
        var wanted = index.FromEdits.Select(e => e.Item1).Where(ModTableMerge.PlacesRowsByIndex).ToList();
        if (wanted.Count == 0) return null;
        TslLayer? layer = null;
        ResourceManager? baseData = null;
        try
        {
            layer = TslLayer.Open(tsl);
            baseData = ResourceManager.ForBaseData(install);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // nothing then, just K1's rows
            layer?.Dispose(); baseData?.Dispose();
            log?.Invoke("TSLPatcher mods: built on K1's tables: can't read the TSL installation '"
                + tsl + "' for the Feats and Powers merge: " + e.Message);
            return null;
        }
        // the script names come from TSL's layer
        return new(wanted, layer.BaseData.TryRead, baseData.TryRead, layer.ScriptNameFor, layer, baseData);
    }

    /// <summary>The files the merge names.</summary>
    public IReadOnlyCollection<string> Files => _edits.Keys;

    /// <summary>Whether this table is merged: an edit names it, K1 holds it with rows,
    /// and TSL's table of an edit has more rows than K1's.</summary>
    public bool Merges(string file) =>
        _edits.TryGetValue(file, out var edits)
        && Vanilla(TableId(file)) is { RowCount: > 0 } vanilla
        && edits.Any(e => Foreign(e.Source).Table is { } foreign
            && foreign.RowCount > vanilla.RowCount);

    /// <summary>The fingerprint of the given tables' merge: per merged file its name,
    /// the edits that pulled its rows and a hash of TSL's table; null when none of
    /// the tables is merged.</summary>
    public string? FingerprintFor(IEnumerable<string> tables) =>
        tables.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(TableFingerprint)
            .Where(f => f is not null).Cast<string>()
            .ToList() is { Count: > 0 } parts
        ? $"format {Format}; " + string.Join("; ", parts) : null;

    private string? TableFingerprint(string file)
    {
        // The lock is released during the build, so two threads may build the same fingerprint;
        // both produce the same text, and the last write wins.
        lock (_lock) if (_fingerprints.TryGetValue(file, out var cached)) return cached;
        string? result = null;
        if (Merges(file))
        {
            var text = new StringBuilder(file.ToLowerInvariant());
            foreach (var edit in _edits[file])
            {
                // Row lists are sorted before joining, so edits that differ only in row order give
                // the same fingerprint.
                text.Append(" <- tsl:").Append(edit.Source.ToString().ToLowerInvariant())
                    .Append(' ').Append(edit.Rows)
                    .Append(" keep ").Append(Rows(edit.Keep))
                    .Append(" leaveOut ").Append(Rows(edit.LeaveOut))
                    .Append(" disabled ").Append(Rows(edit.Disabled))
                    .Append(" strings ").Append(string.Join(',', edit.Strings).ToLowerInvariant())
                    .Append(" scripts ").Append(string.Join(',', edit.Scripts).ToLowerInvariant())
                    // the foreign table's own content
                    .Append(" tsl ").Append(Foreign(edit.Source).Data is { } data
                        ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).Substring(0, 16)
                        : "none");
            }
            result = text.ToString();
        }
        lock (_lock) _fingerprints[file] = result;
        return result;
    }

    /// <summary>
    /// Only the file's base name is used, as a 2DA: "feat.2da" becomes feat of type TwoDA.
    /// </summary>
    private static ResourceId TableId(string file) =>
        new(Path.GetFileNameWithoutExtension(file), ResourceType.TwoDA);

    private static string Rows(IEnumerable<int> rows) => string.Join(',', rows.Order());

    /// <summary>The table the edits apply to: the merged table when the file is
    /// merged, the found table otherwise; an edit the merge doesn't apply to
    /// leaves the table as it stands.</summary>
    public TwoDATable Base(string file, TwoDATable found, Action<string> info)
    {
        if (!Merges(file)) return found;
        // Merges has already proved that K1's table exists and has rows, so the null-forgiving
        // operator is safe to rely on here.
        var vanilla = Vanilla(TableId(file))!;
        // Each edit is applied to the result of the one before it, so the order of the edits
        // within a file matters.
        var table = found;
        foreach (var edit in _edits[file])
        {
            var foreign = Foreign(edit.Source).Table;
            // When TSL lacks this edit's source table, the edit is passed over without a message.
            if (foreign is null) continue;
            var problem = ModTableMerge.Problem(edit, table, foreign);
            if (problem is not null)
            {
                info($"{file}: the Feats and Powers merge doesn't apply ({problem}): K1's rows as found");
                continue;
            }
            // A table already carrying the merge, such as one an earlier mod saved, is left alone
            // so the merge is not applied twice.
            if (ModTableMerge.HoldsMerge(edit, table, vanilla, foreign))
            {
                info($"{file}: already on TSL's rows (an earlier mod's table built on the merge)");
                continue;
            }
            table = ModTableMerge.Merge(edit, table, vanilla, foreign,
                (column, cell) => AsWritten(edit, column, cell),
                line => info($"{file}: merge: " + line), null);
            info($"{file}: on TSL's rows ({table.RowCount} rows: the Feats and Powers merge, installer.md \"Policy for conflicts\" 6)");
        }
        return table;
    }

    /// <summary>A merged cell as written: a non-empty cell of one of the edit's script
    /// columns becomes its script name, "" when there is none; any other cell stands.</summary>
    private string AsWritten(ModTableFrom edit, string column, string cell) =>
        cell.Length is 0
        || !edit.Scripts.Contains(column, StringComparer.OrdinalIgnoreCase) ? cell
            : _scriptName(cell) ?? "";

    private (byte[]? Data, TwoDATable? Table) Foreign(ResourceId source)
    {
        lock (_lock)
        {
            if (!_foreign.TryGetValue(source, out var result))
            {
                var data = _readForeign(source);
                // A source that cannot be read is cached as (null, null), so it is never asked for
                // again.
                _foreign[source] = result = (data, data is null ? null
                    : TwoDATable.Read(data, GameKind.TSL));
            }
            return result;
        }
    }

    private TwoDATable? Vanilla(ResourceId file)
    {
        lock (_lock) return _vanilla.TryGetValue(file, out var t) ? t
            : _vanilla[file] = _readVanilla(file) is { } data ? TwoDATable.Read(data, GameKind.K1) : null;
    }

    public void Dispose() { foreach (var o in _owned) o.Dispose(); }
}

/// <summary>
/// TSLPatchData's [TLKList], the engine's own take: the TLK overlay a change set
/// delivers -- the base dialog.tlk's entries replaced and appended to.
/// </summary>
internal static class TslTlkPatcher
{
    /// <returns>the overlay, applied strref fixups recorded on the context.</returns>
    public static TlkChanges Apply(TslPatchContext context,
        IReadOnlyList<TlkEntry> baseTable, int languageId)
    {
        var replaced = new List<TlkOverlayEntry>();
        var appended = new List<TlkOverlayEntry>();
        var section = context.Ini.Section("TLKList");
        // With no [TLKList] entries, the overlay still carries the base table and has nothing to
        // replace or append.
        if (section is null || section.Entries.Count == 0)
            return new(languageId, baseTable, replaced, appended);
        var files = new Dictionary<string, TlkFile>(StringComparer.OrdinalIgnoreCase);
        var replacedAt = new Dictionary<uint, int>();

        TlkFile Open(string name) => files.TryGetValue(name, out var f) ? f
            : files[name] = TlkFile.Read(context.DataFile(name)
                ?? throw new TslPatchException($"[TLKList] needs {name}, which tslpatchdata hasn't got."));

        void Append(int token, TlkEntry entry)
        {
            // Appended strrefs continue straight after the base table and after earlier appends:
            // with a base of 1000 entries, the first append is 1000 and the second 1001.
            var strRef = (uint)(baseTable.Count + appended.Count);
            appended.Add(new(strRef, entry.Text, entry.SoundResRef, entry.SoundLength, null));
            // The token is tied to its new strref so later patches can substitute it wherever it
            // is referenced.
            context.StrRefs[token] = (int)strRef;
            context.Report.StrRefs[token] = (int)strRef;
            context.Report.Count("tlk.appended");
        }

        bool Replace(uint strRef, TlkEntry entry, string from)
        {
            // Only entries inside the base table can be replaced; an out-of-range strref is
            // reported as an error, skipped, and the key carries on.
            if (strRef >= (uint)baseTable.Count)
            {
                context.Report.Error($"dialog.tlk has no StrRef {strRef} to replace ({from})");
                return false;
            }
            // The base text is kept with each replacement so the overlay records what it replaced.
            var overlay = new TlkOverlayEntry(strRef, entry.Text, entry.SoundResRef, entry.SoundLength, baseTable[(int)strRef].Text);
            // an entry replaced more than once keeps one row, the last replacement
            if (replacedAt.TryGetValue(strRef, out var at)) replaced[at] = overlay;
            else { replacedAt[strRef] = replaced.Count; replaced.Add(overlay); }
            // A replaced strref maps to itself, so tokens that refer to it resolve unchanged.
            context.StrRefs[(int)strRef] = (int)strRef;
            context.Report.Count("tlk.replaced");
            return true;
        }

        void ApplyKey(string key, string value)
        {
            // The trailing digits are split off: "StrRef12" gives the name "StrRef" and the number
            // "12", and "Replace0" gives "Replace" and "0".
            var name = key.TrimEnd("0123456789".ToCharArray());
            var number = key[name.Length..];
            var replace = name.Equals("Replace", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ReplaceFile", StringComparison.OrdinalIgnoreCase);
            var append = name.Equals("Append", StringComparison.OrdinalIgnoreCase)
                || name.Equals("AppendFile", StringComparison.OrdinalIgnoreCase);
            if (name.Equals("StrRef", StringComparison.OrdinalIgnoreCase) && number.Length > 0)
                Append(int.Parse(number, System.Globalization.CultureInfo.InvariantCulture), Entry(Open("append.tlk"), value, "[TLKList] " + key));
            else if ((replace || append) && number.Length > 0)
            {
                var tlk = Open(value);
                foreach (var (tokenKey, text) in context.Section(value, "[TLKList] " + key).Entries)
                {
                    var id = Number(tokenKey, $"[{value}] has a key that isn't a StrRef: " + tokenKey);
                    var entry = Entry(tlk, StripStrRef(text), $"[{value}] " + tokenKey);
                    // When a replace fails, nothing is appended in its place, because the append
                    // branch only runs for Append keys.
                    if (replace && Replace(id, entry, $"[{value}] " + tokenKey))
                        context.Report.Info($"dialog.tlk: StrRef {id} replaced by {value} entry {StripStrRef(text)}");
                    else if (append) Append((int)id, entry);
                }
            }
            else throw new TslPatchException("[TLKList] has a key Pelbenia doesn't know: " + key);
        }

        // A refused key is passed to the context and the remaining keys still run, so one bad
        // entry doesn't halt the rest of the list.
        foreach (var (key, value) in section.Entries)
            try { ApplyKey(key, value); }
            catch (TslPatchException e) { context.Refuse(e); }
        if (appended.Count > 0)
            context.Report.Info($"dialog.tlk: {appended.Count} strings appended from StrRef {baseTable.Count}");
        return new(languageId, baseTable, replaced, appended);
    }

    /// <summary>The text past a leading "StrRef", matched case-insensitively.</summary>
    private static string StripStrRef(string text) =>
        text.StartsWith("StrRef", StringComparison.OrdinalIgnoreCase) ? text[6..] : text;

    /// <summary>A StrRef number in a key or value, with or without its "StrRef" prefix,
    /// no greater than int.MaxValue.</summary>
    private static uint Number(string text, string refusal)
    {
        // NumberStyles.None rejects signs and whitespace; the cap at int.MaxValue keeps the cast
        // to int in Append from turning negative.
        if (!uint.TryParse(StripStrRef(text), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number) || number > 0x7fffffff)
            throw new TslPatchException(refusal);
        return number;
    }

    private static TlkEntry Entry(TlkFile tlk, string index, string from)
    {
        // The entry number is parsed directly with no "StrRef" stripping, so any prefix has to be
        // removed before this call.
        if (!uint.TryParse(index, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var i))
            throw new TslPatchException($"{from}: '{index}' isn't an entry number.");
        return tlk.GetEntry(i) ?? throw new TslPatchException($"{from}: the file has no entry {i}.");
    }
}
