/*
 * One texture instruction for one body part: Keep leaves the applied texture as is, Restore clears
 * it, and Replace supplies a new one.
 */
namespace Pelbenia.Core.Game;

public readonly record struct AlignmentTexture(AlignmentTextureAction Action, string? Texture = null)
{
    public static readonly AlignmentTexture Keep = new(AlignmentTextureAction.Keep);

    public static readonly AlignmentTexture Restore = new(AlignmentTextureAction.Restore);

    public static AlignmentTexture Replace(string texture) =>
        new(AlignmentTextureAction.Replace, texture);
}
