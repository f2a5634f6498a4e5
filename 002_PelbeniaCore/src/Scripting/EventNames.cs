using Pelbenia.Core.World;

namespace Pelbenia.Core.Scripting;

/// <summary>
/// Names a hook hands a callback, so a script and each of its scripts spell
/// them the same and a rename reaches both.
/// </summary>
public static class EventNames
{
    /// <summary>A round of simultaneous combat began.</summary>
    public const string RoundStarted = "RoundStarted";
    /// <summary>An attack was rolled, before its damage.</summary>
    public const string AttackResolved = "AttackResolved";
    /// <summary>A creature took damage.</summary>
    public const string Damaged = "Damaged";
    public const string ForcePointsSpent = "ForcePointsSpent";
    public const string ItemAcquired = "ItemAcquired";
    public const string ItemLost = "ItemLost";
    public const string JournalUpdated = "JournalUpdated";
    public const string ArchetypePending = "ArchetypePending";
    public const string ArchetypeApplied = "ArchetypeApplied";

    /// <summary>The hook with that name, spelt however a caller wrote it.</summary>
    public static string? Find(string name)
        => All.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every event hook, with the values it passes.</summary>
    public static readonly IReadOnlyList<HookPoint> Points =
    [
        HookParts.Event(RoundStarted, "A combat round started",
            HookParts.Object("creature"),
            HookParts.Object("target"),
            HookParts.Feat, HookParts.Int("round"),
            HookParts.Int("onHand"), HookParts.Int("offHand")),

        HookParts.Event(AttackResolved, "An attack was rolled, before its damage",
            HookParts.Object("attacker"),
            HookParts.Object("target"),
            HookParts.Int("result", CombatRules.AttackResults),
            HookParts.Int("ranged"), HookParts.Int("offHand"),
            HookParts.Int("index", "0 first"), HookParts.Feat,
            HookParts.Int("damage", "0 on a miss"),
            HookParts.Int("round")),

        HookParts.Event(Damaged, "A creature took damage",
            HookParts.Object("target"),
            HookParts.Object("source"),
            HookParts.Int("damage"), HookParts.Int("lost"),
            HookParts.Int("hitPoints", "left"), HookParts.Int("dead")),

        HookParts.Event(ForcePointsSpent, "A cast paid its Force points",
            HookParts.Object("creature"),
            HookParts.Int("spell"),
            HookParts.Int("cost"),
            HookParts.Int("hitPoints", "paid in HP")),

        HookParts.Event(ItemAcquired, "An item reached a creature",
            HookParts.Object("item"),
            HookParts.Object("owner"),
            HookParts.Int("count"),
            HookParts.Int("newEntry", "0 a merge")),

        HookParts.Event(ItemLost, "An item left a creature",
            HookParts.Object("item"),
            HookParts.Object("owner"),
            HookParts.Int("count")),

        HookParts.Event(JournalUpdated, "A journal entry changed",
            HookParts.String("tag"),
            HookParts.Int("state"),
            HookParts.Int("xp"),
            HookParts.Int("source", HookParts.Values("journal-sources", "Journal sources",
                (0, "script"), (1, "dialogue node")))),

        HookParts.Event(ArchetypePending, "A companion waits for its archetype",
            HookParts.Object("companion"),
            HookParts.Int("slot"),
            HookParts.String("template")),

        HookParts.Event(ArchetypeApplied, "A companion was rebuilt as an archetype",
            HookParts.Object("companion"),
            HookParts.Int("slot"),
            HookParts.String("archetype"),
            HookParts.String("template"),
            HookParts.Int("source", "0 choice, 1 rejoin, 2 script")),
    ];

    /// <summary>Every event hook's name, so a caller chains without a copy to drift.</summary>
    public static readonly IReadOnlyList<string> All = Points.Select(p => p.Name).ToList();
}
