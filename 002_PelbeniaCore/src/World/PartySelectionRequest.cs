namespace Pelbenia.Core.World;

/// <summary>
/// A request to open the party selection: the script run on confirming, the NPCs that
/// must be in the party, and whether a script asked for it.
/// </summary>
/// <param name="ExitScript">The script run when the selection is confirmed; null if blank.</param>
/// <param name="Forced">
/// NPC indexes that start in the party regardless of the offer.
/// </param>
/// <param name="FromScript">Whether the selection was requested by a script.</param>
public sealed record PartySelectionRequest(
    string? ExitScript,
    IReadOnlyList<int> Forced,
    bool FromScript = true);
