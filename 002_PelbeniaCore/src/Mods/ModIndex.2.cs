using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods;

/// <summary>Each file that at least one active mod changes, and through which change it does.</summary>
public sealed class ModIndex
{
    /// <summary>
    /// Mods are indexed in the order given, so every "earlier" and "later" below means that order.
    /// A duplicate id throws even when the mod is not for this game.
    /// </summary>
    public ModIndex(IEnumerable<Mod> mods, Game.GameKind game, Action<string>? log = null)
    {
        // Ids are compared case-sensitively, so two ids that differ only in case both pass.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // One ownership table covers row cells, clip keys and node edits. The key is file, a node
        // text and a header, so all three kinds can claim the same entry and report each other.
        var owners = new Dictionary<(ResourceId File, string Node, string Key), string>();
        foreach (var mod in mods)
        {
            if (!seen.Add(mod.Id))
                throw new InvalidDataException($"Two mods have the id \"{mod.Id}\".");
            // A mod that is not for the game is left out before its fixes are logged, so only the
            // whole mod is reported.
            if (!mod.Games.Contains(game))
            {
                log?.Invoke($"mod {mod.Id}: left out, it isn't for {game}");
                continue;
            }
            // Fixes for other games are only logged here; they are removed just below.
            foreach (var fix in mod.Fixes.Where(f => !f.IsFor(game)))
                log?.Invoke($"mod {mod.Id}/{fix.Id}: left out, it isn't for {game}");
            // The record is replaced only when some fix was dropped; otherwise the game-limited
            // mod is kept as it is.
            var active = mod.ForGame(game);
            if (active.ActiveFixes.Count != active.Fixes.Count)
            {
                // A fix left out for the game drags nothing with it: the game files, the message files
                // and the behaviour all travel through one fix's folder.
                active = active with { Fixes = active.ActiveFixes };
            }
            Mods.Add(active);
            foreach (var fix in active.Fixes)
            {
                foreach (var stringRef in fix.TslStrings)
                    TslStrings.Add((stringRef, mod.Id, fix.Id));

                foreach (var edit in fix.TslStringEdits)
                    TslStringEdits.Add((edit, mod.Id, fix.Id));

                foreach (var hook in fix.Hooks)
                {
                    // Hooks are grouped by script name ignoring case, and each list keeps the
                    // order the mods were given.
                    if (!_hooks.TryGetValue(hook.Script, out var named))
                        _hooks[hook.Script] = named = [];
                    named.Add((hook.After, mod.Id, fix.Id));
                }

                foreach (var rule in fix.RuleHooks)
                {
                    // Only the first hook for a rule goes unlogged; every later one is logged with
                    // all the fixes it runs after.
                    if (!_ruleHooks.TryGetValue(rule.Rule, out var named))
                        _ruleHooks[rule.Rule] = named = [];
                    else
                        log?.Invoke($"mod {mod.Id}/{fix.Id}: {rule.Kind} {rule.Rule} hook '{rule.Script}' runs after " +
                            $"{string.Join(", ", named.Select(c => c.ModId + "/" + c.FixId))}");
                    named.Add((rule.Script, mod.Id, fix.Id));
                }

                foreach (var credential in fix.FeatCredentials)
                    Credentials.Add((credential, mod.Id, fix.Id));

                foreach (var target in fix.TargetFeats)
                    TargetFeats.Add((target, mod.Id, fix.Id));

                foreach (var action in fix.ActionEntries)
                    ActionEntries.Add((action, mod.Id, fix.Id));

                foreach (var group in fix.FeatGroups)
                {
                    // Group ids match ignoring case, and only the first earlier declaration is
                    // named in the log, even when several exist.
                    var earlier = FeatGroups.FirstOrDefault(g => g.Group.Id.Equals(group.Id, StringComparison.OrdinalIgnoreCase));
                    if (earlier.Group is not null)
                        log?.Invoke($"mod {mod.Id}/{fix.Id}: featGroup {group.Id} is declared by {earlier.ModId}/{earlier.FixId} first; " +
                            "this one is used only if that one is blocked");
                    // The later group is still added, so the list keeps every declaration in order
                    // and the first one stays ahead.
                    FeatGroups.Add((group, mod.Id, fix.Id));
                }

                foreach (var use in fix.FeatUses)
                {
                    // Two uses of one feat do not merge: the later one serves only when the earlier one's
                    // block yields, and the yield knows nothing about parameters.
                    var earlier = FeatUses.FirstOrDefault(u => u.Use.Feat == use.Feat);
                    if (earlier.Use is not null)
                        log?.Invoke($"mod {mod.Id}/{fix.Id}: featUse {use.Feat} '{use.Script}' is behind {earlier.ModId}/{earlier.FixId}'s, " +
                            "used only if that one is blocked");
                    FeatUses.Add((use, mod.Id, fix.Id));
                }

                // Caps are only logged here, never merged; the list keeps all of them.
                if (fix.LevelCap is { } cap)
                {
                    // With three caps, the third is logged against the first two.
                    if (LevelCaps.Count > 0)
                        log?.Invoke($"mod {mod.Id}/{fix.Id}: levelCap {cap}; the run takes the highest of it and " +
                            $"{string.Join(", ", LevelCaps.Select(c => $"{c.ModId}/{c.FixId}'s {c.Cap}"))}");
                    LevelCaps.Add((cap, mod.Id, fix.Id));
                }

                foreach (var drop in fix.Drops)
                {
                    if (!_drops.TryGetValue(drop.Script, out var named))
                        _drops[drop.Script] = named = [];
                    named.Add((drop, mod.Id, fix.Id));
                }

                foreach (var code in fix.Codes)
                    Codes.Add((code, mod.Id, fix.Id));

                foreach (var rows in fix.Rows)
                {
                    if (!_rows.TryGetValue(rows.File, out var all))
                        _rows[rows.File] = all = [];
                    all.Add((rows, mod.Id, fix.Id));
                    // A row edit can be a from-table edit, a row change or neither; a from-table
                    // edit is kept both under its file and in FromEdits.
                    if (rows is ModTableFrom from)
                        FromEdits.Add((from, mod.Id, fix.Id));
                    if (rows is ModRowChange overwrite)
                        foreach (var header in overwrite.Set.Keys)
                        {
                            // Headers are lowercased, so "Label" and "label" claim the same cell.
                            // With row 5, the node text is "row 5".
                            var claimed = (overwrite.File, $"row {overwrite.Row}", header.ToLowerInvariant());
                            var fixName = $"{mod.Id}/{fix.Id}";
                            // The same fix setting one cell twice logs that it overrides itself;
                            // clip keys skip that case and node edits do not.
                            if (owners.TryGetValue(claimed, out var previous))
                                log?.Invoke($"mod {fixName}: {overwrite.File} row {overwrite.Row} {header} overrides {previous}");
                            // The last fix to claim a cell owns it, and a later claim is logged
                            // against that owner.
                            owners[claimed] = fixName;
                        }
                }

                foreach (var keys in fix.ClipKeys)
                {
                    if (!_clipKeys.TryGetValue(keys.File, out var all))
                        _clipKeys[keys.File] = all = [];
                    all.Add((keys, mod.Id, fix.Id));
                    // The clip and node are lowercased, but the controller text keeps its case.
                    var claimed = (keys.File, $"{keys.Clip}/{keys.Node}".ToLowerInvariant(), keys.Controller.ToString());
                    var fixName = $"{mod.Id}/{fix.Id}";
                    if (owners.TryGetValue(claimed, out var previous) && previous != fixName)
                        log?.Invoke($"mod {fixName}: {keys.File} {keys.Clip} {keys.Node} {keys.Controller} keys follow {previous}'s");
                    owners[claimed] = fixName;
                }

                foreach (var lift in fix.ClipsFrom)
                {
                    if (!_clipsFrom.TryGetValue(lift.File, out var all))
                        _clipsFrom[lift.File] = all = [];
                    all.Add((lift, mod.Id, fix.Id));
                }

                foreach (var copy in fix.Copies)
                {
                    // Only one copy survives per target name: a later fix replaces the earlier one
                    // whole, and only that replacement is logged.
                    if (_copies.TryGetValue(copy.As, out var previous))
                        log?.Invoke($"mod {mod.Id}/{fix.Id}: {copy.As} overrides " +
                            $"{previous.ModId}/{previous.FixId}");
                    _copies[copy.As] = (copy, mod.Id, fix.Id);
                }
                foreach (var edit in fix.Edits)
                {
                    if (!_edits.TryGetValue(edit.File, out var all))
                        _edits[edit.File] = all = [];
                    all.Add(new IndexedEdit(edit, mod.Id, fix.Id));
                    // List edits are indexed but claim no headers, so they never log an override.
                    if (edit.List is not null)
                        continue;
                    foreach (var header in edit.Set.Keys)
                    {
                        // Node and header keep their case here, unlike row headers.
                        var claimed = (edit.File, edit.Node, header);
                        var fixName = $"{mod.Id}/{fix.Id}";
                        if (owners.TryGetValue(claimed, out var previous))
                            log?.Invoke($"mod {fixName}: {edit.File} {edit.Node} {header} overrides {previous}");
                        owners[claimed] = fixName;
                    }
                }
            }
        }
    }

    /// <summary>The mods the selection left in, already limited to the game.</summary>
    public List<Mod> Mods { get; } = [];

    /// <summary>Every from-table edit a mod makes, in the order the mods were given.</summary>
    public List<(ModTableFrom Edit, string ModId, string FixId)> FromEdits { get; } = [];

    /// <summary>Every string id a mod brings, with the mod that brought it and the fix that brought it.</summary>
    public List<(uint StrRef, string ModId, string FixId)> TslStrings { get; } = [];

    /// <summary>Every string edit a mod brings, with the mod that brought it and the fix that brought it.</summary>
    public List<(ModTextEdit Edit, string ModId, string FixId)> TslStringEdits { get; } = [];

    /// <summary>Every credential a mod makes, with the mod that made it and the fix that made it.</summary>
    public List<(ModFeatCredential Credential, string ModId, string FixId)> Credentials { get; } = [];

    /// <summary>Every general target edit, with the mod that made it and the fix that made it.</summary>
    public List<(ModTargetFeat Target, string ModId, string FixId)> TargetFeats { get; } = [];

    /// <summary>Every action entry a mod brings, with the mod and the fix that made it.</summary>
    public List<(ModActionEntry Entry, string ModId, string FixId)> ActionEntries { get; } = [];

    /// <summary>Every group a mod names, with the mod that named it and the fix that named it.</summary>
    public List<(ModFeatGroup Group, string ModId, string FixId)> FeatGroups { get; } = [];

    /// <summary>Every feat use a mod declares, with the mod that declared it and the fix that declared it.</summary>
    public List<(ModFeatUse Use, string ModId, string FixId)> FeatUses { get; } = [];

    /// <summary>Every level cap a mod raises a run to, with the mod that raised it and the fix that raised it.</summary>
    public List<(int Cap, string ModId, string FixId)> LevelCaps { get; } = [];

    /// <summary>Every code a mod adds, with the mod that added it and the fix that added it.</summary>
    public List<(ModCode Code, string ModId, string FixId)> Codes { get; } = [];

    /// <summary>
    /// Only files with node edits; files touched only by rows, clips or copies are not listed.
    /// </summary>
    public IEnumerable<ResourceId> Files => _edits.Keys;

    /// <summary>The hooks that ran after the named script, in the order the mods were given.</summary>
    public IReadOnlyList<(string Script, string ModId, string FixId)> HooksOf(string script) =>
        _hooks.TryGetValue(script, out var all) ? all : [];

    /// <summary>The scripts a rule application ran after, in the order the mods gave the hooks.</summary>
    public IReadOnlyList<(string Script, string ModId, string FixId)> RuleHooksOf(string rule) =>
        _ruleHooks.TryGetValue(rule, out var all) ? all : [];

    /// <summary>The routines one script hands the choice to.</summary>
    public IReadOnlyList<(ModDrop Drop, string ModId, string FixId)> DropsOf(string script) =>
        _drops.TryGetValue(script, out var all) ? all : [];

    /// <summary>The whole-row changes aimed at a 2DA, in the order the mods were given.</summary>
    public IReadOnlyList<(ModTableEdit Rows, string ModId, string FixId)> RowsOf(ResourceId file) =>
        _rows.TryGetValue(file, out var all) ? all : NoRows;

    /// <summary>The animation events a mod moves across, in the order the mods were given.</summary>
    public IReadOnlyList<(ModClipKeys Keys, string ModId, string FixId)> ClipKeysOf(ResourceId file) =>
        _clipKeys.TryGetValue(file, out var all) ? all : NoClipKeys;

    /// <summary>The animations a file gets from another one, in the order the mods were given.</summary>
    public IReadOnlyList<(ModClipsFrom Lift, string ModId, string FixId)> ClipsFromOf(ResourceId file) =>
        _clipsFrom.TryGetValue(file, out var all) ? all : NoClipsFrom;

    /// <summary>The mod that takes a name over, if one of them does.</summary>
    public (ModCopy Change, string ModId, string FixId)? CopyOf(ResourceId file) =>
        _copies.TryGetValue(file, out var copy) ? copy : null;

    /// <summary>
    /// Unknown files get a shared empty list. Callers may not cast it back to a list and add to it.
    /// </summary>
    public IReadOnlyList<IndexedEdit> EditsOf(ResourceId file) =>
        _edits.TryGetValue(file, out var all) ? all : NoEdits;

    /// <summary>
    /// HooksOf, RuleHooksOf and DropsOf return a new empty list for an unknown name.
    /// </summary>
    private static readonly IReadOnlyList<IndexedEdit> NoEdits = Array.Empty<IndexedEdit>();

    private static readonly IReadOnlyList<(ModTableEdit, string, string)> NoRows = [];

    private static readonly IReadOnlyList<(ModClipKeys, string, string)> NoClipKeys = [];

    private static readonly IReadOnlyList<(ModClipsFrom, string, string)> NoClipsFrom = [];

    private readonly Dictionary<ResourceId, List<IndexedEdit>> _edits = new();
    private readonly Dictionary<ResourceId, List<(ModTableEdit Edit, string ModId, string FixId)>> _rows = new();
    private readonly Dictionary<ResourceId, List<(ModClipKeys Keys, string ModId, string FixId)>> _clipKeys = new();
    private readonly Dictionary<ResourceId, List<(ModClipsFrom Lift, string ModId, string FixId)>> _clipsFrom = new();
    private readonly Dictionary<ResourceId, (ModCopy Change, string ModId, string FixId)> _copies = new();
    private readonly Dictionary<string, List<(string Script, string ModId, string FixId)>> _hooks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(ModDrop Drop, string ModId, string FixId)>> _drops = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Script, string ModId, string FixId)>> _ruleHooks = new(StringComparer.OrdinalIgnoreCase);
}
