using System.Globalization;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Mods;

/// <summary>
/// The run's mods at work: what they make and edit, applied as the game reads each file, and what
/// they hook, drop and declare. Built over a <see cref="ModIndex"/>; a fix the conflict scan blocks
/// (<see cref="Block"/>) takes no further part.
/// </summary>
public sealed class ModPatcher
{
    private readonly ModIndex _index;
    private readonly GameKind _game;
    private readonly Action<string>? _log;
    private readonly List<BlockedFix> _blocked = [];
    private readonly object _lock = new();
    private EngineFeatures? _features;
    private IReadOnlyList<ModFeatGroup>? _featGroups;
    private IReadOnlyList<(ModActionEntry Entry, string Mod, string Fix)>? _actionEntries;
    private IReadOnlyList<(ArchetypeDataEdit Edit, string Mod, string Fix)>? _archetypeEdits;
    private FeatCredentials? _credentials;
    private bool _credentialsRead;
    private (TslLayer Layer, TslRows Rows)? _rows;

    private ModPatcher(ModIndex index, GameKind game, Action<string>? log)
    {
        _index = index;
        _game = game;
        _log = log;
    }

    /// <summary>The patcher for these mods on this game; null when none of them is for it.</summary>
    public static ModPatcher? ForMods(IEnumerable<Mod> mods, GameKind game, Action<string>? log)
    {
        var index = new ModIndex(mods, game, log);
        return index.Mods.Count == 0 ? null : new ModPatcher(index, game, log);
    }

    /// <summary>The mods in load order, limited to the game and to their active fixes.</summary>
    public IReadOnlyList<Mod> Mods => _index.Mods;

    /// <summary>The folders the mods' files are read from, in load order.</summary>
    public IReadOnlyList<string> Folders => Mods.SelectMany(m => m.ContentFolders).ToList();

    /// <summary>The engine features the mods switch on.</summary>
    public EngineFeatures Features => _features ??= EngineFeatures.From(Mods);

    public IReadOnlyCollection<BlockedFix> Blocked { get { lock (_lock) return _blocked.ToList(); } }

    /// <summary>Takes a fix out of the run: none of its changes applies from now on.</summary>
    public void Block(BlockedFix fix)
    {
        lock (_lock)
        {
            _blocked.Add(fix);
            // What is declared may change with the block, so the lists are built again.
            _featGroups = null;
            _actionEntries = null;
            _archetypeEdits = null;
            _credentialsRead = false;
            _rows = null;
        }
        _log?.Invoke($"mod {fix.ModId}/{fix.FixId}: blocked by {fix.By}: {fix.Reason}");
    }

    public bool IsBlocked(string mod, string? fix)
    {
        lock (_lock) return _blocked.Any(b => b.ModId == mod && b.FixId == fix);
    }

    private IEnumerable<(T Edit, string Mod, string Fix)> Live<T>(IEnumerable<(T Edit, string Mod, string Fix)> all) =>
        all.Where(e => !IsBlocked(e.Mod, e.Fix));

    // ---- rules, hooks and declarations ----

    /// <summary>The scripts to run after a script, in load order.</summary>
    public IEnumerable<string> After(string script) =>
        Live(_index.HooksOf(script)).Select(h => h.Edit);

    public IReadOnlyList<(string Script, string Mod, string Fix)> RuleHooksOf(string rule) => _index.RuleHooksOf(rule);

    public bool HooksRule(string rule) => Live(_index.RuleHooksOf(rule)).Any();

    public bool HasFeatUses => _index.FeatUses.Count > 0;

    /// <summary>The script a feat's use runs: the first declaration whose fix isn't blocked.</summary>
    public (string Script, string Mod, string Fix)? FeatUseOf(int feat) =>
        Live(_index.FeatUses).Where(u => u.Edit.Feat == feat && u.Edit.Script is not null)
            .Select(u => ((string Script, string Mod, string Fix)?)(u.Edit.Script!, u.Mod, u.Fix)).FirstOrDefault();

    public IReadOnlyList<ModTargetFeat> TargetFeatGroups => Live(_index.TargetFeats).Select(t => t.Edit).ToList();

    /// <summary>The groups declared, one per id: the first declaration whose fix isn't blocked.</summary>
    public IReadOnlyList<ModFeatGroup> FeatGroups
    {
        get
        {
            lock (_lock)
                return _featGroups ??= Live(_index.FeatGroups).Select(g => g.Edit)
                    .DistinctBy(g => g.Id, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public IReadOnlyList<(ModActionEntry Entry, string Mod, string Fix)> ActionEntries
    {
        get { lock (_lock) return _actionEntries ??= Live(_index.ActionEntries).ToList(); }
    }

    public IReadOnlyList<(ArchetypeDataEdit Edit, string Mod, string Fix)> ArchetypeEdits
    {
        get { lock (_lock) return _archetypeEdits ??= Live(_index.ArchetypeEdits).ToList(); }
    }

    /// <summary>The credentials the mods grant; null when they grant none.</summary>
    public FeatCredentials? FeatCredentials
    {
        get
        {
            lock (_lock)
            {
                if (_credentialsRead) return _credentials;
                var live = Live(_index.Credentials).Select(c => c.Edit).ToList();
                _credentialsRead = true;
                return _credentials = live.Count == 0 ? null : new FeatCredentials(live);
            }
        }
    }

    /// <summary>The highest level cap a mod raises the run to; 0 when none does.</summary>
    public int LevelCap => Live(_index.LevelCaps).Select(c => c.Edit).DefaultIfEmpty(0).Max();

    // ---- scripts ----

    public bool EditsCode(string script) => LiveCodes(script).Any();

    private IEnumerable<(ModCode Edit, string Mod, string Fix)> LiveCodes(string script) =>
        Live(_index.Codes).Where(c => c.Edit.ForEveryScript || c.Edit.Script.Equals(script, StringComparison.OrdinalIgnoreCase));

    /// <summary>The script's bytes with the mods' code replaced; a code found other than the
    /// expected number of times is left alone. <paramref name="edits"/> counts the replacements.</summary>
    public byte[] ApplyCode(string script, byte[] bytes, out int edits)
    {
        edits = 0;
        byte[] result = bytes;
        foreach (var (code, mod, fix) in LiveCodes(script))
        {
            var at = new List<int>();
            for (int i = NcsProgram.HeaderSize; i <= result.Length - code.Find.Length; i++)
                if (result.AsSpan(i, code.Find.Length).SequenceEqual(code.Find)) { at.Add(i); i += code.Find.Length - 1; }
            if (at.Count != code.Expect)
            {
                // A script that holds the code some other number of times isn't the one the fix was
                // written for; a "*" code simply doesn't touch a script without it.
                if (!code.ForEveryScript || at.Count > 0)
                    _log?.Invoke($"mod {mod}/{fix}: {script}: code found {at.Count} times, not {code.Expect}: left as it is");
                continue;
            }
            if (ReferenceEquals(result, bytes)) result = (byte[])bytes.Clone();
            foreach (int i in at) code.With.CopyTo(result, i);
            edits += at.Count;
        }
        return result;
    }

    public bool Drops(string script) => Live(_index.DropsOf(script)).Any();

    /// <summary>Drops the calls the mods name; returns how many were dropped.</summary>
    public int ApplyDrops(string script, NcsProgram? program, EngineFunctionTable? functions)
    {
        int dropped = 0;
        foreach (var (drop, mod, fix) in Live(_index.DropsOf(script)))
        {
            if (program is null || functions is null) continue;
            if (DropProblem(drop, program, functions) is { } problem)
            {
                _log?.Invoke($"mod {mod}/{fix}: {problem}: left as it is");
                continue;
            }
            var function = functions.Get(drop.Function)!;
            foreach (int call in program.CallsTo(function.Index))
            {
                program.DropCall(call, function);
                dropped++;
            }
        }
        return dropped;
    }

    /// <summary>Why a drop can't be made on this program; null when it can.</summary>
    public static string? DropProblem(ModDrop drop, NcsProgram program, EngineFunctionTable functions)
    {
        if (functions.Get(drop.Function) is not { } function) return $"no engine function {drop.Function}";
        if (function.ReturnType is not NwType.Void) return $"{drop.Function} returns a value";
        int calls = program.CallsTo(function.Index).Count;
        return calls == drop.Expect ? null : $"{drop.Script} calls {drop.Function} {calls} times, not {drop.Expect}";
    }

    // ---- files made and edited ----

    public bool Makes(ResourceId id) => _index.CopyOf(id) is { } copy && !IsBlocked(copy.Mod, copy.Fix);

    /// <summary>A table the run builds from the other game's, where no mount has it.</summary>
    public bool MakesFromOtherGame(ResourceId id, TslLayer? layer) =>
        layer is not null && Live(_index.FromEdits).Any(f => f.Edit.File == id);

    /// <summary>A copy a mod makes: its source with the fields set, and the item's properties.</summary>
    public byte[]? Make(ResourceId id, Func<ResourceId, byte[]?> read)
    {
        if (_index.CopyOf(id) is not { } made || IsBlocked(made.Mod, made.Fix)) return null;
        var (copy, mod, fix) = made;
        if (read(copy.Source) is not { } source) return null;
        try
        {
            var gff = GffFile.Read(source);
            if (gff.Root.GetField("TemplateResRef") is { Type: var refType })
                gff.Root.Set("TemplateResRef", refType, id.ResRef);
            foreach (var (field, value) in copy.Set)
                SetField(gff.Root, field, value is ModRowOf rowOf ? RowOf(rowOf, read) : value);
            if (copy.Properties is { } properties)
                gff.Root.Set("PropertiesList", GffFieldType.List, Properties(properties, read));
            return gff.Write();
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or FormatException or OverflowException)
        {
            _log?.Invoke($"mod {mod}/{fix}: {id}: not made: {e.Message}");
            return null;
        }
    }

    private static long RowOf(ModRowOf rowOf, Func<ResourceId, byte[]?> read)
    {
        var table = read(rowOf.Table) is { } bytes ? TwoDATable.Read(bytes)
            : throw new InvalidDataException($"no {rowOf.Table}");
        for (int row = 0; row < table.RowCount; row++)
            if (string.Equals(ModTableMerge.Raw(table, row, "label"), rowOf.Label, StringComparison.OrdinalIgnoreCase))
                return row;
        throw new InvalidDataException($"{rowOf.Table} has no row labelled {rowOf.Label}");
    }

    private static GffList Properties(ModProperties properties, Func<ResourceId, byte[]?> read)
    {
        var from = read(properties.From) is { } bytes ? GffFile.Read(bytes).Root.GetList("PropertiesList")
            : throw new InvalidDataException($"no {properties.From}");
        var list = new GffList(from.Where((_, i) => !properties.Without.Contains(i)));
        foreach (var plus in properties.Plus)
        {
            // Each field takes the type the source's properties give it, a Word where none has it.
            var property = new GffStruct();
            foreach (var (field, value) in plus)
            {
                var type = from.Select(p => p.GetField(field)?.Type).FirstOrDefault(t => t is not null) ?? GffFieldType.Word;
                property.Set(field, type, Converted(value, type, null));
            }
            list.Add(property);
        }
        return list;
    }

    public bool Edits(ResourceId id) =>
        _index.EditsOf(id).Any(e => !IsBlocked(e.ModId, e.FixId)) || Live(_index.RowsOf(id)).Any();

    /// <summary>The file with the mods' edits applied: a table's row edits, or a GFF file's field
    /// edits. An edit that doesn't fit the file as it stands is logged and left out.</summary>
    public byte[] Apply(ResourceId id, byte[] data, byte[]? vanilla = null, ModReadContext? context = null)
    {
        try
        {
            return id.Type == ResourceType.TwoDA ? ApplyRows(id, data, context) : ApplyEdits(id, data, context);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or FormatException or OverflowException)
        {
            _log?.Invoke($"mods: {id}: not edited: {e.Message}");
            return data;
        }
    }

    private byte[] ApplyRows(ResourceId id, byte[] data, ModReadContext? context)
    {
        var table = data.Length == 0 ? TslRows.Empty : TwoDATable.Read(data, _game);
        foreach (var (edit, mod, fix) in Live(_index.RowsOf(id)))
        {
            void Note(string line) => _log?.Invoke($"mod {mod}/{fix}: {line}");
            if (edit is ModTableFrom from)
            {
                if (RowsFor(context) is not { } rows || rows.Foreign(from.Source) is not { } foreign)
                {
                    Note($"{id}: no tsl:{from.Source} to take rows from: left as it is");
                    continue;
                }
                if (ModTableMerge.Problem(from, table, foreign) is { } merge)
                {
                    Note($"{merge}: left as it is");
                    continue;
                }
                table = ModTableMerge.Merge(from, table, rows.Vanilla(from.File), foreign,
                    (column, cell) => from.Strings.Contains(column, StringComparer.OrdinalIgnoreCase) ? rows.StringCell(cell)
                        : from.Scripts.Contains(column, StringComparer.OrdinalIgnoreCase) ? rows.ScriptCell(cell) ?? "" : cell,
                    Note);
                continue;
            }
            if (TableProblem(edit, table, table, null) is { } problem)
            {
                Note($"{problem}: left as it is");
                continue;
            }
            table = edit switch
            {
                ModColumnAdd add => table.WithColumns(add.Columns.Where(c => table.ColumnIndex(c) < 0).ToList()),
                ModRowAdd add => table.WithRow(add.Cells, add.RowLabel ?? table.RowCount.ToString(CultureInfo.InvariantCulture)),
                ModRowChange change when change.If is null || Holds(table, change.Row, change.If) => table.WithCells(change.Row, change.Set),
                _ => table,
            };
        }
        return table.IsBinary ? table.WriteBinary() : table.Write();
    }

    /// <summary>Why a table edit doesn't fit the table; null when it does. With a baseline, a
    /// change that names no former cells conflicts with a table whose cells it changes differ from
    /// the baseline's.</summary>
    public static string? TableProblem(ModTableEdit edit, TwoDATable found, TwoDATable current, TwoDATable? baseline)
    {
        switch (edit)
        {
            case ModRowAdd add:
                return add.Cells.Keys.FirstOrDefault(c => found.ColumnIndex(c) < 0) is { } column ? $"{edit.File} has no column {column}" : null;
            case ModRowChange change:
                if (change.Row >= found.RowCount) return $"{edit.File} has no row {change.Row}";
                if (change.Set.Keys.Concat(change.Was.Keys).FirstOrDefault(c => found.ColumnIndex(c) < 0) is { } missing)
                    return $"{edit.File} has no column {missing}";
                if (change.Was.FirstOrDefault(w => !Same(ModTableMerge.Raw(current, change.Row, w.Key), w.Value)) is { Key: { } was } wasCell)
                    return $"{edit.File} row {change.Row} {was} is \"{ModTableMerge.Raw(current, change.Row, was)}\", not \"{wasCell.Value}\"";
                if (change.WasAny is { } any && !any.Any(cells => Holds(current, change.Row, cells)))
                    return $"{edit.File} row {change.Row} is none of the rows the mod was made for";
                if (change.Was.Count == 0 && change.WasAny is null && baseline is not null && change.Row < baseline.RowCount
                    && change.Set.Keys.FirstOrDefault(c => !Same(ModTableMerge.Raw(current, change.Row, c), ModTableMerge.Raw(baseline, change.Row, c))) is { } changed)
                    return $"{edit.File} row {change.Row} {changed} is changed already";
                return null;
            default:
                return null;
        }
    }

    private static bool Holds(TwoDATable table, int row, IReadOnlyDictionary<string, string> cells) =>
        cells.All(c => Same(ModTableMerge.Raw(table, row, c.Key), c.Value));

    private static bool Same(string cell, string expected) =>
        string.Equals(cell, expected == "****" ? "" : expected, StringComparison.OrdinalIgnoreCase);

    private byte[] ApplyEdits(ResourceId id, byte[] data, ModReadContext? context)
    {
        var page = context?.Page ?? TextCodePage.ForLanguage(context?.Language);
        var gff = GffFile.Read(data, page);
        var language = context?.EditLanguage;
        foreach (var indexed in _index.EditsOf(id))
        {
            if (IsBlocked(indexed.ModId, indexed.FixId)) continue;
            if (Problem(indexed.Edit, gff, gff, null, language) is { } problem)
            {
                _log?.Invoke($"mod {indexed.ModId}/{indexed.FixId}: {problem}: left as it is");
                continue;
            }
            Edit(indexed.Edit, gff.Root, language);
        }
        return gff.Write(page);
    }

    private static void Edit(ModEdit edit, GffStruct root, int? language)
    {
        if (edit.Language is { } only && only != language) return;
        if (edit.List is { } list)
        {
            if (edit.If is { } condition && !Matches(root, condition)) return;
            if (root.GetField(list) is null) root.Set(list, GffFieldType.List, new GffList());
            var entries = root.GetList(list);
            // An entry already there isn't added twice.
            if (entries.Any(e => Matches(e, edit.Set))) return;
            var entry = new GffStruct();
            foreach (var (field, value) in edit.Set) SetField(entry, field, value);
            entries.Add(entry);
            return;
        }
        foreach (var target in Targets(edit, root))
        {
            if (edit.Entry is not null && edit.If is { } condition && !Matches(target, condition)) continue;
            foreach (var (field, value) in edit.Set) SetField(target, field, value);
        }
    }

    /// <summary>Why an edit doesn't fit the file; null when it does. With the game's own copy, an
    /// edit whose fields the file has changed from it conflicts.</summary>
    public static string? Problem(ModEdit edit, GffFile found, GffFile current, GffFile? vanilla, int? language)
    {
        if (edit.List is not null || edit.Language is { } only && only != language) return null;
        var targets = Targets(edit, found.Root).ToList();
        if (targets.Count == 0)
            return $"{edit.File} has no {(edit.Entry?.ToString() ?? (edit.Item is { } item ? "item " + item : "node " + edit.Node))}";
        if (vanilla is null) return null;
        var theirs = Targets(edit, current.Root).FirstOrDefault();
        var ours = Targets(edit, vanilla.Root).FirstOrDefault();
        if (theirs is null || ours is null) return null;
        foreach (var field in edit.Set.Keys)
            if (theirs.GetField(field) is { } now && ours.GetField(field) is { } was && !SameValue(now.Value, was.Value))
                return $"{edit.File} {edit.Node} {field} is changed already";
        return null;
    }

    private static IEnumerable<GffStruct> Targets(ModEdit edit, GffStruct root)
    {
        if (edit.Entry is { } entry) return Entries(root, entry);
        if (edit.Item is { } item)
            return root.GetList("Equip_ItemList").Concat(root.GetList("ItemList"))
                .Where(s => string.Equals(s.GetString("EquippedRes", s.GetString("InventoryRes")), item, StringComparison.OrdinalIgnoreCase));
        if (edit.Node.Length > 1 && int.TryParse(edit.Node[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int index))
        {
            var nodes = root.GetList(edit.Node[0] == 'E' ? "EntryList" : "ReplyList");
            return index < nodes.Count ? [nodes[index]] : [];
        }
        return [];
    }

    private static IEnumerable<GffStruct> Entries(GffStruct root, ModListEntry entry) =>
        (entry.Within is { } within ? Entries(root, within) : [root])
            .SelectMany(holder => holder.GetList(entry.List).Where(s => Matches(s, entry.Where)));

    private static bool Matches(GffStruct s, IReadOnlyDictionary<string, object> where) =>
        where.All(w => w.Value switch
        {
            ModListHas has => has.Entries.All(e => s.GetList(w.Key).Any(inner => Matches(inner, e))),
            ModLocText text => s.GetLocString(w.Key) is { } loc && text.Matches(loc),
            var value => s.GetField(w.Key) is { } field && SameValue(field.Value, value),
        });

    private static bool SameValue(object a, object b) => (a, b) switch
    {
        (string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase),
        (LocString x, LocString y) => x.StringRef == y.StringRef && x.Substrings.Count == y.Substrings.Count
            && x.Substrings.All(p => y.Substrings.TryGetValue(p.Key, out var t) && t == p.Value),
        (_, bool y) => Number(a) == (y ? 1 : 0),
        (float or double, _) or (_, float or double) => Math.Abs(Number(a) - Number(b)) < 1e-6,
        _ => a.Equals(b) || IsNumber(a) && IsNumber(b) && Number(a) == Number(b),
    };

    private static bool IsNumber(object value) => value is byte or sbyte or ushort or short or uint or int or ulong or long or float or double or bool;

    private static double Number(object value) => value switch
    {
        bool b => b ? 1 : 0,
        string s => double.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDouble(value, CultureInfo.InvariantCulture),
    };

    private static void SetField(GffStruct target, string field, object value)
    {
        var existing = target.GetField(field);
        var type = existing?.Type ?? value switch
        {
            ModLocText => GffFieldType.LocString,
            bool => GffFieldType.Byte,
            long => GffFieldType.Int,
            double => GffFieldType.Float,
            _ => GffFieldType.String,
        };
        target.Set(field, type, Converted(value, type, existing?.Value));
    }

    private static object Converted(object value, GffFieldType type, object? current)
    {
        long Whole() => value switch { bool b => b ? 1 : 0, string s => long.Parse(s, CultureInfo.InvariantCulture), _ => Convert.ToInt64(value, CultureInfo.InvariantCulture) };
        return type switch
        {
            GffFieldType.Byte => checked((byte)Whole()),
            GffFieldType.Char => checked((sbyte)Whole()),
            GffFieldType.Word => checked((ushort)Whole()),
            GffFieldType.Short => checked((short)Whole()),
            GffFieldType.DWord or GffFieldType.StrRef => checked((uint)Whole()),
            GffFieldType.Int => checked((int)Whole()),
            GffFieldType.DWord64 => checked((ulong)Whole()),
            GffFieldType.Int64 => Whole(),
            GffFieldType.Float => (float)Number(value),
            GffFieldType.Double => Number(value),
            GffFieldType.String or GffFieldType.ResRef => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
            GffFieldType.LocString when value is ModLocText text => text.AppliedTo(current as LocString ?? new LocString()),
            _ => throw new InvalidDataException($"a {type} field can't be set to {value}"),
        };
    }

    // ---- models ----

    public bool EditsModel(ResourceId id) => Live(_index.ClipKeysOf(id)).Any() || Live(_index.ClipsFromOf(id)).Any();

    /// <summary>Adds the clips a mod brings from the other game's model, then the keys a mod sets.
    /// Keys that don't fit the model, or that another change got to first, are left out.</summary>
    public void ApplyModel(ResourceId id, MdlModel model, MdlModel? vanilla, ModReadContext? context)
    {
        foreach (var (lift, mod, fix) in Live(_index.ClipsFromOf(id)))
        {
            if (context?.Tsl?.BaseData.TryRead(lift.Source) is not { } bytes)
            {
                _log?.Invoke($"mod {mod}/{fix}: {id}: no tsl:{lift.Source} to take clips from");
                continue;
            }
            var source = MdlReader.Read(bytes, context.Tsl.BaseData.TryRead(new ResourceId(lift.Source.ResRef, ResourceType.Mdx)) ?? []);
            foreach (var name in lift.Clips)
            {
                if (model.Animations.Any(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                if (source.Animations.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } clip)
                    model.AddAnimation(clip);
                else
                    _log?.Invoke($"mod {mod}/{fix}: tsl:{lift.Source} has no clip {name}");
            }
        }
        foreach (var (keys, mod, fix) in Live(_index.ClipKeysOf(id)))
        {
            if (ClipKeysProblem(keys, model, vanilla) is { } problem)
            {
                _log?.Invoke($"mod {mod}/{fix}: {problem}: left as it is");
                continue;
            }
            var node = NodeOf(model, keys)!;
            int at = node.Controllers.FindIndex(c => c.Type == keys.Controller);
            var old = at >= 0 ? node.Controllers[at] : null;
            var times = new List<float>();
            var values = new List<float>();
            for (int row = 0; old is not null && row < old.RowCount; row++)
            {
                if (keys.ReplaceAfter is { } after && old.Times[row] > after) break;
                times.Add(old.Times[row]);
                values.AddRange(old.Row(row).ToArray());
            }
            foreach (var key in keys.Keys)
            {
                times.Add(key[0]);
                values.AddRange(key[1..]);
            }
            var controller = new MdlController { Type = keys.Controller, Columns = keys.Columns, Bezier = false, Times = [.. times], Values = [.. values] };
            if (at >= 0) node.Controllers[at] = controller;
            else node.Controllers.Add(controller);
        }
    }

    private static MdlNode? NodeOf(MdlModel model, ModClipKeys keys) =>
        model.Animations.FirstOrDefault(a => a.Name.Equals(keys.Clip, StringComparison.OrdinalIgnoreCase))?.Root
            .DescendantsAndSelf().FirstOrDefault(n => n.Name.Equals(keys.Node, StringComparison.OrdinalIgnoreCase));

    /// <summary>Why a clip's keys can't be set on this model; null when they can. With the game's
    /// own model, keys some other change has altered conflict.</summary>
    public static string? ClipKeysProblem(ModClipKeys keys, MdlModel model, MdlModel? vanilla)
    {
        if (!model.Animations.Any(a => a.Name.Equals(keys.Clip, StringComparison.OrdinalIgnoreCase)))
            return $"{keys.File} has no clip {keys.Clip}";
        if (NodeOf(model, keys) is not { } node) return $"{keys.File} clip {keys.Clip} has no node {keys.Node}";
        var controller = node.Controllers.FirstOrDefault(c => c.Type == keys.Controller);
        if (controller is { Bezier: true } || controller is not null && controller.Columns != keys.Columns)
            return $"{keys.File} {keys.Clip} {keys.Node} {keys.Controller} keys aren't plain keys of {keys.Columns} values";
        var theirs = vanilla is null ? null : NodeOf(vanilla, keys)?.Controllers.FirstOrDefault(c => c.Type == keys.Controller);
        if (theirs is not null && controller is not null
            && (!theirs.Times.AsSpan().SequenceEqual(controller.Times) || !theirs.Values.AsSpan().SequenceEqual(controller.Values)))
            return $"{keys.File} {keys.Clip} {keys.Node} {keys.Controller} keys are changed already";
        return null;
    }

    // ---- the other game's strings ----

    private TslRows? RowsFor(ModReadContext? context)
    {
        if (context?.Tsl is not { } layer) return null;
        lock (_lock)
        {
            if (_rows is { } held && ReferenceEquals(held.Layer, layer)) return held.Rows;
            var rows = new TslRows(context, layer, Live(_index.FromEdits).Select(f => f.Edit).ToList(),
                Live(_index.TslStrings).Select(s => s.Edit).ToList(), Live(_index.TslStringEdits).Select(s => s.Edit).ToList());
            _rows = (layer, rows);
            return rows;
        }
    }

    /// <summary>What a TSL string reference becomes in this game's talk table; null when it can't
    /// be carried.</summary>
    public uint? OtherGameStrRef(ModReadContext context, uint tslStrRef) => RowsFor(context)?.StrRefOf(tslStrRef);

    /// <summary>TSL's strings the mods bring, appended over this game's talk table; null when none
    /// is needed.</summary>
    public TlkOverlay? OtherGameStrings(ModReadContext context)
    {
        if (RowsFor(context) is not { } rows) return null;
        if (rows.StringsProblem is { } problem) _log?.Invoke("mods: TSL's strings: " + problem);
        return rows.Overlay;
    }

    // ---- reading ----

    /// <summary>The language a mod's language-bound edits are matched against: the talk table's,
    /// while its text is in that language's own page.</summary>
    public static int? EditLanguage(int? language, TextCodePage? page) =>
        language is { } id && page is not null && page != TextCodePage.ForLanguage(id) ? null : language;

    /// <summary>The content mods a run names: folders, separated by commas, each found as given or
    /// under one of the folders searched from.</summary>
    public static IReadOnlyList<Mod> ReadList(string? contentMods, IReadOnlyList<string> searchFrom)
    {
        var mods = new List<Mod>();
        if (string.IsNullOrWhiteSpace(contentMods)) return mods;
        foreach (var name in contentMods.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var folder = Directory.Exists(name) ? name
                : searchFrom.Select(root => Path.Combine(root, name)).FirstOrDefault(Directory.Exists)
                ?? throw new InvalidDataException($"content mod {name}: no such folder");
            mods.Add(ModReader.Read(folder));
        }
        return mods;
    }
}
