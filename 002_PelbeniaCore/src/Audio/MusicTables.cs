using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Audio;

/// <summary>
/// The game's music and ambient tables: a row's track, a row's ambient bed,
/// and the stingers of a battle row.
/// </summary>
public sealed record MusicTables(
    System.Func<int, string?> Track,
    System.Func<int, string?> Bed,
    System.Func<int, IReadOnlyList<string>> Stingers)
{
    public static MusicTables FromData(Game.GameData data)
    {
        var music = data.Get2DA("ambientmusic");
        var beds = data.Get2DA("ambientsound");
        // Empty and "****" stinger cells are dropped, so a battle row yields from zero to three
        // stingers.
        return new MusicTables(
            row => Cell(music, row, "resource"),
            row => Cell(beds, row, "resource"),
            row => new[] { "stinger1", "stinger2", "stinger3" }
                .Select(c => Cell(music, row, c))
                .OfType<string>()
                .ToList());
    }

    /// <summary>
    /// A cell's text; null for a missing row, an empty cell or "****", the engine's own clear.
    /// </summary>
    internal static string? Cell(TwoDATable t, int row, string column) =>
        row >= 0 && row < t.RowCount && t.GetString(row, column) is { Length: > 0 } s && s != "****"
            ? s
            : null;
}
