namespace Pelbenia.Core.World;

/// <summary>One line of the feedback a resolved hit adds to a report; <see cref="Combat"/> marks
/// a combat-text line.</summary>
public readonly record struct HitFeedbackLine(string Text, bool Combat);
