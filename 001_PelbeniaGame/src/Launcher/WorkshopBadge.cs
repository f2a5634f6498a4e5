using System.Text;
using Godot;

namespace Pelbenia.Game.Launcher;

/// <summary>
/// The Steam logo, as the badge of an option that came from the workshop.
///
/// <para>
/// It is drawn at the alert triangle's size in the theme's muted colour, and
/// hovering lifts it to the text colour, matching the theme's other buttons.
/// </para>
/// </summary>
public partial class WorkshopBadge : Button
{
    public const string MarkAsset = "steam-mark.svg";

    /// <summary>The badge's own logical size, matching the alert triangle it stands in for.</summary>
    private const float Side = 16f;

    /// <summary>
    /// The factor the mark is rasterised at beyond the badge's own size, for
    /// filtering to scale down cleanly -- see <see cref="LauncherAssets.RasterScale"/>.
    /// </summary>
    private const int Supersample = 4;

    /// <summary>
    /// The mask, loaded once: an option can carry several badges, and
    /// none of them should each rasterise the same SVG.
    /// </summary>
    private static Texture2D? _mark;
    /// <summary>
    /// This records that a load was tried, so a failed parse is never retried and stays null.
    /// </summary>
    private static bool _looked;

    public WorkshopBadge()
    {
        Flat = true;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Centred in its slot, so the badge column stays one width whether a
        // row is flagged or not.
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        // Bare buttons, because the badge is a button: the hand cursor and the
        // tooltip both needed one anyway, and the hover needs to show. No
        // border -- it sits on the heading text, which a frame would interrupt.
        AddThemeStyleboxOverride("normal", LauncherTheme.Box(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 6, 6, 0));
        AddThemeStyleboxOverride("hover", LauncherTheme.Box(LauncherTheme.SurfaceHover, new Color(0, 0, 0, 0), 6, 6, 0));
        AddThemeStyleboxOverride("pressed", LauncherTheme.Box(LauncherTheme.SurfaceRaised, new Color(0, 0, 0, 0), 6, 6, 0));
    }

    /// <summary>The shared launcher tooltip, as a theme button's own.</summary>
    public override GodotObject? _MakeCustomTooltip(string forText) => LauncherTooltip.Make(forText);

    /// <summary>
    /// The shipped mark, rasterised once at the badge's supersampled size.
    /// Null -- and the drawing falls back to the circle -- where it will not
    /// parse, so a broken asset degrades rather than blanking the badge out.
    /// </summary>
    private static Texture2D? Mark()
    {
        if (_looked) return _mark;
        _looked = true;
        var data = LauncherAssets.Read(MarkAsset);
        if (data == null) return null;
        int scale = LauncherAssets.RasterScale;
        var image = new Image();
        string svg = Encoding.UTF8.GetString(data);
        // The mark's source is taken as 24 units across. At raster scale 2 this gives 16*2*4/24 =
        // about 5.33, so the image is 128 pixels wide.
        var error = image.LoadSvgFromString(svg, Side * scale * Supersample / 24f);
        if (error != Error.Ok) return null;
        // Mipmaps, together with the LinearWithMipmaps filter, let the supersampled texture shrink
        // to 16 pixels without aliasing.
        image.GenerateMipmaps();
        _mark = ImageTexture.CreateFromImage(image);
        return _mark;
    }

    public override void _Draw()
    {
        // The theme's text colour on hover, its muted one otherwise.
        var lit = IsHovered() ? LauncherTheme.Text : LauncherTheme.Muted;
        var center = Size / 2f;
        var mark = Mark();
        if (mark != null)
        {
            var span = new Vector2(Side, Side);
            // The mark is tinted by modulate, so its shipped colours are multiplied by the current
            // text or muted colour.
            DrawTextureRect(mark, new Rect2(center - span / 2f, span), false, lit);
            return;
        }
        // The fallback: a downward arrow in a circle.
        DrawArc(center, 7.5f, 0, Mathf.Tau, 32, lit, 1.5f, true);
        DrawLine(center + new Vector2(0, -3.5f), center + new Vector2(0, 3f), lit, 1.5f, true);
        DrawPolyline([center + new Vector2(-3.0f, 0.5f), center + new Vector2(0, 3.5f), center + new Vector2(3.0f, 0.5f)], lit, 1.5f, true);
    }
}
