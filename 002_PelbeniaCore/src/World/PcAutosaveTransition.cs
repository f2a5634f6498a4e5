using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// The <c>[pcautosave]</c> snapshot input for a module transition.
/// </summary>
public sealed record PcAutosaveTransition(
    string Destination,
    string Waypoint,
    IReadOnlyList<string> Movies,
    string LoadMusic,
    GffStruct StatusSummary);
