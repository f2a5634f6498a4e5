using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World;

/// <summary>
/// Scenarios saved before version 3 could record a door's or placeable's CurrentHP
/// above its HP.
/// </summary>
public static class StaleHitPointsRepair
{
    /// <summary>The scenario format version from which this repair is not needed.</summary>
    public const int FixedInVersion = 3;

    /// <summary>
    /// Clamps every saved door's and placeable's CurrentHP to HP in the save's GIT.
    /// </summary>
    public static byte[] Repair(byte[] sav, out int repaired) {
        repaired = 0;
        var entries = ErfWriter.Read(sav);
        int gitIndex = entries.FindIndex(e => e.Type == ResourceType.Git);
        if (gitIndex < 0) {
            // A save without a GIT is returned unchanged.
            return sav;
        }
        var git = GffFile.Read(entries[gitIndex].Data);
        foreach (string list in new[] { "Door List", "Placeable List" }) {
            foreach (var structure in git.Root.GetList(list)) {
                // A structure without HP counts as 0, so any positive CurrentHP is lowered to 0.
                int hp = structure.GetInt("HP", 0);
                // CurrentHP is only lowered and never added where it is missing.
                if (structure.Contains("CurrentHP") && structure.GetInt("CurrentHP", 0) > hp) {
                    structure.Set("CurrentHP", GffFieldType.Short, (short)hp);
                    ++repaired;
                }
            }
        }
        if (repaired == 0) {
            // The original bytes are returned when nothing changed, so the archive is not
            // rewritten.
            return sav;
        }
        entries[gitIndex] = entries[gitIndex] with { Data = git.Write() };
        return ErfWriter.Write("MOD ", entries);
    }
}
