using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelbenia.Core.Scene;

// A seed list: pipeline keys, one per line.
public static class PipelineSeedList
{
    // Blank lines and lines starting with '#' — so a list can say where it came from —
    // never reach the keys.
    public static List<PipelineKey> Read(TextReader reader)
    {
        // Keys keep file order and duplicates; `Merge` is what folds them.
        var keys = new List<PipelineKey>();
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            // Trimmed first, so an indented '#' line still counts as a comment.
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // One bad line throws out of the whole read rather than being skipped.
            keys.Add(PipelineKey.Parse(line));
        }
        return keys;
    }

    // One key per identity, in the order first seen; where the list holds the same
    // pipeline both as dynamic and as static, the dynamic key is kept.
    public static List<PipelineKey> Merge(IEnumerable<PipelineKey> keys)
    {
        var slots = new Dictionary<PipelineKey, int>();
        var merged = new List<PipelineKey>();
        foreach (var key in keys)
        {
            // Keyed by identity, so a dynamic and a static copy of one pipeline share a slot.
            var identity = key.Identity;
            if (!slots.TryGetValue(identity, out var slot))
            {
                slots[identity] = merged.Count;
                merged.Add(key);
            }
            else if (key.Class == PipelineClass.Dynamic)
            {
                // A later dynamic copy replaces a static one already kept, but stays in the first
                // one's place in the order.
                merged[slot] = identity;
            }
        }
        return merged;
    }

    // A header to open with, one '#' line per entry.
    public static void Write(TextWriter writer, IEnumerable<PipelineKey> keys,
        IEnumerable<string> header = null)
    {
        // A null header writes no header lines.
        foreach (var line in header ?? []) writer.WriteLine("# " + line);
        // Ordinal, so the same set gives the same file, to the byte.
        foreach (var line in Merge(keys).Select(k => k.ToString()).Order(StringComparer.Ordinal))
            writer.WriteLine(line);
    }
}
