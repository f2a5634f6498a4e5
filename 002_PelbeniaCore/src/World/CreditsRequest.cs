namespace Pelbenia.Core.World;

/// <summary>A credits page's request: a transparent background or not, the music, and movie mode.</summary>
public sealed record CreditsRequest(bool TransparentBackground, string Music, bool MovieMode);
