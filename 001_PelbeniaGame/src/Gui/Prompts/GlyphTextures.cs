using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Godot;

namespace Pelbenia.Game.Gui.Prompts;

/// <summary>One glyph rasterized at one size. The glyphs ship as embedded SVGs, so a glyph is as sharp at
/// 32 px as at 128.</summary>
public static class GlyphTextures
{
    /// <summary>
    /// Glyph SVGs are authored on a 64px square canvas; a requested size scales against this.
    /// </summary>
    public const int Canvas = 64;
    private static readonly Dictionary<(string File, int Pixels), Texture2D?> Cache = new();
    private static readonly Dictionary<Texture2D, string> Sources = new();

    // Each glyph reads off one shared 48px frame that starts 8px in on the 64px canvas.
    private const float FrameMin = 8f;
    private const float FrameSize = 48f;

    public static Texture2D? Get(string file, int pixels)
    {
        // Clamped before the cache key is formed, so out-of-range sizes share one entry.
        pixels = Math.Clamp(pixels, 4, 1024);
        var key = (file, pixels);
        if (Cache.TryGetValue(key, out var texture)) return texture;

        Texture2D? made = null;
        if (Read(file) is { } svg)
        {
            var image = new Image();
            // Upscaling an SVG re-rasterizes its vectors at the target, so the edges stay straight.
            var decoded = Encoding.UTF8.GetString(svg).StartsWith(Root, StringComparison.Ordinal)
                ? image.LoadSvgFromString(OnPixelGrid(Encoding.UTF8.GetString(svg), pixels), 1f)
                : image.LoadSvgFromBuffer(svg, pixels / (float)Canvas);
            if (decoded == Error.Ok)
            {
                made = ImageTexture.CreateFromImage(image);
                // Lets a texture be traced back to its file by reference.
                Sources[made] = file;
            }
            else GD.PushWarning($"glyph {file}: SVG didn't decode");
        }
        // A failed decode caches null too, so a broken file is tried and warned about only once.
        Cache[key] = made;
        return made;
    }

    /// <summary>The file a glyph's texture was made from, or null.</summary>
    public static string? FileOf(Texture2D texture) => Sources.TryGetValue(texture, out var file) ? file : null;

    private static string OnPixelGrid(string svg, int pixels)
    {
        // Pads the glyph by one block, about an eighth of the size, on each side. For 32px: blocks
        // 4, side 24, scale 2, origin 0, box 64.
        var blocks = Math.Max(1, (int)MathF.Round(pixels / 8f));
        var side = Math.Max(1, pixels - 2 * blocks);
        var scale = FrameSize / side;
        // Moves the viewBox so the 48px frame lands exactly on whole pixels inside the padding,
        // keeping strokes on the pixel grid.
        var origin = FrameMin - blocks * scale;
        var box = pixels * scale;
        var invariant = CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point a dot in the viewBox, whatever the player's
        // locale.
        return string.Create(invariant, $"<svg width=\"{pixels}\" height=\"{pixels}\" viewBox=\"{origin} {origin} {box} {box}\" ") +
               svg[Root.Length..];
    }

    internal const string Root = "<svg width=\"64\" height=\"64\" ";

    /// <summary>Whether an embedded glyph exists under this file.</summary>
    public static bool Exists(string file) => Names().ContainsKey(file);

    /// <summary>The glyph's bytes, by its path relative to the glyphs dir.</summary>
    private static byte[]? Read(string file)
    {
        var assembly = typeof(GlyphTextures).Assembly;
        if (!Names().TryGetValue(file, out var resource)) return null;
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream is null) return null;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Embedded resource names, by the glyph's path relative to the glyphs dir, the prefix cut off.</summary>
    private static Dictionary<string, string>? _names;

    /// <summary>
    /// Built once on first use; lookups ignore case and treat backslashes in resource names as
    /// slashes.
    /// </summary>
    private static Dictionary<string, string> Names() =>
        _names ??= typeof(GlyphTextures).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("glyphs/", StringComparison.Ordinal))
            .ToDictionary(n => n["glyphs/".Length..].Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);
}
