namespace Pelbenia.Core.Mods;

/// <summary>
/// A named edit a hook can ask for, with its words, an example and an
/// optional note.
/// </summary>
public sealed record ModHookEdit(string Key, string[] Words, string Example, string? Note = null);
