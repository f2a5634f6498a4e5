using System.Text;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.World;
namespace Pelbenia.Core.SaveCheck;

public static class PartyListAtLoad {
    /// <summary>Restacks a saved item list: an item merges into identical ones while a stack can
    /// still take it, each filled to the base item's limit before the next; what is left is
    /// inserted ordered by base item row, then by the resolved item name.</summary>
    public static List<(GffStruct Item, int Stack)> Build(GameWorld world, IEnumerable<GffStruct> saved) {
        var table = world.Data.Get2DA("baseitems");
        List<Entry> list = [];
        foreach (GffStruct item in saved) {
            // A saved stack size of zero or below counts as one item.
            Entry e = new(item, Name(world, item), Key(world, item), Math.Max(1, item.GetInt("StackSize", 1)));
            // A base item with no stacking value allows only one per stack, so such items never
            // merge.
            int limit = table.GetInt(item.GetInt("BaseItem"), "stacking") ?? 1;
            foreach (Entry o in list)
                if (o.MergeKey == e.MergeKey && o.Stack < limit) {
                    int fill = Math.Min(e.Stack, limit - o.Stack);
                    o.Stack += fill; e.Stack -= fill;
                    if (e.Stack == 0) break;
                }
            if (e.Stack != 0) {
                int row = item.GetInt("BaseItem");
                // Leftover stacks are inserted before the first entry with a higher row, or the
                // same row and an ordinally greater name; otherwise they go at the end.
                int i = list.FindIndex(o => o.Row > row || (o.Row == row && string.CompareOrdinal(o.Name, e.Name) > 0));
                list.Insert(i < 0 ? list.Count : i, e);
            }
        }
        return [..list.Select(e => (e.Item, e.Stack))];
    }

    /// <summary>Restacks an inventory's item list in place, updating the stack size of each
    /// item that is kept.</summary>
    public static void Rebuild(GameWorld world, GffStruct inventory) {
        List<(GffStruct Item, int Stack)> rebuilt = Build(world, inventory.GetList("ItemList"));
        foreach ((GffStruct item, int stack) in rebuilt)
            if (item.GetField("StackSize") is {} f && item.GetInt("StackSize", 1) != stack)
                item.Set("StackSize", f.Type, Convert.ChangeType(stack, f.Value!.GetType()));
        inventory.Set("ItemList", GffFieldType.List, new GffList(rebuilt.Select(b => b.Item)));
    }

    static string Name(GameWorld world, GffStruct s) => s.GetLocString("LocalizedName")?.Resolve(world.Data.Tlk) ?? "";

    /// <summary>Everything about an item that decides whether it restacks with another: two items
    /// merge only when their keys are equal.</summary>
    static string Key(GameWorld world, GffStruct s) {
        StringBuilder b = new();
        // A missing integer field is written as 0, so an absent field and an explicit 0 produce
        // the same key.
        foreach (string f in ("Upgrades Plot Charges BaseItem Stolen ModelVariation BodyVariation TextureVar").Split(' '))
            b.Append(s.GetInteger(f, 0)).Append('|');
        // The tag is lowercased, so tags that differ only in case still merge.
        b.Append(s.GetString("Tag", "").ToLowerInvariant()).Append('|').Append(Name(world, s));
        foreach (GffStruct p in s.GetList("PropertiesList")) {
            b.Append("|[");
            // Properties enter the key in stored order, so the same properties in a different
            // order prevent a merge.
            foreach (GffField f in p.Fields) b.Append(f.Label).Append('=').Append(f.Value).Append(';');
            b.Append(']');
        }
        return b.ToString();
    }

    sealed class Entry(GffStruct item, string name, string mergeKey, int stack) {
        public GffStruct Item { get; } = item;
        public string Name { get; } = name;
        public string MergeKey { get; } = mergeKey;
        public int Row { get; } = item.GetInt("BaseItem");
        public int Stack { get; set; } = stack;
    }
}
