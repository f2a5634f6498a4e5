namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// A [*Edits] provider ran onto a line it could not read, or named a token that was never given a
/// value. Kept apart from <see cref="TslPatchException"/> so the two can be told apart by whoever catches them.
/// </summary>
internal sealed class TslEditException(string message) : Exception(message);
