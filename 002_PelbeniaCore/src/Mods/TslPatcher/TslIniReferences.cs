namespace Pelbenia.Core.Mods.TslPatcher;

using System;
using System.Collections.Generic;
using System.Linq;

/// The sections of a changes.ini that its instruction lists reach, and the ones they don't.
internal static class TslIniReferences {
    /// The sections every walk starts from: [Settings] and the instruction lists TSLPatcher reads.
    private static readonly string[] Roots = ["Settings", "TLKList", "InstallList", "2DAList", "GFFList", "CompileList", "HACKList", "SSFList"];

    /// The sections no root reaches. An [InstallList] entry names sections by its key and its value, every other entry by its value only.
    public static List<string> Orphans(ChangesIni ini) {
        // Names compare ignoring case, so a section reached under a differently cased name still
        // counts as used.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        Queue<IniSection> queue = new();
        foreach (var root in Roots) {
            // Adding to the set before queueing means a section reached twice, or named twice
            // among the roots, is walked only once.
            if (ini.Section(root) is { } section && used.Add(section.Name)) queue.Enqueue(section);
        }
        while (queue.Count > 0) {
            var section = queue.Dequeue();
            var names = section.Name.Equals("InstallList", StringComparison.OrdinalIgnoreCase);
            foreach (var (key, value) in section.Entries) {
                // Only [InstallList] keys name sections; in every other list the key is just a
                // label, so following it would hide real orphans.
                foreach (var name in names ? new[] { key, value } : new[] { value }) {
                    if (ini.Section(name) is { } reached && used.Add(reached.Name)) queue.Enqueue(reached);
                }
            }
        }

        // Result keeps the file's section order; a name that matches no section is ignored rather
        // than reported.
        return ini.Sections.Where(s => !used.Contains(s.Name)).Select(s => s.Name).ToList();
    }
}
