/*
 * Round-trips world state through saves. Each test builds a WorldFixture over small in-memory game
 * files, fills an area with AreaPopulator and changes some state. It then either writes a full
 * save with SaveGameWriter.Build and reads it back through SaveGame and Campaign, or writes one
 * module with ModuleSave.Write and populates a second fixture from it. Comparing before with after
 * shows what the save carried. Temporary save folders are removed in finally blocks.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class ModuleSaveTests
{
    /// <summary>A creature the area files make carries no archetype (null); its area still saves.</summary>
    [Fact]
    public void AnAreaWithAnNpcFromItsFiles_IsSaved_AndReadsBack()
    {
        // The template carries the Tag, while the GIT instance below names only the template and
        // an X position. The Tag found in the saved GIT therefore came through the template.
        var utc = new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, "guard");
        // globalcat.2da declares K_SEEN as a Number global, the one SetNumber and GetNumber use
        // below.
        using var fixture = new WorldFixture(files: new Dictionary<string, byte[]>
        {
            ["globalcat.2da"] = "2DA V2.0\n\nname type\n0 K_SEEN Number\n"u8.ToArray(),
            ["guard.utc"] = new GffFile("UTC ", utc).Write(),
            ["dialog.tlk"] = TlkFile.Write(0, []),
            ["ambientmusic.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
            ["ambientsound.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
        });
        var world = fixture.World;
        var git = new GffStruct(uint.MaxValue).Set("Creature List", GffFieldType.List, new GffList([new GffStruct(4)
            .Set("TemplateResRef", GffFieldType.ResRef, "guard").Set("XPosition", GffFieldType.Float, 2f)]));
        AreaPopulator.Populate(world, new ModuleInfo { AreaName = "m01aa", EntryPosition = Vector3.Zero, EntryDirection = Vector2.UnitY },
            new GffFile("IFO ", new GffStruct(uint.MaxValue)), new GffFile("ARE ", new GffStruct(uint.MaxValue)),
            GitFile.Read(new GffFile("GIT ", git)));
        fixture.Player.Gold = 150;
        world.Campaign.Globals.SetNumber("K_SEEN", 3);
        // Each run gets a fresh temp folder. The finally block deletes it recursively even when an
        // assertion fails.
        var saves = Directory.CreateTempSubdirectory("pelbenia-saves-").FullName;
        try
        {
            // Build returns file names with their bytes. Writing them to disk and reading the
            // folder back checks the saved form, not only the in-memory one.
            foreach (var (name, bytes) in SaveGameWriter.Build(world, "m01", "guarded", timestamp: DateTime.Now).Files)
                File.WriteAllBytes(Path.Combine(saves, name), bytes);
            var save = SaveGame.Read(saves);
            var campaign = Campaign.FromSave(world.Data, save);

            Assert.Equal(("guarded", "m01"), (save.Name, save.LastModule));
            Assert.Equal(150, campaign.Player!.Gold);
            Assert.Equal(3, campaign.Globals.GetNumber("K_SEEN"));
            // The module state is keyed by the module name passed to Build, and its GIT's creature
            // list still holds the guard.
            Assert.Equal("guard", campaign.ModuleStates["m01"].Git.Root.GetList("Creature List").Single().GetString("Tag"));
        }
        finally
        {
            Directory.Delete(saves, true);
        }
    }

    /// <summary>A save's info carries the campaign's last autosave, and the load reads it back.</summary>
    [Fact]
    public void ASavesInfo_CarriesTheLastAutosave_AndTheLoadReadsIt()
    {
        using var fixture = new WorldFixture(files: new Dictionary<string, byte[]> { ["dialog.tlk"] = TlkFile.Write(0, []) });
        var world = fixture.World;
        world.Campaign.LastAutosavePlayedSeconds = 300;
        var saves = Directory.CreateTempSubdirectory("pelbenia-saves-").FullName;
        // The files go into the folder named for save number 2, not the temp root.
        var folder = Directory.CreateDirectory(Path.Combine(saves, SaveGameWriter.FolderName(2))).FullName;
        try
        {
            foreach (var (name, bytes) in SaveGameWriter.Build(world, "m01", "stamped", timestamp: DateTime.Now).Files)
                File.WriteAllBytes(Path.Combine(folder, name), bytes);
            var save = SaveGame.Read(folder);

            // The recorded 300 comes back from the save's info, not the 900 passed in.
            Assert.Equal(300, Autosave.LastAutosaveOnLoad(save, 900, world.Data.Tlk, world.Data.Install.Game));
        }
        finally
        {
            Directory.Delete(saves, true);
        }
    }

    /// <summary>An autosave (number 1) restarts the ten-minute timer, and its info records its own played time as the last autosave.</summary>
    [Fact]
    public void AnAutosave_RestartsTheTimer_AndRecordsItsPlayedTime()
    {
        using var fixture = new WorldFixture(files: new Dictionary<string, byte[]> { ["dialog.tlk"] = TlkFile.Write(0, []) });
        var campaign = fixture.World.Campaign;
        // The gap is 1300 - 300 = 1000 played seconds, longer than ten minutes. After building
        // save number 1, Due is false and the info records 1300 as the last autosave.
        campaign.PlayedSeconds = 1300;
        campaign.LastAutosavePlayedSeconds = 300;

        var files = SaveGameWriter.Build(fixture.World, "m01", "", timestamp: DateTime.Now, number: 1).Files;

        Assert.False(Autosave.Due(campaign));
        Assert.Equal(1300, GffFile.Read(files["savenfo.res"]).Root.GetInt(Autosave.LastAutosaveLabel));
    }

    /// <summary>A module's save carries its weather and effect-id counter; a world rebuilt from it
    /// restores the weather and raises its counter to the saved one.</summary>
    [Fact]
    public void AModuleSave_CarriesTheWeatherAndEffectIds_AndTheRestoreTakesThem()
    {
        var files = new Dictionary<string, byte[]>
        {
            ["dialog.tlk"] = TlkFile.Write(0, []),
            ["ambientmusic.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
            ["ambientsound.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
        };
        var module = new ModuleInfo { AreaName = "m01aa", EntryPosition = Vector3.Zero, EntryDirection = Vector2.UnitY };
        using var before = new WorldFixture(files: files);
        // Only this first ARE sets ChanceRain, at 100. The ARE used for the restore has none, so
        // rain there can only come from the save.
        AreaPopulator.Populate(before.World, module, new GffFile("IFO ", new GffStruct(uint.MaxValue)),
            new GffFile("ARE ", new GffStruct(uint.MaxValue).Set("ChanceRain", GffFieldType.Int, 100)),
            GitFile.Read(new GffFile("GIT ", new GffStruct(uint.MaxValue))));
        before.World.Update(0.1f);
        // Five visual effects move NextEffectId on, so equal counters afterwards mean the restore
        // took the saved value.
        for (int i = 0; i < 5; i++) before.World.PlayVisualAt(before.Player.Position, 0);
        var saved = ModuleSave.Write(before.World, "m01")!;

        using var after = new WorldFixture(files: files);
        // The saved IFO and GIT replace the originals. The saved module passed last is the source
        // of the weather and the counter.
        AreaPopulator.Populate(after.World, module, saved.Ifo, new GffFile("ARE ", new GffStruct(uint.MaxValue)),
            GitFile.Read(saved.Git), saved);

        Assert.Equal((AreaWeather.Rain, true), (after.World.Weather.CurrentWeather, after.World.Weather.WeatherStarted));
        Assert.Equal(before.World.NextEffectId, after.World.NextEffectId);
    }

    /// <summary>Two loaded stacks of a chest merge while its area loads; the module's acquire event
    /// waits for the module's start and runs (twice for the merge) before its load event.</summary>
    [Fact]
    public void AMergeAcquireWhileTheAreaLoads_IsReplayedAtTheModulesStart_BeforeItsLoadEvent()
    {
        // The module's acquire script is acq and its load script is load. Its area list points at
        // area01, whose files follow.
        var ifo = new GffStruct(uint.MaxValue).Set("Mod_Area_list", GffFieldType.List,
                new GffList([new GffStruct(6).Set("Area_Name", GffFieldType.ResRef, "area01")]))
            .Set("Mod_OnAcquirItem", GffFieldType.ResRef, "acq").Set("Mod_OnModLoad", GffFieldType.ResRef, "load");
        // Two arrow stacks of size 1, with baseitems.2da letting arrows stack to 10. The chest's
        // two entries therefore merge while the area loads.
        var arrow = new GffStruct(0).Set("InventoryRes", GffFieldType.ResRef, "arrow");
        var chest = new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, "chest").Set("HasInventory", GffFieldType.Byte, (byte)1)
            .Set("ItemList", GffFieldType.List, new GffList([arrow, arrow]));
        var git = new GffStruct(uint.MaxValue).Set("Placeable List", GffFieldType.List,
            new GffList([new GffStruct(9).Set("TemplateResRef", GffFieldType.ResRef, "chest")]));
        using var fixture = new WorldFixture(files: new Dictionary<string, byte[]>
        {
            ["module.ifo"] = new GffFile("IFO ", ifo).Write(),
            ["area01.are"] = new GffFile("ARE ", new GffStruct(uint.MaxValue)).Write(),
            ["area01.lyt"] = "beginlayout\ndonelayout\n"u8.ToArray(),
            ["area01.git"] = new GffFile("GIT ", git).Write(),
            ["chest.utp"] = new GffFile("UTP ", chest).Write(),
            ["arrow.uti"] = new GffFile("UTI ", new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, "arrow")
                .Set("BaseItem", GffFieldType.Int, 0).Set("StackSize", GffFieldType.Word, (ushort)1)).Write(),
            ["baseitems.2da"] = "2DA V2.0\n\nlabel stacking\n0 arrow 10\n"u8.ToArray(),
            ["placeables.2da"] = "2DA V2.0\n\nlabel modelname\n0 chest plc_chest\n"u8.ToArray(),
            ["dialog.tlk"] = TlkFile.Write(0, []),
            ["ambientmusic.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
            ["ambientsound.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
        });
        // Both scripts run here before Trace is on. The empty Runs() after LoadArea confirms these
        // setup runs are not counted.
        fixture.Run("void main() {}", name: "acq");
        fixture.Run("void main() {}", name: "load");
        fixture.World.Trace = true;
        // Takes the script names from trace lines of the form [trace] run 'name' by splitting on
        // the quote.
        List<string> Runs() => fixture.Log.Where(l => l.StartsWith("[trace] run '")).Select(l => l.Split('\'')[1]).ToList();

        // Loading the area alone runs nothing. Start then replays the held acquire events, once
        // per merged stack, and only after them the load event.
        var booted = ModuleBoot.LoadArea(fixture.World, "mod");
        Assert.Empty(Runs());
        booted.Start();

        Assert.Equal(["acq", "acq", "load"], Runs());
    }

    /// <summary>A creature's queued ActionDoCommand is saved with its module and, restored, still
    /// runs its command.</summary>
    [Fact]
    public void AQueuedDoCommand_IsSavedAndRestored_AndStillRuns()
    {
        // Declares only TRUE and the two functions the test script calls.
        const string nwScript = """
            int TRUE = 1;
            void ActionDoCommand(action aActionToDo);
            void SetLocalBoolean(object oObject, int nIndex, int nValue);
            """;
        var files = new Dictionary<string, byte[]>
        {
            ["guard.utc"] = new GffFile("UTC ", new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, "guard")).Write(),
            ["dialog.tlk"] = TlkFile.Write(0, []),
            ["ambientmusic.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
            ["ambientsound.2da"] = "2DA V2.0\n\nresource\n"u8.ToArray(),
        };
        var module = new ModuleInfo { AreaName = "m01aa", EntryPosition = Vector3.Zero, EntryDirection = Vector2.UnitY };
        var git = new GffStruct(uint.MaxValue).Set("Creature List", GffFieldType.List, new GffList([new GffStruct(4)
            .Set("TemplateResRef", GffFieldType.ResRef, "guard").Set("XPosition", GffFieldType.Float, 2f)]));
        using var before = new WorldFixture(nwScript, files);
        AreaPopulator.Populate(before.World, module, new GffFile("IFO ", new GffStruct(uint.MaxValue)),
            new GffFile("ARE ", new GffStruct(uint.MaxValue)), GitFile.Read(new GffFile("GIT ", git)));
        // The script runs with the guard's id as its caller, so OBJECT_SELF is the guard and the
        // command is queued on it.
        before.Run("void main() { ActionDoCommand(SetLocalBoolean(OBJECT_SELF, 5, TRUE)); }", before.World.FindByTag("guard", 0)!.Id);
        var saved = ModuleSave.Write(before.World, "m01")!;

        using var after = new WorldFixture(nwScript, files);
        AreaPopulator.Populate(after.World, module, saved.Ifo, new GffFile("ARE ", new GffStruct(uint.MaxValue)),
            GitFile.Read(saved.Git), saved);
        // One Update lets the restored guard work its queue. Local boolean 5 is true only if the
        // saved command came back and ran.
        after.World.Update(0.1f);

        Assert.True(after.World.FindByTag("guard", 0)!.LocalBooleans.GetValueOrDefault(5));
    }
}
