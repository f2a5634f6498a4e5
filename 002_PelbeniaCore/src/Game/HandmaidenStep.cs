namespace Pelbenia.Core.Game;

/// <summary>
/// A step carries an optional row and whether to stop.
/// </summary>
public readonly record struct HandmaidenStep(int? Row, bool Stop);
