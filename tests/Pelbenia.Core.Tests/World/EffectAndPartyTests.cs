/*
 * Checks how GameWorld applies and removes effects on the fixture's player, and how effects that
 * raise and lower one value undo only their own part when removed. It also covers the
 * two-companion party limit and restoring a saved creature state. Further tests cover which gold a
 * store sale changes and how a special ability picks its caster level and spends a use. Each test
 * gets a fresh WorldFixture, which Dispose releases.
 */
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public sealed class EffectAndPartyTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so no world state carries over between tests.
    /// </summary>
    private readonly WorldFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void ATemporaryEffect_IsKeptUnderAFreshIdUntilRemoved()
    {
        var world = _fixture.World;
        var template = new Effect(EffectTypes.AttackIncrease);
        template.Ints[0] = 2;

        // Applying one template twice keeps two separate effects, each with its own id.
        world.ApplyEffect(_fixture.Player, template, EffectDuration.Temporary, 6f);
        world.ApplyEffect(_fixture.Player, template, EffectDuration.Temporary, 6f);

        var kept = _fixture.Player.Effects.Where(e => e.Type == EffectTypes.AttackIncrease).ToList();
        Assert.Equal(2, kept.Count);
        Assert.NotEqual(kept[0].Id, kept[1].Id);
        // A temporary effect expires at the world time of applying it plus its duration, 6 seconds
        // here.
        Assert.Equal(world.Time + 6, kept[0].ExpiresAt, 3);

        world.RemoveEffect(_fixture.Player, kept[0].Id);
        // Removing by id drops only that effect and leaves the other copy.
        Assert.Equal([kept[1]], _fixture.Player.Effects.Where(e => e.Type == EffectTypes.AttackIncrease));
    }

    [Fact]
    public void AnAttackIncreaseWithoutAnAmount_IsRefused()
    {
        var world = _fixture.World;

        // With no amount set in Ints[0], the attack increase is not added at all.
        world.ApplyEffect(_fixture.Player, new Effect(EffectTypes.AttackIncrease), EffectDuration.Permanent, 0f);

        Assert.DoesNotContain(_fixture.Player.Effects, e => e.Type == EffectTypes.AttackIncrease);
    }

    [Fact]
    public void ADamageImmunityDecreaseThatEnds_LeavesTheImmunityAtZero()
    {
        var world = _fixture.World;
        // Ints[0] is the damage type that the check below asks for (1), and Ints[1] is the
        // percentage taken off (20).
        var decrease = new Effect(EffectTypes.DamageImmunityDecrease);
        decrease.Ints[0] = 1;
        decrease.Ints[1] = 20;

        world.ApplyEffect(_fixture.Player, decrease, EffectDuration.Permanent, 0f);
        // The decrease can push the immunity below zero, here to -20; removing it returns the
        // value to exactly 0.
        Assert.Equal(-20, GameWorld.DamageImmunityPercent(_fixture.Player, 1));

        world.RemoveEffect(_fixture.Player, Assert.Single(_fixture.Player.Effects).Id);
        Assert.Equal(0, GameWorld.DamageImmunityPercent(_fixture.Player, 1));
    }

    [Fact]
    public void ASpeedDecreaseThatEnds_LeavesTheSpeedIncreaseAlone()
    {
        var world = _fixture.World;
        var increase = new Effect(EffectTypes.MovementSpeedIncrease);
        increase.Ints[0] = 20;
        var decrease = new Effect(EffectTypes.MovementSpeedDecrease);
        decrease.Ints[0] = 10;

        world.ApplyEffect(_fixture.Player, increase, EffectDuration.Permanent, 0f);
        world.ApplyEffect(_fixture.Player, decrease, EffectDuration.Permanent, 0f);
        world.RemoveEffect(_fixture.Player, _fixture.Player.Effects.Single(e => e.Type == EffectTypes.MovementSpeedDecrease).Id);

        // Only the +20 increase is left, so the factor is 1 + 20/100 = 1.2.
        Assert.Equal(1.2f, _fixture.Player.MovementFactor, 3);
    }

    [Fact]
    public void AForceResistanceIncreaseThatEnds_TakesTheDecreaseOffOnlyOnce()
    {
        var world = _fixture.World;
        Effect Make(int type, int amount)
        {
            var effect = new Effect(type);
            effect.Ints[0] = amount;
            return effect;
        }

        // After +20, -5 and +10 the total is 25. Removing the +10 must give 20 - 5 = 15, so the
        // decrease is subtracted only once, not a second time.
        world.ApplyEffect(_fixture.Player, Make(EffectTypes.ForceResistanceIncrease, 20), EffectDuration.Permanent, 0f);
        world.ApplyEffect(_fixture.Player, Make(EffectTypes.ForceResistanceDecrease, 5), EffectDuration.Permanent, 0f);
        world.ApplyEffect(_fixture.Player, Make(EffectTypes.ForceResistanceIncrease, 10), EffectDuration.Permanent, 0f);
        world.RemoveEffect(_fixture.Player, _fixture.Player.Effects.Single(e => e.Type == EffectTypes.ForceResistanceIncrease && e.Ints[0] == 10).Id);

        Assert.Equal(15, _fixture.Player.TotalForceResistance);
    }

    [Fact]
    public void APartyTakesTwoCompanions_AndOneThatLeavesIsNoLongerAMember()
    {
        var world = _fixture.World;
        // Each of slots 0 to 2 gets an available party entry and a creature in the world.
        var companions = Enumerable.Range(0, 3).Select(slot =>
        {
            world.Party.Available[slot] = new PartyNpc(slot, "npc" + slot);
            return world.Add(id => new CreatureObject(id, "npc" + slot));
        }).ToList();

        Assert.True(world.AddPartyMember(0, companions[0]));
        Assert.True(world.AddPartyMember(1, companions[1]));
        // A third member is refused, because the party takes two companions.
        Assert.False(world.AddPartyMember(2, companions[2]));
        Assert.Contains(companions[1], world.PartyMembers);

        Assert.True(world.RemovePartyMember(1));
        Assert.DoesNotContain(companions[1], world.PartyMembers);
        // Party.Members holds slot numbers, so after slot 1 leaves only slot 0 remains.
        Assert.Equal([0], world.Party.Members);
    }

    [Fact]
    public void ACarriedState_GivesTheRebuiltCreatureItsSavedAppearance()
    {
        var world = _fixture.World;
        var npc = world.Add(id => new CreatureObject(id, "npc") { AppearanceType = 4 });
        var rebuilt = world.Add(id => new CreatureObject(id, "npc"));

        // Of captures the first creature's state, and ApplyTo copies it onto the rebuilt creature,
        // including appearance 4.
        CreatureState.Of(npc).ApplyTo(world, rebuilt);

        Assert.Equal(4, rebuilt.AppearanceType);
    }

    [Fact]
    public void AStoreOpenedForACreatureOutsideTheParty_LeavesThePartysGoldAlone()
    {
        var world = _fixture.World;
        // A one-row item table and an empty dialog table give the store session the data files it
        // loads.
        _fixture.AddFile("baseitems.2da", System.Text.Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n0 Item\n"));
        _fixture.AddFile("dialog.tlk", Pelbenia.Core.Formats.Tlk.TlkFile.Write(0, []));
        _fixture.Player.Gold = 100;
        var customer = world.Add(id => new CreatureObject(id, "customer"));
        customer.Gold = 500;
        var store = world.Add(id => new StoreObject(id, "store"));
        var item = world.Add(id => new ItemObject(id, "item"));
        store.Inventory.Add(item);
        // The customer is not in the party, so the sale should be paid from the customer's gold.
        var session = new StoreSession(world, store, customer);

        Assert.True(session.Complete(item));

        // The player's 100 gold is unchanged, and the customer's gold is whatever the session
        // reports as credits.
        Assert.Equal(100, _fixture.Player.Gold);
        Assert.Equal(session.Credits, customer.Gold);
    }

    [Fact]
    public void ASpecialAbility_IsCastAtItsReadyEntrysLevel_AndThatUseIsSpent()
    {
        var abilities = _fixture.Player.SpecialAbilities;
        abilities.Add(new SpecialAbility(5, 0, 3));
        abilities.Add(new SpecialAbility(5, 1, 8));

        // Of the two entries for ability 5, the test expects level 8, the third argument of the
        // second entry.
        int level = SpecialAbilityRules.CasterLevel(_fixture.Player, 5);

        Assert.Equal(8, level);
        Assert.True(SpecialAbilityRules.MarkUsed(_fixture.Player, 5, level));
        // After that use is spent, ability 5 has no ready entry left.
        Assert.False(SpecialAbilityRules.HasReady(_fixture.Player, 5));
    }
}
