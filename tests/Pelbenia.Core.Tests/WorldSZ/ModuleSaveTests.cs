using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Core.Tests.GameWorld;
using Xunit;

namespace Pelbenia.Core.Tests.WorldSZ;

public class ModuleSaveTests
{
    /// <summary>A creature the area files make carries no archetype (null); its area still saves.</summary>
    [Fact]
    public void AnAreaWithAnNpcFromItsFiles_IsSaved_AndReadsBack()
    {
        var utc = new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, "guard");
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
        var saves = Directory.CreateTempSubdirectory("pelbenia-saves-").FullName;
        try
        {
            foreach (var (name, bytes) in SaveGameWriter.Build(world, "m01", "guarded", timestamp: DateTime.Now).Files)
                File.WriteAllBytes(Path.Combine(saves, name), bytes);
            var save = SaveGame.Read(saves);
            var campaign = Campaign.FromSave(world.Data, save);

            Assert.Equal(("guarded", "m01"), (save.Name, save.LastModule));
            Assert.Equal(150, campaign.Player!.Gold);
            Assert.Equal(3, campaign.Globals.GetNumber("K_SEEN"));
            Assert.Equal("guard", campaign.ModuleStates["m01"].Git.Root.GetList("Creature List").Single().GetString("Tag"));
        }
        finally
        {
            Directory.Delete(saves, true);
        }
    }
}
