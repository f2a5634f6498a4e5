/*
 * Covers two things. The first is how SoundVoices hands out voices when the 3D pool or a group's
 * cap is full. The second is how MovieMenuList builds the movie menu rows and counts from a 2DA
 * table, a file list and the set of flagged movies. The voice tests fill a pool or a group, then
 * check which voice was stopped or whether the start was refused. The menu tests check row kinds,
 * order, labels and the unlocked and total header counts for each game.
 */
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Movies;
using Xunit;

namespace Pelbenia.Core.Tests.Audio;

public class SoundVoicesTests {
    /// <summary>
    /// Combat has priority 10, Gui 5 and PositionalAmbient 20; only Gui takes its cap and interrupt
    /// setting from the arguments.
    /// </summary>
    static SoundVoices Voices(int maxGui = 255, bool interrupt = true) => new SoundMixer(groups: new Dictionary<SoundGroup, SoundGroupInfo> {
        [SoundGroup.Combat] = SoundGroupInfo.Defaults with { Priority = 10 },
        [SoundGroup.Gui] = SoundGroupInfo.Defaults with { Priority = 5, MaxPlaying = maxGui, Interrupt = interrupt },
        [SoundGroup.PositionalAmbient] = SoundGroupInfo.Defaults with { Priority = 20 },
    }).Voices;

    [Fact]
    public void AFullPoolGivesUpAVoiceOfALargerPriorityValueOnly() {
        var voices = Voices();
        // Fills every 3D voice with owned combat voices, so the pool is full before the other
        // groups try.
        var combat = Enumerable.Range(0, voices.Capacity3D).Select(_ => voices.TryStart(SoundGroup.Combat, true, owned: true)!).ToList();
        int lost = 0;
        // Counts how often the first combat voice is stopped, to prove exactly one voice was given
        // up.
        combat[0].Stopped += () => lost++;

        // Ambient's priority value 20 is above combat's 10 and no playing voice has a larger
        // value, so the full pool refuses it.
        Assert.Null(voices.TryStart(SoundGroup.PositionalAmbient, true, owned: false));
        // Gui's value 5 is below combat's 10, so a combat voice gives up its slot; the asserts
        // show it is the first one started.
        var gui = voices.TryStart(SoundGroup.Gui, true, owned: false);

        Assert.NotNull(gui);
        Assert.Equal(1, lost);
        Assert.False(combat[0].Playing);
        // One voice left and one came in, so the 3D count stays at capacity.
        Assert.Equal(voices.Capacity3D, voices.Playing3D);
    }

    [Fact]
    public void AFullGroupStopsItsNewestOwnedVoiceOrRefuses() {
        var voices = Voices(maxGui: 2);
        var first = voices.TryStart(SoundGroup.Gui, false, owned: true)!;
        var second = voices.TryStart(SoundGroup.Gui, false, owned: true)!;

        // With the cap at 2 and interrupt on, the third start stops the newest owned voice,
        // second, and keeps first.
        Assert.NotNull(voices.TryStart(SoundGroup.Gui, false, owned: true));
        Assert.True(first.Playing);
        Assert.False(second.Playing);

        var strict = Voices(maxGui: 1, interrupt: false);
        strict.TryStart(SoundGroup.Gui, false, owned: true);
        // With interrupt off, a full group refuses the start instead of stopping anything.
        Assert.Null(strict.TryStart(SoundGroup.Gui, false, owned: true));

        // A shielded newest voice is kept, and the group goes past its cap.
        var shielded = Voices(maxGui: 1);
        shielded.TryStart(SoundGroup.Gui, false, owned: true, shielded: true);
        Assert.NotNull(shielded.TryStart(SoundGroup.Gui, false, owned: true));
        Assert.Equal(2, shielded.Playing2D);
    }
}

public class MovieMenuListTests {
    // alwaysshow, strrefname, order
    static readonly TwoDATable Movies = new(["alwaysshow", "strrefname", "order"], ["intro", "end", "legal", "secret"],
        ["0", "10", "2", "0", "0", "1", "1", "0", "5", "0", "0", "0"]);
    /// <summary>
    /// Two files map to the end row: the asserts show one row under the stem "END" of the first
    /// listed file. readme.txt is not a movie, and unknown.bik has no table row, so neither gets a
    /// row or counts in the total.
    /// </summary>
    static readonly string[] Files = ["movies/intro.bik", "mods/END.bik", "movies/end.bik", "movies/readme.txt", "movies/unknown.bik", "movies/legal.bik", "movies/secret.bik"];

    /// <summary>
    /// Intro is flagged by its file path and end by its bare name. Legal shows through its
    /// alwaysshow column, and secret stays hidden.
    /// </summary>
    static MoviesShown Shown() {
        var shown = new MoviesShown(Movies);
        shown.Flag("movies/intro.bik");
        shown.Flag("end");
        return shown;
    }

    [Fact]
    public void ListsTheShownMoviesByOrderAfterTheCreditsRow() {
        // Only strref 10, intro's strrefname, gets a real label.
        var list = MovieMenuList.Build(GameKind.K1, Files, Movies, Shown(), strRef => strRef == 10 ? "Intro" : "?");

        Assert.Equal(new[] { MovieMenuRowKind.Credits, MovieMenuRowKind.Movie, MovieMenuRowKind.Movie, MovieMenuRowKind.Movie }, list.Rows.Select(r => r.Kind));
        // Order column values end 1, intro 2 and legal 5 give this sequence after the credits row.
        Assert.Equal(new[] { "END", "intro", "legal" }, list.Rows.Skip(1).Select(r => r.Movie));
        Assert.Equal("Intro", list.Rows[2].Label);
        // The header counts on both sides; the unflagged secret only in the total.
        Assert.Equal(4, list.Unlocked);
        Assert.Equal(5, list.Total);
    }

    [Fact]
    public void TheSecondGameHasNoCreditsRowAndCountsEveryTableRow() {
        // The second game has no credits row, so there are three movie rows and nothing is added
        // to either count.
        var list = MovieMenuList.Build(GameKind.TSL, Files, Movies, Shown(), _ => "");

        Assert.Equal(3, list.Rows.Count);
        Assert.Equal(3, list.Unlocked);
        // The total is the table's row count, here 4, hidden secret included.
        Assert.Equal(Movies.RowCount, list.Total);
        // Without a movies table no rows are built at all.
        Assert.Empty(MovieMenuList.Build(GameKind.TSL, Files, null, Shown(), _ => "").Rows);
    }
}
