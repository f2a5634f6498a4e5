/*
 * One outfit step result: an optional row, plus a flag for whether to stop.
 */
namespace Pelbenia.Core.Game;

public readonly record struct OutfitStep(int? Row, bool Stop);
