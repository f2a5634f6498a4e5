namespace Pelbenia.Core.Install;

public sealed record RgbaImage(int Width, int Height, byte[] Pixels);

/// <summary>
/// Band, blur, trim, scale and stroke settings for one piece cut from a game image. Scale defaults
/// to 1 and Stroke to none.
/// </summary>
public sealed record LauncherArtPiece(
    string ResRef,
    int BandTop,
    int BandBottom,
    float DrawAspect,
    int BlurRadius,
    int BlurPasses,
    bool TrimAlpha,
    bool Movie = false,
    int Scale  = 1,
    LogoStroke? Stroke = null,
    int BandOf = 0)
{
    public const double MovieAt = 0.5;
    /// <summary>
    /// Produces "tsl" or "k1", then ResRef and the folder key, then a "v" suffix with
    /// <see cref="LauncherArt.Version"/>. Changing that suffix changes every cached file name, so
    /// images cached under the old name stop being looked up.
    /// </summary>
    public string CacheName(Game.GameKind game, string folder)
        => $"{(game == Game.GameKind.TSL ? "tsl" : "k1")}-{ResRef}-{LauncherPaths.FolderKey(folder)}-v{LauncherArt.Version}.png";
}

/// <summary>Screen-blended glow stroke tracing a logo: a solid edge of width Solid,
/// feathered over Soft after that range. Colour defaults to black and is set per logo.</summary>
public sealed record LogoStroke(float Solid, float Soft, byte R = 0, byte G = 0, byte B = 0);
