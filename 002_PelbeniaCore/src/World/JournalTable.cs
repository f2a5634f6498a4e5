using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// The quest journal - <c>global.jrl</c>. A tree of categories, each carrying name,
/// priority, the planet it files under, and the ordered entries that became its
/// states.
///
/// The states are read from each category's entry array, keyed by entry ID; the
/// first entry with a given ID wins.
/// </summary>
public sealed class JournalTable
{
    private readonly Dictionary<string, QuestCategory> _categories =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly List<QuestCategory> _ordered = [];

    public sealed record QuestState(
        string Text,
        bool End,
        float? XpPercentage);

    public sealed record QuestCategory(
        string Tag,
        string Name,
        uint Priority,
        int PlanetId,
        int PlotIndex,
        uint? Xp,
        IReadOnlyDictionary<int, QuestState> States);

    public IReadOnlyList<QuestCategory> Categories => _ordered;

    public static JournalTable Read(GameData data)
    {
        var journal = new JournalTable();
        var gff = data.TryReadGff("global", ResourceType.Jrl);
        // A missing journal file yields an empty table rather than an error.
        if (gff == null)
        {
            return journal;
        }

        foreach (GffStruct cat in gff.Root.GetList("Categories"))
        {
            var tag = cat.GetString("Tag");
            var states = new Dictionary<int, QuestState>();

            // EntryList is the array. Every entry is a state of the category, and
            // that includes the quest's closing line, which is the state with End
            // set. There is no separate slot for it; the array is the whole table.
            foreach (GffStruct entry in cat.GetList("EntryList"))
            {
                // The integer is read as unsigned and then cast, so IDs above int.MaxValue wrap to
                // negative keys instead of throwing.
                var id = (int)(uint)entry.GetInteger("ID");
                var text = entry.GetLocString("Text")?.Resolve(data.Tlk) ?? "";
                // Only the low bit decides End, so any odd value closes the quest.
                var end = (entry.GetInteger("End") & 1) != 0;
                float? xpPercentage = entry.Contains("XP_Percentage")
                    ? entry.GetFloat("XP_Percentage")
                    : null;
                // TryAdd keeps the first entry for a repeated ID; later duplicates are dropped
                // silently.
                states.TryAdd(id, new QuestState(text, end, xpPercentage));
            }

            var category = new QuestCategory(
                tag,
                cat.GetLocString("Name")?.Resolve(data.Tlk) ?? "",
                (uint)cat.GetInteger("Priority"),
                cat.GetInt("PlanetID", -1),
                cat.GetInt("PlotIndex"),
                cat.Contains("XP") ? (uint)cat.GetInteger("XP") : null,
                states);
            journal._ordered.Add(category);
            // Categories sharing a tag all stay in the ordered list, but lookup by tag finds only
            // the first.
            journal._categories.TryAdd(tag, category);
        }

        return journal;
    }

    public bool Contains(string tag) => _categories.ContainsKey(tag);

    public QuestCategory? Category(string tag) => _categories.GetValueOrDefault(tag);

    /// <summary>
    /// The experience a quest state grants when the player reads it, or null when the
    /// category or state is unknown or the state carries no <c>XP_Percentage</c>. The
    /// row of plot.2da the category's PlotIndex names supplies the base amount (0 when
    /// the row is out of range or blank), and the state's percentage is a share of it,
    /// rounded by adding one half and truncating.
    /// </summary>
    public int? EntryXp(GameData data, string tag, int state)
    {
        if (_categories.TryGetValue(tag, out QuestCategory? cat)
            && cat.States.TryGetValue(state, out QuestState? entry)
            && entry.XpPercentage is { } percent)
        {
            var plot = data.Get2DA("plot");
            // The unsigned comparison also rejects a negative PlotIndex, so one check covers both
            // ends of the range.
            var baseXp = (uint)cat.PlotIndex < (uint)plot.RowCount
                ? plot.GetInt(cat.PlotIndex, "xp") ?? 0
                : 0;
            // Example: base 300 at 0.25 gives 75.5 before truncation, so 75; base 301 gives 75.75,
            // so 76. The cast truncates toward zero, so a negative percentage is not rounded
            // symmetrically.
            return (int)((double)baseXp * percent + 0.5);
        }
        return null;
    }

    /// <summary>
    /// The full experience a quest is worth - the category's own <c>XP</c> field, or 0
    /// when the category has none or the tag is unknown.
    /// </summary>
    public int QuestExperience(string tag)
    {
        // This scans the ordered list with a case-sensitive comparison, unlike the
        // case-insensitive lookup used by Contains and Category.
        foreach (QuestCategory cat in _ordered)
        {
            if (cat.Tag == tag)
            {
                return (int)(cat.Xp ?? 0);
            }
        }
        return 0;
    }
}
