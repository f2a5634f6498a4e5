using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public sealed class EffectAndPartyTests : IDisposable
{
    private readonly WorldFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void ATemporaryEffect_IsKeptUnderAFreshIdUntilRemoved()
    {
        var world = _fixture.World;
        var template = new Effect(EffectTypes.AttackIncrease);
        template.Ints[0] = 2;

        world.ApplyEffect(_fixture.Player, template, EffectDuration.Temporary, 6f);
        world.ApplyEffect(_fixture.Player, template, EffectDuration.Temporary, 6f);

        var kept = _fixture.Player.Effects.Where(e => e.Type == EffectTypes.AttackIncrease).ToList();
        Assert.Equal(2, kept.Count);
        Assert.NotEqual(kept[0].Id, kept[1].Id);
        Assert.Equal(world.Time + 6, kept[0].ExpiresAt, 3);

        world.RemoveEffect(_fixture.Player, kept[0].Id);
        Assert.Equal([kept[1]], _fixture.Player.Effects.Where(e => e.Type == EffectTypes.AttackIncrease));
    }

    [Fact]
    public void AnAttackIncreaseWithoutAnAmount_IsRefused()
    {
        var world = _fixture.World;

        world.ApplyEffect(_fixture.Player, new Effect(EffectTypes.AttackIncrease), EffectDuration.Permanent, 0f);

        Assert.DoesNotContain(_fixture.Player.Effects, e => e.Type == EffectTypes.AttackIncrease);
    }

    [Fact]
    public void APartyTakesTwoCompanions_AndOneThatLeavesIsNoLongerAMember()
    {
        var world = _fixture.World;
        var companions = Enumerable.Range(0, 3).Select(slot =>
        {
            world.Party.Available[slot] = new PartyNpc(slot, "npc" + slot);
            return world.Add(id => new CreatureObject(id, "npc" + slot));
        }).ToList();

        Assert.True(world.AddPartyMember(0, companions[0]));
        Assert.True(world.AddPartyMember(1, companions[1]));
        Assert.False(world.AddPartyMember(2, companions[2]));
        Assert.Contains(companions[1], world.PartyMembers);

        Assert.True(world.RemovePartyMember(1));
        Assert.DoesNotContain(companions[1], world.PartyMembers);
        Assert.Equal([0], world.Party.Members);
    }

    [Fact]
    public void ACarriedState_GivesTheRebuiltCreatureItsSavedAppearance()
    {
        var world = _fixture.World;
        var npc = world.Add(id => new CreatureObject(id, "npc") { AppearanceType = 4 });
        var rebuilt = world.Add(id => new CreatureObject(id, "npc"));

        CreatureState.Of(npc).ApplyTo(world, rebuilt);

        Assert.Equal(4, rebuilt.AppearanceType);
    }
}
