using System;
using System.Collections.Generic;
using System.Numerics;
using Pelbenia.Core.Formats.Gui;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// A view's backdrop frame with its donor texture composited onto it. Plates found against the
/// fill's content art are held back wherever a visible label or slot button covers them, and each
/// combination of held-back plates is baked once and cached.
/// </summary>
internal sealed class DonorBackdrop
{
    private readonly GuiView _view;
    private readonly BackdropDonor.Family _family;
    private readonly GuiRect _area;
    private readonly int _fillStyle;
    private readonly int _width;
    private readonly int _height;
    private readonly bool _mipmaps;
    private readonly byte[] _base;       // the frame with the donor composited onto it
    private readonly byte[] _reference;  // the content art that removal restores; null where the family has none
    private readonly List<BackdropDonor.Plate> _plates;
    private readonly Dictionary<ulong, ImageTexture> _textures = new();
    /// <summary>
    /// MaxValue marks "nothing baked yet": with at most 64 plates it only arises when all 64 are
    /// held back, and the texture check in Update still forces the first bake.
    /// </summary>
    private ulong _shown = ulong.MaxValue;
    public GuiControlNode Node { get; }
    /// <summary>The fill as the file names it.</summary>
    public string Fill { get; }
    public BackdropDonor.Family Family => _family;
    public ImageTexture Texture { get; private set; }

    private DonorBackdrop(GuiView view, GuiControlNode node, string fill, BackdropDonor.Family family, GuiRect area,
        int fillStyle, int width, int height, bool mipmaps, byte[] baseRgba, byte[] reference, List<BackdropDonor.Plate> plates)
    {
        _view = view;
        Node = node;
        Fill = fill;
        _family = family;
        _area = area;
        _fillStyle = fillStyle;
        _width = width;
        _height = height;
        _mipmaps = mipmaps;
        _base = baseRgba;
        _reference = reference;
        _plates = plates;
    }

    /// <summary>
    /// The root's backdrop frame with the donor composited onto it, or null where the root has no
    /// border, the fill belongs to no donor family, a texture is missing, or the frame and donor
    /// differ in size.
    /// </summary>
    public static DonorBackdrop Create(GuiView view, GuiRect rootRect)
    {
        var root = view.RootNode;
        var border = root.Definition.Border;
        if (border is null)
            return null;
        var fill = root.FillOverride ?? border.Fill;
        // An empty fill name, or one that maps to no donor family for this game, gives no
        // backdrop.
        if (fill.Length == 0 || BackdropDonor.FamilyOf(view.Resources.Data.Install.Game, fill) is not { } family)
            return null;
        if (view.Resources.Texture(fill) is not { } frameTexture || view.Resources.Texture(family.Donor) is not { } donorTexture)
            return null;
        using var frame = Rgba8(frameTexture, out var mipmaps);
        using var donor = Rgba8(donorTexture, out _);
        if (frame is null || donor is null)
            return null;

        var width = frame.GetWidth();
        var height = frame.GetHeight();
        // The donor is composited texel for texel, so it must match the frame exactly in size.
        if (donor.GetWidth() != width || donor.GetHeight() != height)
            return null;

        // Plate detection reads the frame before the donor is composited, so the same buffer must
        // be searched first and composited afterwards; Composite writes into it in place.
        var underlay = frame.GetData();
        byte[] reference = null;
        var fringe = new List<BackdropDonor.Plate>();
        var area = BackdropSlotCover.FillArea(border, rootRect);
        if (family.Content is { } content && view.Resources.Texture(content) is { } contentTexture)
            using (var art = Rgba8(contentTexture, out _))
                if (art is not null && art.GetWidth() == width && art.GetHeight() == height)
                {
                    reference = art.GetData();
                    // Slot button rectangles are exempt from plate detection, with a pad of
                    // 56x8 file units converted to texels.
                    var exempt = new List<BackdropSlotCover.Box>();
                    foreach (var node in view.Controls)
                        if (node.Definition.Type is GuiControlType.Button
                            && BackdropSlotCover.TexelBox(area, border.FillStyle, width, height, node.Definition.Extent) is { } hole)
                            exempt.Add(hole);

                    // Pads scale file units to texels by texture size over fill area; for a
                    // 512-texel texture over a 256-unit area, 56 units becomes a pad of 112
                    // texels. Math.Max keeps an empty area from dividing by zero.
                    var padX = (int)Math.Ceiling(56.0 * width / Math.Max(1, area.Width));
                    var padY = (int)Math.Ceiling(8.0 * height / Math.Max(1, area.Height));
                    fringe = BackdropDonor.Plates((ReadOnlySpan<byte>)underlay, reference, width, height, family, exempt, padX, padY);
                    // Only the first 64 plates are kept because the held-back set is a bitmask in
                    // a ulong, one bit per plate; a 65th plate would have no bit to shift into.
                    if (fringe.Count > 64)
                        fringe.RemoveRange(64, fringe.Count - 64);
                }

        if (!BackdropDonor.Composite(underlay, donor.GetData(), width, height, family))
            return null;
        return new DonorBackdrop(view, root, fill, family, area, border.FillStyle, width, height,
            mipmaps, underlay, reference, fringe);
    }

    /// <summary>
    /// Called every frame; re-bakes only when the set of held-back plates changes or the node no
    /// longer shows this backdrop. Each distinct combination is baked once and cached.
    /// </summary>
    public void Update(Func<GuiControlNode, bool> own)
    {
        ulong shown = 0;
        for (var i = 0; i < _plates.Count; i++)
            if (PlateShown(_plates[i], own))
                shown |= 1UL << i;
        // The node check re-applies the texture when something else has replaced the node's fill,
        // even if the held-back set is unchanged.
        if (shown == _shown && Texture is not null && Node.FillTexture == Texture)
            return;
        _shown = shown;

        if (!_textures.TryGetValue(shown, out var texture))
        {
            // Each bake starts from a copy so the composited base stays intact for every other
            // combination.
            var pixels = (byte[])_base.Clone();
            // Plates not held back are restored from the content art.
            if (_reference is not null)
                for (var i = 0; i < _plates.Count; i++)
                    if ((shown & (1UL << i)) == 0)
                        BackdropDonor.Remove(pixels, _reference, _width, _plates[i]);
            using var image = Image.CreateFromData(_width, _height, false, Image.Format.Rgba8, pixels);
            if (_mipmaps) image.GenerateMipmaps(false);
            texture = _textures[shown] = ImageTexture.CreateFromImage(image);
        }
        Texture = texture;
        Node.FillTexture = texture;
    }

    /// <summary>The held-back plates over the total number of plates.</summary>
    public string Describe() =>
        $"{BitOperations.PopCount(_shown == ulong.MaxValue ? 0UL : _shown)}/{_plates.Count}";

    /// <summary>
    /// A plate is held back where a visible slot button, or a label or list box with text, that is
    /// not the caller's own covers it.
    /// </summary>
    private bool PlateShown(BackdropDonor.Plate plate, Func<GuiControlNode, bool> own)
    {
        foreach (var node in _view.Controls)
            if (node.Visible && !node.PadHinted && !own(node)
                && (node.Definition.Type is GuiControlType.Button
                    || node.Definition.Type is GuiControlType.Label or GuiControlType.ListBox && HasText(node))
                && BackdropSlotCover.TexelBox(_area, _fillStyle, _width, _height, RectOf(node)) is { } box
                && box.Right >= plate.Bounds.Left - 1 && box.Left <= plate.Bounds.Right + 1
                && box.Bottom >= plate.Bounds.Top - 1 && box.Top <= plate.Bounds.Bottom + 1
                && plate.Touches(box))
                return true;
        return false;
    }

    private static bool HasText(GuiControlNode node) =>
        !string.IsNullOrEmpty(node.TextOverride) || node.Definition.Text is { } text
        && (!string.IsNullOrEmpty(text.Text) || text.StrRef >= 0);

    /// <summary>The node's rectangle back in the file's own frame, undoing its scale.</summary>
    private static GuiRect RectOf(GuiControlNode node)
    {
        float scale = node.Scale;
        // An unscaled or not yet sized node falls back to its extent from the file; otherwise
        // position and size are divided by the scale and rounded.
        return scale <= 0f || node.Size.X <= 0f
            ? node.Definition.Extent
            : new GuiRect((int)MathF.Round(node.Position.X / scale), (int)MathF.Round(node.Position.Y / scale),
                (int)MathF.Round(node.Size.X / scale), (int)MathF.Round(node.Size.Y / scale));
    }

    /// <summary>
    /// A decompressed RGBA8 copy of the texture's image without mipmaps; reports whether the
    /// source had mipmaps.
    /// </summary>
    internal static Image Rgba8(Texture2D texture, out bool mipmaps)
    {
        mipmaps = false;
        if (texture.GetImage() is not { } source)
            return null;
        // The image is duplicated so that decompressing, clearing mipmaps and converting never
        // touch the texture's own image.
        var image = (Image)source.Duplicate();
        source.Dispose();
        if (image.IsCompressed())
            image.Decompress();
        // Mipmaps are noted before they are cleared so that baked textures can regenerate them to
        // match the frame.
        mipmaps = image.HasMipmaps();
        image.ClearMipmaps();
        image.Convert(Image.Format.Rgba8);
        return image;
    }

    public void Dispose()
    {
        // The fill is cleared only while the node still shows this backdrop's texture, and only
        // while the node is alive.
        if (Node.FillTexture == Texture && GodotObject.IsInstanceValid(Node))
            Node.FillTexture = null;
        // Every cached combination is owned here, so all are disposed, including ones not
        // currently shown.
        foreach (var cached in _textures.Values)
            cached.Dispose();
        _textures.Clear();
        Texture = null;
    }
}
