namespace Pelbenia.Core.Movies;

/// <summary>
/// The requested movies, played in index order.
/// </summary>
public sealed class MoviePlaylist
{
    public MoviePlaylist(MovieRequest request) =>
        Request = request;

    public MovieRequest Request { get; }

    /// <summary>The position of the current movie in the request.</summary>
    public int Index { get; private set; }

    /// <summary>
    /// Null once Index reaches the movie count, which is how Finished is detected.
    /// </summary>
    public Movie? Current =>
        Index < Request.Movies.Count ? Request.Movies[Index] : null;

    public bool Finished => Current is null;

    /// <summary>
    /// Never moves past the end, so Index stays at most the movie count.
    /// </summary>
    public void Next()
    {
        if (!Finished)
            Index++;
    }

    /// <summary>Skips the current movie if skippable.</summary>
    public bool SkipCurrent()
    {
        Movie? current = Current;
        if (current is null || !current.Skippable)
            return false;
        Index++;
        return true;
    }

    /// <summary>Skips the rest of the list if the current movie is skippable.</summary>
    public bool SkipAll()
    {
        Movie? current = Current;
        if (current is null || !current.Skippable)
            return false;
        Index = Request.Movies.Count;
        return true;
    }
}
