using System.Collections.Concurrent;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Resources;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>UI icon textures from GUI resources, shared across every screen engine. IconBackdrop
/// strips the flat dark backdrop panel icons carry. Animated textures show frame 0.</summary>
public sealed class UiIcons
{
    // Icons from the base install are identical on every playthrough, so they live in a static cache
    // shared across playthroughs. Icons that resolve from the loaded module never share.
    private static readonly Dictionary<string, (Texture2D? Texture, GuiBlend Blend)> Shared =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Item textures get their own shared cache because the same resRef can map to a backdrop-cut
    /// texture here and a plain one in Shared.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> SharedItems =
        new(StringComparer.OrdinalIgnoreCase);

    private ResourceManager _resources;
    private readonly Dictionary<string, Texture2D?> _cache;
    private readonly Dictionary<string, Texture2D?> _items;
    /// <summary>
    /// Keyed by texture instance, so blends only resolve for textures this instance has handed out;
    /// Get copies shared blends in for that reason.
    /// </summary>
    private readonly Dictionary<Texture2D, GuiBlend> _blends;

    public UiIcons(ResourceManager resources)
    {
        _resources = resources;
        _cache = new(StringComparer.OrdinalIgnoreCase);
        _items = new(StringComparer.OrdinalIgnoreCase);
        _blends = new();
    }

    /// <summary>The blend mode an icon was authored for (its .txi) — unknown icons get GuiBlend.Normal.</summary>
    public GuiBlend Blending(Texture2D? texture) =>
        texture != null && _blends.TryGetValue(texture, out var blend) ? blend : GuiBlend.Normal;

    public Texture2D? Get(string resRef)
    {
        if (string.IsNullOrEmpty(resRef)) return null;
        if (_cache.TryGetValue(resRef, out var cached)) return cached;
        // Asked on every miss, so a module override of a base icon bypasses the shared caches for
        // this instance.
        bool shared = !FromModule(_resources, resRef);
        if (shared && Shared.TryGetValue(resRef, out var sharedIcon))
        {
            if (sharedIcon.Texture != null && sharedIcon.Blend != GuiBlend.Normal) _blends[sharedIcon.Texture] = sharedIcon.Blend;
            // Null results are cached too, so a missing or failing icon is looked up once per
            // instance and once shared.
            return _cache[resRef] = sharedIcon.Texture;
        }
        Texture2D? result = null;
        var blend = GuiBlend.Normal;
        try
        {
            // A texture decoded ahead of time is already bottom-up; no extra flip needed.
            if (shared && TakeAhead(resRef) is { } ahead)
            {
                // A decode that returned null (resource absent) still yields null here; the normal
                // load path is not retried.
                if (ahead.Value is { } pixels)
                {
                    result = ImageTexture.CreateFromImage(Image.CreateFromData(pixels.Width, pixels.Height, false,
                        Image.Format.Rgba8, pixels.Rgba));
                    var ahBlend = GuiBlending.FromTxi(pixels.Txi);
                    if (ahBlend != GuiBlend.Normal) _blends[result] = blend = ahBlend;
                }
            }
            else if (TextureLoader.Load(_resources, resRef) is { } raw)
            {
                Image img = Image.CreateFromData(raw.Width, raw.Height, false, Image.Format.Rgba8,
                    raw.ToRgba8());
                // Loaded pixels are bottom-up relative to Godot's image rows; pre-decoded icons
                // were flipped in Decode instead.
                img.FlipY();
                result = ImageTexture.CreateFromImage(img);
                var loaded = GuiBlending.FromTxi(raw.Txi);
                if (loaded != GuiBlend.Normal) _blends[result] = blend = loaded;
            }
        }
        catch (Exception e)
        {
            GD.PushWarning($"UI icon '{resRef}': {e.Message}");
        }
        // A failed decode stores (null, None) in the shared cache, so later playthroughs skip it
        // until ForgetShared runs.
        if (shared) Shared[resRef] = (result, blend);
        return _cache[resRef] = result;
    }

    // Bounded: at most this many decoded icons wait to be taken by Get.
    private const int MaxAhead = 4;

    private static readonly ConcurrentDictionary<string, (Lazy<Upright?> Value, string Pack)> Ahead =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A decoded structure icon, already bottom-up — delivered through <see cref="UiIcons.Get"/>
    /// without the extra flip.</summary>
    internal sealed record Upright(int Width, int Height, byte[] Rgba, TxiFile? Txi);

    /// <summary>Decodes the base-install icon textures in <paramref name="resRefs"/> ahead of use, up to a
    /// fixed cap; pre-decoded ones are then just wrapped into a Godot texture by <see cref="Get"/>.</summary>
    internal static void DecodeAhead(ResourceManager resources, IEnumerable<string> resRefs)
    {
        foreach (string resRef in resRefs)
        {
            // The cap counts untaken entries; once four wait, further refs are ignored rather than
            // queued.
            if (Ahead.Count >= MaxAhead) return;
            if (string.IsNullOrEmpty(resRef) || FromModule(resources, resRef)) continue;
            var item = new Lazy<Upright?>(() => Decode(resources, resRef), LazyThreadSafetyMode.ExecutionAndPublication);
            // TryAdd keeps the first pending entry for a resRef; duplicates in the input are
            // skipped, not decoded twice.
            if (!Ahead.TryAdd(resRef, (item, resources.TexturePack))) continue;
            // Decoding runs here on the caller's thread; a throw stays cached inside the Lazy and
            // rethrows in Get, where it is logged.
            try { _ = item.Value; }
            catch (Exception) { }
        }
    }

    private static Upright? Decode(ResourceManager resources, string resRef)
    {
        if (TextureLoader.Load(resources, resRef) is not { } raw) return null;
        byte[] rgba = raw.ToRgba8();
        int stride = raw.Width * 4;
        var row = new byte[stride];
        // Swaps rows pairwise toward the middle; with odd heights the middle row stays put, e.g.
        // height 5 swaps 0↔4 and 1↔3.
        for (int top = 0, bottom = raw.Height - 1; top < bottom; top++, bottom--)
        {
            Buffer.BlockCopy(rgba, top * stride, row, 0, stride);
            Buffer.BlockCopy(rgba, bottom * stride, rgba, top * stride, stride);
            Buffer.BlockCopy(row, 0, rgba, bottom * stride, stride);
        }
        return new Upright(raw.Width, raw.Height, rgba, raw.Txi);
    }

    /// <summary>
    /// The entry is removed even on a pack mismatch, so a stale decode is dropped and Get loads
    /// normally.
    /// </summary>
    private Lazy<Upright?>? TakeAhead(string resRef) =>
        !Ahead.IsEmpty && Ahead.TryRemove(resRef, out var pending) && pending.Pack == _resources.TexturePack
            ? pending.Value
            : null;

    /// <summary>Forgets the shared structure icons and any pending off-thread decode — for code (and its
    /// tests) that installs a different base content set. Engines already delivered keep their own cache.</summary>
    internal static void ForgetShared()
    {
        Shared.Clear();
        SharedItems.Clear();
        Ahead.Clear();
    }

    /// <summary>True when the icon resolves from the loaded module rather than the base install: a
    /// module-priority TPC, TGA or TXI. The decision is the resolving source's, not the directory the
    /// icon came from.</summary>
    internal static bool FromModule(ResourceManager resources, string resRef) =>
        resources.Find(new ResourceId(resRef, ResourceType.Tpc)) is { Item2: ResourcePriority.Module } ||
        resources.Find(new ResourceId(resRef, ResourceType.Tga)) is { Item2: ResourcePriority.Module } ||
        resources.Find(new ResourceId(resRef, ResourceType.Txi)) is { Item2: ResourcePriority.Module };

    /// <summary>The texture for an inventory or equipment item: the icon with its flat dark backdrop
    /// cut away (IconBackdrop) when there is one to cut, else the plain icon from <see cref="Get"/>.</summary>
    public Texture2D? Item(string resRef)
    {
        if (string.IsNullOrEmpty(resRef)) return null;
        if (_items.TryGetValue(resRef, out var cached)) return cached;
        bool shared = !FromModule(_resources, resRef);
        // Returning early skips Get, so the blend for a shared plain icon is not recorded in this
        // instance's _blends.
        if (shared && SharedItems.TryGetValue(resRef, out var sharedIcon)) return _items[resRef] = sharedIcon;
        Texture2D? icon = WithoutBox(resRef) ?? Get(resRef);
        if (shared) SharedItems[resRef] = icon;
        return _items[resRef] = icon;
    }

    private Texture2D? WithoutBox(string resRef)
    {
        try
        {
            // Icons with a TXI blend mode or cube maps keep their pixels; only plain icons have
            // the backdrop cut.
            if (TextureLoader.Load(_resources, resRef) is { } raw && !raw.IsCubeMap &&
                GuiBlending.FromTxi(raw.Txi) == GuiBlend.Normal)
            {
                // Null means there was no backdrop to cut; Item then falls back to the plain Get
                // icon.
                byte[]? cut = IconBackdrop.Without(raw.ToRgba8(), raw.Width, raw.Height);
                if (cut != null)
                {
                    Image img = Image.CreateFromData(raw.Width, raw.Height, false, Image.Format.Rgba8, cut);
                    img.FlipY();
                    return ImageTexture.CreateFromImage(img);
                }
            }
        }
        catch (Exception e)
        {
            GD.PushWarning($"UI icon '{resRef}': {e.Message}");
        }
        return null;
    }
}
