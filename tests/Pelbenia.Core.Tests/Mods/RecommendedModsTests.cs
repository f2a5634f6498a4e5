/*
 * Tests the recommended mods list, using the K1 community patch. It covers the patch's status row
 * as installed versions and settings change, the part-by-part version comparison, and the
 * download-and-install path. Installed writes a mod folder with the patch's id and a chosen
 * version, optionally with a source record, and reloads the catalog. The download test calls the
 * non-public download method through reflection, over a handler that returns a prepared zip and
 * records the user agent.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Recommended;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

public sealed class RecommendedModsTests : IDisposable {
    private readonly string _root = Directory.CreateTempSubdirectory("pelbenia-recommended-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Mods => Path.Combine(_root, "mods");

    private static readonly RecommendedMod Patch = RecommendedMods.K1CommunityPatch;

    /// <summary>
    /// Always writes into the same cp folder, so each call overwrites the previous manifest before
    /// reloading.
    /// </summary>
    private ModCatalog Installed(string version, bool record = false) {
        string folder = Directory.CreateDirectory(Path.Combine(Mods, "cp")).FullName;
        File.WriteAllText(Path.Combine(folder, "mod.jsonc"),
            $$"""{ "format": 1, "id": "{{Patch.Id}}", "game": ["K1"], "version": "{{version}}", "title": "CP", "description": "A test mod.", "default": false }""");
        // With a source record present, the row reports the build as unrecognised.
        if (record) File.WriteAllText(Path.Combine(folder, RecommendedMods.SourceRecordName), """{ "treeHash": "sha256:00" }""");
        return ModCatalog.Load(null, Mods, GameKind.K1);
    }

    [Fact]
    public void ARecommendedModIsOfferedUntilInstalled_ThenSwitchedOrUpdated() {
        string game = Path.Combine(_root, "no-game");
        var on = new ModSettings { LoadOrder = [Patch.Id] };

        // With no game folder and nothing installed, the patch is offered as not installed, even
        // though the settings list it.
        Assert.Equal(RecommendedModStatus.NotInstalled, RecommendedMods.Row(Patch, game, on, ModCatalog.Load(null, Mods, GameKind.K1)).Status);
        // An installed 1.10.0 counts as outdated, while 1.10.1 below does not.
        Assert.Equal(RecommendedModStatus.UpdateAvailable, RecommendedMods.Status(Patch, game, on, Installed("1.10.0")));
        var row = RecommendedMods.Row(Patch, game, on, Installed("1.10.1", record: true));
        Assert.Equal((RecommendedModStatus.InstalledOn, true, true, true), (row.Status, row.On, row.UnrecognisedBuild, row.ShowsToggle));
        // Empty settings do not list the patch, so an installed copy is off.
        Assert.Equal(RecommendedModStatus.InstalledOff, RecommendedMods.Status(Patch, game, new ModSettings(), Installed("1.10.1")));
    }

    [Fact]
    public void VersionsCompareAsNumbersPartByPart() {
        Assert.False(RecommendedMods.IsOlder("1.10.0", "1.3.6"));
        Assert.False(RecommendedMods.IsOlder("1.8", "1.8.0.0"));
        Assert.True(RecommendedMods.IsOlder("1.10", "1.10.1"));
        // v1.2-rc1 is not treated as older than 1.2. A version with no digits is older than 1.0,
        // but not older than another version with no digits.
        Assert.False(RecommendedMods.IsOlder("v1.2-rc1", "1.2"));
        Assert.True(RecommendedMods.IsOlder("beta", "1.0"));
        Assert.False(RecommendedMods.IsOlder("beta", "gamma"));
    }

    /// <summary>
    /// Answers every request with 200 and the zip bytes, and records the User-Agent header it was
    /// sent.
    /// </summary>
    private sealed class Archive(byte[] zip) : HttpMessageHandler {
        public string? Agent { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) {
            Agent = request.Headers.UserAgent.ToString();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) });
        }
    }

    /// <summary>The download as the launcher runs it, over <paramref name="handler"/> instead of the network.</summary>
    private static Task<RecommendedModResult> Download(RecommendedMod mod, GameInstall install, string mods, HttpMessageHandler handler) =>
        (Task<RecommendedModResult>)typeof(RecommendedModDownloader)
            .GetMethod(nameof(RecommendedModDownloader.DownloadAndInstallAsync), BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [mod, install, mods, null, CancellationToken.None, new HttpClient(handler)])!;

    [Fact]
    public async Task ADownloadInstallsOnlyWhenItsPatchFolderMatchesThePinnedHash() {
        const string changes = "[Settings]\nWindowCaption=Test Patch v1.0\nLookupGameNumber=1\n";
        var stream = new MemoryStream();
        // The zip holds one file, tslpatchdata/changes.ini, under a top-level folder, with the
        // same content as the folder hashed for the pin.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true)) {
            using var entry = new StreamWriter(zip.CreateEntry("repo-abc/tslpatchdata/changes.ini").Open());
            entry.Write(changes);
        }
        string patchData = Directory.CreateDirectory(Path.Combine(_root, "expected", "tslpatchdata")).FullName;
        File.WriteAllText(Path.Combine(patchData, "changes.ini"), changes);
        string game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        File.WriteAllText(Path.Combine(game, "chitin.key"), "");
        var install = GameInstall.Open(game, GameKind.K1);
        // The pinned tree hash is computed from a tslpatchdata folder holding the same
        // changes.ini, so an unchanged download matches it.
        var pinned = new RecommendedMod("test-patch", GameKind.K1, "Test Patch", "1.0", "o/r", "abc", "https://example.invalid/a.zip",
            RecommendedMods.TreeHashOf(patchData), "");
        var archive = new Archive(stream.ToArray());

        // With a different pinned hash, the install fails with the hash mismatch text, and the
        // mods folder is never created.
        var wrong = await Download(pinned with { TreeHash = "sha256:00" }, install, Mods, archive);
        Assert.Equal((false, Pelbenia.Core.Localization.Strings.T("launcher.recommended.hash_mismatch", pinned.Title)), (wrong.Ok, wrong.Message));
        Assert.False(Directory.Exists(Mods));

        var right = await Download(pinned, install, Mods, archive);
        Assert.True(right.Ok, right.Message);
        Assert.Equal(right.ModId, ModCatalog.Load(null, Mods, GameKind.K1).Entries.Single().Id);
        Assert.Equal(RecommendedModDownloader.UserAgent, archive.Agent);
        // After a successful install, the .installing staging folder has no subfolders left.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_root, ".installing")));
    }
}
