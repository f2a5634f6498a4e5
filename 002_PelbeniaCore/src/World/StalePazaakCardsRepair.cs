namespace Pelbenia.Core.World;

/// <summary>
/// Scenarios saved before version 4 could hold too few copies of the base Pazaak
/// side-deck cards.
/// </summary>
public static class StalePazaakCardsRepair
{
    /// <summary>The scenario format version from which this repair is not needed.</summary>
    public const int FixedInVersion = 4;

    public const int BaseKinds = 5;
    public const int BaseCount = 2;

    /// <summary>
    /// Adds <see cref="BaseCount"/> copies to every base kind when any of them holds
    /// fewer than <see cref="BaseCount"/>.
    /// </summary>
    public static bool Repair(int[] counts) {
        // The counts array must hold at least BaseKinds entries; kinds past them are untouched.
        bool belowBase = false;
        for (int i = 0; i < BaseKinds; ++i) {
            belowBase |= counts[i] < BaseCount;
        }
        if (!belowBase) {
            return false;
        }
        for (int i = 0; i < BaseKinds; ++i) {
            // Every base kind gets the copies, not only the short ones, so counts {1,3,2,2,2}
            // become {3,5,4,4,4}.
            counts[i] += BaseCount;
        }
        return true;
    }
}
