/*
 * Reads archetype data from JSON into an ArchetypeDataEdit record. The input is either a whole
 * file marked "format": 1 or an add-on's companionArchetypes block. Every helper receives a
 * location string and uses it as the prefix of the InvalidDataException it throws, and unknown
 * keys are rejected at each level of nesting. ArchetypeOrders resolves the archetype a creature
 * wears through CompanionArchetypeData.Of, swapping in the Jedi counterpart for Jedi classes. From
 * it, ArchetypeOrders derives the ability, skills, feats, withheld feats and powers, giving null
 * when nothing applies, and Then merges such a list with a class's own list.
 */
namespace Pelbenia.Core.World;

using Pelbenia.Core.Formats;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using System.Collections.Concurrent;
using System.Text.Json;

/// <summary>One file of archetype data (<c>format</c>: 1), or one add-on's share of it.</summary>
public sealed record ArchetypeDataEdit(
    IReadOnlyList<ArchetypeEdit> Archetypes,
    IReadOnlyList<CompanionEdit> Companions,
    IReadOnlyList<string>? Proficiencies,
    IReadOnlyList<string> AddProficiencies,
    ArchetypeBudget? Budget)
{
    /// <summary>
    /// Allowed keys per JSON object, compared ordinally by CheckWords, so "Format" or "Archetypes"
    /// is rejected. FileWords lacks addProficiencies and EditWords lacks budget and proficiencies,
    /// so only a file can set those two and only an add-on can add proficiencies.
    /// </summary>
    static readonly string[] FileWords = ["format", "budget", "proficiencies", "archetypes", "companions"];
    static readonly string[] EditWords = ["archetypes", "companions", "addProficiencies"];
    static readonly string[] BudgetWords = ["base", "perLevels", "floor", "cap", "costStep"];
    static readonly string[] ArchetypeWords = ["name", "description", "mainStat", "secondStat", "jedi", "skills", "feats", "powers"];
    static readonly string[] PowerWords = ["light", "dark"];
    static readonly string[] FeatWords = ["feat", "jedi", "classList"];
    static readonly string[] CompanionWords = ["anchor", "signatures", "menu", "addToMenu", "removeFromMenu", "notOfferedIn", "slot", "withheld"];
    static readonly string[] MenuWords = ["archetype", "scores", "class"];

    /// <summary>The words an add-on's <c>companionArchetypes</c> block may use.</summary>
    public static IReadOnlyList<string> EditKeys => EditWords;

    /// <summary>A whole archetype data file, marked <c>"format": 1</c>.</summary>
    public static ArchetypeDataEdit ReadFile(JsonElement root, string where)
    {
        // The format check runs before Read, so an object without the mark fails here whatever
        // else it holds.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out var format)
            || format.ValueKind != JsonValueKind.Number || format.GetInt32() != 1)
            throw new InvalidDataException($"{where}: \"format\": 1 expected.");
        return Read(root, where, file: true);
    }

    /// <summary>The <c>companionArchetypes</c> block of a module's <c>addon.json</c>.</summary>
    public static ArchetypeDataEdit ReadEdit(JsonElement value, string where)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"{where}: \"companionArchetypes\" is an object (\"archetypes\", \"companions\", \"addProficiencies\").");
        var edit = Read(value, where, file: false);
        // An edit whose three lists are all empty is rejected, including one that names the keys
        // but gives them empty objects or lists.
        if (edit.Archetypes.Count == 0 && edit.Companions.Count == 0 && edit.AddProficiencies.Count == 0)
            throw new InvalidDataException($"{where}: \"companionArchetypes\" changes nothing.");
        return edit;
    }

    static ArchetypeDataEdit Read(JsonElement root, string where, bool file)
    {
        // Keys are checked before any value is read, so a misspelt key fails with the allowed
        // words listed rather than being ignored.
        CheckWords(root, file ? FileWords : EditWords, where);

        ArchetypeBudget? budget = null;
        // Every one of the five budget fields is required through Int; leaving one out throws.
        if (root.TryGetProperty("budget", out var b))
        {
            CheckWords(b, BudgetWords, $"{where}: budget");
            budget = new ArchetypeBudget(Int(b, "base", where), Int(b, "perLevels", where), Int(b, "floor", where),
                Int(b, "cap", where), Int(b, "costStep", where));
        }

        var archetypes = new List<ArchetypeEdit>();
        // Archetype ids keep the case written in the JSON, while companion keys are lowercased
        // before ReadCompanion sees them; list is reused as the out variable for each lookup.
        if (root.TryGetProperty("archetypes", out var list))
            foreach (var entry in Object(list, $"{where}: \"archetypes\""))
                archetypes.Add(ReadArchetype(entry.Name, entry.Value, $"{where}: archetype {entry.Name}"));
        var companions = new List<CompanionEdit>();
        if (root.TryGetProperty("companions", out list))
            foreach (var entry in Object(list, $"{where}: \"companions\""))
                companions.Add(ReadCompanion(entry.Name.ToLowerInvariant(), entry.Value, $"{where}: companion {entry.Name}"));

        // proficiencies is null when the key is absent, so an absent key and an empty list stay
        // distinguishable, whereas addProficiencies falls back to an empty list.
        return new ArchetypeDataEdit(archetypes, companions,
            root.TryGetProperty("proficiencies", out list) ? Texts(root, "proficiencies", where) : null,
            root.TryGetProperty("addProficiencies", out list) ? Texts(root, "addProficiencies", where) : [],
            budget);
    }

    static ArchetypeEdit ReadArchetype(string id, JsonElement a, string where)
    {
        if (id.Length == 0)
            throw new InvalidDataException($"{where}: an archetype's id is its name in \"archetypes\", not empty.");
        Object(a, where);
        CheckWords(a, ArchetypeWords, where);
        string? description = null;
        int? descriptionStrRef = null;
        // setDescription records that the key was present, so an explicit null (flag true, both
        // values null) differs from an absent key (flag false). A string fills description, and a
        // number fitting in an int fills descriptionStrRef.
        var setDescription = a.TryGetProperty("description", out var d);
        if (setDescription)
        {
            if (d.ValueKind == JsonValueKind.String)
                description = d.GetString();
            else if (d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var strRef))
                descriptionStrRef = strRef;
            else if (d.ValueKind != JsonValueKind.Null)
                throw new InvalidDataException($"{where}: \"description\" is a text, a dialog.tlk StrRef or null.");
        }
        var setJedi = a.TryGetProperty("jedi", out var j);
        // jedi must be a string or null; because setJedi is passed along, GetString later yields
        // null for an explicit JSON null.
        if (setJedi && j.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
            throw new InvalidDataException($"{where}: \"jedi\" is an archetype's id or null.");
        List<ArchetypeFeatName>? feats = null;
        if (a.TryGetProperty("feats", out var f))
        {
            feats = [];
            // A feat entry is either a bare name (jedi null, classList false) or an object with
            // feat, an optional jedi that stays null when absent, and classList defaulting to
            // false.
            foreach (var feat in List(f, $"{where}: \"feats\""))
                if (feat.ValueKind == JsonValueKind.String)
                    feats.Add(new ArchetypeFeatName(feat.GetString()!, null, false));
                else
                {
                    Object(feat, $"{where}: a feat");
                    CheckWords(feat, FeatWords, $"{where}: a feat");
                    bool? jedi = feat.TryGetProperty("jedi", out var fJedi) ? Bool(fJedi, $"{where}: a feat's \"jedi\"") : null;
                    bool classList = feat.TryGetProperty("classList", out var fClass) && Bool(fClass, $"{where}: a feat's \"classList\"");
                    feats.Add(new ArchetypeFeatName(Text(feat, "feat", where), jedi, classList));
                }
        }
        IReadOnlyList<string>? light = null, dark = null;
        if (a.TryGetProperty("powers", out var p))
        {
            Object(p, $"{where}: \"powers\"");
            CheckWords(p, PowerWords, $"{where}: powers");
            // Each power side is optional and stays null when absent, so an archetype may give
            // only light or only dark powers.
            if (p.TryGetProperty("light", out var l)) light = Texts(p, "light", where);
            if (p.TryGetProperty("dark", out var q)) dark = Texts(p, "dark", where);
        }
        // mainStat goes through Text, so a JSON null here is rejected, unlike secondStat below.
        var mainStat = a.TryGetProperty("mainStat", out var stat) ? Text(a, "mainStat", where) : null;
        if (mainStat is not null)
            CompanionArchetypeData.AbilityOf(mainStat, where);
        var setSecond = a.TryGetProperty("secondStat", out var secondStat);
        string? secondStatText = null;
        // secondStat may be null, which leaves setSecond true with no text. It is compared with
        // mainStat only when both are given in the same entry, and two names that map to the same
        // Ability throw.
        if (setSecond && secondStat.ValueKind != JsonValueKind.Null)
        {
            secondStatText = Text(a, "secondStat", where);
            var ability = CompanionArchetypeData.AbilityOf(secondStatText, where);
            if (mainStat is not null && ability == CompanionArchetypeData.AbilityOf(mainStat, where))
                throw new InvalidDataException($"{where}: \"secondStat\" is another ability than \"mainStat\" ({mainStat}).");
        }
        return new ArchetypeEdit(id,
            a.TryGetProperty("name", out stat) ? Text(a, "name", where) : null,
            setDescription, description, descriptionStrRef,
            mainStat, setJedi, setJedi ? j.GetString() : null,
            a.TryGetProperty("skills", out stat) ? Texts(a, "skills", where) : null,
            feats, light, dark, setSecond, secondStatText);
    }

    static CompanionEdit ReadCompanion(string template, JsonElement c, string where)
    {
        Object(c, where);
        CheckWords(c, CompanionWords, where);
        List<(Ability Ability, int Score)>? anchor = null;
        if (c.TryGetProperty("anchor", out var scores))
        {
            anchor = [];
            // Anchor scores are kept in JSON order as (Ability, value) pairs, and each value must
            // be an integer that fits in an int.
            foreach (var score in Object(scores, $"{where}: \"anchor\""))
            {
                if (score.Value.ValueKind != JsonValueKind.Number || !score.Value.TryGetInt32(out var value))
                    throw new InvalidDataException($"{where}: anchor {score.Name} is a whole number.");
                anchor.Add((CompanionArchetypeData.AbilityOf(score.Name, where), value));
            }
        }
        var removeFromMenu = c.TryGetProperty("removeFromMenu", out var rem) ? Texts(c, "removeFromMenu", where) : [];
        List<string>? notOfferedIn = null;
        if (c.TryGetProperty("notOfferedIn", out var modules))
        {
            notOfferedIn = [];
            foreach (var module in Texts(c, "notOfferedIn", where))
            {
                // A module name may be at most 16 characters and may not contain a slash,
                // backslash, dot or space. Names are lowercased and deduplicated, so ["001EBO",
                // "001ebo"] becomes ["001ebo"].
                if (module.Length > 16 || module.IndexOfAny(['/', '\\', '.', ' ']) >= 0)
                    throw new InvalidDataException($"{where}: \"notOfferedIn\" holds module names (ResRefs such as 001EBO), not \"{module}\".");
                var lower = module.ToLowerInvariant();
                if (!notOfferedIn.Contains(lower))
                    notOfferedIn.Add(lower);
            }
        }
        int? slot = null;
        if (c.TryGetProperty("slot", out var s))
        {
            // slot must be an integer from 0 to 31 inclusive; 32 or a negative number throws.
            if (s.ValueKind != JsonValueKind.Number || !s.TryGetInt32(out var value) || value is < 0 or >= 32)
                throw new InvalidDataException($"{where}: \"slot\" is an npc.2da row, 0 to 31.");
            slot = value;
        }
        // menu is null when absent, but addToMenu and removeFromMenu fall back to empty lists;
        // sigs is reused as the out variable for withheld.
        return new CompanionEdit(template, anchor,
            c.TryGetProperty("signatures", out var sigs) ? Texts(c, "signatures", where) : null,
            c.TryGetProperty("menu", out var menu) ? Menu(menu, $"{where}: \"menu\"") : null,
            c.TryGetProperty("addToMenu", out var add) ? Menu(add, $"{where}: \"addToMenu\"") : [],
            removeFromMenu, notOfferedIn, slot,
            c.TryGetProperty("withheld", out sigs) ? Texts(c, "withheld", where) : null);
    }

    /// <summary>
    /// Each menu entry needs archetype text and exactly six integer scores, with an optional
    /// non-empty class label. A missing scores key, a non-integer score and a wrong count all raise
    /// the same message, and the archetype id is lowercased.
    /// </summary>
    static List<ArchetypeMenuEntry> Menu(JsonElement list, string where)
    {
        var entries = new List<ArchetypeMenuEntry>();
        foreach (var m in List(list, where))
        {
            Object(m, where);
            CheckWords(m, MenuWords, where);
            var archetype = Text(m, "archetype", where);
            if (!m.TryGetProperty("scores", out var scores) || scores.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException($"{where}, {archetype}: \"scores\" must hold six numbers.");
            var values = new List<int>();
            foreach (var score in scores.EnumerateArray())
            {
                if (score.ValueKind != JsonValueKind.Number || !score.TryGetInt32(out var value))
                    throw new InvalidDataException($"{where}, {archetype}: \"scores\" must hold six numbers.");
                values.Add(value);
            }
            if (values.Count != 6)
                throw new InvalidDataException($"{where}, {archetype}: \"scores\" must hold six numbers.");
            string? className = null;
            if (m.TryGetProperty("class", out var cls))
            {
                if (cls.ValueKind != JsonValueKind.String || cls.GetString() is not { Length: > 0 } name)
                    throw new InvalidDataException($"{where}, {archetype}: \"class\" is a classes.2da label.");
                className = name;
            }
            entries.Add(new ArchetypeMenuEntry(archetype.ToLowerInvariant(), values, className));
        }
        return entries;
    }

    /// <summary>
    /// A non-object returns without error, so the type check is left to the caller, as
    /// ReadArchetype, ReadCompanion and Menu do through Object.
    /// </summary>
    static void CheckWords(JsonElement element, string[] words, string where)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return;
        foreach (var p in element.EnumerateObject())
            if (!words.Contains(p.Name, StringComparer.Ordinal))
                throw new InvalidDataException($"{where}: unknown word \"{p.Name}\" (words: {string.Join(", ", words)}).");
    }

    /// <summary>
    /// Object also serves as a bare type check where its enumerator is discarded, as in
    /// ReadArchetype and ReadCompanion.
    /// </summary>
    static JsonElement.ObjectEnumerator Object(JsonElement element, string where)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"{where} must be an object.");
        return element.EnumerateObject();
    }

    static JsonElement.ArrayEnumerator List(JsonElement element, string where)
    {
        if (element.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"{where} must be a list.");
        return element.EnumerateArray();
    }

    /// <summary>
    /// GetProperty needs the key to exist, so every caller first checks it with TryGetProperty.
    /// Items must be non-empty strings, duplicates are kept, and order is preserved.
    /// </summary>
    static List<string> Texts(JsonElement element, string property, string where)
    {
        var values = new List<string>();
        foreach (var v in List(element.GetProperty(property), $"{where}: \"{property}\""))
            if (v.ValueKind != JsonValueKind.String || v.GetString() is not { Length: > 0 } text)
                throw new InvalidDataException($"{where}: \"{property}\" holds names (text).");
            else
                values.Add(text);
        return values;
    }

    /// <summary>
    /// A missing key, a non-string value and an empty string all produce the same "must be text"
    /// error.
    /// </summary>
    static string Text(JsonElement element, string property, string where) =>
        element.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } text
            ? text : throw new InvalidDataException($"{where}: \"{property}\" must be text.");

    /// <summary>
    /// Int is only used for budget fields, which is why its message names the budget.
    /// </summary>
    static int Int(JsonElement element, string property, string where) =>
        element.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var value)
            ? value : throw new InvalidDataException($"{where}: budget \"{property}\" must be a whole number.");

    /// <summary>
    /// Only JSON true or false are accepted; strings such as "true" and numbers throw.
    /// </summary>
    static bool Bool(JsonElement value, string where) =>
        value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            ? throw new InvalidDataException($"{where} is true or false.")
            : value.GetBoolean();
}

/// <summary>What a creature's archetype hands them as they gain a level.</summary>
public static class ArchetypeOrders
{
    /// <summary>The archetype a creature wears, or its Jedi counterpart when their class is Jedi.</summary>
    public static Archetype? For(GameData data, CreatureObject creature, int classId)
    {
        // Null when the creature has no archetype name, when no archetype data is loaded, or when
        // the name is not a known id.
        if (creature.Archetype is not { Length: > 0 } name
            || CompanionArchetypeData.Of(data) is not { } set || !set.Archetypes.TryGetValue(name, out var archetype))
            return null;
        // The Jedi swap happens only when JediId is set and names a known archetype; otherwise a
        // Jedi class keeps the base archetype.
        if (LevelRules.IsJediClass(data, classId) && archetype.JediId is { } free && set.Archetypes.TryGetValue(free, out var jedi))
            return jedi;
        return archetype;
    }

    /// <summary>The ability an archetype will let them raise: theirs if they have one, else the class’s own.</summary>
    public static Ability PrimaryAbility(GameData data, CreatureObject creature, int classId) =>
        For(data, creature, classId)?.MainStat ?? LevelRules.PrimaryAbility(data, classId);

    /// <summary>The skill list an archetype teaches, or <c>null</c> when it names none.</summary>
    public static IReadOnlyList<int>? Skills(GameData data, CreatureObject creature, int classId) =>
        For(data, creature, classId) is { Skills.Count: > 0 } archetype ? archetype.Skills : null;

    /// <summary>The feats an archetype hands a creature on top of the class list, for the class that gave the
    /// level, of that class family.</summary>
    public static IReadOnlyList<int>? Feats(GameData data, CreatureObject creature, int classId)
    {
        // A missing archetype and an empty feat list both give null, so callers cannot tell the
        // two apart.
        if (For(data, creature, classId) is not { Feats.Count: > 0 } archetype)
            return null;
        bool jedi = LevelRules.IsJediClass(data, classId);
        // Each feat is kept when its ForJedi test agrees with whether the levelling class is a
        // Jedi class, then reduced to its feat id.
        return archetype.Feats.Where(f => f.ForJedi(jedi)).Select(f => f.Feat).ToList();
    }

    /// <summary>The feats withheld from a companion, found by tag or template. <c>null</c> when nothing is withheld
    /// or the creature has no archetype.</summary>
    public static IReadOnlyList<int>? Withheld(GameData data, CreatureObject creature, int classId) =>
        For(data, creature, classId) is null ? null
        : CompanionArchetypeData.Of(data) is not { } set ? null
        : (set.CompanionByTag(creature.Tag) ?? set.Companion(creature.TemplateResRef)) is { Withheld: { Count: > 0 } some } ? some : null;

    /// <summary>The powers an archetype hands a creature of that alignment, for any class.</summary>
    public static IReadOnlyList<int>? Powers(GameData data, CreatureObject creature, int classId)
    {
        if (For(data, creature, classId) is not { } archetype)
            return null;
        // GoodEvil below 41 picks the dark powers, so 40 gets dark and 41 gets light; an empty
        // list gives null.
        var powers = creature.GoodEvil < 41 ? archetype.DarkPowers : archetype.LightPowers;
        return powers.Count > 0 ? powers : null;
    }

    /// <summary>The first list without repeats, then what of the own list it lacks; the own list alone when there is no first.</summary>
    public static IEnumerable<int> Then(this IReadOnlyList<int>? first, IEnumerable<int> own) =>
        first is null ? own : first.Distinct().Concat(own.Where(v => !first.Contains(v)));
}
