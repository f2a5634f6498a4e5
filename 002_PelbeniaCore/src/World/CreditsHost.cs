namespace Pelbenia.Core.World;

/// <summary>A credits page's request: a transparent background or not, the music, and movie mode.</summary>
public sealed record CreditsRequest(bool TransparentBackground, string Music, bool MovieMode);

/// <summary>One quick action's result: whether it disengaged, how it turned out, and its message.</summary>
public readonly record struct QuickSlotResult(bool Disengaged, QuickSlotOutcome Outcome, int MessageStrRef);
