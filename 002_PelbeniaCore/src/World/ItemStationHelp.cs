using Pelbenia.Core.Formats.Dialog;

namespace Pelbenia.Core.World;

/// A station page - the dialog's introduction, or a tab's Help.
public sealed record ItemStationHelpPage(int StrRef, string Text);

/// A Help topic - one of a tab's buttons, again on its own.
public sealed record ItemStationHelpTopic(string Title, int TitleStrRef,
                                          IReadOnlyList<ItemStationHelpPage> Pages,
                                          IReadOnlyList<ItemStationHelpTopic> Subtopics);

/// A station's Help - the dialog's introduction, and each tab's Help with its own topics.
public sealed record ItemStationHelpSet(string Terminal, IReadOnlyList<ItemStationHelpPage> Intro,
                                        IReadOnlyDictionary<ItemStationTabs, ItemStationHelpTopic> Tabs);

/// Reads a station's Help pages from each dialog's own replies: the tab's help reply, its
/// pages, and the replies each of those offers.
public static class ItemStationHelp
{
    /// The reply that opens each tab's Help, in the order its buttons are offered.
    static readonly Dictionary<string, (ItemStationTabs Tab, int Reply)[]> Roots =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [ItemStationTerminals.WorkbenchTerminal] = [
                (ItemStationTabs.Upgrade, 6), (ItemStationTabs.Create, 22), (ItemStationTabs.Breakdown, 20),
            ],
            [ItemStationTerminals.TutorialTerminal] = [
                (ItemStationTabs.Upgrade, 4), (ItemStationTabs.Create, 20), (ItemStationTabs.Breakdown, 18),
            ],
            [ItemStationTerminals.LabTerminal] = [
                (ItemStationTabs.Breakdown, 3), (ItemStationTabs.Create, 5),
            ],
        };

    /// Null when the terminal's dialog is not on the disc, or has no Help to read.
    public static ItemStationHelpSet? Load(GameWorld world, string terminal)
    {
        // Only the bench, tutorial bench and lab have Help roots; the lab's other resref, and any
        // terminal not listed, gives null.
        if (!Roots.TryGetValue(terminal, out var tabs) || world.ReadDialog(terminal) is not { } dialog)
            return null;

        // Only the first starting link is followed; an index past the entries leaves the dialog
        // without an intro.
        var start = dialog.Starting.Count > 0 && dialog.Starting[0].Index < dialog.Entries.Count
            ? dialog.Entries[dialog.Starting[0].Index] : null;

        // The tab roots and the start entry's replies are not subtopics of any other tab.
        var dispatched = new HashSet<int>();
        // Every tab root is marked up front, so a tab's walk cannot take another tab's Help in as
        // its subtopic.
        foreach (var (_, reply) in tabs) dispatched.Add(reply);
        // The start entry's replies are the dialog's top-level buttons, so they are kept out of
        // every tab's subtopics too.
        if (start is not null)
            foreach (var link in start.Links)
                dispatched.Add(link.Index);

        var topics = new Dictionary<ItemStationTabs, ItemStationHelpTopic>();
        // A root index beyond the dialog's replies is skipped, and that tab then has no topic.
        foreach (var (tab, reply) in tabs)
            if (reply < dialog.Replies.Count)
            {
                // Each tab gets its own copy, so replies claimed while walking one tab are still
                // open to the next.
                var others = new HashSet<int>(dispatched);
                others.Remove(reply);
                topics[tab] = Topic(world, dialog, reply, start?.Index ?? -1, others);
            }

        // Without a start entry the intro is empty, not null.
        var intro = start is not null ? new List<ItemStationHelpPage> { Page(world, start) } : [];
        return new ItemStationHelpSet(terminal, intro, topics);
    }

    /// A tab's help reply and the pages around it: its own text, the pages its entries lead to
    /// through text-less continuation replies, and the subtopics its player replies spawn.
    static ItemStationHelpTopic Topic(GameWorld world, DialogFile dialog,
                                      int replyIndex, int startEntry, HashSet<int> visited)
    {
        // Marking the reply before walking stops a subtopic that links back to it from recursing
        // forever.
        visited.Add(replyIndex);
        var reply = dialog.Replies[replyIndex];

        var pages = new List<ItemStationHelpPage>();
        var spawned = new List<ItemStationHelpTopic>();
        var seen = new HashSet<int>();

        var entryIndex = reply.Links.Count > 0 ? reply.Links[0].Index : -1;
        // The walk stops at the start entry, an out-of-range index, or an entry already read, so
        // looping pages end.
        while (entryIndex >= 0 && entryIndex < dialog.Entries.Count && entryIndex != startEntry && seen.Add(entryIndex))
        {
            var entry = dialog.Entries[entryIndex];
            if (entry.HasText)
                pages.Add(Page(world, entry));

            // A text-less reply is the dialog's page-through: the pages are its entries.
            if (entry.Links.Count == 1 && entry.Links[0].Index < dialog.Replies.Count &&
                dialog.Replies[entry.Links[0].Index] is { HasText: false } next &&
                !visited.Contains(next.Index) && next.Links.Count > 0)
            {
                // The continuation reply is marked so a later page's spawns cannot list it as a
                // subtopic.
                visited.Add(next.Index);
                entryIndex = next.Links[0].Index;
                continue;
            }

            // What is left are the replies this page spawns: the player's own, with text, that
            // run no script and do not lead back to the start.
            var spawns = new List<int>();
            // Script-running replies are left out because they act rather than explain; one
            // leading back to the start is the dialog's way out.
            foreach (var link in entry.Links)
                if (link.Index < dialog.Replies.Count && !visited.Contains(link.Index) &&
                    dialog.Replies[link.Index] is { HasText: true } child && child.Links.Count > 0 &&
                    child.Links[0].Index != startEntry &&
                    !ItemStationTerminals.IsAction(child) && !child.Script.IsSet && !child.Script2.IsSet)
                {
                    spawns.Add(link.Index);
                    // Claimed before recursing, so a sibling or a deeper topic offering the same
                    // reply does not list it twice.
                    visited.Add(link.Index);
                }

            foreach (var index in spawns)
                spawned.Add(Topic(world, dialog, index, startEntry, visited));
            // A page with spawns ends this topic's own pages; any further text belongs to its
            // subtopics.
            break;
        }

        // uint.MaxValue marks text with no talk-table entry; it is stored as -1, which a valid
        // strref never uses.
        var strRef = reply.Text.StringRef == uint.MaxValue ? -1 : (int)reply.Text.StringRef;
        return new ItemStationHelpTopic(world.DisplayText(reply.Text.Resolve(world.Data.Tlk)),
                                        strRef, pages, spawned);
    }

    static ItemStationHelpPage Page(GameWorld world, DialogNode entry) =>
        new(entry.Text.StringRef == uint.MaxValue ? -1 : (int)entry.Text.StringRef,
            world.DisplayText(entry.Text.Resolve(world.Data.Tlk)));
}

/// The names of item-station tabs, shortened from their buttons.
public static class ItemStationTabNames
{
    /// Each button's words without those every button shares: "Browse Persuasion Devices"
    /// and "Browse Gifts" read "Persuasion Devices" and "Gifts". The buttons are returned as
    /// they are when there are fewer than two, nothing is shared, or a button would be left
    /// empty.
    public static string[] Verbs(IReadOnlyList<string> buttons)
    {
        var sequences = buttons.ToArray();
        if (sequences.Length < 2)
            return sequences;

        var tokens = sequences.Select(s => s.Split(' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToArray();

        // The words every button shares.
        var common = new HashSet<string>(tokens[0], StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < tokens.Length; i++)
            common.IntersectWith(tokens[i]);
        if (common.Count == 0)
            return sequences;

        var verbs = new string[sequences.Length];
        for (var i = 0; i < sequences.Length; i++)
        {
            // Words are compared without regard to case and rejoined with single spaces, so
            // repeated or uneven spacing in a label is not kept.
            verbs[i] = string.Join(' ', tokens[i].Where(w => !common.Contains(w))).Trim();
            // If any button is made up only of shared words, every label comes back unshortened
            // rather than only some.
            if (verbs[i].Length == 0)
                return sequences;
        }

        return verbs;
    }
}
