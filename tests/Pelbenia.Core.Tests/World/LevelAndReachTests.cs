/*
 * Checks level-up rules and related bits of world logic: when ability points are granted and which
 * creature counts as player created. It also checks how a cast reach remembers a failed spot
 * search, how a unique encounter creature is limited to one pick, and how the abilities tab falls
 * back when a creature knows no powers. The last test wires a mod rule hook script into a level-up
 * plan through ModPatcher and checks the picks it grants.
 */
using System.Numerics;
using System.Text;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class LevelAndReachTests {
    /// <summary>
    /// Points come on levels that are multiples of four: 4 and 8 give one, 3 and 9 give none.
    /// </summary>
    [Theory]
    [InlineData(3, 0)]
    [InlineData(4, 1)]
    [InlineData(8, 1)]
    [InlineData(9, 0)]
    public void AnAbilityPointComesEveryFourthLevel(int level, int points) =>
        Assert.Equal(points, LevelRules.AbilityPoints(level));

    [Fact]
    public void ThePlayerCreatedFieldWinsOverBeingThePc() {
        // Being the PC counts when PlayerCreated is unset, but PlayerCreated = 0 overrides it, and
        // PlayerCreated = 1 counts on its own.
        Assert.True(LevelRules.IsPlayerCreated(new CreatureObject(1, "") { IsPC = true }));
        Assert.False(LevelRules.IsPlayerCreated(new CreatureObject(2, "") { IsPC = true, PlayerCreated = 0 }));
        Assert.True(LevelRules.IsPlayerCreated(new CreatureObject(3, "") { PlayerCreated = 1 }));
    }

    [Fact]
    public void ACastReachRemembersWhereItsSearchFoundNoSpot() {
        var reach = new CastReach(true);
        var from = new Vector3(1, 1, 0);
        var aim = new Vector3(10, 0, 0);
        // NoSpot records this start and aim as a search that found no spot.
        reach.NoSpot(from, aim);

        Assert.True(reach.GivesUp);
        // A start moved by 0.1 still counts as the same failed search, but moving it by 1 or
        // changing the aim does not.
        Assert.True(reach.SearchedInVain(from + new Vector3(0.1f, 0, 0), aim));
        Assert.False(reach.SearchedInVain(from + new Vector3(1, 0, 0), aim));
        Assert.False(reach.SearchedInVain(from, aim + new Vector3(0, 1, 0)));
    }

    [Fact]
    public void AUniqueEncounterCreature_IsPickedOnce_EvenWhenTheWaveIsPaddedOut() {
        var boss = new EncounterCreature("boss", 5f, true, EncounterRules.PointsFromCR(5f, EncounterRules.VanillaFractionalMins));
        float pool = 20f;

        // The pool of 20 is passed by ref and the wave asks for 3 creatures, yet the unique boss
        // is picked only once.
        var picks = EncounterRules.BuildSpawnList([boss], ref pool, 0f, 3, 3, 0, boss.Points, () => 0, EncounterRules.VanillaFractionalMins);

        Assert.Single(picks);
    }

    [Fact]
    public void AJediWhoKnowsNoPowerChain_HasNoPowersTab_AfterOneWhoDid() {
        // One power, spell 0, which starts a chain of its own.
        using var fixture = new WorldFixture(files: new Dictionary<string, byte[]> {
            ["feat.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n"),
            ["spells.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel name usertype forcehostile\n0 Push 100 1 1\n"),
        });
        // Both creatures have class 3 at level 1, but only the first knows power 0.
        var knows = fixture.World.Add(id => new CreatureObject(id, "knows"));
        knows.Classes.Add((3, 1));
        knows.KnownPowers[3] = [0];
        var knowsNone = fixture.World.Add(id => new CreatureObject(id, "knowsnone"));
        knowsNone.Classes.Add((3, 1));
        var session = new AbilitiesTabSession();

        session.Show(fixture.World, knows);
        Assert.True(session.SetView(AbilitiesView.Powers));
        // Showing a creature without powers turns the powers tab off and moves the view from
        // Powers back to Skills.
        session.Show(fixture.World, knowsNone);

        Assert.False(session.PowersAvailable);
        Assert.Equal(AbilitiesView.Skills, session.View);
    }

    [Fact]
    public void AGroupOfNoPicks_GetsThePicksTheLevelUpPointsHookRaises() {
        // The extra source declares two rule functions that the hook script below calls.
        using var fixture = new WorldFixture("int PelbeniaGetRuleInt(string sName);\nvoid PelbeniaSetRuleValue(int nValue);\n",
            new Dictionary<string, byte[]> {
                ["dialog.tlk"] = TlkFile.Write(0, []),
                ["feat.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel pelbenia_group\n0 Kata forms\n"),
                ["classes.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n0 Soldier\n"),
                ["featgain.2da"] = Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel\n"),
            });
        // The "points" script returns 1 as the rule value only when the "kind" rule is 5, and 0
        // otherwise.
        fixture.Run("void main() { PelbeniaSetRuleValue(PelbeniaGetRuleInt(\"kind\") == 5 ? 1 : 0); }", name: "points");
        // The fix defines one feat group, "forms", and routes the LevelUpPoints hook to the
        // "points" script.
        var fix = new ModFix("f", "f", "", ModSaveLevel.Any, []) {
            FeatGroups = [new ModFeatGroup("forms", null, "Forms", 0, 0, true)],
            RuleHooks = [new ModRuleHook("LevelUpPoints", "points")],
        };
        // The patcher applies the one mod's fix for K1 when the world data is read.
        fixture.World.Data.Resources.Patcher = ModPatcher.ForMods(
            [new Mod("m", [GameKind.K1], "1.0.0", "m", "", "/mods/m", [fix])], GameKind.K1, null);
        fixture.Player.Classes.Add((0, 1));

        var plan = LevelRules.Plan(fixture.World.Data, fixture.Player, fixture.World);

        // The expected 1 pick can only come from the hook's true branch, so the plan queries it
        // with kind 5 for this group.
        Assert.Equal(1, plan.GroupPicksOf(FeatGroups.Of(fixture.World.Data)!.Groups[0]));
    }
}
