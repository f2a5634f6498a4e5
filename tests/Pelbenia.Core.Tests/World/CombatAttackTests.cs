using System.Text;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Scripting.Compiler;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>The attack roll's parts: the attack modifier, the defense it is rolled against and the deflection.</summary>
public sealed class CombatAttackTests : IDisposable
{
    // Base item 1 is a blaster, 8 a lightsaber; multiplier set 1 scales level and to-hit one for one.
    private readonly WorldFixture _fixture = new("""
        object PelbeniaGetRuleObject(string sName);
        void PelbeniaSetRuleValue(int nValue);
        """, new Dictionary<string, byte[]>
    {
        ["baseitems.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel weaponwield rangedweapon\n0 Sword 1 ****\n1 Blaster 5 1\n8 Saber 1 ****\n"),
        ["racialtypes.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n0 Human\n"),
        ["autobalance.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel levelmult tohitmult\n0 None 0 0\n1 Set 1 1\n"),
    });

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void AnAutobalancedAttackerAddsItsAttackTermToTheAttackModifier()
    {
        var world = _fixture.World;
        world.Data.Features = EngineFeatures.Of(EngineFeature.TslLevelCap);
        var enemy = _fixture.Enemy();
        int bare = CombatRules.AttackModifier(world, enemy, null);
        enemy.MultiplierSet = 1;
        enemy.PCLevelAtSpawn = 5;
        // Spawned at 5 against its own level 0 (matched at 1): the term is 5 - 1.
        Assert.Equal(bare + 4, CombatRules.AttackModifier(world, enemy, null));
    }

    [Fact]
    public void TheRolledAndTouchAttacksDefenseSeesTheAttacker()
    {
        var world = _fixture.World;
        var hook = NwScriptCompiler.Compile(Encoding.Latin1.GetBytes("""
            void main() { if (PelbeniaGetRuleObject("attacker") != OBJECT_INVALID) PelbeniaSetRuleValue(50); }
            """), "def_hook.nss", _fixture);
        _fixture.AddFile("def_hook.ncs", hook.Code);
        var fix = new ModFix("f", "f", "", ModSaveLevel.Any, []) { RuleHooks = [new ModRuleHook("Defense", "def_hook")] };
        world.Data.Resources.Patcher = ModPatcher.ForMods([new Mod("m", [GameKind.K1], "1.0.0", "m", "", "/mods/m", [fix])], GameKind.K1, null);
        var enemy = _fixture.Enemy();
        int defense = CharacterRules.Defense(world, _fixture.Player) + 50;

        Assert.Equal(defense, CombatRules.RollAttack(world, enemy, _fixture.Player, false, -1).Defense);
        CombatRules.TouchAttack(world, enemy, _fixture.Player, false, feedback: true);
        Assert.Contains(_fixture.Log, line => line.Contains($"vs. {defense}:"));
    }

    [Fact]
    public void AnItemsBoltDeflectPropertyCountsInTheDeflectionItemsTerm()
    {
        var world = _fixture.World;
        var saber = world.Add(id => new ItemObject(id, "saber") { BaseItem = 8 });
        saber.Properties.Add(new ItemProperty(ItemPropertyRows.BoltDeflectIncrease, 0, 0, 2, 0, 0));
        _fixture.Player.Equipment[InventorySlots.RightWeapon] = saber;
        _fixture.Player.Feats.Add(24);
        world.SyncEquippedItemEffects(_fixture.Player);
        var enemy = _fixture.Enemy();
        enemy.Equipment[InventorySlots.RightWeapon] = world.Add(id => new ItemObject(id, "blaster") { BaseItem = 1 });
        enemy.Abilities[(int)Ability.Dexterity] = 100;

        var roll = CombatRules.RollAttack(world, enemy, _fixture.Player, false, -1);

        Assert.Equal(2, roll.Deflection!.ItemBonus);
    }
}
