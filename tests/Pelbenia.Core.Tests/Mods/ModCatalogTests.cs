/*
 * Checks how mods from a shipped folder and a player folder are loaded into one catalog, which
 * mods a run loads, and how requirements and submods are resolved. Each test builds mod folders
 * under a temporary root, writing a one-line mod.jsonc manifest into each. It then calls
 * ModCatalog.Load and inspects the entries, or passes settings to ForRun, Active or ModChoices.
 * Dispose deletes the whole root afterwards.
 */
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

public sealed class ModCatalogTests : IDisposable {
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own GUID-named root and
    /// no two tests share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "pelbenia-catalog-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Recursive, so it also removes every mod folder and manifest the test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// CreateDirectory also creates _root the first time it is called, and it returns the existing
    /// folder if called twice with one name.
    /// </summary>
    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// The requires text is pasted raw into the JSON right after "default", so it must begin with a
    /// comma, as in `, "requires": ["base"]`.
    /// </summary>
    private static void Write(string folder, string id, bool on = false, string requires = "") {
        Directory.CreateDirectory(Path.Combine(folder, id));
        // The $$ raw string makes single braces literal JSON, so only double-brace holes are
        // filled in.
        File.WriteAllText(Path.Combine(folder, id, "mod.jsonc"),
            $$"""{ "format": 1, "id": "{{id}}", "game": ["K1"], "version": "1.0.0", "title": "{{id}}", "description": "A test mod.", "default": {{(on ? "true" : "false")}}{{requires}} }""");
    }

    [Fact]
    public void ARunLoadsTheShippedDefaults_ThenThePlayersChoice() {
        var shipped = Folder("shipped");
        var player = Folder("player");
        Write(shipped, "own", on: true);
        Write(player, "extra");
        // A folder with no manifest still becomes an entry, one that carries a Problem instead of
        // a Mod.
        Directory.CreateDirectory(Path.Combine(player, "broken"));

        var catalog = ModCatalog.Load(shipped, player, GameKind.K1);

        // Shipped entries come before player entries; within the player folder "broken" is
        // expected before "extra".
        Assert.Equal(["own", "broken", "extra"], catalog.Entries.Select(e => e.Id));
        Assert.True(catalog.Entries[0].Shipped);
        Assert.NotNull(catalog.Entries.Single(e => e.Id == "broken").Problem);
        // With no settings, only mods whose manifest says "default": true are loaded, and here
        // that is just the shipped "own".
        Assert.Equal(["own"], catalog.ForRun(null).Select(m => m.Id));
        // The shipped default stays first, and the player's chosen "extra" follows it.
        Assert.Equal(["own", "extra"], catalog.ForRun(new ModSettings { LoadOrder = ["extra"] }).Select(m => m.Id));
    }

    [Fact]
    public void TurningAModOnTurnsOnWhatItNeeds() {
        var player = Folder("player");
        Write(player, "base");
        // The leading comma is needed because this text is appended after the "default" value.
        Write(player, "addon", requires: """, "requires": ["base"]""");
        var catalog = ModCatalog.Load(null, player, GameKind.K1);
        // No capabilities are granted, so only mod-to-mod requirements can be met.
        var requirements = ModRequirements.For(catalog, ModCapabilities.None);
        var addon = catalog.Entries.Single(e => e.Id == "addon");

        // Switching "addon" on from empty settings also switches on "base", and the load order
        // puts it ahead of "addon".
        var settings = ModChoices.SetWithRequirements(catalog, requirements, new ModSettings(), addon, true);

        Assert.Equal(["base", "addon"], settings.LoadOrder);
        Assert.Equal(["base", "addon"], catalog.Active(settings).Select(m => m.Id));
    }

    [Fact]
    public void AnEnglishInstallRequirementIsACapability_NotAMod() {
        var player = Folder("player");
        // "english-install" is a reserved name that is parsed into a capability requirement, not
        // looked up as a mod id.
        Write(player, "voices", requires: """, "requires": ["english-install"]""");

        var catalog = ModCatalog.Load(null, player, GameKind.K1);

        Assert.Equal([ModRequirement.OnCapability(ModCapabilities.EnglishInstall)], catalog.Entries.Single().Mod!.Requires);
    }

    [Fact]
    public void TheRunTakesTheSubmodsTheSettingsChose() {
        var player = Folder("player");
        Write(player, "base");
        var catalog = ModCatalog.Load(null, player, GameKind.K1);
        // Submods is keyed by mod id, and each value lists the submods chosen for that mod.
        var settings = new ModSettings { LoadOrder = ["base"], Submods = new Dictionary<string, IReadOnlyList<string>> { ["base"] = ["hd"] } };

        Assert.Equal(["hd"], catalog.Active(settings).Single().ChosenSubmods);
    }

    [Fact]
    public void TheSameIdTwiceIsAProblem_NotASecondMod() {
        var shipped = Folder("shipped");
        var player = Folder("player");
        Write(shipped, "same");
        Write(player, "same");

        var catalog = ModCatalog.Load(shipped, player, GameKind.K1);

        // The first copy of an id, the shipped one, is kept as a mod; the player copy keeps only a
        // Problem.
        Assert.NotNull(catalog.Entries[0].Mod);
        Assert.Null(catalog.Entries[1].Mod);
        Assert.NotNull(catalog.Entries[1].Problem);
    }
}
