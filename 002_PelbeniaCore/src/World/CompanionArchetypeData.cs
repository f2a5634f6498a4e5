using System.Runtime.CompilerServices;
using System.Text.Json;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>The "<c>companion-archetypes</c>" feature: the archetype pool read from <c>archetypes.jsonc</c> in the mod that switches it on, with its budget, its proficiencies and each companion's archetype menu.</summary>
public sealed class CompanionArchetypeData
{
    public const string FileName = "archetypes.jsonc";

    /// <summary>
    /// Keyed weakly by the GameData, so an entry goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<GameData, CompanionArchetypeData> Cache = [];

    public ArchetypeBudget Budget { get; }
    public IReadOnlyList<int> Proficiencies { get; }
    /// <summary>Every archetype in the pool, keyed by archetype id.</summary>
    public IReadOnlyDictionary<string, Archetype> Archetypes { get; }
    /// <summary>The party's companion archetype menus — every row in <see cref="FileName"/>'s <c>companions</c> — keyed by the companion's <c>UTC</c> template.</summary>
    public IReadOnlyDictionary<string, CompanionArchetypeSet> Companions { get; }
    public IReadOnlyList<string> Problems { get; }

    // The feat table the labels were resolved against; a different table means the build changed.
    private readonly object _feats;
    // The mods' archetype edits that shaped this build, compared by reference. Empty while there's no patcher.
    private object _edits = NoEdits;

    private CompanionArchetypeData(ArchetypeBudget budget, IReadOnlyList<int> proficiencies,
        IReadOnlyDictionary<string, Archetype> archetypes, IReadOnlyDictionary<string, CompanionArchetypeSet> companions,
        IReadOnlyList<string> problems, object feats)
    {
        Budget = budget;
        Proficiencies = proficiencies;
        Archetypes = archetypes;
        Companions = companions;
        Problems = problems;
        _feats = feats;
    }

    // The lines about what each mod's edit added or changed — "adds archetype …; changes companion …; adds proficiencies …". Empty before Parse fills it in.
    public IReadOnlyList<string> Notes { get; private init; } = Array.Empty<string>();

    /// <summary>The <c>UTC</c>'s row in <see cref="Companions"/>, null if it's not among them.</summary>
    public CompanionArchetypeSet? Companion(string template) => template != null && template.Length > 0 && Companions.TryGetValue(template, out var c) ? c : null;

    /// <summary>The row whose <see cref="CompanionArchetypeSet.Tag"/> reads <paramref name="tag"/>, null if none does.</summary>
    public CompanionArchetypeSet? CompanionByTag(string tag) =>
        tag != null && tag.Length > 0 ? Companions.Values.FirstOrDefault(c => tag.Equals(c.Tag, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>The row a body belongs to: the one whose <c>slot</c> is <paramref name="slot"/>; failing that, one without a slot whose <c>tag</c> is the body's; null if neither is there.</summary>
    public CompanionArchetypeSet? CompanionForSlot(int slot, string? npcTag)
    {
        // A slot match anywhere wins over a tag match, and the tag fallback considers only rows
        // without a slot.
        foreach (var c in Companions.Values)
            if (c.Slot == slot) return c;
        return npcTag != null && npcTag.Length > 0
            ? Companions.Values.FirstOrDefault(c => c.Slot == null && npcTag.Equals(c.Tag, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>The shaped pool, null when the feature is off or no mod has the file. Cached per build, recomputed when <c>data.Get2DA("feat")</c> or the mods' archetype edits change. A file a mod carries that doesn't parse is a mod error: thrown as <see cref="InvalidDataException"/> with the file's name.</summary>
    public static CompanionArchetypeData? Of(GameData data)
    {
        if (!data.Features.CompanionArchetypes) return null;
        var feats = data.Get2DA("feat");
        var edits = data.Resources.Patcher?.ArchetypeEdits ?? NoEdits;
        // Both checks are by reference. A newly loaded feat table or a new edits list, even with
        // equal contents, forces a reparse, and the same instances reuse the cached result.
        if (Cache.TryGetValue(data, out var cached) && cached._feats == feats && cached._edits == edits) return cached;
        var path = FindFile(data);
        // Nothing is cached when no mod carries the file, so each call searches again.
        if (path == null) return null;
        var shaped = Parse(File.ReadAllText(path), data, edits);
        foreach (var problem in shaped.Problems) data.Log?.Invoke("companion archetypes: " + problem);
        foreach (var note in shaped.Notes) data.Log?.Invoke("companion archetypes: " + note);
        // Replaces a stale entry for the same GameData.
        Cache.AddOrUpdate(data, shaped);
        return shaped;
    }

    /// <summary>
    /// Picks the first mod, in patcher order, that both switches the feature on and carries the
    /// file. A mod that switches it on without the file is passed over, and no patcher gives null.
    /// </summary>
    private static string? FindFile(GameData data) => data.Resources.Patcher?.Mods
        .Where(m => m.ActiveFeatures.Contains("companion-archetypes", StringComparer.Ordinal))
        .Select(m => Path.Combine(m.Folder, FileName))
        .FirstOrDefault(File.Exists);

    public static CompanionArchetypeData Parse(string json, GameData data,
        IReadOnlyList<(ArchetypeDataEdit Edit, string ModDirectory, string Enabler)>? edits = null)
    {
        ArchetypeDataEdit file;
        try
        {
            using var document = JsonDocument.Parse(json, JsonOptions);
            file = ArchetypeDataEdit.ReadFile(document.RootElement, FileName);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Only these exception types become mod errors, and any other passes through as is.
            throw new InvalidDataException($"{FileName}: {e.Message}", e);
        }

        var merge = new Merge(data);
        // The mod's own file goes first with no source, so its problems carry no mod prefix. An
        // InvalidDataException from it isn't caught here and leaves Parse.
        merge.Apply(file, null);
        // Mods in order, each over what's there: an archetype merges by id, a companion by its template.
        var notes = new List<string>();
        // If a mod's edit throws, its proficiencies, archetypes, companions and problems go back
        // to how they were before it. The edit leaves only a skipped line and no note.
        foreach (var (edit, directory, enabler) in edits ?? NoEdits)
        {
            var from = "mod " + directory + "/" + enabler;
            var saved = merge.Save();
            try { notes.Add(from + ": " + merge.Apply(edit, from)); }
            catch (InvalidDataException e)
            {
                merge.Restore(saved);
                merge.Problems.Add(from + ": companionArchetypes skipped: " + e.Message);
            }
        }

        // This is checked after every mod has run, so a later mod may supply an earlier
        // archetype's Jedi archetype.
        foreach (var archetype in merge.Archetypes.Values)
            if (archetype.JediId is { } jedi && !merge.Archetypes.ContainsKey(jedi))
                merge.Problems.Add($"archetype {archetype.Id}: its Jedi archetype \"{jedi}\" isn't in the pool");
        // Two rows naming one slot: the first is found by slot, the others never are.
        foreach (var group in merge.Companions.Values.Where(c => c.Slot != null).GroupBy(c => c.Slot).Where(g => g.Count() > 1))
            merge.Problems.Add($"slot {group.Key} is named by {string.Join(", ", group.Select(c => c.Template))}: the first is the slot's companion");

        return new CompanionArchetypeData(merge.Budget, merge.Proficiencies, merge.Archetypes, merge.Companions, merge.Problems, merge.FeatTable)
        {
            _edits = edits ?? NoEdits,
            Notes = notes,
        };
    }

    private static readonly JsonDocumentOptions JsonOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly IReadOnlyList<(ArchetypeDataEdit, string, string)> NoEdits = Array.Empty<(ArchetypeDataEdit, string, string)>();

    /// <summary>One file's worth of archetypes and budget on top of these — or, run again with a mod's <see cref="ArchetypeDataEdit"/>, that edit's. Every name resolves against the 2DA rows labelled it; a name that doesn't is a problem naming where it was and the name, not a parse error.</summary>
    private sealed class Merge(GameData data)
    {
        public readonly TwoDATable FeatTable = data.Get2DA("feat");
        /// <summary>
        /// Used until a file or edit sets a budget.
        /// </summary>
        public ArchetypeBudget Budget = new(30, 4, 8, 18, 14);
        public List<int> Proficiencies = [];
        public Dictionary<string, Archetype> Archetypes = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, CompanionArchetypeSet> Companions = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Problems = [];

        /// <summary>
        /// Each label table is built on first use, once per Merge, and not at all if no label of
        /// that kind appears.
        /// </summary>
        private Dictionary<string, int>? _featRows, _classRows, _skillRows, _spellRows;
        private Dictionary<string, int> FeatRows => _featRows ??= LabelRows(FeatTable);
        private Dictionary<string, int> ClassRows => _classRows ??= LabelRows(data.Get2DA("classes"));
        private Dictionary<string, int> SkillRows => _skillRows ??= LabelRows(data.Get2DA("skills"));
        private Dictionary<string, int> SpellRows => _spellRows ??= LabelRows(data.Get2DA("spells"));

        /// <summary>
        /// Copies the lists and dictionaries so that a later Apply, which adds to them in place,
        /// can't reach the saved state. Problems is only ever appended to, so its count is enough
        /// to cut it back.
        /// </summary>
        public (List<int>, Dictionary<string, Archetype>, Dictionary<string, CompanionArchetypeSet>, int)
            Save() => (Proficiencies.ToList(), new(Archetypes, StringComparer.OrdinalIgnoreCase), new(Companions, StringComparer.OrdinalIgnoreCase), Problems.Count);

        // An edit that failed validation adds nothing — not a proficiency, not an archetype, not its problems.
        public void Restore((List<int>, Dictionary<string, Archetype>, Dictionary<string, CompanionArchetypeSet>, int) saved)
        {
            Proficiencies = saved.Item1;
            Archetypes = saved.Item2;
            Companions = saved.Item3;
            Problems.RemoveRange(saved.Item4, Problems.Count - saved.Item4);
        }

        public string Apply(ArchetypeDataEdit edit, string? source)
        {
            var from = source == null ? "" : source + ": ";
            var added = new List<string>();
            var changed = new List<string>();
            if (edit.Budget is { } budget) Budget = budget;
            // A full proficiencies list replaces the current one before addProficiencies appends
            // to it, skipping rows already there.
            if (edit.Proficiencies is { } proficiencies) Proficiencies = Labels(proficiencies, FeatRows, "feat", from + "proficiencies");
            foreach (var row in Labels(edit.AddProficiencies, FeatRows, "feat", from + "addProficiencies"))
                if (!Proficiencies.Contains(row)) Proficiencies.Add(row);

            foreach (var swap in edit.Archetypes)
            {
                var where = from + "archetype " + swap.Id;
                Archetypes.TryGetValue(swap.Id, out var existing);
                // A mod edit that throws here is rolled back whole by Parse.
                if (existing == null && (swap.Name == null || swap.MainStat == null))
                    throw new InvalidDataException("archetype " + swap.Id + " is new, so it needs \"name\" and \"mainStat\"");
                var main = swap.MainStat != null ? AbilityOf(swap.MainStat, where) : existing!.MainStat;
                // Leaving out the secondStat key keeps the existing second stat, and giving the
                // key as null clears it.
                var second = !swap.HasSecondStat ? existing?.SecondStat : swap.SecondStat == null ? null : AbilityOf(swap.SecondStat, where);
                // An explicit secondStat equal to the main stat is a mod error, but an inherited
                // one is not. For example, an archetype with main STR and second DEX, edited to
                // mainStat DEX, keeps main DEX and loses its second stat with a problem logged.
                if (second == main)
                {
                    if (swap.HasSecondStat)
                        throw new InvalidDataException("archetype " + swap.Id + ": \"secondStat\" is its main stat");
                    Problems.Add(where + ": the main stat is now its second stat (" + swap.MainStat + "), so the second stat is cleared");
                    second = null;
                }
                (existing == null ? added : changed).Add("archetype " + swap.Id);
                // The dictionary is case-insensitive and keeps the key first stored, so the Id
                // keeps the first spelling too.
                Archetypes[swap.Id] = new Archetype(
                    existing?.Id ?? swap.Id,
                    swap.Name ?? existing!.Name,
                    swap.HasDescription ? swap.DescriptionText : existing?.Description,
                    swap.HasDescription ? swap.DescriptionStrRef : existing?.DescriptionStrRef,
                    main,
                    swap.HasJedi ? swap.Jedi : existing?.JediId,
                    swap.Skills is { } skills ? Labels(skills, SkillRows, "skill", where) : existing?.Skills ?? Array.Empty<int>(),
                    swap.Feats is { } names ? Feats(names, where) : existing?.Feats ?? Array.Empty<ArchetypeFeat>(),
                    swap.LightPowers is { } lights ? Labels(lights, SpellRows, "power", where) : existing?.LightPowers ?? Array.Empty<int>(),
                    swap.DarkPowers is { } darks ? Labels(darks, SpellRows, "power", where) : existing?.DarkPowers ?? Array.Empty<int>(),
                    second);
            }

            foreach (var companion in edit.Companions)
            {
                var where = from + "companion " + companion.Template;
                Companions.TryGetValue(companion.Template, out var existing);
                if (existing == null && companion.Menu == null && companion.AddToMenu.Count == 0)
                    throw new InvalidDataException("companion " + companion.Template + " is new, so it needs a \"menu\"");
                (existing == null ? added : changed).Add("companion " + companion.Template);
                // A given anchor replaces the existing one outright rather than adding to it. An
                // ability listed twice sums, so STR 2 and STR 1 give STR 3.
                var anchor = existing?.Anchor ?? new int[6];
                if (companion.Anchor is { } edited)
                {
                    var summed = new int[6];
                    foreach (var (ability, points) in edited) summed[(int)ability] += points;
                    anchor = summed;
                }
                // The menu is replaced first, then entries are removed, then entries are added.
                // The existing menu is copied so the saved state's rows stay untouched. An added
                // archetype already on the menu takes that entry's place, and otherwise it goes at
                // the end.
                var menu = companion.Menu is { } given ? Choices(given, where) : existing?.Menu.ToList() ?? new List<ArchetypeChoice>();
                foreach (var swapped in companion.RemoveFromMenu)
                    if (menu.RemoveAll(m => m.Archetype.Equals(swapped, StringComparison.OrdinalIgnoreCase)) == 0)
                        Problems.Add(where + ": removeFromMenu: the menu doesn't offer \"" + swapped + "\"");
                foreach (var choice in Choices(companion.AddToMenu, where))
                {
                    var at = menu.FindIndex(m => m.Archetype.Equals(choice.Archetype, StringComparison.OrdinalIgnoreCase));
                    if (at >= 0) menu[at] = choice; else menu.Add(choice);
                }
                // The tag matches a body to its companion: read from the template when the companion is first named.
                var tag = existing != null ? existing.Tag : data.TryReadGff(companion.Template, ResourceType.Utc)?.Root.GetString("Tag", "");
                if (existing == null && tag == null) Problems.Add(where + ": no template " + companion.Template + ".utc");
                Companions[companion.Template] = new CompanionArchetypeSet(companion.Template, tag, anchor,
                    companion.Signatures is { } signatures ? Labels(signatures, FeatRows, "feat", where) : existing?.Signatures ?? Array.Empty<int>(),
                    menu,
                    companion.NotOfferedIn ?? existing?.NotOfferedIn ?? Array.Empty<string>(),
                    companion.Slot ?? existing?.Slot,
                    companion.Withheld is { } withheld ? Labels(withheld, FeatRows, "feat", where) : existing?.Withheld);
            }

            var notes = new List<string>();
            if (added.Count > 0) notes.Add("adds " + string.Join(", ", added));
            if (changed.Count > 0) notes.Add("changes " + string.Join(", ", changed));
            // Lists the proficiency labels as written, whether or not they resolved.
            if (edit.AddProficiencies.Count > 0) notes.Add("adds proficiencies " + string.Join(", ", edit.AddProficiencies));
            return string.Join("; ", notes);
        }

        private List<ArchetypeChoice> Choices(IReadOnlyList<ArchetypeMenuEntry> entries, string where)
        {
            var choices = new List<ArchetypeChoice>();
            foreach (var choice in entries)
            {
                // The pool already holds this edit's archetypes here, since archetypes are applied
                // before companions. An unknown archetype is dropped from the menu, and an unknown
                // class leaves the choice with no class.
                if (!Archetypes.ContainsKey(choice.Archetype)) { Problems.Add(where + ": no archetype \"" + choice.Archetype + "\" in the pool"); continue; }
                choices.Add(new ArchetypeChoice(choice.Archetype, choice.Scores, choice.Class == null ? null : Row(ClassRows, choice.Class, "class", where + ", " + choice.Archetype, Problems)));
            }
            return choices;
        }

        private List<ArchetypeFeat> Feats(IReadOnlyList<ArchetypeFeatName> feats, string where)
        {
            var rows = new List<ArchetypeFeat>();
            foreach (var feat in feats)
            {
                var row = Row(FeatRows, feat.Feat, "feat", where, Problems);
                if (row is { } r) rows.Add(new ArchetypeFeat(r, feat.Jedi, feat.ClassList));
            }
            return rows;
        }

        private List<int> Labels(IReadOnlyList<string> labels, Dictionary<string, int> rows, string kind, string where)
        {
            var resolved = new List<int>();
            foreach (var label in labels)
            {
                var row = Row(rows, label, kind, where, Problems);
                // Unresolved labels are dropped, and a row named twice is kept once, at its first
                // place. Feats, by contrast, keeps repeats.
                if (row is { } r && !resolved.Contains(r)) resolved.Add(r);
            }
            return resolved;
        }
    }

    /// <summary>Each row by its "<c>label</c>" column, or by its row label where the table has no such column. Blank labels are skipped; the first row wins a repeated label.</summary>
    private static Dictionary<string, int> LabelRows(TwoDATable table)
    {
        var rows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var column = table.ColumnIndex("label");
        for (var r = 0; r < table.RowCount; r++)
        {
            var label = column >= 0 ? table.GetString(r, column) : table.RowLabels[r];
            // TryAdd keeps the first row for a repeated label.
            if (label != null && label.Length > 0) rows.TryAdd(label, r);
        }
        return rows;
    }

    private static int? Row(Dictionary<string, int> rows, string label, string kind, string where, List<string> problems)
    {
        if (rows.TryGetValue(label, out var row)) return row;
        problems.Add($"{where}: no {kind} labelled \"{label}\"");
        return null;
    }

    /// <summary>
    /// Matching is case-insensitive, and anything but the six abbreviations is a mod error.
    /// </summary>
    internal static Ability AbilityOf(string name, string where) => name.ToUpperInvariant() switch
    {
        "STR" => Ability.Strength,
        "DEX" => Ability.Dexterity,
        "CON" => Ability.Constitution,
        "INT" => Ability.Intelligence,
        "WIS" => Ability.Wisdom,
        "CHA" => Ability.Charisma,
        _ => throw new InvalidDataException($"{where}: \"{name}\" isn't an ability (STR, DEX, CON, INT, WIS, CHA).")
    };
}
