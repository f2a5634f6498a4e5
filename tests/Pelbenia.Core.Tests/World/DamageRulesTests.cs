using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class DamageRulesTests {
    [Theory]
    [InlineData(0, -1)]
    [InlineData(1, 0)]
    [InlineData(3, 2)]
    [InlineData(12, 4)]
    [InlineData(1 << 15, -1)]
    public void ABonusMaskFallsInTheBucketOfItsRoundedLogarithm(int mask, int bucket) =>
        Assert.Equal(bucket, DamageEffects.Bucket(mask));

    [Fact]
    public void AFilledDamageSlotNeverDropsBackToEmpty() {
        int[] list = [0, 5];

        DamageEffects.AddDamage(list, 0, -3);
        DamageEffects.AddDamage(list, 1, -10);
        DamageEffects.AddDamage(list, -1, 100);

        Assert.Equal(new[] { 0, 1 }, list);
    }

    [Theory]
    [InlineData(0, 2, true)]
    [InlineData(3, 6, true)]
    [InlineData(7, 8, true)]
    [InlineData(2, 1, false)]
    [InlineData(7, 6, false)]
    public void AHandFilterPassesItsOwnCodes(int code, int hand, bool passes) =>
        Assert.Equal(passes, DamageEffects.HandPasses(code, hand));

    [Theory]
    [InlineData(DamageTypes.Fire, DamageTypes.Fire)]
    [InlineData(16391, DamageTypes.Universal)]
    [InlineData(-1, DamageTypes.Universal)]
    public void AnUnknownDamageTypeBecomesUniversal(int type, int corrected) =>
        Assert.Equal(corrected, DamageTypes.Correct(type));
}
