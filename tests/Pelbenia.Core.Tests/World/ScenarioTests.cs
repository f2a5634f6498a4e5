/*
 * Checks that a Scenario written with ToJson and reloaded through Scenario.Load keeps its values.
 * Loading must accept hand-written JSON with comments and trailing commas, and must refuse a file
 * holding null. Further tests pin how PlayerClass resolves a class given by number, by name or
 * from the Classes list, which properties ToJson leaves out, and how SlotNames looks up equipment
 * slots. Each test instance owns its own temporary .jsonc file, which Dispose deletes.
 */
using System.Text.Json;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public sealed class ScenarioTests : IDisposable {
    private readonly string _file = Path.Combine(Path.GetTempPath(), "pelbenia-scenario-" + Guid.NewGuid().ToString("N") + ".jsonc");

    public void Dispose() => File.Delete(_file);

    /// <summary>
    /// Always goes through the file, so the tests cover Load's reader and not just in-memory
    /// serialisation.
    /// </summary>
    private Scenario Reload(string json) {
        File.WriteAllText(_file, json);
        return Scenario.Load(_file);
    }

    [Fact]
    public void ASnapshotWrittenToItsFileLoadsBackTheSame() {
        // Sets non-default values throughout, so a field dropped by either ToJson or Load shows up
        // as a failed assertion.
        var scenario = new Scenario { Game = "TSL", Module = "101per", Spawn = "wp_start", Position = [1.5f, -2f, 90f], ExactObjects = true, RestrictMode = 1 };
        // Globals hold raw JsonElement values, so a boolean and a number keep their JSON kinds
        // across the round trip.
        scenario.Globals["K_DONE"] = JsonSerializer.SerializeToElement(true);
        scenario.Globals["K_STAGE"] = JsonSerializer.SerializeToElement(3);
        scenario.Journal["q_main"] = 20;
        scenario.JournalStamps["q_main"] = [4u, 1000u];
        // Class is a string; PlayerClass parses "3" into 3.
        scenario.Player.Class = "3";
        scenario.Player.Equipment["body"] = new ScenarioItem { Template = "g_a_clothes01", Stack = 2 };
        scenario.Party.Available[2] = "p_mission";
        scenario.Party.Members.Add(2);
        scenario.Objects.Add(new ScenarioObject { Tag = "door1", Kind = "door", Nth = 1, Locked = false, LocalNumbers = { [3] = 7 } });

        var read = Reload(scenario.ToJson());

        Assert.Equal(("TSL", "101per", "wp_start"), (read.Game, read.Module, read.Spawn));
        Assert.Equal([1.5f, -2f, 90f], read.Position);
        Assert.True(read.ExactObjects);
        Assert.Equal(1, read.RestrictMode);
        Assert.True(read.Globals["K_DONE"].GetBoolean());
        Assert.Equal(3, read.Globals["K_STAGE"].GetInt32());
        Assert.Equal(20, read.Journal["q_main"]);
        Assert.Equal([4u, 1000u], read.JournalStamps["q_main"]);
        Assert.Equal(3, read.PlayerClass);
        Assert.Equal(("g_a_clothes01", 2), (read.Player.Equipment["body"].Template, read.Player.Equipment["body"].Stack));
        Assert.Equal("p_mission", read.Party.Available[2]);
        Assert.Equal([2], read.Party.Members);
        var door = Assert.Single(read.Objects);
        Assert.Equal(("door1", "door", 1, 7), (door.Tag, door.Kind, door.Nth, door.LocalNumbers[3]));
        Assert.False(door.Locked);
    }

    [Fact]
    public void AHandWrittenFileMayCarryCommentsAndTrailingCommas() {
        var scenario = Reload("""
            // a start on the endar spire
            { "Module": "end_m01aa", "Player": { "Class": "scout", }, }
            """);

        Assert.Equal("end_m01aa", scenario.Module);
        // The class name "scout" resolves to 1.
        Assert.Equal(1, scenario.PlayerClass);
    }

    [Fact]
    public void AFileHoldingNoScenarioIsRefused() {
        File.WriteAllText(_file, "null");

        // A file that parses to JSON null holds no scenario and raises InvalidDataException rather
        // than giving back null.
        Assert.Throws<InvalidDataException>(() => Scenario.Load(_file));
    }

    [Theory]
    [InlineData("4", 4)]
    [InlineData("Sentinel", 5)]
    [InlineData("soldier", 0)]
    [InlineData("jedi", null)]
    public void ThePlayersClassIsANumberOrAName(string name, int? expected) {
        // A digit string is taken as the number, "Sentinel" gives 5 and "soldier" gives 0, while a
        // name the table lacks gives null.
        var scenario = new Scenario { Player = { Class = name } };

        Assert.Equal(expected, scenario.PlayerClass);
    }

    [Fact]
    public void WithoutAClassTheFirstOfTheClassesIsThePlayers() {
        var scenario = new Scenario { Player = { Classes = [new ScenarioClass { Class = 2 }, new ScenarioClass { Class = 4 }] } };

        // With no Class set, the first entry of Classes decides; with neither set, PlayerClass is
        // null.
        Assert.Equal(2, scenario.PlayerClass);
        Assert.Null(new Scenario().PlayerClass);
    }

    [Fact]
    public void FalseAndUnsetMarkersStayOutOfTheFile() {
        var scenario = new Scenario();
        scenario.Objects.Add(new ScenarioObject { Tag = "box" });
        scenario.Player.Inventory.Add(new ScenarioItem { Template = "g_i_medeqpmnt01" });

        var json = scenario.ToJson();

        // False markers, unset optional values and the computed PlayerClass stay out of the file.
        // Destroy is written even when false, in indented form with a space after the colon.
        Assert.DoesNotContain("RestrictMode", json);
        Assert.DoesNotContain("HitPointsRelative", json);
        Assert.DoesNotContain("Dropable", json);
        Assert.DoesNotContain("PlayerClass", json);
        Assert.Contains("\"Destroy\": false", json);
    }

    [Fact]
    public void SlotNamesIgnoreCaseAndTheSecondWeaponSetHasNone() {
        // Lookups ignore case, so "RIGHT" finds 4 and "Body" finds 1. No name maps to 18, so
        // FirstOrDefault falls back to the default pair, whose Key is null.
        Assert.Equal(4, Scenario.SlotNames["RIGHT"]);
        Assert.Equal(1, Scenario.SlotNames["Body"]);
        Assert.Null(Scenario.SlotNames.FirstOrDefault(kv => kv.Value == 18).Key);
    }
}
