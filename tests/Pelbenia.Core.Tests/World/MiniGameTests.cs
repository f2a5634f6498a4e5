/*
 * Checks the mini-game pieces one at a time: reading an ARE mini-game struct into player, enemy
 * and obstacle records; mapping buttons to actions by game and mini-game type; folding stick input
 * into key input; the race gauge; segment geometry; and the bolt's swing matrix. Each test builds
 * its inputs inline and calls a static entry point, so no test depends on another.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.World.MiniGames;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class MiniGameTests
{
    /// <summary>
    /// Builds a Scripts struct that sets only OnHitBullet, so every other script slot must come
    /// back empty, as the OnCreate check shows.
    /// </summary>
    private static GffStruct Scripts(string onHitBullet) => new GffStruct().Set("OnHitBullet", GffFieldType.ResRef, onHitBullet);

    [Fact]
    public void TheAreStruct_GivesThePlayerEnemiesAndObstacles_WithScriptsBySituation()
    {
        // Only TunnelPosX is given, so the tunnel position's Y and Z must read as zero. The model
        // entry has no second field and reads back with false beside its name.
        var player = new GffStruct()
            .Set("TrackName", GffFieldType.ResRef, "m_track")
            .Set("Maximum_Speed", GffFieldType.Float, 200f)
            .Set("TunnelPosX", GffFieldType.Float, 5f)
            .Set("Scripts", GffFieldType.Struct, Scripts("k_player_hit"))
            .Set("Models", GffFieldType.List, new GffList([new GffStruct().Set("Model", GffFieldType.ResRef, "m_bike")]));
        // The struct id given to GffStruct becomes the enemy's ListIndex (3 here), and a Trigger
        // byte of 1 reads as true.
        var pad = new GffStruct(3).Set("Trigger", GffFieldType.Byte, (byte)1).Set("Scripts", GffFieldType.Struct, Scripts("k_pad"));
        var obstacle = new GffStruct().Set("Name", GffFieldType.String, "m_mine").Set("Scripts", GffFieldType.Struct, Scripts("k_mine"));
        var root = new GffStruct().Set("MiniGame", GffFieldType.Struct, new GffStruct()
            .Set("Type", GffFieldType.DWord, 2u)
            .Set("Player", GffFieldType.Struct, player)
            .Set("Enemies", GffFieldType.List, new GffList([pad]))
            .Set("Obstacles", GffFieldType.List, new GffList([obstacle])));

        AreMiniGame game = AreMiniGame.Read(root)!;

        Assert.Equal((int)MiniGameType.TSL, game.Type);
        Assert.Equal("m_track", game.Player!.Track);
        Assert.Equal(200f, game.Player.MaxSpeed);
        Assert.Equal(new Vector3(5, 0, 0), game.Player.TunnelPos);
        Assert.Equal(("m_bike", false), game.Player.Models.Single());
        Assert.Equal("k_player_hit", game.Player.Scripts[(int)MiniGameScript.OnHitBullet]);
        Assert.Equal("", game.Player.Scripts[(int)MiniGameScript.OnCreate]);
        Assert.True(game.Enemies.Single().Trigger);
        Assert.Equal(3, game.Enemies.Single().ListIndex);
        Assert.Equal("k_mine", game.Obstacles.Single().Scripts[(int)MiniGameScript.OnHitBullet]);
    }

    /// <summary>
    /// The same button changes meaning. The right shoulder does nothing in a K1 type 1 game but
    /// fires in type 2. In TSL the right mouse button fires in type 2 but brakes in type 1.
    /// </summary>
    [Theory]
    [InlineData(GameKind.K1, 1, MiniGameButton.PadRightShoulder, MiniGameAction.None)]
    [InlineData(GameKind.K1, 2, MiniGameButton.PadRightShoulder, MiniGameAction.Fire)]
    [InlineData(GameKind.K1, 1, MiniGameButton.MouseLeft, MiniGameAction.Fire)]
    [InlineData(GameKind.TSL, 2, MiniGameButton.MouseRight, MiniGameAction.Fire)]
    [InlineData(GameKind.TSL, 1, MiniGameButton.MouseRight, MiniGameAction.Brake)]
    [InlineData(GameKind.TSL, 1, MiniGameButton.PadA, MiniGameAction.Accelerate)]
    public void AButton_MeansWhatTheGameAndTheMiniGameTypeMakeIt(GameKind game, int type, MiniGameButton button, MiniGameAction action)
        => Assert.Equal(action, MiniGameButtons.ActionOf(game, type, button));

    [Fact]
    public void APress_SetsItsFlagOnly_AndNoneChangesNothing()
    {
        MiniGameInput input = default;

        MiniGameButtons.Press(ref input, MiniGameAction.Brake);
        MiniGameButtons.Press(ref input, MiniGameAction.None);

        Assert.True(input.Brake);
        Assert.False(input.Fire || input.Accelerate);
    }

    [Fact]
    public void TheStick_AddsAndClampsInTheTurret_ButReplacesRaceSteeringOnlyOffCentre()
    {
        // Worked values: in the TSL turret the stick adds, so 0.8 + 0.5 = 1.3 is clamped to 1 and
        // -0.2 + 0.1 = -0.1. In the race a centred stick (x = 0) leaves the key steer at 0.8 even
        // with y at 0.9, while x = -0.4 replaces it and is also kept as StickSteer.
        var keys = new MiniGameInput { Steer = 0.8f, Vertical = -0.2f };

        MiniGameInput turret = MiniGamePad.AddStick(keys, (int)MiniGameType.TSL, new Vector2(0.5f, 0.1f));
        MiniGameInput centred = MiniGamePad.AddStick(keys, (int)MiniGameType.Race, new Vector2(0f, 0.9f));
        MiniGameInput pushed = MiniGamePad.AddStick(keys, (int)MiniGameType.Race, new Vector2(-0.4f, 0f));

        Assert.Equal(1f, turret.Steer);
        Assert.Equal(-0.1f, turret.Vertical, 5);
        Assert.Equal(0.8f, centred.Steer);
        Assert.Equal(-0.4f, pushed.Steer);
        Assert.Equal(-0.4f, pushed.StickSteer);
    }

    /// <summary>
    /// The marks do not lie on one line: 60 gives 0.2 but 125 gives 0.5. The needle is therefore
    /// linear only between neighbouring marks and reaches 1 at 450.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f)]
    [InlineData(60f, 0.2f)]
    [InlineData(125f, 0.5f)]
    [InlineData(450f, 1f)]
    public void TheGaugeNeedle_MovesLinearlyBetweenItsMarks(float speed, float fraction)
        => Assert.Equal(fraction, RaceHud.GaugeFraction(speed), 5);

    [Fact]
    public void ASegment_OnlyGrazingTheBox_DoesNotMeetIt()
    {
        // Both segments run along y from -2 to 2 past a box at the origin with size 1. The one at
        // x = 1 only touches its face and is rejected; the one at x = 0.9 passes through.
        Assert.False(MiniGameGeometry.SegmentInBox(new Vector3(1, -2, 0), new Vector3(1, 2, 0), Vector3.Zero, 1f));
        Assert.True(MiniGameGeometry.SegmentInBox(new Vector3(0.9f, -2, 0), new Vector3(0.9f, 2, 0), Vector3.Zero, 1f));
    }

    /// <summary>
    /// The segments run along z at (0, 0) and (3, 4). Their straight gap is 5, but the expected 4
    /// is the y difference, the largest single axis.
    /// </summary>
    [Fact]
    public void TheSegmentGap_IsMeasuredAlongItsLargestAxis()
        => Assert.Equal(4f, MiniGameGeometry.SegmentSegmentDistance(
            Vector3.Zero, new Vector3(0, 0, 1), new Vector3(3, 4, 0), new Vector3(3, 4, 1)), 4);

    [Fact]
    public void ASegmentThroughATriangle_MeetsItAtItsFraction_AndOneStoppingShortDoesNot()
    {
        Vector3 a = new(-1, -1, 0), b = new(1, -1, 0), c = new(0, 1, 0);

        // From z = 1 to z = -3 the segment crosses the plane z = 0 at t = 1 / 4 = 0.25. From z = 3
        // to z = 1 it ends before the plane, so there is no hit.
        Assert.Equal(0.25f, MiniGameGeometry.SegmentTriangleT(new Vector3(0, 0, 1), new Vector3(0, 0, -3), a, b, c)!.Value, 5);
        Assert.Null(MiniGameGeometry.SegmentTriangleT(new Vector3(0, 0, 3), new Vector3(0, 0, 1), a, b, c));
    }

    [Fact]
    public void ABoltHeadingStraightDown_IsTurnedOver_AndOneHeadingUpIsLeftAlone()
    {
        // Heading along +Z needs no turn, so the result is the identity. Heading along -Z gives a
        // matrix that carries +Z onto -Z.
        Assert.Equal(Matrix4x4.Identity, MiniBolt.Swing(Vector3.UnitZ));
        Vector3 down = Vector3.Transform(Vector3.UnitZ, MiniBolt.Swing(-Vector3.UnitZ));
        Assert.Equal(-1f, down.Z, 5);
    }
}
