/*
 * Tests three paths of the world. The first loads a mini game from an area struct and a layout and
 * runs its scripts. The second asks for a pending companion archetype once frames have passed, and
 * the third brings hit points over the maximum back down. NwScript declares only the SWMG
 * functions the scripts call, and Node and Model build minimal models with one header node and
 * optional animations.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Pelbenia.Core.World.MiniGames;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class MiniGameScriptTests
{
    private const string NwScript = "int FALSE = 0;\nobject SWMG_GetPlayer();\n"
        + "void SWMG_PlayAnimation(object oObject, string sAnimName, int bLooping = 1, int bQueue = 0, int bOverlay = 0);\n"
        + "string SWMG_GetLastEvent();\nstring SWMG_GetLastEventModelName();\nvoid SWMG_SetSpeed(object oFollower, float fSpeed);\n";

    private static MdlNode Node(string name) => new() { Name = name, NodeNumber = 0, NameIndex = 0, Flags = MdlNodeFlags.Header };

    private static MdlModel Model(string name, params MdlAnimation[] animations) => new()
    {
        Name = name, SupermodelName = "", Classification = default, IsTsl = false, BoundsMin = Vector3.Zero,
        BoundsMax = Vector3.Zero, Radius = 1, AnimationScale = 1, Animations = animations, Root = Node(name),
    };

    [Fact]
    public void ACreateScript_PlaysAClipOnThePlayer_WhoseStartEventReachesItsOwnEventScript()
    {
        using var fixture = new WorldFixture(NwScript);
        // Compiled before the game is there, when both scripts find no player and do nothing.
        fixture.Run("void main() { if (SWMG_GetLastEvent() == \"startwave\" && SWMG_GetLastEventModelName() == \"m_bike\") SWMG_SetSpeed(OBJECT_SELF, 42.0); }", name: "k_mg_event");
        // FALSE as the looping argument is what makes the clip fire-and-forget.
        fixture.Run("void main() { SWMG_PlayAnimation(SWMG_GetPlayer(), \"wave\", FALSE); }", name: "k_mg_create");
        // The track named in the layout and the model named in the Models list are both shared
        // with the world before LoadMiniGame.
        fixture.World.ShareModel("m_track", Model("m_track"));
        fixture.World.ShareModel("m_bike", Model("m_bike", new MdlAnimation
        {
            Name = "wave", Length = 1, TransitionTime = 0, AnimationRoot = "m_bike", Events = [], Root = Node("m_bike"),
        }));
        // The player struct names the track, the model and both scripts by resref: OnCreate plays
        // the clip and OnAnimEvent reacts to its events.
        var player = new GffStruct()
            .Set("TrackName", GffFieldType.ResRef, "m_track")
            .Set("Models", GffFieldType.List, new GffList([new GffStruct().Set("Model", GffFieldType.ResRef, "m_bike")]))
            .Set("Scripts", GffFieldType.Struct, new GffStruct()
                .Set("OnCreate", GffFieldType.ResRef, "k_mg_create").Set("OnAnimEvent", GffFieldType.ResRef, "k_mg_event"));
        // LoadMiniGame reads this MiniGame struct, with Type 1 and that player, from the area.
        var are = new GffStruct().Set("MiniGame", GffFieldType.Struct,
            new GffStruct().Set("Type", GffFieldType.DWord, 1u).Set("Player", GffFieldType.Struct, player));
        var layout = new LytFile();
        layout.Tracks.Add(new LytPoint("m_track", Vector3.Zero));
        MiniGameWorld game = fixture.World.LoadMiniGame(are, layout)!;

        // The create script plays "wave" on m_bike, and the clip's start reaches the event script
        // as "startwave" on m_bike, which sets the speed to 42.
        game.RunCreateScripts();

        ClipRecord clip = Assert.Single(game.Player!.FirstModel!.Layers);
        Assert.Equal(("wave", ClipFlags.FireAndForget), (clip.Name, clip.Flags));
        // Speed 42 can only come from the event script, so it proves the event got there.
        Assert.Equal(42f, game.Player.Speed);
    }

    [Fact]
    public void AWorldUpdate_AsksForAPendingCompanionsArchetype_OnceTheGameHasSettled()
    {
        using var fixture = new WorldFixture();
        // A fresh temporary folder holds the override files, and the finally block deletes it.
        string folder = Directory.CreateTempSubdirectory("pelbenia-archetypes-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "feat.2da"), "2DA V2.0\n\nlabel\n0 FEAT_A\n");
            // The only menu for p_comp at slot 0 offers soldier with six scores.
            File.WriteAllText(Path.Combine(folder, CompanionArchetypeData.FileName), """
                { "format": 1, "archetypes": { "soldier": { "name": "Soldier", "mainStat": "STR" } },
                  "companions": { "p_comp": { "slot": 0, "menu": [ { "archetype": "soldier", "scores": [14, 14, 14, 10, 10, 10] } ] } } }
                """);
            GameData data = fixture.World.Data;
            data.Resources.AddSource(new DirectorySource(folder), ResourcePriority.Override);
            // A shipped mod declaring CompanionArchetypes supplies the patcher, whose features are
            // copied into data.Features.
            var mod = new Mod("archetypes", [GameKind.K1], "1.0.0", "archetypes", "", folder, [])
                { Features = [EngineFeature.CompanionArchetypes], Shipped = true };
            data.Resources.Patcher = ModPatcher.ForMods([mod], GameKind.K1, null);
            data.Features = data.Resources.Patcher!.Features;
            fixture.World.SetArea(id => new GameObject(id, ObjectKind.Area, "area"));
            // ArchetypePending on slot 0 marks the companion whose choice the update should
            // request.
            fixture.World.Party.Available[0] = new PartyNpc(0, "p_comp") { ArchetypePending = true };
            var asked = new List<ArchetypeChoiceRequest>();
            fixture.World.Archetypes.ChoiceRequested += asked.Add;

            // After 0.1 seconds no request has been made yet; after a further 0.5 it is asked
            // once, for slot 0 with the soldier menu.
            fixture.World.Update(0.1f);
            Assert.Empty(asked);
            fixture.World.Update(0.5f);

            Assert.Equal((0, "soldier"), (Assert.Single(asked).Slot, asked[0].Menu.Single().Archetype));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AWorldUpdate_SetsAK1PartyMembersHitPointsAboveTheMaximumBackToIt()
    {
        using var fixture = new WorldFixture();
        // 15 is over the player's maximum of 10 here, and one update brings it back.
        fixture.Player.CurrentHitPoints = 15;

        fixture.World.Update(0.1f);

        Assert.Equal(10, fixture.Player.CurrentHitPoints);
    }
}
