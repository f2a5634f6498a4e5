namespace Pelbenia.Core.Install;

/// <summary>A known patch found in a game folder.</summary>
/// <param name="Id">The patch's id, as <see cref="KnownPatches"/> names it.</param>
/// <param name="Marks">What in the folder showed it, one line each, for the log.</param>
public sealed record RecognisedPatch(string Id, IReadOnlyList<string> Marks);
