using System.Reflection;
using System.Resources;
using System.Text;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>The launcher UI's fonts and icons, read from the assembly's embedded
/// resources.</summary>
internal static class LauncherAssets
{
    public enum FontFamily { Rajdhani, Saira, Chakra, OpenDyslexic }
    /// <summary>Which face the launcher is set in.</summary>
    public static FontFamily Family { get; set; } = FontFamily.Chakra;
    /// <summary>Whether icons use the filled variants rather than the regular ones.</summary>
    public static bool FilledIcons { get; set; } = true;

    /// <summary>
    /// Keyed by name, a packed size and raster number, and style; switches and marks share this
    /// cache through string names.
    /// </summary>
    private static readonly Dictionary<(string, int, bool), Texture2D> Icons = new();
    private static readonly Dictionary<int, Font> Fonts = new();
    /// <summary>Embedded resource names under `<c>launcher/</c>`, by their path below it.</summary>
    private static Dictionary<string, string> _names;

    /// <summary>The design sizes the icon set ships, ascending, under
    /// `<c>icons/<style>/<design size>/<name>.svg</c>`; a request is served from the
    /// nearest of these.</summary>
    public static readonly int[] DesignSizes = [16, 20, 24];

    /// <summary>The font family a name stands for, or null when it names none.</summary>
    public static FontFamily? ParseFamily (string name)
    {
        // OpenDyslexic has no name here and so yields null.
        switch (name?.ToLowerInvariant())
        {
            case "rajdhani":
                return FontFamily.Rajdhani;
            case "saira":
                return FontFamily.Saira;
            case "chakra":
            case "chakrapetch":
            case "chakra-petch":
                return FontFamily.Chakra;
            default:
                return null;
        }
    }

    /// <summary>An embedded resource's bytes, or null when there is none at that path.</summary>
    public static byte[] Read (string path)
    {
        var assembly = typeof(LauncherAssets).Assembly;
        // Built on first call; names match case-insensitively and backslashes become slashes, so
        // "Icons\X.svg" and "icons/x.svg" find the same resource.
        _names ??= assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("launcher/", StringComparison.Ordinal))
            .ToDictionary(n => n["launcher/".Length..].Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);
        if (!_names.TryGetValue(path, out var resource))
            return null;
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream is null)
            return null;
        // The whole stream is read into one exact-length buffer; a stream shorter than its
        // reported length throws.
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>The whole-number scale vector art is rasterised at.</summary>
    public static int RasterScale => Math.Max(1, (int)MathF.Ceiling(Main.LauncherScale - 0.01f));

    /// <summary>An icon from the set, rasterised at a pixel size, with the set's #212121
    /// recoloured to white.</summary>
    public static Texture2D Icon (string name, int pixels)
    {
        var raster = RasterScale;
        // Packs the size with the raster, for example 20 px at raster 2 gives 322; rasters of 16
        // or more could collide with a different size.
        var key = (name, pixels * 16 + raster, FilledIcons);
        if (Icons.TryGetValue(key, out var icon))
            return icon;
        // The nearest design size; ties land on the largest size.
        var source = DesignSizes.MinBy(size => (Math.Abs(size - pixels), -size));
        var bytes = Read($"icons/{(FilledIcons ? "filled" : "regular")}/{source}/{name}.svg");
        if (bytes is null)
            return null;
        var svg = Encoding.UTF8.GetString(bytes).Replace("#212121", "#FFFFFF", StringComparison.OrdinalIgnoreCase);
        var image = new Godot.Image();
        // The scale maps the design size to the device pixels, for example 20 px at raster 2 from
        // the 24 set renders at 40/24.
        if (image.LoadSvgFromString(svg, (float)pixels * raster / source) != Error.Ok)
            return null;
        var texture = ImageTexture.CreateFromImage(image);
        // The texture holds raster-times the pixels but reports the logical size, so layouts stay
        // the same at any scale.
        if (raster != 1)
            texture.SetSizeOverride(new Vector2I(pixels, pixels));
        Icons[key] = texture;
        return texture;
    }

    /// <summary>A toggle switch, drawn as SVG at the raster scale.</summary>
    public static Texture2D Switch (bool on, bool disabled)
    {
        var raster = RasterScale;
        // The true in the style slot is fixed, so these keys never depend on FilledIcons.
        var key = ($"switch-{on}-{disabled}", raster, true);
        if (Icons.TryGetValue(key, out var icon))
            return icon;
        var fill = on ? "#E0B252" : "#FFFFFF";
        var fillOpacity = on ? "1" : "0.14";
        var thumb = on ? "#17120A" : "#ECEBE6";
        var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"36\" height=\"20\" viewBox=\"0 0 36 20\" opacity=\"{(disabled ? "0.45" : "1")}\">\r\n" +
                  $"  <rect x=\"0.5\" y=\"0.5\" width=\"35\" height=\"19\" rx=\"9.5\" fill=\"{fill}\" fill-opacity=\"{fillOpacity}\" stroke=\"#FFFFFF\" stroke-opacity=\"{(on ? "0" : "0.22")}\"/>\r\n" +
                  $"  <circle cx=\"{(on ? 26 : 10)}\" cy=\"10\" r=\"6.5\" fill=\"{thumb}\"/>\r\n" +
                  $"</svg>";
        var image = new Godot.Image();
        image.LoadSvgFromString(svg, raster);
        var texture = ImageTexture.CreateFromImage(image);
        if (raster != 1)
            texture.SetSizeOverride(new Vector2I(36, 20));
        Icons[key] = texture;
        return texture;
    }

    /// <summary>A checkbox or radio mark, drawn as SVG at the raster scale.</summary>
    public static Texture2D Mark (bool radio, bool on)
    {
        var raster = RasterScale;
        var key = ($"mark-{radio}-{on}", raster, true);
        if (Icons.TryGetValue(key, out var icon))
            return icon;
        string shape;
        if (!radio)
            shape = $"<rect x=\"1\" y=\"1\" width=\"14\" height=\"14\" rx=\"3\" fill=\"{(on ? "#E0B252" : "none")}\" stroke=\"{(on ? "#E0B252" : "#ECEBE6")}\" stroke-opacity=\"{(on ? "1" : "0.55")}\" stroke-width=\"1.5\"/>" +
                    (on ? "<path d=\"M4.5 8.2 L7 10.7 L11.7 5.6\" fill=\"none\" stroke=\"#17120A\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>" : "");
        else
            shape = $"<circle cx=\"8\" cy=\"8\" r=\"7\" fill=\"{(on ? "#E0B252" : "none")}\" stroke=\"{(on ? "#E0B252" : "#ECEBE6")}\" stroke-opacity=\"{(on ? "1" : "0.55")}\" stroke-width=\"1.5\"/>" +
                    (on ? "<circle cx=\"8\" cy=\"8\" r=\"3\" fill=\"#17120A\"/>" : "");
        var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 16 16\">{shape}</svg>";
        var image = new Godot.Image();
        image.LoadSvgFromString(svg, raster);
        var texture = ImageTexture.CreateFromImage(image);
        if (raster != 1)
            texture.SetSizeOverride(new Vector2I(16, 16));
        Icons[key] = texture;
        return texture;
    }

    /// <summary>The current family's font at a weight.</summary>
    public static Font Font (int weight = 500) => Font(Family, weight);

    public static Font Font (FontFamily family, int weight)
    {
        // Each family has its own block of 1000, so weights from 0 to 999 never collide, for
        // example Chakra 600 gives 2600.
        var key = (int)family * 1000 + weight;
        if (Fonts.TryGetValue(key, out var cached))
            return cached;
        var font = family switch
        {
            FontFamily.Saira => SairaWeight(weight),
            FontFamily.Chakra => Static("chakrapetch/ChakraPetch", weight),
            FontFamily.OpenDyslexic => OpenDyslexicWeight(weight),
            _ => Static("rajdhani/Rajdhani", weight), // Regular/Medium/SemiBold/Bold
        };
        // The shared theme font is not given fallbacks, so it stays as it is.
        if (font != ThemeDB.FallbackFont)
            font.Fallbacks = [Fallback(weight)];
        Fonts[key] = font;
        return font;
    }

    /// <summary>Exo 2 at a weight, the fallback for every face.</summary>
    public static Font Fallback (int weight)
    {
        // Cached separately from the faces, so every family at a weight shares one fallback
        // instance.
        if (FallbackFonts.TryGetValue(weight, out var cached))
            return cached;
        // A missing file leaves this null, so each later call tries Load again.
        _exo2 ??= Load("fonts/exo2/Exo2-Variable.ttf");
        var font = _exo2 is null ? ThemeDB.FallbackFont : Weighted(_exo2, weight);
        FallbackFonts[weight] = font;
        return font;
    }

    private static readonly Dictionary<int, Font> FallbackFonts = new();
    private static FontFile _exo2;
    private static FontFile _saira;

    /// <summary>OpenDyslexic's Regular up to 500 and Bold above, with its advances tightened
    /// and its em scaled down.</summary>
    private static Font OpenDyslexicWeight(int weight)
    {
        // There are only two files: weights up to 500 use Regular, anything heavier uses Bold.
        var bytes = Read(weight <= 500
            ? "fonts/opendyslexic/OpenDyslexic-Regular.otf"
            : "fonts/opendyslexic/OpenDyslexic-Bold.otf");
        // The advances are tightened first, and then the em is scaled on the result.
        return bytes is null
            ? ThemeDB.FallbackFont
            : FromBytes(Pelbenia.Core.Formats.Fonts.FontEmScale.Apply(Pelbenia.Core.Formats.Fonts.FontEmScale.TightenAdvances(bytes, OpenDyslexicTighten), OpenDyslexicScale));
    }

    /// <summary>A font from the bundle's fonts folder, cached; a missing file falls through to
    /// the theme's fallback font.</summary>
    public static Font MonoFont (string file)
    {
        if (MonoFonts.TryGetValue(file, out var cached))
            return cached;
        // A missing file caches the theme fallback, so the lookup is not retried.
        var font = Load($"fonts/{file}") ?? ThemeDB.FallbackFont;
        MonoFonts[file] = font;
        return font;
    }

    private static Font Static(string prefix, int weight)
    {
        // The weights map to four cuts: up to 400, 401 to 500, 501 to 600, and the rest.
        var suffix = weight switch { <= 400 => "Regular", <= 500 => "Medium", <= 600 => "SemiBold", _ => "Bold" };
        return Load($"fonts/{prefix}-{suffix}.ttf") ?? ThemeDB.FallbackFont;
    }

    /// <summary>Saira at the weight, from its variable file; a missing file falls through to
    /// the theme's fallback font.</summary>
    private static Font SairaWeight(int weight)
    {
        // Like Fallback, a missing file stays null, so the next request tries Load again.
        _saira ??= Load("fonts/saira/Saira-Variable.ttf");
        return _saira is null ? ThemeDB.FallbackFont : Weighted(_saira, weight);
    }

    /// <summary>A variable font set to a weight at normal width.</summary>
    private static Font Weighted(FontFile file, int weight) => new FontVariation
    {
        BaseFont = file,
        VariationOpentype = new Godot.Collections.Dictionary
        {
            { TextServerManager.GetPrimaryInterface().NameToTag("wght"), weight },
            { TextServerManager.GetPrimaryInterface().NameToTag("wdth"), 100 },
        },
    };

    private static FontFile Load(string path)
    {
        var bytes = Read(path);
        return bytes is null ? null : FromBytes(bytes);
    }

    private static FontFile FromBytes(byte[] bytes) => new()
    {
        Data = bytes, Antialiasing = TextServer.FontAntialiasing.Gray,
        Hinting = TextServer.Hinting.Light, SubpixelPositioning = TextServer.SubpixelPositioning.Auto,
        GenerateMipmaps = false,
    };

    /// <summary>A face with extra space between its glyphs, keeping its variation and
    /// fallbacks.</summary>
    public static Font Spaced(Font font, int spacing)
    {
        FontVariation result;
        // The new variation takes over the weight axis of the old one rather than wrapping it, so
        // the axis is not lost.
        if (font is FontVariation variation)
            result = new FontVariation
            {
                BaseFont = variation.BaseFont,
                VariationOpentype = variation.VariationOpentype,
            };
        else
            result = new FontVariation { BaseFont = font };
        // Fallbacks are copied over too; without them, glyphs the face lacks would not fall back
        // to Exo 2.
        result.Fallbacks = font.Fallbacks;
        result.SetSpacing(TextServer.SpacingType.Glyph, spacing);
        return result;
    }

    private static readonly Dictionary<string, Font> MonoFonts = new();
    public const float OpenDyslexicScale = 0.72f;
    public const int OpenDyslexicTighten = 18;
}
