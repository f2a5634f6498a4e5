using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// The rows a K1 mod's TSLPatcher options take from TSL's tables: when a table edit's TSL source has
/// more rows than K1's own table, the install builds that table on TSL's rows before the edit applies.
/// </summary>
public sealed class TslTableMerge : IDisposable
{
    /// <summary>
    /// The merge builder's own version, part of every fingerprint.
    /// </summary>
    public const int Format = 1;

    /// <summary>
    /// keyed by table file name ignoring case, so "Feat.2da" and "feat.2da" share one edit list,
    /// which keeps the edits' given order.
    /// </summary>
    private readonly Dictionary<string, List<ModTableFrom>> _edits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// the caches keep null results too, so a missing or unreadable file is read only once.
    /// </summary>
    private readonly Dictionary<Pelbenia.Core.Resources.ResourceId, (byte[]? Bytes, TwoDATable? Table)> _foreign =
        new();
    private readonly Dictionary<Pelbenia.Core.Resources.ResourceId, TwoDATable?> _vanilla = new();
    private readonly Dictionary<string, string?> _fingerprints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// one lock guards all three caches.
    /// </summary>
    private readonly object _lock = new();

    internal TslTableMerge(
        IEnumerable<ModTableFrom> edits,
        Func<Pelbenia.Core.Resources.ResourceId, byte[]?> readForeign,
        Func<Pelbenia.Core.Resources.ResourceId, byte[]?> readVanilla,
        Func<string, string?> scriptName,
        params IDisposable[] owned)
    {
        // edits that don't place rows by index never take part in a merge.
        foreach (ModTableFrom edit in edits.Where(ModTableMerge.PlacesRowsByIndex))
        {
            string file = edit.File.ToString();
            if (!_edits.TryGetValue(file, out List<ModTableFrom>? all))
            {
                _edits[file] = all = new List<ModTableFrom>();
            }
            all.Add(edit);
        }

        _readForeign = readForeign;
        _readVanilla = readVanilla;
        _scriptName = scriptName;
        _owned = owned;
    }

    /// <summary>
    /// The merge for the install to use, null when there is nothing to merge: not K1, no TSL
    /// installation, no mod using the TSL layer, or no mod edit that places rows by index. A TSL
    /// installation that can't be read is logged and yields no merge.
    /// </summary>
    public static TslTableMerge? For(GameInstall install, IReadOnlyList<Mod> mods, Action<string>? log = null)
    {
        if (install.Game != GameKind.K1 || install.TslInstallPath is not { } tslFolder)
        {
            return null;
        }
        ModIndex index;
        try
        {
            // when the mod index can't be built there is no merge, and nothing is logged.
            index = new ModIndex(mods, GameKind.K1);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        if (!EngineFeatures.From(index.Mods).TslLayer)
        {
            return null;
        }
        List<ModTableFrom> edits = index.FromEdits.Select(e => e.Item1).Where(ModTableMerge.PlacesRowsByIndex).ToList();
        if (edits.Count == 0)
        {
            return null;
        }
        // both readers are opened before the merge exists. On success the merge owns and disposes
        // them; on a read failure they are disposed here.
        TslLayer? layer = null;
        ResourceManager? vanilla = null;
        try
        {
            layer = TslLayer.Open(tslFolder, install.TslModFolders);
            vanilla = ResourceManager.ForBaseData(install);
            return new TslTableMerge(edits, layer.BaseData.TryRead, vanilla.TryRead, layer.ScriptNameFor, layer, vanilla);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            layer?.Dispose();
            vanilla?.Dispose();
            log?.Invoke($"TSLPatcher mods: built on K1's tables: can't read the TSL installation '{tslFolder}' for the Feats and Powers merge: {exception.Message}");
            return null;
        }
    }

    /// <summary>The edited files (merged or not).</summary>
    public IReadOnlyCollection<string> Files => _edits.Keys;

    /// <summary>
    /// True when the table merges: K1's own table has rows, and an edit's TSL source has more rows
    /// than it.
    /// </summary>
    public bool Merges(string file)
    {
        if (!_edits.TryGetValue(file, out List<ModTableFrom>? edits))
        {
            return false;
        }
        // the K1 table is looked up by its stem as a 2DA, so "feat.2da" reads resource "feat".
        TwoDATable? vanilla = Vanilla(TableId(file));
        if (vanilla is not { RowCount: > 0 })
        {
            return false;
        }
        // a K1 table with 100 rows and a TSL source with 150 rows merges; 150 rows against 150
        // doesn't.
        return edits.Any(e => Foreign(e.Source).Table is { } foreign && foreign.RowCount > vanilla.RowCount);
    }

    /// <summary>
    /// The print of the given tables that merge: the table, every edit's settings and the hash of its
    /// TSL source. Null when none of them merges.
    /// </summary>
    public string? FingerprintFor(IEnumerable<string> tables)
    {
        // distinct and sorted, so the same tables in any order or case give the same print; tables
        // that don't merge drop out.
        List<string> prints = tables
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(TableFingerprint)
            .OfType<string>()
            .ToList();
        // Format heads every print, so raising it changes every fingerprint.
        return prints.Count == 0 ? null : $"format {Format}; " + string.Join("; ", prints);
    }

    private string? TableFingerprint(string file)
    {
        lock (_lock)
        {
            if (_fingerprints.TryGetValue(file, out string? cached))
            {
                return cached;
            }
        }
        // computed outside the lock. Two callers may both compute the same table, but its inputs
        // come from the caches, so both store the same print.
        string? print = null;
        if (Merges(file))
        {
            System.Text.StringBuilder line = new(file.ToLowerInvariant());
            foreach (ModTableFrom edit in _edits[file])
            {
                line.Append(" <- tsl:").Append(edit.Source.ToString().ToLowerInvariant())
                    .Append(' ').Append(edit.Rows)
                    .Append(" keep ").Append(Rows(edit.Keep))
                    .Append(" leaveOut ").Append(Rows(edit.LeaveOut))
                    .Append(" disabled ").Append(Rows(edit.Disabled))
                    .Append(" strings ").Append(string.Join(',', edit.Strings).ToLowerInvariant())
                    .Append(" scripts ").Append(string.Join(',', edit.Scripts).ToLowerInvariant())
                    .Append(" tsl ");
                (byte[]? bytes, _) = Foreign(edit.Source);
                // the first 16 hex digits (8 bytes) of the source's SHA-256, or "none" when TSL
                // has no such file.
                line.Append(bytes is null ? "none" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16]);
            }
            print = line.ToString();
        }
        lock (_lock)
        {
            _fingerprints[file] = print;
        }
        return print;
    }

    private static Pelbenia.Core.Resources.ResourceId TableId(string file) =>
        new(Path.GetFileNameWithoutExtension(file), Pelbenia.Core.Resources.ResourceType.TwoDA);

    /// <summary>A row list, ascending by number — the fingerprint's own deterministic form.</summary>
    private static string Rows(IEnumerable<int> rows) => string.Join(',', rows.Order());

    /// <summary>
    /// The table to patch: TSL's merged rows when it merges, else the found table as-is. `info`
    /// receives the merge's notices.
    /// </summary>
    public TwoDATable? Base(string file, TwoDATable? found, Action<string> info)
    {
        if (!Merges(file))
        {
            return found;
        }
        TwoDATable? vanilla = Vanilla(TableId(file));
        // each edit works on the previous edit's result, starting from the table as found.
        TwoDATable? table = found;
        foreach (ModTableFrom edit in _edits[file])
        {
            TwoDATable? foreign = Foreign(edit.Source).Table;
            if (foreign is null)
            {
                continue;
            }
            // a problem skips only this edit; later edits still run on the table built so far.
            if (ModTableMerge.Problem(edit, table, foreign) is { } problem)
            {
                info($"{file}: the Feats and Powers merge doesn't apply ({problem}): K1's rows as found");
            }
            else if (ModTableMerge.HoldsMerge(edit, table, vanilla, foreign))
            {
                // the table already holds the merge: re-applying would add its rows twice
                info($"{file}: already on TSL's rows (an earlier mod's table built on the merge)");
            }
            else
            {
                ModTableFrom current = edit;
                // the cell rewrite uses this edit's script columns, and each notice carries the
                // file name.
                table = ModTableMerge.Merge(edit, table, vanilla, foreign, (column, cell) => AsWritten(current, column, cell), line => info($"{file}: merge: {line}"));
                info($"{file}: on TSL's rows ({table!.RowCount} rows: the Feats and Powers merge, installer.md \"Policy for conflicts\" 6)");
            }
        }
        return table;
    }

    /// <summary>
    /// A cell as written: in a script column a non-empty cell becomes the script's name, or an empty
    /// cell when the script is unknown; any other cell is kept.
    /// </summary>
    private string AsWritten(ModTableFrom edit, string column, string cell)
    {
        // empty cells, and cells in columns outside the edit's Scripts list, pass through
        // unchanged.
        if (cell.Length <= 0 || !edit.Scripts.Contains(column, StringComparer.OrdinalIgnoreCase))
        {
            return cell;
        }
        return _scriptName(cell) ?? "";
    }

    /// <summary>
    /// TSL's bytes and table for a source, read once: null when the source can't be read.
    /// </summary>
    private (byte[]? Bytes, TwoDATable? Table) Foreign(Pelbenia.Core.Resources.ResourceId source)
    {
        lock (_lock)
        {
            if (!_foreign.TryGetValue(source, out var read))
            {
                byte[]? bytes = _readForeign(source);
                // a missing source is cached as (null, null); a read source is parsed as a TSL
                // table.
                _foreign[source] = read = (bytes, bytes is null ? null : TwoDATable.Read(bytes, GameKind.TSL));
            }
            return read;
        }
    }

    private TwoDATable? Vanilla(Pelbenia.Core.Resources.ResourceId file)
    {
        lock (_lock)
        {
            if (!_vanilla.TryGetValue(file, out TwoDATable? table))
            {
                byte[]? bytes = _readVanilla(file);
                // parsed as a K1 table; an absent file is cached as null.
                _vanilla[file] = table = bytes is null ? null : TwoDATable.Read(bytes, GameKind.K1);
            }
            return table;
        }
    }

    // the class owns the helpers it was built with and disposes them
    private readonly Func<Pelbenia.Core.Resources.ResourceId, byte[]?> _readForeign;
    private readonly Func<Pelbenia.Core.Resources.ResourceId, byte[]?> _readVanilla;
    private readonly Func<string, string?> _scriptName;
    private readonly IDisposable[] _owned;

    public void Dispose()
    {
        foreach (IDisposable helper in _owned)
        {
            helper.Dispose();
        }
    }
}
