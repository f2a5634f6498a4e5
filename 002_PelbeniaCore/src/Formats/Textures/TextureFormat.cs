/*
 * Pixel formats: luminance, RGB, RGBA, DXT1 or DXT5.
 */
namespace Pelbenia.Core.Formats.Textures
{
    public enum TextureFormat
    {
        L8,
        Rgb8,
        Rgba8,
        Dxt1,
        Dxt5
    }
}
