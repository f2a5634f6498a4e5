/*
 * Checks ReleaseManifest, a text listing of an install's data files with their SHA-256 hashes.
 * Also checks InstallFiles.Classify, which sorts install paths into data, executables, ini, saves
 * and others. A manifest is built from a temporary folder, written to a stream, read back and
 * compared. Malformed text is refused with InvalidDataException.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Xunit;

namespace Pelbenia.Core.Tests.Install;

public class ReleaseManifestTests {
    private static string Folder(params (string Path, string Text)[] files) {
        // Creates a fresh temporary folder and writes each file into it, making any folders its
        // path needs.
        var root = Directory.CreateTempSubdirectory().FullName;
        foreach (var (path, text) in files) {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        return root;
    }

    [Fact]
    public void ManifestOfAFolderHoldsItsDataFilesAndReadsBack() {
        var root = Folder(("chitin.key", "key"), ("Override/a.2da", "2da"), ("swkotor.exe", "exe"),
            ("saves/000001/savenfo.res", "save"), ("modules/backup/x.mod", "junk"), ("swkotor.ini", "ini"));

        var manifest = ReleaseManifest.FromFolder(root, GameKind.K1, "test-1.0", "Test 1.0", InstallSource.Steam);
        using var bytes = new MemoryStream();
        manifest.Write(bytes);
        // The stream must be rewound before reading, because Write leaves the position at the end.
        bytes.Position = 0;
        var read = ReleaseManifest.Read(bytes);

        // Only the two data files are listed. The executable, the save, the module under backup
        // and the ini are left out.
        Assert.Equal(["chitin.key", "Override/a.2da"], read.Files.Select(f => f.Path));
        // Find ignores case and treats a backslash as a forward slash.
        Assert.Equal(manifest.Files[1].Sha256Hex, read.Find("override\\A.2DA")!.Sha256Hex);
        Assert.Equal((GameKind.K1, "test-1.0", InstallSource.Steam), (read.Game, read.Id, read.Source));
    }

    /// <summary>
    /// Classification goes by where a file sits. An exe under override is still Exe. The game's own
    /// ini is Ini, but any other ini is Other. Anything under cloudsaves is a Save.
    /// </summary>
    [Theory]
    [InlineData("override/patch.exe", InstallFileClass.Exe)]
    [InlineData("chitin.key", InstallFileClass.Data)]
    [InlineData("swkotor2.ini", InstallFileClass.Ini)]
    [InlineData("other.ini", InstallFileClass.Other)]
    [InlineData("override/install.log", InstallFileClass.Other)]
    [InlineData("cloudsaves/1/a.sav", InstallFileClass.Save)]
    public void FilesAreClassedByWhereTheySit(string path, InstallFileClass expected) {
        Assert.Equal(expected, InstallFiles.Classify(path));
    }

    /// <summary>
    /// Each is refused: a wrong header line, an unknown game K3, and a file line whose hash is not
    /// hex.
    /// </summary>
    [Theory]
    [InlineData("Pelbenia release manifest 1\n")]
    [InlineData("pelbenia-release-manifest 1\ngame K3\nid a\nname a\nsource Steam\n\n")]
    [InlineData("pelbenia-release-manifest 1\ngame K1\nid a\nname a\nsource Steam\n\nfile\t12\tnothex\n")]
    public void MalformedManifestsAreRefused(string text) {
        Assert.Throws<InvalidDataException>(() => ReleaseManifest.Parse(new StringReader(text)));
    }
}
