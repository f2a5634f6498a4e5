/*
 * Whether to keep, restore or replace an alignment texture.
 */
namespace Pelbenia.Core.Game
{
    public enum AlignmentTextureAction
    {
        Keep,
        Restore,
        Replace
    }
}
