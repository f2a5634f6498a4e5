/*
 * Bump map kinds: invalid, used as stored, or height.
 */
namespace Pelbenia.Core.Formats.Textures
{
    public enum BumpKind
    {
        Invalid,
        AsStored,
        Height
    }
}
