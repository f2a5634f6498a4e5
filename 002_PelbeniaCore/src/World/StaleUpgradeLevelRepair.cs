using System.Linq;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// Instances of upgraded items that older scenarios saved with <c>UpgradeLevel = 0</c>:
/// the level is restored from the item's blueprint, found by tag, where the
/// blueprint's base item matches the instance's.
/// </summary>
public static class StaleUpgradeLevelRepair {
    /// <summary>The scenario format version from which this repair is not needed.</summary>
    public const int FixedInVersion = 5;

    /// <summary>Rewrites <paramref name="sav"/>'s module IFO and area GITs; the
    /// count of instances repaired. Everything else is passed through.</summary>
    public static byte[] Repair(GameData data, byte[] sav, out int repaired) {
        repaired = 0;
        var entries = ErfWriter.Read(sav);
        // The cache is shared across every IFO and GIT in the save, so each tag is read once.
        var levels = new Dictionary<string, (int baseItem, int level)?>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < entries.Count; ++i) {
            var type = entries[i].Type;
            // Only IFO and GIT entries can hold item instances; other entries pass through
            // untouched.
            if (type is not (ResourceType.Ifo or ResourceType.Git)) {
                continue;
            }
            var file = GffFile.Read(entries[i].Data);
            int count = Repair(data, file.Root, levels);
            if (count != 0) {
                repaired += count;
                // An entry is rewritten only when something in it was repaired.
                entries[i] = entries[i] with { Data = file.Write() };
            }
        }
        return repaired == 0 ? sav : ErfWriter.Write("MOD ", entries);
    }

    /// <summary>
    /// Restores the level of every item instance under <paramref name="root"/>; the
    /// count repaired.
    /// </summary>
    public static int Repair(GameData data, GffStruct root)
        => Repair(data, root, new Dictionary<string, (int baseItem, int level)?>(StringComparer.OrdinalIgnoreCase));

    private static int Repair(
        GameData data, GffStruct s,
        Dictionary<string, (int baseItem, int level)?> levels) {
        int repaired = 0;
        // Only instances with a Tag and no level, missing or 0, are candidates.
        if (ItemRules.IsInstance(s) && s.Contains("Tag") && s.GetInt("UpgradeLevel", 0) == 0) {
            string tag = s.GetString("Tag", "");
            // Each tag's blueprint is looked up once.
            if (!levels.TryGetValue(tag, out var blueprint)) {
                // Tags that are empty or longer than 16 characters are never looked up and cache
                // as no blueprint.
                var uti = tag.Length is > 0 and <= 16
                    ? data.TryReadGff(tag, ResourceType.Uti)?.Root : null;
                // A missing blueprint is cached as null so the lookup is not repeated.
                levels[tag] = blueprint = uti is null ? null
                    : (uti.GetInt("BaseItem", 0),
                       uti.GetInt("UpgradeLevel", 0));
            }
            // A blueprint at level 0 or with a different base item leaves the instance alone.
            if (blueprint is (var baseItem, var level) && level > 0 && baseItem == s.GetInt("BaseItem", 0)) {
                s.Set("UpgradeLevel", GffFieldType.Byte, (byte)level);
                ++repaired;
            }
        }
        // Recursion covers items nested at any depth, such as inventories inside creatures or
        // containers.
        foreach (var field in s.Fields) {
            switch (field.Value) {
                case GffStruct child:
                    repaired += Repair(data, child, levels);
                    break;
                case GffList list:
                    foreach (var element in list) {
                        repaired += Repair(data, element, levels);
                    }
                    break;
            }
        }
        return repaired;
    }
}
