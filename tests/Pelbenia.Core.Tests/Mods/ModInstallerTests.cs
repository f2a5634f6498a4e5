/*
 * Checks that preparing an install from a zip path that does not exist fails with a
 * ModInstallException whose text names the file.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

public sealed class ModInstallerTests : IDisposable {
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelbenia-install-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void AnArchiveThatCannotBeOpened_IsRefusedAsAnInstallError() {
        var mods = Directory.CreateDirectory(Path.Combine(_root, "mods")).FullName;
        var catalog = ModCatalog.Load(null, mods, GameKind.K1);

        // The catalog and mods folder are empty and valid, so the missing archive alone causes the
        // failure.
        var error = Assert.Throws<ModInstallException>(
            () => ModInstaller.Prepare(Path.Combine(_root, "gone.zip"), catalog, mods, GameKind.K1));

        Assert.Contains("gone.zip", error.Text);
    }
}
