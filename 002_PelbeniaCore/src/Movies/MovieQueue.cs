using System.IO;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;

namespace Pelbenia.Core.Movies;

/// One requested movie. Owned by whoever requested it; completing fires done
/// exactly once.
public sealed class MovieRequest
{
    private Action? _done;

    public MovieRequest(IReadOnlyList<Movie> movies, MoviePlayMode mode,
                        bool evilEnding, Action? done)
    {
        _done = done;
        Movies = movies;
        Mode = mode;
        EvilEnding = evilEnding;
    }

    public IReadOnlyList<Movie> Movies { get; }
    public MoviePlayMode Mode { get; }
    public bool EvilEnding { get; }
    public bool IsComplete { get; private set; }

    /// <summary>
    /// Seconds before skip taps are accepted.
    /// </summary>
    public double ClickGuardSeconds { get; init; }

    public void Complete()
    {
        // Repeat calls return here, so done runs at most once however many times playback or a
        // fallback finishes the request.
        if (IsComplete) return;
        IsComplete = true;
        // The callback is detached before it runs, so a Complete re-entered from inside done sees
        // IsComplete and the callback is not run twice.
        var done = _done;
        _done = null;
        done?.Invoke();
    }
}

/// The cinematics controller: resolves names against the install, filters by
/// options, counts entries shown, keeps the queue and static lists, and hands
/// play requests to whichever player is wired.
///
/// A session holds it, and tests can drive it without a player attached.
public sealed class MovieQueue
{
    /// The still shown during the startup roll.
    public const string TslStartupStill = "legal";
    /// The still's fade constants: it fades in over a quarter second, holds,
    /// fades out over a quarter second from t = 2.25 and is gone at 2.5.
    public const double TslStillFadeSeconds = 0.25;
    public const double TslStillHoldSeconds = 2.0;
    public const double TslStillLength = 2.5;

    /// The K1 launch cutscene.
    public static readonly IReadOnlyList<string> StartupMovies = [ "leclogo", "biologo", "legal" ];

    /// TSL's launch cutscene.
    public static readonly IReadOnlyList<string> TslStartupMovies = [ "leclogo", "obsidianent" ];

    /// TSL plays a different startup roll than K1.
    public static IReadOnlyList<string> StartupMoviesFor(GameKind game) =>
        game == GameKind.TSL ? TslStartupMovies : StartupMovies;

    /// The startup still's opacity at a time since it started.
    public static float TslStillAlpha(double seconds)
    {
        // Outside the still's lifetime it is fully transparent; with the constants, alpha is 0 at
        // t = 0 and again from t = 2.5.
        if (seconds <= 0.0 || seconds >= TslStillLength) return 0f;
        // Fade-in ramp: at t = 0.125 alpha is 0.125 / 0.25 = 0.5.
        if (seconds < TslStillFadeSeconds) return (float)(seconds / TslStillFadeSeconds);
        // Fully opaque from 0.25 through 2.25, the start of the fade-out.
        if (seconds <= TslStillLength - TslStillFadeSeconds) return 1f;
        // Fade-out ramp: at t = 2.4 alpha is (2.5 - 2.4) / 0.25 = 0.4.
        return (float)((TslStillLength - seconds) / TslStillFadeSeconds);
    }

    public MovieQueue(Func<string, string?> find, MovieOptions? options = null,
                      MoviesShown? shown = null)
    {
        _find = find;
        // Without options, movies are on at full volume.
        Options = options ?? new MovieOptions(Disabled: false, Volume: 100);
        Shown = shown ?? new MoviesShown(null);
    }

    /// No video support: nothing resolves.
    public static MovieQueue None() => new(_ => null);

    /// The movie queue against one install.
    public static MovieQueue ForInstall(GameData data)
    {
        var install = data.Install;
        var options = data.Options;
        TwoDATable? table = null;
        // Only a missing or unreadable table is tolerated; any other exception still propagates
        // out of ForInstall.
        try { table = data.Get2DA("movies"); }
        catch (Exception e) when (e is FileNotFoundException
                                   or InvalidDataException
                                   or KeyNotFoundException)
        {
            // No movies.2da: no rows means nothing counts shown.
        }

        var shown = MoviesShown.Load(options, table);
        // Every newly flagged movie writes the shown set into the options and saves them, so
        // progress is persisted the moment a movie resolves.
        shown.Flagged += () =>
        {
            shown.WriteTo(options);
            options.SaveOptions();
        };
        return new MovieQueue(name => FindMovie(install, name), MovieOptions.Load(options), shown);
    }

    /// Bik lookup under the movies folder.
    public static string? FindMovie(GameInstall install, string name)
    {
        // Empty names and path-shaped names resolve to nothing.
        if (name.Length == 0 || name.IndexOfAny(['/', '\\']) >= 0) return null;
        // The name is used as a file stem, so "leclogo" is looked up as movies/leclogo.bik.
        return install.Resolve($"movies/{name}.bik");
    }

    public MovieOptions Options { get; set; }
    public MoviesShown Shown { get; }

    /// Whole-screen cutscene activity the per-frame movie-mode check reads.
    public bool IsPlaying { get; set; }

    /// Entered when a non-skippable movie starts and left at scene end, so
    /// dialogs and the HUD know not to draw over the movie. Leaving it fires
    /// the exit notification.
    public bool MovieMode { get; private set; }
    public event Action? MovieModeEnded;

    public void BeginMovieMode() => MovieMode = true;

    public void EndMovieMode()
    {
        // Ending movie mode when it is not active does nothing, so MovieModeEnded fires only on a
        // real exit.
        if (!MovieMode) return;
        MovieMode = false;
        MovieModeEnded?.Invoke();
    }

    /// Play requests go here. The shell subscribes before the first movie is
    /// queued; tests subscribe to capture.
    /// A request going nowhere would leave whoever asked waiting forever in a
    /// headless test; Play completes it instead.
    public event Action<MovieRequest>? PlayRequested;

    /// Name to bik path, or null. Names holding a colon resolve to themselves
    /// when the file exists.
    public string? Resolve(string name)
    {
        // With movies disabled, every entry point resolves nothing and so plays nothing.
        if (Options.Disabled || name.Length == 0) return null;
        // A name with a colon is taken as a full path and checked on disk directly; it bypasses
        // the lookup and is never flagged as shown.
        if (name.Contains(':'))
            return File.Exists(name) ? name : null;

        var path = _find(name);
        if (path is null) return null;

        // Only a successful lookup counts the movie as shown.
        Shown.Flag(name);
        return path;
    }

    /// The static list of resolved movies.
    public IReadOnlyList<Movie> List => _list;

    public void AddToList(string name)
    {
        var path = Resolve(name);
        // Paths compare case-insensitively, so two names resolving to the same file add one entry.
        if (path is not null && !_list.Exists(m => SamePath(m.Path, path)))
            _list.Add(new Movie(name, path));
    }

    /// Hands back the built-up list and clears it.
    public IReadOnlyList<Movie> TakeList()
    {
        var list = _list.ToList();
        _list.Clear();
        return list;
    }

    /// The playback entry points' input. Parallel name, path, and skippable
    /// lists, with one flag per queued movie so the three stay aligned on
    /// resolution failures and duplicates.
    public void Queue(string name, bool skippable)
    {
        var path = Resolve(name);
        // A duplicate or unresolved name appends nothing to any of the three lists, keeping them
        // the same length.
        if (path is not null && !_queuePaths.Exists(p => SamePath(p, path)))
        {
            _queueFlags.Add(skippable);
            _queueNames.Add(name);
            _queuePaths.Add(path);
        }
    }

    public IReadOnlyList<Movie> TakeQueue()
    {
        var movies = _queueNames
            .Select((name, i) => new Movie(name, _queuePaths[i], i >= _queueFlags.Count || _queueFlags[i]))
            .ToList();
        _queueNames.Clear();
        _queuePaths.Clear();
        _queueFlags.Clear();
        return movies;
    }

    public MovieRequest Play(IReadOnlyList<Movie> movies, MoviePlayMode mode,
                             Action? done = null, bool evilEnding = false,
                             double clickGuardSeconds = 0.0)
    {
        var request = new MovieRequest(movies, mode, evilEnding, done)
        {
            ClickGuardSeconds = clickGuardSeconds,
        };
        // With nothing to play or no player subscribed, the request completes at once so the
        // caller's done still runs.
        if (movies.Count == 0 || PlayRequested is null)
            request.Complete();
        else
            PlayRequested(request);
        return request;
    }

    // --- The playback entry points -----------------------------------------

    /// The studio rolls, then done. Always a blocking segment so dialogs
    /// cannot start underneath it. `game` selects the roll: TSL plays
    /// `TslStartupMovies`.
    public MovieRequest PlayStartup(Action? done = null, GameKind game = GameKind.K1)
    {
        // Each startup name that fails to resolve is dropped; if none resolve, Play completes
        // immediately.
        foreach (var name in StartupMoviesFor(game))
            Queue(name, skippable: true);
        // The queue is drained here, so anything queued earlier plays as part of this roll.
        return Play(TakeQueue(), MoviePlayMode.Blocking, done);
    }

    /// The menu's play button: one movie, one blocking segment.
    public MovieRequest? PlayChosen(string name, Action? done = null,
                                    double clickGuardSeconds = 0.0)
    {
        var path = Resolve(name);
        // Null means the name did not resolve and no request was made, so done is not called.
        return path is null
            ? null
            : Play([new Movie(name, path)], MoviePlayMode.Blocking, done,
                clickGuardSeconds: clickGuardSeconds);
    }

    /// Queue the names, then play them blocking. Skips names the install has
    /// none of.
    public MovieRequest? PlayNamed(IEnumerable<string> names, Action? done = null)
    {
        // Names already queued before this call play in the same request.
        foreach (var name in names) Queue(name, skippable: true);
        return Play(TakeQueue(), MoviePlayMode.Blocking, done);
    }

    /// The evil ending's movie and stream names.
    public const string EvilEndingMovie = "55";
    public const string EvilEndingStream = "evil_ending";

    private static bool SamePath(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private readonly Func<string, string?> _find;
    private readonly List<Movie> _list = [];
    private readonly List<string> _queueNames = [];
    private readonly List<string> _queuePaths = [];
    private readonly List<bool> _queueFlags = [];
}
