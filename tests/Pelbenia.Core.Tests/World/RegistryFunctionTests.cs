/*
 * Checks that script engine functions reach the world state they belong to. Each test gives a
 * WorldFixture only the nwscript declarations it calls, plus any install files it needs. It then
 * compiles and runs a one-line main as some caller and reads the effect off the world or the
 * caller. Values that the functions return are stored with SetLocalNumber, so they can be read
 * back from the caller's LocalNumbers. Every fixture is disposed when its test ends.
 */
using System.Numerics;
using System.Text;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Layout;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.World;
using Pelbenia.Core.World.MiniGames;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class RegistryFunctionTests
{
    [Fact]
    public void AFakeCastAtAnObject_IsScheduledAsAFakeCastOnTheScriptPath()
    {
        // A spells.2da with rows 0 and 1 is supplied, so spell 1 exists in the table.
        using var fixture = new WorldFixture("void ActionCastFakeSpellAtObject(int nSpell, object oTarget, int nProjectilePathType = 0);\n",
            new Dictionary<string, byte[]> { ["spells.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n0 A\n1 B\n") });

        fixture.Run("void main() { ActionCastFakeSpellAtObject(1, OBJECT_SELF, 4); }");

        SpellCast cast = Assert.Single(fixture.Player.ScheduledAttacks).Cast!;
        // The cast is the player's only scheduled attack, marked Fake. The script's path type of 4
        // is stored on it as 5.
        Assert.Equal((1, true, 5), (cast.Spell, cast.Fake, cast.PathType));
    }

    [Fact]
    public void MusicAndAmbientCalls_ReachTheAreasMusic()
    {
        using var fixture = new WorldFixture("void MusicBackgroundStop(object oArea);\nvoid MusicBattleChange(object oArea, int nTrack);\n"
            + "void AmbientSoundSetDayVolume(object oArea, int nVolume);\n");
        // The music object is set on the world before the script runs. Its tables find nothing for
        // any lookup, and its Random is seeded.
        var music = fixture.World.Music = new AreaMusic(new MusicTables(_ => null, _ => null, _ => []), GitAreaAudio.Defaults, new Random(1));

        fixture.Run("void main() { MusicBackgroundStop(OBJECT_SELF); MusicBattleChange(OBJECT_SELF, 7); AmbientSoundSetDayVolume(OBJECT_SELF, 40); }");

        Assert.Equal((false, 7, 40), (music.BackgroundOn, music.BattleTrack, music.AmbientDayVolume));
    }

    [Fact]
    public void RumbleCalls_QueueAndStopThePattern_AndAnswerWhetherTheyDid()
    {
        using var fixture = new WorldFixture("int PlayRumblePattern(int nPattern);\nint StopRumblePattern(int nPattern);\n"
            + "void SetLocalNumber(object oObject, int nIndex, int nValue);\n");
        // Only pattern 0 is registered, so the script's pattern 3 is unknown.
        var rumble = fixture.World.Rumble = new Rumble(new RumblePatterns([new RumblePattern(0, "hit", true, RumbleCurve.Empty, RumbleCurve.Empty)]));

        fixture.Run("void main() { SetLocalNumber(OBJECT_SELF, 0, PlayRumblePattern(0)); SetLocalNumber(OBJECT_SELF, 1, PlayRumblePattern(3)); }");
        Assert.True(rumble.IsActive(0));
        // The stop script is compiled under its own name, because Run writes each script as
        // name.ncs.
        fixture.Run("void main() { SetLocalNumber(OBJECT_SELF, 2, StopRumblePattern(0)); }", name: "stop");

        // Index 0 holds 1 because pattern 0 played. Index 1 holds 0 because pattern 3 is unknown.
        // Index 2 holds 1 because pattern 0 was stopped.
        Assert.Equal([1, 0, 1], Enumerable.Range(0, 3).Select(i => fixture.Player.LocalNumbers[i]));
        Assert.False(rumble.IsActive(0));
    }

    [Fact]
    public void TrapGettersOnATrappedDoorOrPlaceable_ReadItsOwnTrap()
    {
        using var fixture = new WorldFixture("int GetTrapDisarmable(object oTrapObject);\nint GetTrapDetectable(object oTrapObject);\n"
            + "int GetTrapBaseType(object oTrapObject);\nint GetTrapOneShot(object oTrapObject);\n"
            + "void SetLocalNumber(object oObject, int nIndex, int nValue);\n");
        var door = fixture.World.Add(id => new DoorObject(id, "door")
            { TrapFlag = true, TrapType = 3, TrapDisarmable = true, TrapDetectable = true, TrapOneShot = true });
        // The chest leaves TrapDisarmable and TrapOneShot unset. Its getters therefore return 0
        // for those, while detectable and type 5 are read through.
        var placeable = fixture.World.Add(id => new PlaceableObject(id, "chest") { TrapFlag = true, TrapType = 5, TrapDetectable = true });
        const string Script = "void main() { SetLocalNumber(OBJECT_SELF, 0, GetTrapDisarmable(OBJECT_SELF)); SetLocalNumber(OBJECT_SELF, 1, GetTrapDetectable(OBJECT_SELF));"
            + " SetLocalNumber(OBJECT_SELF, 2, GetTrapBaseType(OBJECT_SELF)); SetLocalNumber(OBJECT_SELF, 3, GetTrapOneShot(OBJECT_SELF)); }";

        fixture.Run(Script, door.Id);
        // The same script runs with each object as caller, so each object's own LocalNumbers hold
        // its results.
        fixture.Run(Script, placeable.Id, "chest");

        Assert.Equal([1, 1, 3, 1], Enumerable.Range(0, 4).Select(i => door.LocalNumbers[i]));
        Assert.Equal([0, 1, 5, 0], Enumerable.Range(0, 4).Select(i => placeable.LocalNumbers[i]));
    }

    /// <summary>
    /// A bare header node, used as the root of the shared track model.
    /// </summary>
    private static MdlNode Node(string name) => new() { Name = name, NodeNumber = 0, NameIndex = 0, Flags = MdlNodeFlags.Header };

    [Fact]
    public void AMiniGameFollowersDamageScript_ReadsTheLastHitPointChange()
    {
        using var fixture = new WorldFixture("int SWMG_GetLastHPChange();\nvoid SWMG_SetSpeed(object oFollower, float fSpeed);\n");
        // The OnDamage script sets speed 42 only when GetLastHPChange returns -3. A speed of 42
        // therefore shows that the change reached the script.
        fixture.Run("void main() { if (SWMG_GetLastHPChange() == -3) SWMG_SetSpeed(OBJECT_SELF, 42.0); }", name: "k_mg_damage");
        // The model is shared under m_track, the name used by both the player struct's TrackName
        // and the layout's track.
        fixture.World.ShareModel("m_track", new MdlModel
        {
            Name = "m_track", SupermodelName = "", Classification = default, IsTsl = false, BoundsMin = Vector3.Zero,
            BoundsMax = Vector3.Zero, Radius = 1, AnimationScale = 1, Animations = [], Root = Node("m_track"),
        });
        var player = new GffStruct()
            .Set("TrackName", GffFieldType.ResRef, "m_track")
            .Set("Hit_Points", GffFieldType.Int, 10)
            .Set("Scripts", GffFieldType.Struct, new GffStruct().Set("OnDamage", GffFieldType.ResRef, "k_mg_damage"));
        // Gives LoadMiniGame an area whose MiniGame struct has Type 1 and the player struct,
        // together with the layout.
        var are = new GffStruct().Set("MiniGame", GffFieldType.Struct,
            new GffStruct().Set("Type", GffFieldType.DWord, 1u).Set("Player", GffFieldType.Struct, player));
        var layout = new LytFile();
        layout.Tracks.Add(new LytPoint("m_track", Vector3.Zero));
        MiniGameWorld game = fixture.World.LoadMiniGame(are, layout)!;

        game.Damage(game.Player!, -3);

        Assert.Equal(42f, game.Player!.Speed);
    }
}
