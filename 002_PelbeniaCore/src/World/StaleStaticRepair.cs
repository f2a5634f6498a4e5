/*
 * Repairs a saved module archive by rewriting the placeables in its GIT that have Static set.
 * Repair reads the ERF entries and finds the first GIT; with no GIT or no static placeable it
 * returns the input bytes unchanged. Otherwise it clears Static, sets Plot from a tag-to-template
 * map built by TemplatePlotByTag, and writes a new archive. That map comes from the area's unsaved
 * GIT and its placeable templates, looked up in override resources first, then the module's own
 * archives, then the rest of the game data.
 */
using System.Linq;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// Placeables that older scenarios saved with Static set: Static is cleared and Plot
/// reset to the placeable template's.
/// </summary>
public static class StaleStaticRepair
{
    /// <summary>Clears Static on every static placeable in the save's GIT and resets
    /// its Plot from its template.</summary>
    public static byte[] Repair(GameData data, string? module, byte[] sav, out int repaired) {
        repaired = 0;
        var entries = ErfWriter.Read(sav);
        // Only the first GIT entry is examined; any other entries pass through unchanged.
        int gitIndex = entries.FindIndex(e => e.Type == ResourceType.Git);
        if (gitIndex < 0) {
            return sav;
        }
        var git = GffFile.Read(entries[gitIndex].Data);
        var statics = git.Root.GetList("Placeable List")
            .Where(p => p.GetInt("Static", 0) != 0).ToList();
        if (statics.Count == 0) {
            return sav;
        }
        // The saved GIT's ResRef names the area whose unsaved GIT is read to match tags to
        // templates.
        var plotByTag = TemplatePlotByTag(data, module, entries[gitIndex].ResRef);
        foreach (var placeable in statics) {
            placeable.Set("Static", GffFieldType.Byte, (byte)0);
            // A tag no template carries gets no plot.
            bool plot = plotByTag.TryGetValue(placeable.GetString("Tag", ""), out var pool) && pool;
            placeable.Set("Plot", GffFieldType.Byte, (byte)(plot ? 1 : 0));
            ++repaired;
        }
        entries[gitIndex] = entries[gitIndex] with { Data = git.Write() };
        // Every path reaching here has repaired at least one placeable, so the archive is always
        // rewritten.
        return ErfWriter.Write("MOD ", entries);
    }

    /// <summary>Every placeable the area's GIT lists, by tag, mapped to its template's
    /// Invulnerable field, else its Plot field; override first, then the module, then
    /// the rest of the game data.</summary>
    private static Dictionary<string, bool> TemplatePlotByTag(
        GameData data, string? module, string area) {
        var byTag = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var sources = new List<IResourceSource>();
        try {
            var install = data.Install;
            // A .mod file takes the place of the module's .rim pair; the .rim and _s.rim are
            // opened only when it is absent.
            string? mod = install.Resolve($"modules/{module}.mod");
            if (mod != null) {
                sources.Add(Formats.Erf.ErfFile.Open(mod));
            } else {
                string? rim = install.Resolve($"modules/{module}.rim");
                if (rim != null) {
                    sources.Add(Formats.Rim.RimFile.Open(rim));
                }
                string? s = install.Resolve($"modules/{module}_s.rim");
                if (s != null) {
                    sources.Add(Formats.Rim.RimFile.Open(s));
                }
            }
            byte[]? Fetch(string resRef, ResourceType type) {
                var id = new ResourceId(resRef, type);
                var over = data.Resources.Find(id);
                // An override resource beats the module archives; any other hit from
                // data.Resources is used only after every module archive misses.
                if (over is { Priority: ResourcePriority.Override }) {
                    return over.Value.Source.TryRead(id);
                }
                foreach (var source in sources) {
                    if (source.TryRead(id) is { } d) {
                        return d;
                    }
                }
                return data.Resources.TryRead(id);
            }
            var git = Fetch(area, ResourceType.Git);
            if (git == null) {
                return byTag;
            }
            foreach (var placeable in GffFile.Read(git).Root.GetList("Placeable List")) {
                var utp = Fetch(placeable.GetString("TemplateResRef", ""), ResourceType.Utp);
                if (utp == null) {
                    continue;
                }
                var template = GffFile.Read(utp).Root;
                string tag = placeable.Contains("Tag")
                    ? placeable.GetString("Tag", "")
                    : template.GetString("Tag", "");
                // TryAdd keeps the first placeable seen for a tag, so later ones sharing that tag
                // are ignored. Invulnerable takes precedence, and Plot is only the default used
                // when Invulnerable is missing.
                byTag.TryAdd(tag, template.GetBool("Invulnerable",
                    template.GetBool("Plot", false)));
            }
            return byTag;
        } finally {
            // Runs even when reading throws or the area GIT is not found, so every opened archive
            // is disposed.
            foreach (var source in sources.OfType<IDisposable>()) {
                source.Dispose();
            }
        }
    }
}
