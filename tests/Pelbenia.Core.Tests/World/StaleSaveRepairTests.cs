/*
 * Checks two repairs for stale saves. StalePazaakCardsRepair edits a count array in place and
 * reports whether it changed anything. StaleHitPointsRepair reads a module ERF and lowers door
 * CurrentHP values above HP in its GIT resource. It returns either rebuilt bytes or the very array
 * it was given, along with the number of doors changed.
 */
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class StalePazaakCardsRepairTests {
    [Fact]
    public void OneShortBaseKindGivesEveryBaseKindTwoMore() {
        int[] counts = [1, 3, 2, 2, 2, 0];

        // Index 0 is one short of 2 among the first five counts, so each of those five rises by 2
        // while index 5 stays 0.
        Assert.True(StalePazaakCardsRepair.Repair(counts));
        Assert.Equal([3, 5, 4, 4, 4, 0], counts);
    }

    [Fact]
    public void FullBaseKindsAreLeftAlone() {
        int[] counts = [2, 2, 2, 2, 2, 0];

        Assert.False(StalePazaakCardsRepair.Repair(counts));
        Assert.Equal([2, 2, 2, 2, 2, 0], counts);
    }
}

public class StaleHitPointsRepairTests {
    private static byte[] Save(params GffStruct[] doors) {
        var git = new GffFile("GIT ");
        git.Root.Set("Door List", GffFieldType.List, new GffList(doors));
        return ErfWriter.Write("MOD ", [new ErfEntry("area01", ResourceType.Git, git.Write())]);
    }

    private static GffStruct Door(short hp, short? current) {
        var door = new GffStruct(8).Set("HP", GffFieldType.Short, hp);
        return current is { } c ? door.Set("CurrentHP", GffFieldType.Short, c) : door;
    }

    [Fact]
    public void ADoorAboveItsHitPointsIsLoweredToThem() {
        // Only the door at 25 over 10 changes. The door at 4 is left alone, and the door without
        // CurrentHP stays without one.
        var repaired = StaleHitPointsRepair.Repair(Save(Door(10, 25), Door(10, 4), Door(10, null)), out int count);

        Assert.Equal(1, count);
        var doors = GffFile.Read(ErfWriter.Read(repaired).Single().Data).Root.GetList("Door List");
        Assert.Equal([10, 4], doors.Take(2).Select(d => d.GetInt("CurrentHP", 0)));
        Assert.False(doors[2].Contains("CurrentHP"));
    }

    [Fact]
    public void ASaveWithNothingToMendComesBackUnwritten() {
        var sav = Save(Door(10, 10));

        // Same instance, not an equal copy: with nothing to change, the input is returned
        // unwritten.
        Assert.Same(sav, StaleHitPointsRepair.Repair(sav, out int count));
        Assert.Equal(0, count);
    }
}
