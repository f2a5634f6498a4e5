using System.Numerics;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class LevelAndReachTests {
    [Theory]
    [InlineData(3, 0)]
    [InlineData(4, 1)]
    [InlineData(8, 1)]
    [InlineData(9, 0)]
    public void AnAbilityPointComesEveryFourthLevel(int level, int points) =>
        Assert.Equal(points, LevelRules.AbilityPoints(level));

    [Fact]
    public void ThePlayerCreatedFieldWinsOverBeingThePc() {
        Assert.True(LevelRules.IsPlayerCreated(new CreatureObject(1, "") { IsPC = true }));
        Assert.False(LevelRules.IsPlayerCreated(new CreatureObject(2, "") { IsPC = true, PlayerCreated = 0 }));
        Assert.True(LevelRules.IsPlayerCreated(new CreatureObject(3, "") { PlayerCreated = 1 }));
    }

    [Fact]
    public void ACastReachRemembersWhereItsSearchFoundNoSpot() {
        var reach = new CastReach(true);
        var from = new Vector3(1, 1, 0);
        var aim = new Vector3(10, 0, 0);
        reach.NoSpot(from, aim);

        Assert.True(reach.GivesUp);
        Assert.True(reach.SearchedInVain(from + new Vector3(0.1f, 0, 0), aim));
        Assert.False(reach.SearchedInVain(from + new Vector3(1, 0, 0), aim));
        Assert.False(reach.SearchedInVain(from, aim + new Vector3(0, 1, 0)));
    }

    [Fact]
    public void AUniqueEncounterCreature_IsPickedOnce_EvenWhenTheWaveIsPaddedOut() {
        var boss = new EncounterCreature("boss", 5f, true, EncounterRules.PointsFromCR(5f, EncounterRules.VanillaFractionalMins));
        float pool = 20f;

        var picks = EncounterRules.BuildSpawnList([boss], ref pool, 0f, 3, 3, 0, boss.Points, () => 0, EncounterRules.VanillaFractionalMins);

        Assert.Single(picks);
    }
}
