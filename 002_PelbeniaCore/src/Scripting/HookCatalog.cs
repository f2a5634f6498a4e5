using System.Globalization;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Scripting;

/// <summary>
/// The names of these members are written lower-cased as type names in the JSON and the markdown.
/// Renaming one changes both outputs.
/// </summary>
public enum HookType { Int, Float, Object, String }

public enum HookPointKind { Rule, Event, Dispatch }

/// <summary>An input on a hook point.</summary>
/// <param name="Values">The accepted values.</param>
public sealed record HookInput(string Name, HookType Type, string? Note = null, HookEnum? Values = null);

/// <summary>A named hook: rule, event or dispatch, in the mod source tree and the JSON map.</summary>
public sealed record HookPoint(string Name, HookPointKind Kind, string Description,
    IReadOnlyList<HookInput> Inputs)
{
    /// <summary>The type of what the hook returns.</summary>
    public HookType Value { get; init; }

    /// <summary>The values the returned value is one of.</summary>
    public HookEnum? ValueValues { get; init; }

    /// <summary>The game the hook belongs to, when only one.</summary>
    public GameKind? Game { get; init; }

    /// <summary>For dispatches: who runs.</summary>
    public string? RunsAs { get; init; }

    /// <summary>
    /// Matches case-insensitively, in line with the "Names ignore case" behaviour row. When two
    /// inputs differ only in case, the first one declared wins.
    /// </summary>
    public HookInput? Input(string name) => Inputs.FirstOrDefault(i =>
        i.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Describes hook points concisely for the data sheets of mod extensions.</summary>
public static class HookParts
{
    /// <summary>
    /// Inputs built without a values list get a null Values. They then add no "values" key in the
    /// JSON and no inline text in the markdown.
    /// </summary>
    public static HookInput Int(string name, string? note = null) => new(name, HookType.Int, note);
    public static HookInput Int(string name, HookEnum values, string? note = null)
        => new(name, HookType.Int, note, values);
    public static HookInput Float(string name, string? note = null) => new(name, HookType.Float, note);
    public static HookInput Object(string name, string? note = null) => new(name, HookType.Object, note);
    public static HookInput String(string name, string? note = null) => new(name, HookType.String, note);

    public static HookPoint Rule(string name, string description, params HookInput[] inputs) =>
        new(name, HookPointKind.Rule, description, inputs);

    public static HookPoint Event(string name, string description, params HookInput[] inputs) =>
        new(name, HookPointKind.Event, description, inputs);

    /// <summary>
    /// Only dispatches set RunsAs. The markdown fills its OBJECT_SELF column from it.
    /// </summary>
    public static HookPoint Dispatch(string name, string description, string runsAs, params HookInput[] inputs) =>
        new(name, HookPointKind.Dispatch, description, inputs) { RunsAs = runsAs };

    public static HookEnum Values(string id, string title,
        params (int Value, string Label)[] values) => new(id, title, values, false);

    /// <summary>The common feat input: the feat the rule decides for, -1 when no specific feat.</summary>
    public static HookInput Feat => Int("feat", note: "-1 none");
}

/// <summary>Every hook Pelbenia offers, in its script, its JSON map and its mod author reference.</summary>
public static class HookCatalog
{
    /// <summary>
    /// The listing order here is the order of the "dispatches" array and of the markdown Dispatches
    /// table.
    /// </summary>
    public static readonly IReadOnlyList<HookPoint> Dispatches = new[]
    {
        ModTargetFeats.FeatUsePoint, ModActionEntries.ShownPoint, ModActionEntries.UsePoint,
    };

    /// <summary>
    /// The order is rules, then events, then dispatches. Enums walks this order after the tabled
    /// enums, so the position of each inline enum follows it.
    /// </summary>
    public static readonly IReadOnlyList<HookPoint> Points =
        RuleNames.Points.Concat(EventNames.Points).Concat(Dispatches).ToArray();

    /// <summary>
    /// These come first in Enums and keep this order. An enum listed here keeps its place even when
    /// a hook also points at it.
    /// </summary>
    public static readonly IReadOnlyList<HookEnum> TabledEnums = new[]
    {
        XpSources.Enum,
        ModRuleTerms.SaveSources,
        LevelPointKinds.Enum,
        LevelPointKinds.Paths,
        CombatRules.DeflectionResults,
        CombatRules.AttackResults,
        ModMovementSpeed.Kinds,
        ModActionEntries.ShownValues,
    };

    /// <summary>The shared behaviour, worded once for the mod author markdown and the data sheets.</summary>
    public static readonly IReadOnlyList<(string Label, string Text)> Behaviour = new[]
    {
        ("Several mods", "Chain in load order, each sees the last value"),
        ("OBJECT_SELF", "Rules and events: the module, no event context; dispatches: the user or leader"),
        ("Inputs", "Names ignore case; missing reads 0 / `OBJECT_INVALID`"),
        ("Value not set", "Unchanged"),
        ("Events", "Run after the engine step; setters do nothing"),
        ("Dispatches", "First mod in load order wins a feat"),
        ("shownIf can't run", "Entry hidden"),
        ("Deferred work", "Runs after the whole calculation"),
        ("Waiting", "None: value read when the hook returns"),
        ("Budget", 32768.ToString("N0", CultureInfo.InvariantCulture) + " instructions per run; overrun stops only that hook"),
        ("Errors", "`script error: mod ID/FIX (rule NAME)`"),
        ("Same rule inside a hook", "Engine's plain value, no loop"),
        ("AI weapon choice", "Unhooked"),
        ("Outside a hook", "Defaults returned, setters do nothing"),
        ("Unknown rule, missing script", "Fix skipped, logged"),
    };

    /// <summary>The shared enums: file order, tabled ones first (what the reference renders),
    /// then the ones hooks point at inline, each named once.</summary>
    public static IReadOnlyList<HookEnum> Enums
    {
        // Rebuilt on every read, so callers that loop should take one copy.
        get
        {
            var all = new List<HookEnum>();
            void Add(HookEnum? e)
            {
                // Enums are deduplicated by Id alone, and the first occurrence is kept. A second
                // enum with the same Id but different values is dropped without any notice.
                if (e != null && !all.Any(b => b.Id == e.Id)) all.Add(e);
            }
            foreach (var e in TabledEnums) Add(e);
            foreach (var p in Points)
            {
                // A hook's value list comes before its input lists, so it takes the earlier slot.
                Add(p.ValueValues);
                foreach (var i in p.Inputs) Add(i.Values);
            }
            return all;
        }
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, unlike HookPoint.Input. It returns the first
    /// match in Points order, or null when nothing matches.
    /// </summary>
    public static HookPoint? Find(string name)
    {
        foreach (var p in Points)
            if (p.Name == name) return p;
        return null;
    }
}
