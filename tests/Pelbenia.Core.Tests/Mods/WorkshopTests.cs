/*
 * Tests the Steam Workshop side of mod handling against a fake Steam folder built in a temporary
 * directory. Library writes an acf manifest, a per-user subscriptions file, item folders and a
 * download folder. WorkshopLibrary, WorkshopMods and WorkshopOverlaps then read those files back.
 * Title lookups go through a fake HTTP handler rather than the network, and the account test reads
 * from a fake registry.
 */
using System.Net;
using System.Text.RegularExpressions;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

public sealed class WorkshopTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _steam = Directory.CreateTempSubdirectory("pelbenia-steam-").FullName;

    public void Dispose() => Directory.Delete(_steam, true);

    private string SteamApps => Path.Combine(_steam, "steamapps");

    /// <summary>
    /// Creates any missing parent folders first, so callers can write deep relative paths in one
    /// call; an existing file is overwritten.
    /// </summary>
    private string Write(string relative, string text) {
        string path = Path.Combine(_steam, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds the content path through WorkshopLibrary.AppId, while Library writes the same folders
    /// with a literal number, so the two must agree for the FromFolder and overlap tests to find
    /// item 111.
    /// </summary>
    private string Item(string id) => Path.Combine(SteamApps, "workshop", "content", WorkshopLibrary.AppId, id);

    /// <summary>Item 111 installed, 222 installed with a newer manifest waiting, 333 downloading, 444 disabled.</summary>
    private void Library() {
        // Item 111 has the same manifest and latest_manifest; 222 is installed at m1 while its
        // details say m2; 333 appears only with a latest_manifest and has no installed entry.
        Write("steamapps/workshop/appworkshop_208580.acf", """
            "AppWorkshop" {
                "WorkshopItemsInstalled" { "111" { "size" "100" "manifest" "m1" } "222" { "manifest" "m1" } }
                "WorkshopItemDetails" {
                    "111" { "manifest" "m1" "latest_manifest" "m1" "subscribedby" "7" }
                    "222" { "manifest" "m2" "latest_manifest" "m2" } "333" { "latest_manifest" "m3" }
                }
            }
            """);
        // Sits under user 7, matching item 111's subscribedby value; 444 carries disabled_locally,
        // and the "0" key gives 333 the newest time_subscribed.
        Write("userdata/7/ugc/208580_subscriptions.vdf", """
            "subscribedfiles" {
                "1" { "publishedfileid" "111" "time_subscribed" "10" } "0" { "publishedfileid" "333" "time_subscribed" "30" }
                "2" { "publishedfileid" "222" } "3" { "publishedfileid" "444" "disabled_locally" "1" }
            }
            """);
        Write("steamapps/workshop/content/208580/111/override/x.tga", "x");
        Write("steamapps/workshop/content/208580/222/override/y.tga", "y");
        // Ten bytes, which the scan reports as PendingBytes for the download of 333 that is still
        // in progress.
        Write("steamapps/workshop/downloads/208580/333/part", "0123456789");
    }

    [Fact]
    public void AScanJoinsTheSubscriptionsToTheManifestAndTheFolders_AndSeesADownloadGrow() {
        Library();
        var library = WorkshopLibrary.At(SteamApps);

        var snapshot = library.ScanCurrent();

        // The order follows time_subscribed from newest (333 at 30, then 111 at 10), with 222,
        // which has no time, last; 444 is absent because it is disabled locally.
        Assert.Equal([("333", WorkshopItemState.NotDownloaded), ("111", WorkshopItemState.Installed), ("222", WorkshopItemState.UpdateWaiting)],
            snapshot.Items.Select(i => (i.Id, i.State)));
        var installed = snapshot.Find("111")!;
        // Size comes from the installed section, SubscribedBy from the details and TimeSubscribed
        // from the subscriptions file, so one item joins all three sources.
        Assert.Equal(("m1", 100L, 7u, 10L), (installed.Manifest, installed.Size, installed.SubscribedBy, installed.TimeSubscribed));
        Assert.Equal(10, snapshot.Stamp.PendingBytes);
        Assert.False(library.HasChanged(snapshot));
        // One added byte under the download folder makes HasChanged true, so the stamp tracks
        // download size and not only the item list.
        Write("steamapps/workshop/downloads/208580/333/more", "!");
        Assert.True(library.HasChanged(snapshot));
    }

    [Fact]
    public void OnlyTslRunsWithALibrary_TheNamedOneOrTheSteamappsAboveTheInstall() {
        string install = Path.Combine(SteamApps, "common", "game");

        // K1 never gets a library; for TSL an empty name with checkRun gives none, null falls back
        // to the steamapps folder above the install with Given false, and a named path gives Given
        // true.
        Assert.Null(WorkshopLibrary.ForRun(GameKind.K1, install, null, false));
        Assert.Null(WorkshopLibrary.ForRun(GameKind.TSL, install, "", checkRun: true));
        var own = WorkshopLibrary.ForRun(GameKind.TSL, install, null, false)!;
        Assert.Equal((SteamApps, false), (own.SteamApps, own.Given));
        Assert.True(WorkshopLibrary.ForRun(GameKind.TSL, install, SteamApps, checkRun: true)!.Given);
        Assert.Null(WorkshopLibrary.ForInstall(GameKind.TSL, Path.Combine(_steam, "game")));
    }

    [Fact]
    public void AnItemFolderIsAModAtTheManifestItsAcfRecords() {
        Library();

        // A trailing separator still resolves to item 111; the version is the manifest the acf
        // records, and a folder outside the workshop content gives null.
        var mod = WorkshopMods.FromFolder(Item("111") + Path.DirectorySeparatorChar)!;

        Assert.Equal(("workshop-111", "m1", "111"), (mod.Id, mod.Version, mod.WorkshopItem));
        Assert.Null(WorkshopMods.FromFolder(Path.Combine(_steam, "userdata")));
    }

    [Fact]
    public void AFileAWorkshopItemSharesWithALaterModIsAnOverlap_TwoPlainModsAreNot() {
        Library();
        Write("robes/assets/sub/X.tpc", "x");
        Write("robes/Modules/A.mod", "a");
        Write("steamapps/workshop/content/208580/111/modules/a.mod", "a");
        Write("other/assets/x.tga", "x");

        // List order is load order, so robes comes after item 111 and is the later mod sharing its
        // files.
        var overlaps = WorkshopOverlaps.Find([Item("111"), Path.Combine(_steam, "robes"), Path.Combine(_steam, "other")]);

        // Robes' X.tpc in a subfolder matches 111's override x.tga and is reported by its
        // lowercased name without folders; Modules/A.mod matches modules/a.mod regardless of case
        // and keeps its folder; other's x.tga adds no entry.
        Assert.Equal([new WorkshopOverlap("x.tpc", "111", "robes"), new WorkshopOverlap("modules/a.mod", "111", "robes")], overlaps);
        // Without a workshop item in the list nothing counts, although robes and other both hold
        // an x texture.
        Assert.Empty(WorkshopOverlaps.Find([Path.Combine(_steam, "robes"), Path.Combine(_steam, "other")]));
    }

    /// <summary>
    /// Reads the form-encoded publishedfileids from the body and logs each call as the id count and
    /// the first id. It answers 502 when the first id is 500, and otherwise returns a titled row
    /// only for 111 and result 9 for the rest.
    /// </summary>
    private sealed class Details(List<string> asked) : HttpMessageHandler {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) {
            var ids = Regex.Matches(await request.Content!.ReadAsStringAsync(cancel), @"publishedfileids%5B\d+%5D=(\d+)").Select(m => m.Groups[1].Value).ToList();
            asked.Add(string.Join(",", ids.Count, ids[0]));
            if (ids[0] == "500") return new HttpResponseMessage(HttpStatusCode.BadGateway);
            var rows = ids.Select(id => id == "111"
                ? """{ "publishedfileid": "111", "result": 1, "title": "Robes", "file_size": "500", "time_updated": 9 }"""
                : $$"""{ "publishedfileid": "{{id}}", "result": 9 }""");
            return new HttpResponseMessage(HttpStatusCode.OK) {
                Content = new StringContent($$"""{ "response": { "publishedfiledetails": [{{string.Join(",", rows)}}] } }"""),
            };
        }
    }

    [Fact]
    public async Task TitlesAreAskedInBatchesOfFifty_KeptForTheItemsAsked_AndAskedAgainWhenTheItemMoves() {
        List<string> asked = [];
        using var http = new HttpClient(new Details(asked));
        var robes = new WorkshopItem("111", null, WorkshopItemState.Installed) { Manifest = "m1" };
        var blank = new WorkshopItem("1000", null, WorkshopItemState.Installed) { Manifest = "m1" };
        string path = Path.Combine(_steam, "record", "workshop.json");
        var record = WorkshopRecord.Load(path);

        // 51 ids go out, so the handler sees a batch of 50 starting at 111 and a second batch
        // holding only 1049.
        var details = await WorkshopWebApi.FetchAsync(http, ["111", .. Enumerable.Range(1000, 50).Select(n => n.ToString())], CancellationToken.None);
        // Only robes and blank are passed as items, so two titles are kept out of 51 details;
        // blank is stored with an empty title because its row had none.
        Assert.Equal(2, WorkshopWebApi.Keep(record, [robes, blank], details));
        Assert.True(record.Save());

        var loaded = WorkshopRecord.Load(path);
        Assert.Equal(["50,111", "1,1049"], asked);
        // The manifest in the stored title is the item's m1, not a value from the web answer.
        Assert.Equal(new WorkshopTitle("Robes", 500, 9, "m1"), loaded.TitleOf("111"));
        Assert.Equal("", loaded.TitleOf("1000")!.Title);
        Assert.False(loaded.NeedsAsking(robes));
        // Once the latest manifest moves to m2, the stored title must be asked again and no file
        // size is reported for it.
        Assert.True(loaded.NeedsAsking(robes with { LatestManifest = "m2" }));
        Assert.Null(loaded.FileSizeOf(robes with { LatestManifest = "m2" }));
        // A non-success status surfaces as an exception from FetchAsync, not as an empty result.
        await Assert.ThrowsAsync<HttpRequestException>(() => WorkshopWebApi.FetchAsync(http, ["500"], CancellationToken.None));
    }

    [Fact]
    public void ALaunchWaitsOnlyForPendingItemsSwitchedOnAndNotPassedOver() {
        WorkshopItem Pending(string id) => new(id, null, WorkshopItemState.NotDownloaded) { LatestManifest = "m" + id };
        var snapshot = WorkshopSnapshot.Empty with {
            Items = [Pending("485537937"), Pending("2"), Pending("3"), Pending("4"), new WorkshopItem("5", "/x", WorkshopItemState.Installed)],
        };
        var settings = new ModSettings { LoadOrder = ["tslrcm"], Offered = ["workshop-2"] };
        var record = WorkshopRecord.InMemory();
        // Marks 3 as passed over, so the wait leaves it out although it is still pending.
        record.Pass([snapshot.Find("3")!]);

        var waited = WorkshopStartWait.ToWaitFor(snapshot, settings, record);

        // Only 4 is waited for: 3 was passed over, 2 is listed in Offered and 5 is already
        // installed.
        Assert.Equal(["4"], waited.Select(i => i.Id));
        // Done stays false while 4 is still among the items, and turns true once it is gone.
        Assert.False(WorkshopStartWait.Done(snapshot, ["4"]));
        Assert.True(WorkshopStartWait.Done(snapshot with { Items = [] }, ["4"]));
        // A value above the total is held at 0.99 rather than reaching 1, and an unknown total
        // gives no fraction.
        Assert.Equal(0.99, WorkshopStartWait.Fraction(120, 100));
        Assert.Null(WorkshopStartWait.Fraction(1, null));
    }

    [Fact]
    public void AWaitStallsWhenSteamIsDown_OrTheBytesStandStillHalfAMinute() {
        var stall = new WorkshopStall();

        // Steam not running is reported at once. With the bytes held at 10 from time 0 to 30 the
        // wait reports NoProgress, and one new byte at 31 clears it.
        Assert.Equal(WorkshopStallKind.None, stall.Update(0, 10, true));
        Assert.Equal(WorkshopStallKind.SteamNotRunning, stall.Update(10, 10, false));
        Assert.Equal(WorkshopStallKind.NoProgress, stall.Update(30, 10, true));
        Assert.Equal(WorkshopStallKind.None, stall.Update(31, 11, true));
    }

    /// <summary>
    /// Only the DWord read returns something, the given active user; both string reads always
    /// return null.
    /// </summary>
    private sealed class Registry(uint? activeUser) : IRegistryReader {
        public string? CurrentUser(string key, string value) => null;
        public string? LocalMachine32(string key, string value) => null;
        public uint? CurrentUserDWord(string key, string value) => activeUser;
    }

    [Fact]
    public void TheAccountIsTheRunningSteamsUser_ElseTheLastLogin() {
        Write("config/loginusers.vdf", """
            "users" {
                "76561197960265738" { "timestamp" "900" } "76561197960265748" { "MostRecent" "1" "timestamp" "100" } "12" { "MostRecent" "1" }
            }
            """);

        Assert.Equal(new SteamAccount(5, SteamAccountSource.RunningSteam), SteamAccount.Current(new Registry(5), [_steam]));
        // An active user of 0 falls back to loginusers.vdf. There the MostRecent entry with the
        // long id gives account 20, the higher timestamp 900 does not win, and the short id 12 is
        // passed over.
        Assert.Equal(new SteamAccount(20, SteamAccountSource.LastLogin), SteamAccount.Current(new Registry(0), [_steam]));
        // With no active user and no loginusers.vdf under the given folder, there is no account.
        Assert.Null(SteamAccount.Current(new Registry(null), [Path.Combine(_steam, "none")]));
    }
}
