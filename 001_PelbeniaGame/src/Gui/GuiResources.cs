using System;
using System.Collections.Generic;
using Pelbenia.Game.Rendering;
using Godot;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The textures, fonts and layouts a screen is drawn with, read from the
/// game's resources. Shared by every screen that wants a texture or a line of
/// text, so a screen never has to reach into the archives itself.
/// </summary>
public sealed class GuiResources
{
    /// <summary>
    /// Shared across all instances; entries may be null to remember fonts that failed to load.
    /// Cleared only by ForgetShared.
    /// </summary>
    private static readonly Dictionary<string, GuiFontSheet> SharedFonts = new(StringComparer.OrdinalIgnoreCase);
    // Stock layouts, parsed once for the whole session.
    private static readonly Dictionary<string, GuiFile> SharedLayouts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GuiFontSheet> _fonts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GuiFile> _guis = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EdgeLineInfo> _edgeLines = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EdgeLineInfo> _edgeBands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept apart from _fonts because the same name resolves differently here, without the bold
    /// fallback.
    /// </summary>
    private readonly Dictionary<string, GuiFontSheet> _exactFonts = new(StringComparer.OrdinalIgnoreCase);

    public GuiResources(GameData data, UiIcons icons)
    {
        Data = data;
        _icons = icons;
    }

    public GameData Data { get; }
    private readonly UiIcons _icons;

    /// <summary>
    /// An empty reference gives null without consulting the icons.
    /// </summary>
    public Texture2D? Texture(string resRef) => resRef.Length == 0 ? null : _icons.Get(resRef);
    public Texture2D? ItemIcon(string resRef) => resRef.Length == 0 ? null : _icons.Item(resRef);

    /// <summary>How a surface should blend its artwork, given the texture.</summary>
    public GuiBlend Blending(Texture2D? texture) => _icons.Blending(texture);

    /// <summary>
    /// The material that composites the artwork its way, or none without a
    /// texture.
    /// </summary>
    public Material? BlendMaterial(Texture2D? texture) =>
        texture is not null ? GuiBlendMaterials.For(_icons.Blending(texture)) : null;

    /// <summary>
    /// Where a scroll bar's opaque band sits in an EDGE texture, or null if
    /// it has none.
    /// </summary>
    public EdgeLineInfo? EdgeBand(string resRef) =>
        EdgeRows(resRef, _edgeBands, ScrollBarGeometry.OpaqueBand);

    /// <summary>
    /// Where a scroll bar's edge line sits in an EDGE texture, or null if it
    /// has none.
    /// </summary>
    public EdgeLineInfo? EdgeLine(string resRef) =>
        EdgeRows(resRef, _edgeLines, ScrollBarGeometry.EdgeLine);

    /// <summary>
    /// Finds the top and bottom rows of a landmark in a texture's alpha
    /// channel, or null if there is none.
    /// </summary>
    private delegate (int Top, int Bottom)? RowFinder(ReadOnlySpan<byte> alpha, int width, int height);

    private EdgeLineInfo? EdgeRows(string resRef, Dictionary<string, EdgeLineInfo> cache, RowFinder find)
    {
        if (cache.TryGetValue(resRef, out EdgeLineInfo? known)) return known;

        EdgeLineInfo? info = null;
        Image? image = Texture(resRef)?.GetImage();
        if (image is not null)
        {
            // The decode works on a copy, so the texture's own image is never decompressed or
            // converted in place.
            Image pixels = (Image)image.Duplicate();
            if (pixels.IsCompressed()) pixels.Decompress();
            // Converting to Rgba8 fixes four bytes per pixel with alpha last, which the index 4 *
            // i + 3 below relies on.
            pixels.Convert(Image.Format.Rgba8);
            int width = pixels.GetWidth(), height = pixels.GetHeight();
            byte[] bytes = pixels.GetData();
            byte[] alpha = new byte[width * height];
            for (int i = 0; i < alpha.Length; i++) alpha[i] = bytes[4 * i + 3];
            if (find(alpha, width, height) is var (top, bottom))
                info = new EdgeLineInfo(top, bottom, height, pixels.GetPixel(0, top));
            pixels.Dispose();
        }
        // A miss is cached as null too, so a texture with no landmark, or no texture at all, is
        // never decoded again for this resource.
        return cache[resRef] = info;
    }

    /// <summary>
    /// A font by name, preferring its bold cut, or null if there is none.
    /// </summary>
    public GuiFontSheet? Font(string name)
    {
        if (name.Length == 0) return null;
        if (_fonts.TryGetValue(name, out GuiFontSheet? known)) return known;
        // Prefer the bold weight: the "b" font.
        return _fonts[name] = Load(name + "b") ?? Load(name);
    }

    /// <summary>
    /// The font under exactly the given name, with no bold fallback.
    /// </summary>
    public GuiFontSheet? FontSheet(string name)
    {
        // Unlike Font, an empty name is not short-circuited here; it is looked up and cached like
        // any other.
        if (!_exactFonts.TryGetValue(name, out GuiFontSheet? known))
            _exactFonts[name] = known = Load(name);
        return known;
    }

    private GuiFontSheet? Load(string name)
    {
        // Only fonts the module does not carry its own copy of are shared
        // across modules.
        bool shareable = !UiIcons.FromModule(Data.Resources, name);
        // A null entry counts as a hit: a shareable font that failed to load once is not retried
        // until ForgetShared clears the cache.
        if (shareable && SharedFonts.TryGetValue(name, out GuiFontSheet? shared))
        {
            // A shared font is reused only if it was cut for the current text page.
            if (shared is null || shared.Font.Page == Data.TextPage)
            {
                // The return value is discarded; the call only makes this module's icons hold the
                // texture as well.
                _icons.Get(name);  // holds this module's own reference to it
                return shared;
            }
        }
        GuiFontSheet? loaded;
        TextureData? data = TextureLoader.Load(Data.Resources, name);
        TxiFile? txi = data?.Txi;
        GuiFont? font = txi is not null
            ? GuiFont.FromTxi(name, txi, data!.Width, data.Height, Data.TextPage) : null;
        Texture2D? texture = font is not null ? _icons.Get(name) : null;
        loaded = texture is not null ? new GuiFontSheet(font!, texture) : null;

        // A font cut for a different text page replaces the shared entry, so the cache only ever
        // keeps the latest page's cut.
        if (shareable) SharedFonts[name] = loaded;
        return loaded;
    }

    /// <summary>Cut free the fonts, layouts and icons shared across modules.</summary>
    internal static void ForgetShared()
    {
        SharedFonts.Clear();
        SharedLayouts.Clear();
        UiIcons.ForgetShared();
    }

    /// <summary>The module's GUI file by name, or null if it has none.</summary>
    public GuiFile? Layout(string name)
    {
        if (_guis.TryGetValue(name, out GuiFile? known)) return known;
        // Only a layout the module does not carry of its own is shared. The
        // stock ones are the same in every module, so each one parses once
        // for the whole session.
        bool shareable = !(Data.Resources.Find(new ResourceId(name, ResourceType.Gui)) is (_, var source)
                           && source == ResourcePriority.Module);
        if (!shareable || !SharedLayouts.TryGetValue(name, out GuiFile? file))
        {
            GffFile? gff = Data.TryReadGff(name, ResourceType.Gui);
            file = gff is not null ? GuiFile.Read(gff) : null;
            // A missing layout is shared as null as well, so later modules skip the read for it.
            if (shareable) SharedLayouts[name] = file;
        }
        return _guis[name] = file;
    }

    /// <summary>
    /// A layout, falling back to its <c>_p</c> variant.
    /// </summary>
    public GuiFile? GameLayout(string name) => Layout(name) ?? Layout(name + "_p");

    /// <summary>The text a GUI reference stands for.</summary>
    public string Text(GuiText text) => text.StrRef >= 0
        ? Data.Tlk.GetString((uint)text.StrRef)
        : text.Text;

    /// <summary>A straight TLK reference, as a TLK row's own columns give it.</summary>
    public string String(int strRef) => strRef < 0 ? "" : Data.Tlk.GetString((uint)strRef);
}
