/*
 * Binds the movie script functions to a world. PlayMovie and PlayMovieQueue forward to the world,
 * QueueMovie adds to its movie queue and reads its second argument as a flag, and IsMoviePlaying
 * returns 1 or 0.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Engine functions that play and queue movies; <c>IsMoviePlaying</c> reports whether one is running.
/// </summary>
public static class MovieFunctions
{
    /// <summary>
    /// Returns the registry so registrations can be chained.
    /// </summary>
    public static EngineFunctionRegistry RegisterMovies(this EngineFunctionRegistry r, GameWorld w)
    {
        r.Register("PlayMovie", (EngineCall c) =>
        {
            w.PlayMovie(c.GetString(0));
            return EngineResult.Void;
        });
        r.Register("QueueMovie", (EngineCall c) =>
        {
            w.Movies.Queue(c.GetString(0), c.GetInt(1) != 0);
            return EngineResult.Void;
        });
        r.Register("PlayMovieQueue", (EngineCall _) =>
        {
            w.PlayMovieQueue();
            return EngineResult.Void;
        });
        r.Register("IsMoviePlaying", (EngineCall _) => EngineResult.Of(w.Movies.IsPlaying ? 1 : 0));
        return r;
    }
}
