/*
 * Checks GameLaunch.Arguments, which turns the launcher's own engine arguments and options into
 * the game's command line. Also checks GameLaunch.LogFile, which names the game's log. Engine
 * arguments come first, minus the ones the launcher keeps for itself, then the game's log, then --
 * followed by the game's options.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Xunit;

namespace Pelbenia.Core.Tests.Install;

/// <summary>The command line the launcher's Play starts the game with (Main.PlayFromLauncher).</summary>
public class LaunchArgumentsTests
{
    /// <summary>
    /// Fixes everything except the engine arguments, options and user folder: TSL at /games/tsl,
    /// in-place r2, link /tmp/link and log /logs/run-game.log.
    /// </summary>
    private static List<string> Arguments(IEnumerable<string> engine, Dictionary<string, string> options, string? userDirectory = null)
        => GameLaunch.Arguments(engine, options, GameKind.TSL, "/games/tsl", "r2", null, 0, "/tmp/link", "/logs/run-game.log", userDirectory);

    [Fact]
    public void Play_StartsTheGame_WithItsOwnLog_ThePathAndTheLink()
    {
        var arguments = Arguments(["--rendering-driver", "vulkan"], new());

        // The game's log goes after the engine arguments and before --, and everything after -- is
        // for the game.
        Assert.Equal(["--rendering-driver", "vulkan", "--log-file", "/logs/run-game.log", "--",
            "--game-path=/games/tsl", "--game=TSL", "--inplace=r2", "--from-launcher=/tmp/link"], arguments);
    }

    [Fact]
    public void TheLaunchersLogAndAudioDriver_AreNotPassedOn()
    {
        var arguments = Arguments(["--log-file", "/logs/run.log", "--audio-driver", "Dummy", "--audio-driver=Dummy", "--verbose"], new());

        // The launcher's --log-file with its value and both forms of --audio-driver are dropped.
        // --verbose stays, and the game's own --log-file follows it.
        Assert.Equal(["--verbose", "--log-file"], arguments.Take(2));
        Assert.DoesNotContain("/logs/run.log", arguments);
        Assert.DoesNotContain("Dummy", arguments);
    }

    [Fact]
    public void LauncherOnlyOptions_StayBehind_AndTheGamesProbeAndControl_BecomeItsOwn()
    {
        var arguments = Arguments([], new()
        {
            ["launcher"] = "", ["probe"] = "launcher.probe", ["skipintro"] = "", ["gameprobe"] = "game.probe", ["gamecontrol"] = "",
        }, "/users/me");

        // skipintro passes through, and gameprobe and gamecontrol become the game's --probe and
        // --control. The launcher option and the launcher's probe stay behind.
        Assert.Contains("--skipintro", arguments);
        Assert.Contains("--probe=game.probe", arguments);
        Assert.Contains("--control", arguments);
        Assert.Contains("--userdir=/users/me", arguments);
        Assert.DoesNotContain("--launcher", arguments);
        Assert.DoesNotContain("--probe=launcher.probe", arguments);
        Assert.DoesNotContain(arguments, a => a.StartsWith("--gameprobe", StringComparison.Ordinal));
    }

    /// <summary>
    /// A log given as a separate value gets a -game sibling in the same folder. The joined
    /// --log-file= form and no log at all both give the default. Backslashes are turned into
    /// forward slashes so the expected paths hold on Windows too.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--log-file", "/logs/run.log" }, "/logs/run-game.log")]
    [InlineData(new[] { "--log-file=/logs/run.log" }, "/default-game.log")]
    [InlineData(new string[0], "/default-game.log")]
    public void TheGamesLog_SitsBesideAnExplicitLog_ElseIsTheDefault(string[] engine, string expected)
        => Assert.Equal(expected, GameLaunch.LogFile(engine, "/default-game.log").Replace('\\', '/'));
}
