/*
 * Pairs the head and body instructions that AlignmentTextureState.Apply resolves in one call.
 */
namespace Pelbenia.Core.Game;

public readonly record struct AlignmentTextureSet(AlignmentTexture Head, AlignmentTexture Body);
