using System.Text;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>The damage of a weapon hit, rolled by CombatRules.RollDamage: the player's sword deals
/// 5d1 slashing, a +1 enhancement (iprp_damagecost row 1) adds 3d1.</summary>
public sealed class CombatDamageTests : IDisposable
{
    private readonly WorldFixture _fixture = new(NwScript, new Dictionary<string, byte[]>
    {
        ["dialog.tlk"] = TlkFile.Write(0, []),
        ["racialtypes.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n0 Human\n"),
        ["baseitems.2da"] = Encoding.ASCII.GetBytes(
            "2DA V2.0\n\nlabel numdice dietoroll damageflags weaponwield rangedweapon\n0 Sword 5 1 4 1 ****\n"),
        ["iprp_meleecost.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel value\n0 None 0\n1 Plus1 1\n"),
        ["iprp_damagecost.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel numdice die rank\n0 None 0 0 0\n1 Plus3 3 1 1\n"),
    });

    public void Dispose() => _fixture.Dispose();

    private const string NwScript = """
        #define ENGINE_NUM_STRUCTURES 1
        #define ENGINE_STRUCTURE_0 effect
        int DURATION_TYPE_PERMANENT = 2;
        void ApplyEffectToObject(int nDurationType, effect eEffect, object oTarget, float fDuration = 0.0f);
        effect EffectDamageIncrease(int nBonus, int nDamageType = 8);
        effect EffectDamageResistance(int nDamageType, int nAmount, int nLimit = 0);
        int PelbeniaGetRuleInt(string sName);
        void PelbeniaSetRuleValue(int nValue);
        """;

    private CreatureObject ArmedPlayer(int enhancement = 0)
    {
        var sword = _fixture.World.Add(id => new ItemObject(id, "sword"));
        if (enhancement > 0) sword.Properties.Add(new ItemProperty(ItemPropertyRows.Enhancement, 0, 0, enhancement, 0, 0));
        _fixture.Player.Equipment[InventorySlots.RightWeapon] = sword;
        _fixture.World.SyncEquippedItemEffects(_fixture.Player);
        return _fixture.Player;
    }

    [Fact]
    public void AnEnhancementAndADamageIncreaseEachRaiseAHitOnce()
    {
        var player = ArmedPlayer(enhancement: 1);
        var enemy = _fixture.Enemy();
        Assert.Equal(8, CombatRules.RollDamage(_fixture.World, player, false, false, -1, enemy));

        _fixture.Run("void main() { ApplyEffectToObject(DURATION_TYPE_PERMANENT, EffectDamageIncrease(1, 4), OBJECT_SELF); }");
        Assert.Equal(11, CombatRules.RollDamage(_fixture.World, player, false, false, -1, enemy));
    }

    [Fact]
    public void AHitBooksItsDamageUnderTheWeaponsTypeAndTheTargetsResistanceSoaksIt()
    {
        var player = ArmedPlayer();
        var enemy = _fixture.Enemy();
        var breakdown = new int[15];
        Assert.Equal(5, CombatRules.RollDamage(_fixture.World, player, false, false, -1, enemy, breakdown: breakdown));
        Assert.Equal((0, 5, 5), (breakdown[0], breakdown[DamageEffects.Bucket(4)], breakdown[14]));

        _fixture.Run("void main() { ApplyEffectToObject(DURATION_TYPE_PERMANENT, EffectDamageResistance(4, 2), OBJECT_SELF); }", enemy.Id);
        Assert.Equal(3, CombatRules.RollDamage(_fixture.World, player, false, false, -1, enemy));
        // A bolt the enemy sends back meets the shooter's soak later, not the enemy's.
        Assert.Equal(5, CombatRules.RollDamage(_fixture.World, player, false, false, -1, enemy, sentBack: true));
    }

    [Fact]
    public void ASneakSwingAddsTheSneakAttackDice()
    {
        var player = ArmedPlayer();
        player.Feats.Add(SneakAttacks.FirstFeat);
        var parts = new DamageBonusParts();
        int damage = CombatRules.RollDamage(_fixture.World, player, false, false, -1, _fixture.Enemy(), parts: parts, sneakSwing: true);
        Assert.InRange(parts.SneakAttack, 1, 6);
        Assert.Equal(5 + parts.SneakAttack, damage);
    }

    [Fact]
    public void AnUnarmedDamageDiceScriptSetsTheUnarmedDiceOfAHitAndOfTheSheet()
    {
        _fixture.Run("void main() { PelbeniaSetRuleValue(PelbeniaGetRuleInt(\"kind\") == 0 ? 4 : 1); }", name: "unarmed");
        var fix = new ModFix("f", "f", "", ModSaveLevel.Any, []) { RuleHooks = [new ModRuleHook("UnarmedDamageDice", "unarmed")] };
        _fixture.World.Data.Resources.Patcher = ModPatcher.ForMods(
            [new Mod("m", [GameKind.K1], "1.0.0", "m", "", "/mods/m", [fix])], GameKind.K1, null);

        Assert.Equal(4, CombatRules.RollDamage(_fixture.World, _fixture.Player, false, false, -1, _fixture.Enemy()));
        Assert.Equal((4, 4), CharacterSheet.DamageRange(_fixture.World, _fixture.Player, false, armed: true));
    }
}
