/*
 * Texture layouts: a single image, a cube map, or frames.
 */
namespace Pelbenia.Core.Formats.Textures
{
    public enum TextureLayout
    {
        Single,
        CubeMap,
        Frames
    }
}
