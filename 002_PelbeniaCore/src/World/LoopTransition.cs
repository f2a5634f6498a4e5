/*
 * A record value holding a required integer and an optional second integer.
 */
namespace Pelbenia.Core.World;

public readonly record struct LoopTransition(int First, int? Then = null);
