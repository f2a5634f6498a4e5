using Pelbenia.Core.Game;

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
        // TSL's legal still comes before its own logos.
        if (game == GameKind.TSL) ShowStartupStill(() => _movies.PlayStartup(then, game));
        else _movies.PlayStartup(then, game);
        return true;
    }
}
