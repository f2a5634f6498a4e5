/*
 * Compares two GFF struct trees and returns one readable line per difference, each prefixed by a
 * slash-separated path. Compare starts the recursion in Struct, which matches fields by label and
 * passes same-typed values to Value. Value calls back into Struct for nested structs and list
 * entries. Lists named in Keys are matched by key when every entry on both sides has that field,
 * and otherwise by position.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
namespace Pelbenia.Core.SaveCheck;

public static class GffDiff {
    /// <summary>Object lists that are compared by key rather than by position, with the field
    /// each entry is keyed by.</summary>
    public static readonly Dictionary<string, string> Keys = new() {
        ["Creature List"] = "ObjectId", ["Door List"] = "ObjectId", ["Placeable List"] = "ObjectId",
        ["TriggerList"] = "ObjectId", ["WaypointList"] = "ObjectId", ["SoundList"] = "ObjectId",
        ["StoreList"] = "ObjectId", ["Encounter List"] = "ObjectId", ["Equip_ItemList"] = "ObjectId",
        ["ItemList"] = "ObjectId",
    };

    public static List<string> Compare(GffStruct original, GffStruct ours, string path = "") {
        List<string> lines = [];
        Struct(original, ours, path, lines);
        return lines;
    }

    static void Struct(GffStruct a, GffStruct b, string path, List<string> lines) {
        if (a.StructType != b.StructType)
            lines.Add($"{path}: struct id {a.StructType}, ours {b.StructType}");
        foreach (GffField f in a.Fields) {
            // A field present only in the original is reported and skipped. Fields present only in
            // ours are found by the second loop below.
            if (b.GetField(f.Label) is not {} other) {
                lines.Add($"{path}/{f.Label}: missing (original {Show(f.Value)})");
                continue;
            }
            string here = $"{path}/{f.Label}";
            // A type mismatch stops the comparison here, because Value casts the second value to
            // the runtime type of the first.
            if (f.Type != other.Type) {
                lines.Add($"{here}: type {other.Type}, the original {f.Type}");
                continue;
            }
            Value(f.Label, f.Value, other.Value, here, lines);
        }
        foreach (GffField f in b.Fields)
            if (a.GetField(f.Label) == null)
                lines.Add($"{path}/{f.Label}: extra (ours {Show(f.Value)})");
        // Fields present in both are also checked for being in the same order.
        List<string> order = [..a.Fields.Select(f => f.Label).Where(l => b.GetField(l) != null)];
        // Ours is filtered to the shared labels in its own order. For example, original A,B,C
        // against ours C,A gives [A,C] and [C,A], so a field order difference is reported.
        List<string> theirs = [..b.Fields.Select(f => f.Label).Where(order.Contains)];
        if (!order.SequenceEqual(theirs))
            lines.Add($"{path}: field order differs");
    }

    static void Value(string label, object? a, object? b, string path, List<string> lines) {
        switch (a) {
            case GffStruct sa: Struct(sa, (GffStruct)b!, path, lines); break;
            // The keyed match applies only when every entry on both sides carries the key field.
            // Otherwise the list falls through to the positional cases below.
            case GffList la when Keys.TryGetValue(label, out string? key) && la.All(e => e.Contains(key)) && ((GffList)b!).All(e => e.Contains(key)): {
                // When several of our entries share a key, only the first is kept, so the rest are
                // neither compared nor reported.
                Dictionary<long, GffStruct> theirs = ((GffList)b!).GroupBy(e => e.GetInteger(key)).ToDictionary(g => g.Key, g => g.First());
                foreach (GffStruct e in la) {
                    long k = e.GetInteger(key);
                    // Remove lets each of our entries match at most once. A repeated original key
                    // then shows as missing, and the entries left over are reported as extra
                    // below.
                    if (theirs.Remove(k, out GffStruct? o)) Struct(e, o, $"{path}[{key}={k}]", lines);
                    else lines.Add($"{path}[{key}={k}]: missing ({e.GetString("Tag")})");
                }
                foreach (var (k, e) in theirs) lines.Add($"{path}[{key}={k}]: extra ({e.GetString("Tag")})");
                break;
            }
            // With unequal counts, only the first min(count) entries are compared pairwise. For
            // action, effect and event lists, both ID sequences are also listed.
            case GffList la when la.Count != ((GffList)b!).Count:
                lines.Add($"{path}: {((GffList)b!).Count} entries, the original {la.Count}" + (label is "ActionList" or "EffectList" or "EventQueue" ? $" (ours [{Ids((GffList)b!)}], the original [{Ids(la)}])" : ""));
                for (int i = 0; i < Math.Min(la.Count, ((GffList)b!).Count); i++) Struct(la[i], ((GffList)b!)[i], $"{path}[{i}]", lines);
                break;
            case GffList la:
                for (int i = 0; i < la.Count; i++) Struct(la[i], ((GffList)b!)[i], $"{path}[{i}]", lines);
                break;
            case float fa:
                // The tolerance is relative with a floor of 1. For example, 500 allows a
                // difference of 0.5, while 0.2 allows only 0.001.
                if (MathF.Abs(fa - (float)b!) > 0.001f * MathF.Max(1, MathF.Abs(fa)))
                    lines.Add($"{path}: {Show(b)}, the original {Show(a)}");
                break;
            case Vector3 va:
                // Vectors use a fixed distance of 0.001, which does not scale with magnitude.
                if (Vector3.Distance(va, (Vector3)b!) > 0.001f)
                    lines.Add($"{path}: {Show(b)}, the original {Show(a)}");
                break;
            case byte[] ba:
                if (!ba.AsSpan().SequenceEqual((byte[])b!))
                    lines.Add($"{path}: binary differs ({((byte[])b!).Length} bytes, the original {ba.Length})");
                break;
            case LocString sa:
                // Substrings are sorted by key, so differences in entry order alone are not
                // reported.
                if (sa.StringRef != ((LocString)b!).StringRef || !sa.Substrings.OrderBy(kv => kv.Key).SequenceEqual(((LocString)b!).Substrings.OrderBy(kv => kv.Key)))
                    lines.Add($"{path}: {Show(b)}, the original {Show(a)}");
                break;
            default:
                if (!Equals(a, b))
                    lines.Add($"{path}: {Show(b)}, the original {Show(a)}");
                break;
        }
    }

    /// <summary>
    /// Each entry is shown as its ActionId in hex, otherwise its EventId, otherwise a
    /// Type/SubType/SkipOnLoad triple.
    /// </summary>
    static string Ids(GffList list) => string.Join(",", list.Select(e =>
        e.Contains("ActionId") ? $"0x{e.GetInteger("ActionId"):X}" :
        e.Contains("EventId") ? $"{e.GetInteger("EventId")}" :
        $"{e.GetInteger("Type")}/{e.GetInteger("SubType")}/{e.GetInteger("SkipOnLoad")}"));

    static string Show(object? v) => v switch {
        GffList l => $"list of {l.Count}",
        GffStruct s => $"struct {s.StructType}",
        byte[] b => $"{b.Length} bytes",
        LocString l => $"strref {l.StringRef} [{string.Join(",", l.Substrings.Select(kv => $"{kv.Key}:{kv.Value}"))}]",
        _ => v!.ToString() ?? "",
    };
}
