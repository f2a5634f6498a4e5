using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Movies;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The main menu's Movies screen: a Credits row plus the Story/Extra movies
/// from the save's movie state, as built by <see cref="MovieMenuList"/>.
/// A row with a movie plays it to its end and returns to the list; a row
/// without one does nothing — see <see cref="Choose"/>.
/// </summary>
public sealed class MainMenuMovies
{
    private readonly GameData data;

    private readonly GuiResources gui;

    private readonly MovieQueue movies;

    private readonly Node owner;

    private readonly ICreditsMusic music;

    /// <summary>The credits screen opened from the `Credits` row. Reused
    /// between openings; null until the row is first chosen, and recreated
    /// if it was freed on close.</summary>
    private CreditsScreen _credits;

    /// <summary>The rows <see cref="List"/> last built, kept so
    /// <see cref="Describe"/> can report them.</summary>
    private MovieMenuList _last;

    /// <summary>The movie this screen is playing. Null before any row
    /// is chosen.</summary>
    private MovieRequest _playing;

    public MainMenuMovies(GameData data, GuiResources gui, MovieQueue movies, Node owner, ICreditsMusic music)
    {
        this.data = data;
        this.gui = gui;
        this.movies = movies;
        this.owner = owner;
        this.music = music;
    }

    /// <summary>
    /// The screen's rows, recomputed from the game data and the movie
    /// queue as at the call, and kept as the last list built.
    /// </summary>
    public MovieMenuList List()
    {
        return _last = MovieMenuList.For(data, movies);
    }

    /// <summary>Whether a movie or the credits are covering the list.
    /// The screen's rows respond only when nothing does.</summary>
    public bool Covered
    {
        get
        {
            var m = _playing;
            // A finished or never-started movie no longer covers the list, so only the credits
            // decide; a movie still running always covers it.
            return m is null || m.IsComplete ? _credits?.Covers == true : true;
        }
    }

    /// <summary>The credits screen opened from the Credits row; null until
    /// the row is first chosen.</summary>
    public CreditsScreen Credits => _credits;

    /// <summary>
    /// The given row's input: nothing while the list is covered; the
    /// Credits row opens the credits screen over this one; a movie's row
    /// plays it to its end as a *chosen* movie; a row without a movie does
    /// nothing. When the movie ends, or the credits are closed, the screen
    /// is back for another row.
    /// </summary>
    public void Choose(MovieMenuRow row)
    {
        // Rows are ignored while a movie or the credits cover the screen, so a choice can never
        // start a second movie over the first.
        if (Covered) return;

        if (row.Kind == MovieMenuRowKind.Credits)
        {
            OpenCredits();
            return;
        }

        var name = row.Movie;
        if (name is null) return;

        // The previous request is replaced even when this one returns null, which uncovers the
        // list at once.
        _playing = movies.PlayChosen(name, () => ConsoleLog.Print("movies screen: " + name + " done"), SystemDoubleClick.Seconds);
        if (_playing is null)
            ConsoleLog.Print($"movies screen: {name} not played ({(movies.Options.Disabled ? "Disable Movies" : "no file")})");
        else
            ConsoleLog.Print("movies screen: playing " + name);
    }

    private void OpenCredits()
    {
        // IsInstanceValid catches a credits screen that was freed after closing; reusing that
        // reference would touch a disposed Godot object, so a fresh one is built.
        if (_credits is null || !GodotObject.IsInstanceValid(_credits))
        {
            _credits = new CreditsScreen { Name = "MoviesCredits" };
            // The screen is added to the tree before Initialize, so its setup runs with the node
            // already parented under the owner.
            owner.AddChild(_credits);
            _credits.Initialize(null, gui, music);
            _credits.Closed += () => ConsoleLog.Print("movies screen: credits closed");
        }

        // Every choice of the Credits row reopens the same screen when it is still alive, rather
        // than stacking a new one.
        _credits.Open(new CreditsRequest(false, "credits", false));
    }

    /// <summary>
    /// A debug description of the screen: the last built rows, the
    /// selected index, and whether the list is covered or movies are
    /// disabled.
    /// </summary>
    public string Describe(int selected)
    {
        var list = _last;

        // Before the first List call there are no rows to report.
        if (list is null) return "closed";

        var text = new StringBuilder();
        text.Append($"rows={list.Rows.Count} unlocked={list.Unlocked}/{list.Total} selected={selected}")
            .Append($" covered={(Covered ? 1 : 0)} disabled={(movies.Options.Disabled ? 1 : 0)}");

        for (var i = 0; i < list.Rows.Count; i++)
        {
            var row = list.Rows[i];
            text.Append('\n').Append("row.").Append(i).Append("=\"").Append(row.Label).Append('"')
                .Append(row.Kind == MovieMenuRowKind.Credits ? " credits" : $" movie={row.Movie} order={row.Order}");
        }

        return text.ToString();
    }
}
