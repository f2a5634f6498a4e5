/*
 * Builds throw-away install and mod folders in a temporary directory and checks how GameInstall
 * finds files in them. Mods given to WithMods are searched ahead of the install, with later mods
 * first. A filter passed to Open hides chosen files of the install itself. Touch creates empty
 * files along with any folders they need, and Dispose deletes the whole tree.
 */
using Pelbenia.Core.Game;
using Xunit;

namespace Pelbenia.Core.Tests.Game;

public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbenia-install-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Touch(params string[] parts)
    {
        string path = Path.Combine([_dir, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void ModsLayTheirCopiesOverTheInstallsFiles()
    {
        string installed = Touch("game", "Modules", "b.mod");
        Touch("game", "Modules", "a.rim");
        Touch("game", "Modules", "a_s.rim");
        Touch("game", "chitin.key");
        string early = Touch("mods", "early", "modules", "b.mod");
        string late = Touch("mods", "late", "modules", "b.mod");
        Touch("mods", "late", "modules", "c.mod");

        // The modules folder stands for its game folder.
        GameInstall install = GameInstall.Open(Path.Combine(_dir, "game", "Modules"), GameKind.K1)
            .WithMods([Path.Combine(_dir, "mods", "early"), Path.Combine(_dir, "mods", "late")]);

        // ResolveStacked lists every copy, the last mod first and the install last. Resolve
        // returns only the top copy and matches names regardless of case. ResolveInstalled skips
        // the mods.
        Assert.Equal([late, early, installed], install.ResolveStacked("modules/b.mod"));
        Assert.Equal(late, install.Resolve("modules/B.mod"));
        Assert.Equal(installed, install.ResolveInstalled("modules/b.mod"));
        // Module names come from both the install and the mods: a from its two .rim files, and c
        // from the late mod only.
        Assert.Equal(["a", "b", "c"], install.ListModules());
    }

    [Fact]
    public void TheFilterHidesTheInstallsOwnFiles()
    {
        string movie = Touch("game", "movies", "intro.bik");
        Touch("game", "chitin.key");

        GameInstall install = GameInstall.Open(Path.Combine(_dir, "game"), GameKind.K1, path => path != movie);

        // The filtered file is not found, but its folder still resolves.
        Assert.Null(install.Resolve("movies/intro.bik"));
        Assert.NotNull(install.Resolve("movies"));
    }
}
