using Godot;

namespace Pelbenia.Game.Ui.Pazaak;

/// <summary>
/// Card art for the pazaak screens, looked up by card face in the pazaak art folder.
/// </summary>
public static class UiPazaakArt
{
    public const string Folder = "pazaak";
    /// <summary>The view box all card faces share.</summary>
    public static readonly Vector2 CardViewBox = new(128, 176);
    /// <summary>The panel on a card face that holds its value. Its text is <see cref="ValueFontSize"/>.</summary>
    public static readonly Rect2 ValueBox = new(18, 61, 92, 56);
    public const float ValueFontSize = 40f;

    /// <summary>
    /// The media names for a face: its own file and the file to fall back to, if any.
    /// </summary>
    public static (string File, string Fallback) FilesOf(UiPazaakCardFace face) => face switch
    {
        UiPazaakCardFace.Plus                         => ("card-plus", null),
        UiPazaakCardFace.Minus                        => ("card-minus", null),
        UiPazaakCardFace.PlusMinus                    => ("card-split", null),
        UiPazaakCardFace.Main                         => ("card-yellow", null),
        UiPazaakCardFace.MainTsl                      => ("card-green", null),
        UiPazaakCardFace.Back                         => ("card-back", null),
        UiPazaakCardFace.TieBreaker                   => ("card-tiebreaker", "card-yellow"),
        UiPazaakCardFace.ValueChange                  => ("card-valuechange", "card-yellow"),
        UiPazaakCardFace.Double                       => ("card-double", "card-yellow"),
        UiPazaakCardFace.Flip24                       => ("card-flip24", "card-yellow"),
        UiPazaakCardFace.Flip36                       => ("card-flip36", "card-yellow"),
        _                                             => (null, null)
    };

    /// <summary>The tint and face layers at <paramref name="pixelsTall"/> for the face's file, else for its fallback; both null when neither is found.</summary>
    public static (Texture2D Tint, Texture2D Face) Card(UiPazaakCardFace face, int pixelsTall)
    {
        // The first value is the face's own file and the second is its fallback. A face outside
        // the switch gives two nulls and ends up with no layers.
        var (file, fallback) = FilesOf(face);
        // The face's own file wins and the fallback is tried only if it finds nothing. The result
        // is never a null tuple, only a pair of nulls.
        return Layers(file, pixelsTall) ?? Layers(fallback, pixelsTall) ?? (null, null);
    }

    private static (Texture2D Tint, Texture2D Face)? Layers(string file, int pixelsTall)
    {
        // Faces with no fallback pass null here, so the chain moves on instead of looking up a
        // missing file.
        if (file is null) return null;
        // Both layers are scaled by the ratio of pixelsTall to the 176-unit view box height.
        var tint     = UiArt.Get(Folder, file + "-tint", pixelsTall, CardViewBox.Y);
        var face     = UiArt.Get(Folder, file, pixelsTall, CardViewBox.Y);
        // A file counts as found if either layer exists, so one element of the pair may still be
        // null.
        return tint is null && face is null ? null : (tint, face);
    }

    /// <summary>The card-flip art at the given pixel size.</summary>
    public static Texture2D Flip(int pixels) => UiArt.Get(Folder, "card-flip", pixels);
}
