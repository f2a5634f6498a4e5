namespace Pelbenia.Core.Mods;

/// <summary>One live edit tagged with where it came from: the mod that claims it and, for an edit
/// a fix owns, that fix's id.</summary>
public sealed record IndexedEdit(ModEdit Edit, string ModId, string? FixId);
