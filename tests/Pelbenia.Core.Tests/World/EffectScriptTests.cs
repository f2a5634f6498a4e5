/*
 * Runs small scripts compiled against a cut-down engine function table and checks how the effects
 * they build land on the fixture's player. Each test passes a main body to fixture.Run. The effect
 * constructors and ApplyEffectToObject reach the world's effect handling, and the assertions then
 * read hit points, abilities, temporary hit points, state or the attack modifier. The player
 * starts with 10 hit points and Strength and Dexterity at 10, and the expected numbers below are
 * built on that.
 */
using System.Text;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>Compiled scripts making effects through EffectFunctions and applying them to the player.</summary>
public sealed class EffectScriptTests : IDisposable
{
    // The fixture's install lacks the talk table a heal's feedback reads, the two tables damage
    // and visuals read, and the race, base item and melee cost tables the attack modifier reads.
    private readonly WorldFixture _fixture = new(NwScript, new Dictionary<string, byte[]>
    {
        ["dialog.tlk"] = TlkFile.Write(0, []),
        ["animations.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nname\n0 ****\n"),
        ["visualeffects.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel Type_FD ProgFX_Duration\n1001 Hit F ****\n"),
        ["racialtypes.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n0 Human\n"),
        ["baseitems.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel weaponwield rangedweapon\n0 Sword 1 ****\n"),
        ["iprp_meleecost.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel value\n0 None 0\n1 Plus3 3\n"),
    });

    public void Dispose() => _fixture.Dispose();

    /// <summary>
    /// The two define lines declare effect as the single engine structure, so scripts can hold and
    /// pass effect values, and the integer constants are the duration codes the tests use.
    /// </summary>
    private const string NwScript = """
        #define ENGINE_NUM_STRUCTURES 1
        #define ENGINE_STRUCTURE_0 effect
        int DURATION_TYPE_INSTANT = 0;
        int DURATION_TYPE_PERMANENT = 2;
        void ApplyEffectToObject(int nDurationType, effect eEffect, object oTarget, float fDuration = 0.0f);
        effect EffectHeal(int nDamageToHeal);
        effect EffectDamage(int nDamageAmount, int nDamageType = 8, int nDamagePower = 0);
        effect EffectAbilityIncrease(int nAbilityToIncrease, int nModifyBy);
        effect EffectAbilityDecrease(int nAbility, int nModifyBy);
        effect EffectTemporaryHitpoints(int nHitPoints);
        effect EffectVisualEffect(int nVisualEffectId, int nMissEffect = 0);
        effect EffectLinkEffects(effect eChildEffect, effect eParentEffect);
        effect EffectStunned();
        effect GetFirstEffect(object oCreature);
        effect GetNextEffect(object oCreature);
        int GetIsEffectValid(effect eEffect);
        void RemoveEffect(object oCreature, effect eEffect);
        effect EffectAttackDecrease(int nPenalty, int nModifierType = 0);
        """;

    [Fact]
    public void DamageThenHealLeavesTheDifference()
    {
        var fixture = _fixture;
        fixture.Run("""
            void main() {
                ApplyEffectToObject(DURATION_TYPE_INSTANT, EffectDamage(6), OBJECT_SELF);
                ApplyEffectToObject(DURATION_TYPE_INSTANT, EffectHeal(4), OBJECT_SELF);
            }
            """);
        // 10 minus 6 damage leaves 4, and healing 4 gives 8, so the heal adds to what the damage
        // left instead of restoring to full.
        Assert.Equal(8, fixture.Player.CurrentHitPoints);
    }

    [Fact]
    public void AbilityDecreaseTakesTheAmountOffTheNamedAbility()
    {
        var fixture = _fixture;
        // Ability index 1 is Dexterity here.
        fixture.Run("void main() { ApplyEffectToObject(DURATION_TYPE_PERMANENT, EffectAbilityDecrease(1, 3), OBJECT_SELF); }");
        // Dexterity drops from 10 to 7, and the unchanged Strength shows that only the named
        // ability is touched.
        Assert.Equal(7, fixture.Player.EffectiveAbility(Ability.Dexterity));
        Assert.Equal(10, fixture.Player.EffectiveAbility(Ability.Strength));
    }

    [Fact]
    public void LinkedPairAppliesBothAndIsRemovedTogether()
    {
        var fixture = _fixture;
        fixture.Run("""
            void main() {
                effect eLink = EffectLinkEffects(EffectTemporaryHitpoints(5), EffectAbilityIncrease(0, 2));
                ApplyEffectToObject(DURATION_TYPE_PERMANENT, eLink, OBJECT_SELF);
            }
            """);
        // AbilityIncrease(0, 2) raised Strength from 10 to 12, and the linked temporary hit points
        // gave 5.
        Assert.Equal(12, fixture.Player.EffectiveAbility(Ability.Strength));
        Assert.Equal(5, fixture.Player.TemporaryHitPoints);

        // The loop removes each effect while walking the list with GetFirstEffect and
        // GetNextEffect, and the list must still end up empty; this script runs under its own
        // name.
        fixture.Run("""
            void main() {
                effect e = GetFirstEffect(OBJECT_SELF);
                while (GetIsEffectValid(e)) {
                    RemoveEffect(OBJECT_SELF, e);
                    e = GetNextEffect(OBJECT_SELF);
                }
            }
            """, name: "strip");
        // Removing the linked pair undoes both parts: Strength is back to 10 and there are no
        // temporary hit points.
        Assert.Empty(fixture.Player.Effects);
        Assert.Equal(10, fixture.Player.EffectiveAbility(Ability.Strength));
        Assert.Equal(0, fixture.Player.TemporaryHitPoints);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public void VisualEffectReachesTheWorldsVisualEvents(int miss, bool missed)
    {
        var fixture = _fixture;
        var played = new List<VisualEffectPlayed>();
        fixture.World.VisualEffect += played.Add;
        // The miss argument of 0 or 1 arrives as the event's Miss flag, and 1001 is the row that
        // the install's visualeffects.2da provides.
        fixture.Run($"void main() {{ ApplyEffectToObject(DURATION_TYPE_INSTANT, EffectVisualEffect(1001, {miss}), OBJECT_SELF); }}");
        // Assert.Single also checks that the instant effect raised the event exactly once.
        var visual = Assert.Single(played);
        Assert.Equal((1001, missed), (visual.Row, visual.Miss));
        Assert.Same(fixture.Player, visual.Target);
    }

    [Fact]
    public void AttackDecreaseAndAnEquippedEnhancementEachCountOnceInTheAttackModifier()
    {
        var fixture = _fixture;
        // The baseline is taken with no weapon argument before any effect, and both later results
        // are measured against it.
        int bare = CombatRules.AttackModifier(fixture.World, fixture.Player, null);
        fixture.Run("void main() { ApplyEffectToObject(DURATION_TYPE_PERMANENT, EffectAttackDecrease(2), OBJECT_SELF); }");
        Assert.Equal(bare - 2, CombatRules.AttackModifier(fixture.World, fixture.Player, null));

        var sword = fixture.World.Add(id => new ItemObject(id, "sword"));
        sword.Properties.Add(new ItemProperty(ItemPropertyRows.Enhancement, 0, 0, 1, 0, 0));
        fixture.Player.Equipment[InventorySlots.RightWeapon] = sword;
        // After equipping, the sync call is what brings the sword's properties into the modifier.
        fixture.World.SyncEquippedItemEffects(fixture.Player);
        // bare + 1 is the decrease of 2 together with a bonus of 3, which matches the Plus3 row of
        // the melee cost table; if either one counted twice, the total would be off.
        Assert.Equal(bare + 1, CombatRules.AttackModifier(fixture.World, fixture.Player, null));
    }

    [Fact]
    public void StunnedPutsTheCreatureInTheStunState()
    {
        var fixture = _fixture;
        fixture.Run("void main() { ApplyEffectToObject(DURATION_TYPE_PERMANENT, EffectStunned(), OBJECT_SELF); }");
        // A stun shows as the creature's highest state and also takes away Commandable.
        Assert.Equal(EffectTypes.StateStunned, fixture.Player.HighestState);
        Assert.False(fixture.Player.Commandable);
    }
}
