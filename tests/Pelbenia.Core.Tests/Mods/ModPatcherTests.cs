/*
 * Tests how a patcher built from mods edits resources. It covers 2DA row changes guarded by the
 * value the mod expects, byte replacements in compiled scripts guarded by an expected count, and
 * blocking a fix. It also covers feat group declarations and building from mods of the wrong game
 * or with a duplicate id. The helpers make an empty fix, a K1 mod from given fixes, a two-row feat
 * table, and a change to row 1's cost.
 */
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Resources;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

public class ModPatcherTests {
    private static readonly ResourceId Feat = new("feat", ResourceType.TwoDA);

    private static ModFix Fix(string id) => new(id, id, "", ModSaveLevel.Any, []);

    private static Mod ModOf(string id, params ModFix[] fixes) =>
        new(id, [GameKind.K1], "1.0.0", id, "", "/mods/" + id, fixes);

    /// <summary>
    /// The table has two rows, listed row by row: row 0 is label a with cost 1, and row 1 is label
    /// b with cost 2.
    /// </summary>
    private static byte[] Table() => new TwoDATable(["label", "cost"], ["0", "1"], ["a", "1", "b", "2"]).Write();

    /// <summary>
    /// Describes a change to row 1 that applies only while cost still equals was. Both maps ignore
    /// column case.
    /// </summary>
    private static ModRowChange Change(string was, string set) => new(Feat, 1,
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["cost"] = was },
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["cost"] = set });

    [Fact]
    public void ARowChangeApplies_WhenTheRowIsWhatTheModWasMadeFor() {
        var patcher = ModPatcher.ForMods([ModOf("m", Fix("f") with { Rows = [Change("2", "5")] })], GameKind.K1, null)!;

        Assert.True(patcher.Edits(Feat));
        // Row 1's cost is 2, matching was, so it becomes 5.
        Assert.Equal("5", TwoDATable.Read(patcher.Apply(Feat, Table())).GetString(1, "cost"));
    }

    [Fact]
    public void ARowChangeIsLeftOut_WhenTheRowWasChangedBefore() {
        var log = new List<string>();
        var patcher = ModPatcher.ForMods([ModOf("m", Fix("f") with { Rows = [Change("3", "5")] })], GameKind.K1, log.Add)!;

        // The expected 3 does not match the actual 2, so the row is left alone. The log line,
        // prefixed with the mod and fix ids, names the expected value.
        Assert.Equal("2", TwoDATable.Read(patcher.Apply(Feat, Table())).GetString(1, "cost"));
        Assert.Contains(log, l => l.StartsWith("mod m/f: ") && l.Contains("not \"3\""));
    }

    [Fact]
    public void ABlockedFixTakesNoPartAnyMore() {
        var fix = Fix("f") with { Rows = [Change("2", "5")], RuleHooks = [new ModRuleHook("attack", "my_hook")], LevelCap = 30 };
        var patcher = ModPatcher.ForMods([ModOf("m", fix)], GameKind.K1, null)!;
        Assert.True(patcher.HooksRule("attack"));

        // Blocking takes away every part of the fix at once: its row edit, its rule hook, and its
        // level cap, which drops to 0.
        patcher.Block(new BlockedFix("m", "f", "the override folder", "changed"));

        Assert.False(patcher.Edits(Feat));
        Assert.False(patcher.HooksRule("attack"));
        Assert.Equal(0, patcher.LevelCap);
        Assert.Single(patcher.Blocked);
    }

    [Fact]
    public void NoPatcher_WhenNoModIsForTheGame() {
        var tslOnly = ModOf("m", Fix("f")) with { Games = [GameKind.TSL] };

        // A TSL-only mod gives null, not an empty patcher, when building for K1.
        Assert.Null(ModPatcher.ForMods([tslOnly], GameKind.K1, null));
    }

    [Fact]
    public void CodeIsReplaced_OnlyWhereFoundAsOftenAsExpected() {
        byte[] find = [1, 2, 3, 4], with = [9, 9, 9, 9];
        // The script is 13 zero bytes, then find, a zero byte, and find again, so the pattern
        // occurs twice, first at offset 13.
        var script = new byte[13].Concat(find).Concat(new byte[] { 0 }).Concat(find).ToArray();
        var twice = ModPatcher.ForMods([ModOf("m", Fix("f") with { Codes = [new ModCode("k_test", find, with, 2)] })], GameKind.K1, null)!;
        var once = ModPatcher.ForMods([ModOf("m", Fix("f") with { Codes = [new ModCode("k_test", find, with, 1)] })], GameKind.K1, null)!;

        // Script names match regardless of case. With an expected count of 2, both occurrences are
        // replaced, and the first lands at bytes 13 to 16.
        var edited = twice.ApplyCode("K_TEST", script, out var count);
        Assert.Equal(2, count);
        Assert.Equal(with, edited[13..17]);
        // Expecting 1 while the pattern occurs twice leaves the script unchanged and reports 0
        // replacements.
        Assert.Equal(script, once.ApplyCode("k_test", script, out var none));
        Assert.Equal(0, none);
        Assert.False(twice.EditsCode("other"));
    }

    [Fact]
    public void AFeatGroupIsDeclaredOnce_TheFirstDeclarationNotBlocked() {
        var first = Fix("a") with { FeatGroups = [new ModFeatGroup("melee", null, "First", 1, null, false)] };
        // Group ids compare regardless of case, so MELEE redeclares melee, and only the first
        // declaration counts.
        var second = Fix("b") with { FeatGroups = [new ModFeatGroup("MELEE", null, "Second", 2, null, false)] };
        var patcher = ModPatcher.ForMods([ModOf("m", first, second)], GameKind.K1, null)!;
        Assert.Equal("First", Assert.Single(patcher.FeatGroups).CaptionText);

        // Blocking fix a lets fix b's declaration take over.
        patcher.Block(new BlockedFix("m", "a", "x", "y"));

        Assert.Equal("Second", Assert.Single(patcher.FeatGroups).CaptionText);
    }

    [Fact]
    public void TwoModsOfOneId_AreRefused() {
        // Two mods that share an id are refused outright.
        Assert.Throws<InvalidDataException>(() => ModPatcher.ForMods([ModOf("m", Fix("a")), ModOf("m", Fix("b"))], GameKind.K1, null));
    }
}
