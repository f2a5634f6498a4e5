namespace Pelbenia.Core.Formats.Dialog;

/// <summary>One figure's pose during a line.</summary>
public sealed record DialogAnimation(string Participant, int Animation);
