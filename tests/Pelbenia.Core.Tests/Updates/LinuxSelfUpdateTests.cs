/*
 * Tests the Linux self-update. Stage unpacks a gzipped tar release into a staging folder beside
 * the install, HelperScript writes the shell script that waits for the running process, and
 * CheckInstall says why an install cannot be swapped. Archive builds releases in temporary
 * folders; a null text makes a directory entry, and every entry gets user read, write and execute.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Pelbenia.Core.Updates;
using Xunit;

namespace Pelbenia.Core.Tests.Updates;

public class LinuxSelfUpdateTests {
    /// <summary>
    /// An install folder holding an old program file, so tests can check that staging leaves it
    /// untouched.
    /// </summary>
    private static string Install() {
        var install = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Pelbenia");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "Pelbenia.x86_64"), "old");
        return install;
    }

    private static string Archive(params (string Name, string? Text)[] entries) {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "release.tar.gz");
        using (var file = File.Create(path))
        using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
        using (var tar = new TarWriter(gzip, TarEntryFormat.Pax)) {
            foreach (var (name, text) in entries) {
                var entry = new PaxTarEntry(text is null ? TarEntryType.Directory : TarEntryType.RegularFile, name) {
                    Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
                };
                if (text is not null) entry.DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text));
                tar.WriteEntry(entry);
            }
        }
        return path;
    }

    [Fact]
    public void StagesTheReleaseBesideTheInstallAndSkipsWhatIsOutsideIt() {
        var install = Install();
        // Besides the program and a data file, the archive holds a path climbing above the root, a
        // folder other than Pelbenia, and a Pelbenia path that climbs back out.
        var archive = Archive(("Pelbenia/", null), ("Pelbenia/Pelbenia.x86_64", "new"), ("Pelbenia/data/a.pck", "pack"),
            ("../escape.txt", "no"), ("Other/x.txt", "no"), ("Pelbenia/../up.txt", "no"));

        var staged = LinuxSelfUpdate.Stage(archive, install);

        Assert.Equal(LinuxSelfUpdate.StagingFolder(install), staged);
        Assert.Equal("new", File.ReadAllText(Path.Combine(staged, "Pelbenia.x86_64")));
        Assert.Equal("pack", File.ReadAllText(Path.Combine(staged, "data", "a.pck")));
        // Only the two files under Pelbenia are staged; the three stray entries are skipped.
        Assert.Equal(2, Directory.GetFiles(staged, "*", SearchOption.AllDirectories).Length);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(install)!, "escape.txt")));
        // The install itself still holds the old program.
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Pelbenia.x86_64")));
        // The execute bit from the tar entry survives extraction; the check runs only off Windows.
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(Path.Combine(staged, "Pelbenia.x86_64")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void PackageWithoutTheProgramLeavesNoStagingFolder() {
        var install = Install();

        // An archive without Pelbenia.x86_64 throws and leaves no staging folder behind.
        Assert.Throws<InvalidDataException>(() => LinuxSelfUpdate.Stage(Archive(("Pelbenia/readme.txt", "hi")), install));
        Assert.False(Directory.Exists(LinuxSelfUpdate.StagingFolder(install)));
    }

    [Fact]
    public void HelperScriptQuotesPathsAndWaitsForTheProcess() {
        var script = LinuxSelfUpdate.HelperScript("/opt/it's here/Pelbenia", 42, "/tmp/a.tar.gz", "/tmp/update.log", "1.2.0");

        Assert.StartsWith("#!/bin/sh\n", script);
        // The single quote inside the path is closed, escaped and reopened, so the shell reads it
        // literally.
        Assert.Contains("app='/opt/it'\\''s here/Pelbenia'\n", script);
        Assert.Contains("pid=42\n", script);
        // The wait loop gives up after ExitWaitTenths checks.
        Assert.Contains($"-ge {LinuxSelfUpdate.ExitWaitTenths} ]", script);
    }

    [Fact]
    public void RelativeOrProgramlessInstallCannotBeSwapped() {
        // A relative path is refused, a full path without the program gets a reason, and a sound
        // install gives null.
        Assert.Equal("the install folder isn't a full path", LinuxSelfUpdate.CheckInstall("Pelbenia"));
        Assert.StartsWith("there is no Pelbenia.x86_64", LinuxSelfUpdate.CheckInstall(Directory.CreateTempSubdirectory().FullName));
        Assert.Null(LinuxSelfUpdate.CheckInstall(Install()));
    }
}
