using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Audio;

/// <summary>
/// What the two music tables name for the player: the track of a row, the stingers of a battle track, and
/// the bed of an ambient row.
/// </summary>
/// <remarks>
/// An empty cell is not there at all: the missing-music path runs on that test, and stinger selection filters the
/// same way before picking one.
/// </remarks>
public sealed record MusicTables(Func<int, string?> Track, Func<int, string?> Bed, Func<int, IReadOnlyList<string>> Stingers)
{
    public static MusicTables FromData(GameData data)
    {
        var music = data.Get2DA("ambientmusic");
        var beds = data.Get2DA("ambientsound");

        return new MusicTables(
            row => Cell(music, row, "resource"),
            row => Cell(beds, row, "resource"),
            row => new[] { "stinger1", "stinger2", "stinger3" }
                .Select(c => Cell(music, row, c))
                .OfType<string>()
                .ToList());
    }

    private static string? Cell(TwoDATable t, int row, string column)
    {
        // A row past the table, an empty cell or "****" is no entry.
        string? value = row >= 0 && row < t.RowCount ? t.GetString(row, column) : null;
        // Any empty string or "****" cell counts as absent, so a row whose track is blank goes
        // down the missing-music path.
        return value is { Length: > 0 } and not "****" ? value : null;
    }
}
