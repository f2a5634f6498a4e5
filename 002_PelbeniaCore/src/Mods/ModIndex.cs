/*
 * Builds one index of every change a set of mods makes for one game, each entry tagged with the
 * mod id and fix id that supplied it. The constructor walks the mods once, in the order given. It
 * leaves out mods not meant for the game, narrows the rest to their active fixes, and files each
 * fix's changes. Changes go either into public lists kept in that order or into private
 * dictionaries keyed by script, rule or resource, which the lookup methods read back. While
 * filing, it logs where a later fix overrides, follows or queues behind an earlier one.
 * ModInstallException pairs a player-facing message with an English one.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Mods;

/// <summary>Which mod and fix made each change, so the run can say so plainly.</summary>
public sealed class ModIndex {
    /// <summary>
    /// Holds the narrowed copies, so a fix that isn't for the game or isn't active never reaches
    /// any list or dictionary here; every list below grows in mod order, then fix order.
    /// </summary>
    public List<Mod> Mods { get; } = new();
    public List<(ModTableFrom Edit, string Mod, string Fix)> FromEdits { get; } = new();
    public List<(uint Id, string Mod, string Fix)> TslStrings { get; } = new();
    public List<(ModTextEdit Edit, string Mod, string Fix)> TslStringEdits { get; } = new();
    public List<(ModFeatCredential Credential, string Mod, string Fix)> Credentials { get; } = new();
    public List<(ModTargetFeat Feat, string Mod, string Fix)> TargetFeats { get; } = new();
    public List<(ModActionEntry Action, string Mod, string Fix)> ActionEntries { get; } = new();
    public List<(ModFeatGroup Group, string Mod, string Fix)> FeatGroups { get; } = new();
    public List<(ModFeatUse Use, string Mod, string Fix)> FeatUses { get; } = new();
    public List<(ModCode Code, string Mod, string Fix)> Codes { get; } = new();
    public List<(ArchetypeDataEdit Archetypes, string Mod, string Fix)> ArchetypeEdits { get; } = new();
    /// <summary>
    /// Maps "archetype &lt;lowercased id&gt;" or "companion &lt;template&gt;" to the "mod/fix" that
    /// last touched it, used only to log a change by a different fix.
    /// </summary>
    private readonly Dictionary<string, string> _archetypeOrigins = new(StringComparer.Ordinal);
    public List<(int Level, string Mod, string Fix)> LevelCaps { get; } = new();

    /// <summary>
    /// Duplicate ids are checked before the game filter, so two mods sharing an id throw even when
    /// one is for another game; a null log silences every note but not that throw.
    /// </summary>
    public ModIndex(IEnumerable<Mod> mods, GameKind game, Action<string>? log = null) {
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Shared by table rows, clip keys and node edits: key is (file, row or node text, field),
        // value the last "mod/fix" to claim that cell, used to log overrides in order.
        var rowCells = new Dictionary<(ResourceId File, string Row, string Field), string>();
        foreach (var onDisk in mods) {
            // Ids compare ordinally, so "Foo" and "foo" count as different mods.
            if (!names.Add(onDisk.Id))
                throw new InvalidDataException("Two mods have the id \"" + onDisk.Id + "\".");
            if (!onDisk.Games.Contains(game)) { log?.Invoke($"mod {onDisk.Id}: left out, it isn't for {game}"); continue; }
            foreach (var f in onDisk.Fixes.Where(f => !f.IsFor(game)))
                log?.Invoke($"mod {onDisk.Id}/{f.Id}: left out, it isn't for {game}");
            // Records below use onDisk.Id, the id as loaded, while mod is the game-specific copy
            // stored in Mods.
            var mod = onDisk.ForGame(game);
            // The copy is rebuilt only when some fix is inactive; otherwise the narrowed mod is
            // kept as is.
            if (mod.ActiveFixes.Count != mod.Fixes.Count)
                mod = mod with { Fixes = mod.ActiveFixes };
            Mods.Add(mod);
            foreach (var fix in mod.Fixes) {
                foreach (var id in fix.TslStrings) TslStrings.Add((id, onDisk.Id, fix.Id));
                foreach (var e in fix.TslStringEdits) TslStringEdits.Add((e, onDisk.Id, fix.Id));
                foreach (var hook in fix.Hooks) {
                    // Hooks are grouped by script, ignoring case, and each script's list keeps mod
                    // order.
                    if (!_hooks.TryGetValue(hook.Script, out var run)) _hooks[hook.Script] = run = new();
                    run.Add((hook.After, onDisk.Id, fix.Id));
                }
                foreach (var hook in fix.RuleHooks) {
                    // A second hook on the same rule is kept and logged as running after every fix
                    // already listed for that rule.
                    if (!_ruleHooks.TryGetValue(hook.Rule, out var on)) _ruleHooks[hook.Rule] = on = new();
                    else log?.Invoke(
                        $"mod {onDisk.Id}/{fix.Id}: {hook.Kind} {hook.Rule} hook '{hook.Script}' runs after {
                            string.Join(", ", on.Select(p => p.Mod + "/" + p.Fix))}");
                    on.Add((hook.Script, onDisk.Id, fix.Id));
                }
                foreach (var c in fix.FeatCredentials) Credentials.Add((c, onDisk.Id, fix.Id));
                foreach (var f in fix.TargetFeats) TargetFeats.Add((f, onDisk.Id, fix.Id));
                foreach (var a in fix.ActionEntries) ActionEntries.Add((a, onDisk.Id, fix.Id));
                foreach (var g in fix.FeatGroups) {
                    // Groups match by id ignoring case; the later group is still added, and the
                    // log says it is used only if the first is blocked.
                    var first = FeatGroups.FirstOrDefault(p => p.Group.Id.Equals(g.Id, StringComparison.OrdinalIgnoreCase));
                    if (first.Group is not null)
                        log?.Invoke($"mod {onDisk.Id}/{fix.Id}: featGroup {g.Id} is declared by {
                            first.Mod}/{first.Fix} first; this one is used only if that one is blocked");
                    FeatGroups.Add((g, onDisk.Id, fix.Id));
                }
                foreach (var u in fix.FeatUses) {
                    // Feat uses match on Feat with ==, unlike feat groups, so no case folding
                    // applies here.
                    var first = FeatUses.FirstOrDefault(p => p.Use.Feat == u.Feat);
                    if (first.Use is not null)
                        log?.Invoke($"mod {onDisk.Id}/{fix.Id}: featUse {u.Feat} '{u.Script}' is " +
                            $"behind {first.Mod}/{first.Fix}'s, used only if that one is blocked");
                    FeatUses.Add((u, onDisk.Id, fix.Id));
                }
                if (fix.LevelCap is { } cap) {
                    // Every cap is kept, none replaced; the log states the run takes the highest,
                    // so caps 20 then 30 give 30.
                    if (LevelCaps.Count > 0)
                        log?.Invoke($"mod {onDisk.Id}/{fix.Id}: levelCap {cap}; the run takes the highest of it and {
                            string.Join(", ", LevelCaps.Select(c => $"{c.Mod}/{c.Fix}'s {c.Level}"))}");
                    LevelCaps.Add((cap, onDisk.Id, fix.Id));
                }
                if (fix.CompanionArchetypes is { } archetypes) {
                    var origin = $"{onDisk.Id}/{fix.Id}";
                    foreach (var who in archetypes.Archetypes.Select(a => "archetype " + a.Id.ToLowerInvariant())
                        .Concat(archetypes.Companions.Select(c => "companion " + c.Template))) {
                        // A fix naming the same archetype twice logs nothing; only a change of
                        // origin is reported.
                        if (_archetypeOrigins.TryGetValue(who, out var had) && had != origin)
                            log?.Invoke($"mod {origin}: companionArchetypes {who} changes it after {had}");
                        _archetypeOrigins[who] = origin;
                    }
                    ArchetypeEdits.Add((archetypes, onDisk.Id, fix.Id));
                }
                foreach (var drop in fix.Drops) {
                    if (!_drops.TryGetValue(drop.Script, out var run)) _drops[drop.Script] = run = new();
                    run.Add((drop, onDisk.Id, fix.Id));
                }
                foreach (var code in fix.Codes) Codes.Add((code, onDisk.Id, fix.Id));
                foreach (var r in fix.Rows) {
                    if (!_rows.TryGetValue(r.File, out var run)) _rows[r.File] = run = new();
                    run.Add((r, onDisk.Id, fix.Id));
                    // A table-from edit is filed twice: per file in _rows and in FromEdits.
                    if (r is ModTableFrom from) FromEdits.Add((from, onDisk.Id, fix.Id));
                    if (r is ModRowChange set)
                        foreach (var field in set.Set.Keys) {
                            // Fields are lowercased, so mod A setting "Name" on row 3 of a file
                            // and mod B setting "NAME" there share the key (file, "row 3", "name")
                            // and B's override is logged.
                            var key = (set.File, "row " + set.Row, field.ToLowerInvariant());
                            var mine = onDisk.Id + "/" + fix.Id;
                            if (rowCells.TryGetValue(key, out var had))
                                log?.Invoke($"mod {mine}: {set.File} row {set.Row} {field} overrides {had}");
                            rowCells[key] = mine;
                        }
                }
                foreach (var k in fix.ClipKeys) {
                    if (!_clipKeys.TryGetValue(k.File, out var run)) _clipKeys[k.File] = run = new();
                    run.Add((k, onDisk.Id, fix.Id));
                    var key = (k.File, (k.Clip + "/" + k.Node).ToLowerInvariant(), k.Controller.ToString());
                    var mine = onDisk.Id + "/" + fix.Id;
                    // Unlike rows, a fix re-keying the same clip, node and controller is not
                    // logged; only a different fix is.
                    if (rowCells.TryGetValue(key, out var had) && had != mine)
                        log?.Invoke($"mod {mine}: {k.File} {k.Clip} {k.Node} {k.Controller} keys follow {had}'s");
                    rowCells[key] = mine;
                }
                foreach (var e in fix.ClipsFrom) {
                    if (!_clipsFrom.TryGetValue(e.File, out var run)) _clipsFrom[e.File] = run = new();
                    run.Add((e, onDisk.Id, fix.Id));
                }
                foreach (var copy in fix.Copies) {
                    // One copy per target resource: a later copy with the same As replaces the
                    // earlier entry whole.
                    if (_copies.TryGetValue(copy.As, out var had))
                        log?.Invoke($"mod {onDisk.Id}/{fix.Id}: {copy.As} overrides {had.Mod}/{had.Fix}");
                    _copies[copy.As] = (copy, onDisk.Id, fix.Id);
                }
                foreach (var edit in fix.Edits) {
                    if (!_edits.TryGetValue(edit.File, out var list)) _edits[edit.File] = list = new();
                    list.Add(new IndexedEdit(edit, onDisk.Id, fix.Id));
                    // Edits with a List are still filed in _edits above; they only skip cell
                    // tracking.
                    if (edit.List is not null) continue;   // names the element, not a field
                    foreach (var field in edit.Set.Keys) {
                        // Here the field is not lowercased, so two edits whose fields differ only
                        // in case are not reported as clashing.
                        var key = (edit.File, edit.Node, field);
                        var mine = onDisk.Id + "/" + fix.Id;
                        if (rowCells.TryGetValue(key, out var had))
                            log?.Invoke($"mod {mine}: {edit.File} {edit.Node} {field} overrides {had}");
                        rowCells[key] = mine;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so these dictionaries are ready although
    /// declared below it.
    /// </summary>
    private readonly Dictionary<string, List<(string Script, string Mod, string Fix)>> _hooks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(ModDrop Drop, string Mod, string Fix)>> _drops = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Script, string Mod, string Fix)>> _ruleHooks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ResourceId, List<IndexedEdit>> _edits = new();
    private readonly Dictionary<ResourceId, List<(ModTableEdit Edit, string Mod, string Fix)>> _rows = new();
    private readonly Dictionary<ResourceId, List<(ModClipKeys Edit, string Mod, string Fix)>> _clipKeys = new();
    private readonly Dictionary<ResourceId, List<(ModClipsFrom Edit, string Mod, string Fix)>> _clipsFrom = new();
    private readonly Dictionary<ResourceId, (ModCopy Copy, string Mod, string Fix)> _copies = new();

    /// <summary>
    /// Lists only resources with node edits; a resource changed only by rows, clip keys or copies
    /// is not included.
    /// </summary>
    public IEnumerable<ResourceId> Files => _edits.Keys;
    /// <summary>
    /// Returns the stored list itself or a shared empty array, so callers get a list for any script
    /// name, matched ignoring case.
    /// </summary>
    public IReadOnlyList<(string After, string Mod, string Fix)> HooksOf(string script) =>
        _hooks.GetValueOrDefault(script) ?? (IReadOnlyList<(string, string, string)>)Array.Empty<(string, string, string)>();
    public IReadOnlyList<(string Script, string Mod, string Fix)> RuleHooksOf(string rule) =>
        _ruleHooks.GetValueOrDefault(rule) ?? (IReadOnlyList<(string, string, string)>)Array.Empty<(string, string, string)>();
    public IReadOnlyList<(ModDrop Drop, string Mod, string Fix)> DropsOf(string script) =>
        _drops.GetValueOrDefault(script) ?? (IReadOnlyList<(ModDrop, string, string)>)Array.Empty<(ModDrop, string, string)>();
    /// <summary>
    /// Shared empty results let lookups for an unmodded resource return without allocating.
    /// </summary>
    private static readonly IReadOnlyList<(ModTableEdit, string, string)> NoRows = Array.Empty<(ModTableEdit, string, string)>();
    private static readonly IReadOnlyList<(ModClipKeys, string, string)> NoClipKeys = Array.Empty<(ModClipKeys, string, string)>();
    private static readonly IReadOnlyList<(ModClipsFrom, string, string)> NoClipsFrom = Array.Empty<(ModClipsFrom, string, string)>();
    public IReadOnlyList<(ModTableEdit Edit, string Mod, string Fix)> RowsOf(ResourceId file) =>
        _rows.TryGetValue(file, out var list) ? list : NoRows;
    public IReadOnlyList<(ModClipKeys Edit, string Mod, string Fix)> ClipKeysOf(ResourceId file) =>
        _clipKeys.TryGetValue(file, out var list) ? list : NoClipKeys;
    public IReadOnlyList<(ModClipsFrom Edit, string Mod, string Fix)> ClipsFromOf(ResourceId file) =>
        _clipsFrom.TryGetValue(file, out var list) ? list : NoClipsFrom;
    /// <summary>
    /// Null means no mod copies anything to that resource.
    /// </summary>
    public (ModCopy Copy, string Mod, string Fix)? CopyOf(ResourceId file) =>
        _copies.TryGetValue(file, out var found) ? found : null;
    private static readonly IReadOnlyList<IndexedEdit> NoEdits = Array.Empty<IndexedEdit>();
    public IReadOnlyList<IndexedEdit> EditsOf(ResourceId file) =>
        _edits.TryGetValue(file, out var list) ? list : NoEdits;
}

/// <summary>
/// A failed mod install the player can read as it stands.
/// The text is what the player sees; the English is what goes in the diagnostics.
/// </summary>
public sealed class ModInstallException : Exception {
    /// <summary>
    /// The text delegate is evaluated twice: once through Strings.InEnglish for the exception
    /// message, once as-is for Text; Whole defaults to false.
    /// </summary>
    public ModInstallException(Func<string> text, bool whole = false) : base(Strings.InEnglish(text)) {
        Text = text();
        Whole = whole;
    }
    /// <summary>
    /// Takes both strings ready-made and leaves Whole false.
    /// </summary>
    public ModInstallException(string english, string text) : base(english) => Text = text;
    public bool Whole { get; }
    public string Text { get; }
}
