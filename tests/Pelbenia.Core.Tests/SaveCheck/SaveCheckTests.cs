/*
 * Tests the save round-trip checks. GffDiff lists the differences between two GFF trees that
 * matter, and SaveRoundTrip sorts those lines by file and game into explained and unexplained.
 * StateConservation compares snapshots of items and creatures, and PartyListAtLoad restacks saved
 * items against the limits in baseitems.2da.
 */
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.SaveCheck;
using Pelbenia.Core.Scripting;
using Xunit;
using static Pelbenia.Core.SaveCheck.StateConservation;

namespace Pelbenia.Core.Tests.SaveCheck;

public class SaveCheckTests {
    /// <summary>
    /// Builds a creature keyed by ObjectId, adding HP only when it is given, so lists can be
    /// matched by id.
    /// </summary>
    private static GffStruct Creature(uint id, string tag, int? hp = null) {
        var s = new GffStruct().Set("ObjectId", GffFieldType.DWord, id).Set("Tag", GffFieldType.String, tag);
        return hp is { } h ? s.Set("HP", GffFieldType.Int, h) : s;
    }

    [Fact]
    public void TwoFilesDifferWhereAFieldOrAKeyedObjectDoes_NotWhereOnlyListOrderOrFloatNoiseDoes() {
        // Creature 1's HP changes and creature 3 is new, while list order, a 0.4 Speed drift and
        // the Tag/Speed field order also differ.
        var original = new GffStruct().Set("Tag", GffFieldType.String, "x").Set("Speed", GffFieldType.Float, 500f)
            .Set("Creature List", GffFieldType.List, new GffList([Creature(1, "a", 5), Creature(2, "b")]))
            .Set("Gone", GffFieldType.Int, 1);
        var ours = new GffStruct().Set("Speed", GffFieldType.Float, 500.4f).Set("Tag", GffFieldType.String, "x")
            .Set("Creature List", GffFieldType.List, new GffList([Creature(2, "b"), Creature(3, "c"), Creature(1, "a", 6)]))
            .Set("New", GffFieldType.Byte, (byte)1);

        // Items are matched by ObjectId, so the reordered list yields only the HP change and the
        // extra creature. The float drift is ignored, missing and extra fields show their values,
        // and the field order is noted once at the root.
        Assert.Equal([
            "/Creature List[ObjectId=1]/HP: 6, the original 5",
            "/Creature List[ObjectId=3]: extra (c)",
            "/Gone: missing (original 1)",
            "/New: extra (ours 1)",
            ": field order differs",
        ], GffDiff.Compare(original, ours));
    }

    [Fact]
    public void ADiffLineIsExplainedByTheRuleForItsFileAndGame_OrLeftUnexplained() {
        // The int set holds 2 and the replaced objects hold 7; these decide which AVAILNPC file
        // and which missing creature in this module are explained.
        var tsl = new SaveFacts(GameKind.TSL, "end_m01aa", new HashSet<int> { 2 }, new ReplacedObjects(new HashSet<uint> { 7 }, new HashSet<uint>()));
        var diffs = new Dictionary<string, List<string>> {
            ["end_m01aa.sav/module.ifo"] = ["/Mod_NextObjId0: 5, the original 4", "/Mod_NextObjId0: 3, the original 4", "/Mod_StartSecond: 59, the original 1"],
            ["AVAILNPC2.Utc"] = ["/GoodEvil: 40, the original 50"],
            ["AVAILNPC3.Utc"] = ["/GoodEvil: 40, the original 50"],
            ["end_m01aa.sav/end_m01aa.git"] = ["/Creature List[ObjectId=7]: missing (guard)"],
            ["other.sav/other.git"] = ["/Creature List[ObjectId=7]: missing (guard)"],
        };

        // Left unexplained are the object counter falling from 4 to 3 (the rise to 5 is accepted),
        // the AVAILNPC3 alignment change, and object 7 missing from another module's git.
        Assert.Equal([
            "end_m01aa.sav/module.ifo | /Mod_NextObjId0: 3, the original 4",
            "AVAILNPC3.Utc | /GoodEvil: 40, the original 50",
            "other.sav/other.git | /Creature List[ObjectId=7]: missing (guard)",
        ], SaveRoundTrip.Unexplained(diffs, tsl));
        // The same line that is explained for TSL is unexplained under K1.
        Assert.Null(SaveRoundTrip.Classify("AVAILNPC2.Utc", "/GoodEvil: 40, the original 50", tsl with { Game = GameKind.K1 }));
        // A combat round change in any git file is accepted, with the reason after the prefix.
        Assert.StartsWith("accepted: ", SaveRoundTrip.Classify("x.git", "/CombatInfo/Round: 1, the original 2", tsl));
    }

    [Fact]
    public void AStateKeepsEachStackAndWhatEachCharacterIs_OrSaysWhatWasLost() {
        var before = new Snapshot();
        before.Items.AddRange([new("party", "bag", "arrow", 20), new("player", "hand", "sword", 1)]);
        before.Creatures["player"] = new CreatureFacts("1", "1 2 3", "", 0, 0);
        before.Creatures["bastila"] = new CreatureFacts("2", "", "", 0, 0);
        before.Creatures["carth"] = new CreatureFacts("3", "", "", 0, 0);
        var after = new Snapshot();
        // The 20 arrows are split into two stacks of ten, and player loses feat 2.
        after.Items.AddRange([new("party", "bag", "arrow", 10), new("party", "bag", "arrow", 10), new("player", "hand", "sword", 1)]);
        after.Creatures["player"] = new CreatureFacts("1", "1 3", "", 0, 0);
        // bastila has no creature afterwards but is carried, so she is not reported gone; carth
        // has neither.
        after.Carried.Add("bastila");
        after.Duplicates.Add("sword in hand and bag");

        string[] common = ["duplicated: sword in hand and bag"];
        string[] facts = ["player feats: lost [2], gained []", "carth: gone (no creature and no carried state)"];
        // Compared per stack, the two 10-arrow stacks show as extra with count 2 and the 20 as
        // missing; with byTag the split is not reported.
        Assert.Equal([.. common, "extra: party bag 'arrow' x10 (2)", "missing: party bag 'arrow' x20", .. facts], Compare(before, after));
        Assert.Equal([.. common, .. facts], Compare(before, after, byTag: true));
    }

    [Fact]
    public void ASavedItemListRestacksToTheBaseItemsLimit_OrderedByBaseItem() {
        var dir = Directory.CreateTempSubdirectory("pelbenia-savecheck-").FullName;
        try {
            // An empty chitin.key and a header-only globalcat.2da are enough here for the folder
            // to open as a K1 install.
            File.WriteAllText(Path.Combine(dir, "chitin.key"), "");
            File.WriteAllText(Path.Combine(dir, "globalcat.2da"), "2DA V2.0\n\nlabel\n");
            // Swords stack to 1 and arrows to 10.
            File.WriteAllText(Path.Combine(dir, "baseitems.2da"), "2DA V2.0\n\nlabel stacking\n0 sword 1\n1 arrow 10\n");
            var resources = new ResourceManager();
            resources.AddSource(new DirectorySource(dir), ResourcePriority.Override);
            var world = new Pelbenia.Core.World.GameWorld(new GameData(GameInstall.Open(dir, GameKind.K1), resources), EngineFunctionTable.Parse(""), new Random(1), _ => { });
            GffStruct Item(int baseItem, string tag, int stack) => new GffStruct()
                .Set("BaseItem", GffFieldType.Int, baseItem).Set("Tag", GffFieldType.String, tag).Set("StackSize", GffFieldType.Word, (ushort)stack);
            GffStruct[] saved = [Item(1, "arr", 6), Item(0, "sword", 1), Item(1, "ARR", 7), Item(0, "sword", 1), Item(1, "arr", 0)];

            var list = PartyListAtLoad.Build(world, saved);

            // Swords (base item 0) sort before arrows. arr and ARR merge regardless of case: 6 +
            // 7, plus 1 for the zero-size stack, makes 14, which is restacked as 10 on the first
            // arrow and 4 on the second.
            Assert.Equal([saved[1], saved[3], saved[0], saved[2]], list.Select(e => e.Item));
            Assert.Equal([1, 1, 10, 4], list.Select(e => e.Stack));
        }
        finally {
            Directory.Delete(dir, true);
        }
    }
}
