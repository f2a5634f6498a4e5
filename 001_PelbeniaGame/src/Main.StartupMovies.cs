namespace Pelbenia.Game;

public partial class Main
{
    // the startup movies, on a plain launch or with --startup
    private bool PlayStartupMovies(Action then)
    {
        if (!IsPlainLaunch && !_args.ContainsKey("startup"))
        {
            return false;
        }
        var game = _install.Game;
        _movies.PlayStartup(then, game);
        return true;
    }
}
