using System.Globalization;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods;

// What TSL's tables mean when they are carried into an install that reads K1's
// talk table: a `strref` in them names TSL's text, so each one the edits bring
// along is either found unchanged in the install's talk table or appended to an
// overlay under a new number.
public sealed class TslRows
{
    private readonly ModReadContext _context;
    private readonly IReadOnlyList<ModTableFrom> _edits;
    private Plan? _plan;

    // The TSL string ids the string worklist asks for, and the text edits made on
    // top of TSL's own text.
    private readonly IReadOnlyList<uint> _strings;
    private readonly IReadOnlyList<ModTextEdit> _stringEdits;
    private readonly Dictionary<ResourceId, TwoDATable> _tables = new();
    private readonly object _lock = new();

    internal TslRows(
        ModReadContext context,
        TslLayer layer,
        IReadOnlyList<ModTableFrom> edits,
        IReadOnlyList<uint>? strings = null,
        IReadOnlyList<ModTextEdit>? stringEdits = null)
    {
        _context = context;
        Layer = layer;
        _edits = edits;
        _strings = strings ?? Array.Empty<uint>();
        _stringEdits = stringEdits ?? Array.Empty<ModTextEdit>();
    }

    // What a TSL `strref` comes out as in the installed game: a string the talk
    // table already holds with the same text keeps its number, any other gets the
    // overlay's. Null means there is no carrying it — refuse to write it.
    public uint? StrRefOf(uint tslStrRef) =>
        GetPlan().Map.TryGetValue(tslStrRef, out uint strRef) ? strRef : null;

    public TslLayer Layer { get; }
    internal ModReadContext Context => _context;

    // A table read through TSL's own data, cached per resource; null when TSL's
    // data has no such file.
    public TwoDATable? Foreign(ResourceId source)
    {
        // The same lock guards the plan, so MakePlan calling Foreign while holding it relies on
        // the lock being reentrant.
        lock (_lock)
            return _tables.TryGetValue(source, out TwoDATable? table)
                ? table
                : _tables[source] = Layer.BaseData.TryRead(source) is { } bytes
                    ? TwoDATable.Read(bytes, GameKind.TSL)
                    : null;
    }

    // The vanilla K1 table the edit replaces, or an empty table when there is none.
    internal TwoDATable Vanilla(ResourceId file)
    {
        if (_context.ReadVanilla(file) is not { } bytes)
            return Empty;
        return TwoDATable.Read(bytes, GameKind.K1);
    }

    public TlkOverlay? Overlay => GetPlan().Overlay;

    /// <summary>Why TSL's strings could not be carried over, or null when they
    /// could.</summary>
    public string? StringsProblem => GetPlan().Problem;

    // A string cell written back as this build's number rather than TSL's. A cell
    // that is not a number stays as it is, and so does a number the plan does not
    // map; a number past TSL's own talk table comes out empty.
    public string StringCell(string cell)
    {
        Plan plan = GetPlan();
        if (!long.TryParse(cell, NumberStyles.None, CultureInfo.InvariantCulture, out long n))
            return cell;
        // A number at or past TSL's string count names no TSL text, so nothing can be carried for
        // it and the cell is blanked rather than left pointing at unrelated K1 text.
        if (n >= plan.TslCount)
            return "";
        return plan.Map.TryGetValue((uint)n, out uint strRef)
            ? strRef.ToString(CultureInfo.InvariantCulture)
            : cell;
    }

    // A script name cell written as the name the layer gives that script.
    public string ScriptCell(string cell) =>
        cell.Length == 0 ? "" : Layer.ScriptNameFor(cell);

    // The plan is made once, on first use.
    private Plan GetPlan()
    {
        // Building the plan under the lock means concurrent first callers all get the same plan
        // and the talk tables are read once.
        lock (_lock)
            return _plan ??= MakePlan();
    }

    private Plan MakePlan()
    {
        TlkFile tsl = TlkFile.Read(Layer.Install.DialogTlkPath, Layer.Install.TextPage);

        // The string worklist's ids, plus the strings the table edits bring with them.
        var needed = new SortedSet<uint>(_strings.Where(s => s < tsl.Count));
        foreach (ModTableFrom table in _edits)
        {
            if (table.Strings.Count == 0 || Foreign(table.Source) is not { } foreign)
                continue;
            TwoDATable baseTable = Vanilla(table.File);

            // Columns by name: a foreign table a mod personalised need not share the
            // worklist's indexes. A name the table lacks is skipped.
            List<int> columns = table.Strings.Select(foreign.ColumnIndex)
                                    .Where(c => c >= 0).ToList();
            // Only cells in the rows the merge would take are scanned, so strings in rows the edit
            // does not carry are not added.
            foreach (int row in ModTableMerge.CandidateRows(table, baseTable, foreign))
                foreach (int column in columns)
                    if (uint.TryParse(ModTableMerge.Raw(foreign, row, column),
                            NumberStyles.None, CultureInfo.InvariantCulture, out uint strRef)
                        && strRef < tsl.Count)
                        needed.Add(strRef);
        }

        // With nothing needed, no talk table is read and the map stays empty, so StrRefOf returns
        // null for every id.
        if (needed.Count == 0)
            return new Plan(new Dictionary<uint, uint>(), null, (uint)tsl.Count, null);

        TlkFile? talk = _context.TalkTable?.Invoke();
        // Without a talk table the plan carries an empty map and a problem text, so every string
        // lookup refuses rather than guessing numbers.
        if (talk is null)
            return new Plan(new Dictionary<uint, uint>(), null, (uint)tsl.Count,
                "no talk table to add TSL's strings to");

        var map = new Dictionary<uint, uint>();
        var appended = new List<TlkOverlayEntry>();
        foreach (uint id in needed)
        {
            // TSL's text with the edits this build makes on top of it.
            string text = ModTextEdit.ApplyAll(_stringEdits, id, tsl.GetString(id));

            // A string keeps its own number only when the install holds the very same text at that
            // index, compared ordinally after the edits are applied.
            if (id < talk.Count && string.Equals(talk.GetString(id), text, StringComparison.Ordinal))
            {
                map[id] = id;
                continue;
            }
            // New numbers start right after the install's talk table and follow in worklist order,
            // so with 49000 strings the first two appended ids get 49000 and 49001.
            uint strRef = (uint)(talk.Count + appended.Count);
            map[id] = strRef;
            appended.Add(new TlkOverlayEntry(strRef, text, "", 0f, null));
        }

        // When every needed string matched the install, no overlay is made at all.
        if (appended.Count == 0)
            return new Plan(map, null, (uint)tsl.Count, null);
        return new Plan(map, new TlkOverlay
        {
            LanguageId = talk.LanguageId,
            BaseCount = talk.Count,
            Appended = appended,
        }, (uint)tsl.Count, null);
    }

    private sealed record Plan(
        Dictionary<uint, uint> Map,
        TlkOverlay? Overlay,
        uint TslCount,
        string? Problem);

    // What a missing vanilla table reads as.
    internal static readonly TwoDATable Empty = new([], [], [], null, false, GameKind.K1);
}
