/*
 * For each [SSFList] entry, reads a sound set, overwrites the slots its section names with
 * StrRefs, and writes the whole set to override. The set comes from override unless the entry
 * replaces, and otherwise from tslpatchdata. A missing file or a bad value is reported as an error
 * for that file, and the next entry goes on. An unknown slot name is passed to context.Refuse
 * instead.
 */
namespace Pelbenia.Core.Mods.TslPatcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Formats.Ssf;

/// Sets the StrRefs of a sound set's slots as [SSFList] says, and writes the set to override.
internal static class TslSsfPatcher {
    public static void Apply(TslPatchContext context) {
        var section = context.Ini.Section("SSFList");
        if (section is null) return;
        foreach (var (key, file, replace) in TslPatchContext.FileKeys(section, "SSFList")) {
            try {
                var edits = context.Section(file, $"[SSFList] {key}");
                // A Replace key skips the copy already in override, so the set starts fresh from
                // tslpatchdata; otherwise an earlier edit in override is built upon.
                var source = replace ? null : context.State.Read("override", file);
                source ??= File.ReadAllBytes(context.DataFile(file) ?? throw new TslEditException("not in override or tslpatchdata"));
                var bytes = new List<uint>(SsfFile.Read(source).Entries);
                foreach (var (slot, value) in edits.Entries) {
                    // Slot names match in any case, and a name's position in SlotNames is its
                    // entry index in the set.
                    var index = Array.FindIndex(SlotNames, name => name.Equals(slot, StringComparison.OrdinalIgnoreCase));
                    if (index < 0) throw new TslPatchException($"[{file}] names a sound slot Pelbenia doesn't know: {slot}");
                    if (index >= bytes.Count) throw new TslEditException($"{slot}: the set has only {bytes.Count} entries");
                    var text = context.Value(value);
                    // Any negative number stores uint.MaxValue: "-1" gives 0xFFFFFFFF, while
                    // "12345" stays 12345.
                    bytes[index] = long.TryParse(text, out var strRef) ? strRef < 0 ? uint.MaxValue : (uint)strRef : throw new TslEditException($"{slot}: '{text}' isn't a StrRef");
                    context.Report.Count("ssf.edits");
                }
                context.State.Write("override", file, new SsfFile(bytes).Write());
                context.Report.Info($"{file}: {edits.Entries.Count} sounds set");
                context.Report.Count("ssf.files");
            } catch (TslEditException e) { context.Report.Error($"{file}: {e.Message}"); } catch (TslPatchException e) { context.Refuse(e); }
        }
    }

    /// The names [SSFList] uses for the 28 sounds a creature makes, in the order of the set's entries.
    public static readonly string[] SlotNames = ["Battlecry 1", "Battlecry 2", "Battlecry 3", "Battlecry 4", "Battlecry 5", "Battlecry 6", "Selected 1", "Selected 2", "Selected 3", "Attack 1", "Attack 2", "Attack 3", "Pain 1", "Pain 2", "Low health", "Death", "Critical hit", "Target immune", "Place mine", "Disarm mine", "Stealth on", "Search", "Pick lock start", "Pick lock fail", "Pick lock done", "Leave party", "Rejoin party", "Poisoned"];
}
