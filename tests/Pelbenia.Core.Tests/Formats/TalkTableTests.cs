/*
 * Round-trips talk tables through TlkFile.Write and TlkFile.Read, then checks what the read table
 * does with entry lookup, overlays and gendered fallback. Every table starts as bytes from Write,
 * so any change to the written layout shows up here. Overlays are tested two ways: as JSON text,
 * through Difference, ToJson and Parse, and as objects built by hand. WithOverlays gives a new
 * table and leaves the source's strings as they were.
 */
using Pelbenia.Core.Formats.Tlk;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class TalkTableTests
{
    /// <summary>
    /// Every entry gets an empty sound name, zero length and no flags, so only the texts differ
    /// between entries.
    /// </summary>
    private static byte[] Table(params string[] texts) =>
        TlkFile.Write(0, texts.Select(t => new TlkEntry(t, "", 0f, TlkEntryFlags.None)).ToList());

    [Fact]
    public void ReadsBackWhatItWrote()
    {
        var tlk = TlkFile.Read(TlkFile.Write(0, [new TlkEntry("Hello", "", 0f, TlkEntryFlags.None),
            new TlkEntry("", "vo_greet", 1.5f, TlkEntryFlags.SoundLengthPresent)]));

        Assert.Equal(2, tlk.Count);
        Assert.Equal("Hello", tlk.GetString(0));
        // The sound entry was written with SoundLengthPresent only but reads back with
        // SoundPresent added. GetEntry past the end gives null rather than throwing.
        Assert.Equal(new TlkEntry("", "vo_greet", 1.5f, TlkEntryFlags.SoundPresent | TlkEntryFlags.SoundLengthPresent), tlk.GetEntry(1));
        Assert.Null(tlk.GetEntry(2));
        // Bytes that begin with another signature are refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TlkFile.Read("TLK V4.0 and more bytes"u8.ToArray()));
    }

    [Fact]
    public void AnOverlayMadeFromTwoTablesTurnsTheFirstIntoTheSecond()
    {
        var table = TlkFile.Read(Table("a", "b"));
        var edited = TlkFile.Read(Table("a", "changed"));

        var overlay = TlkOverlay.Parse(TlkOverlay.Difference(table, edited).ToJson());
        // The second overlay declares BaseCount 2, matching the two-entry table, and appends
        // strRef 2 right after its end, so it is accepted.
        var result = table.WithOverlays([overlay,
            new TlkOverlay { BaseCount = 2, Appended = [new TlkOverlayEntry(2, "added")] }]);

        Assert.Equal(["a", "changed", "added"], result.ReadAll().Select(e => e.Text));
        Assert.Equal("b", table.GetString(1));
    }

    [Fact]
    public void AppendsNumberedFromAnotherCountAreRefused()
    {
        var table = TlkFile.Read(Table("a", "b", "c"));
        TlkOverlayResult? reported = null;

        // BaseCount 2 does not match the three-entry table. The replacement of entry 0 still
        // applies, but the append is dropped and reported as one problem, leaving Count at 3.
        var result = table.WithOverlays([new TlkOverlay { BaseCount = 2, Replaced = [new TlkOverlayEntry(0, "x")],
            Appended = [new TlkOverlayEntry(2, "late")] }], (_, r) => reported = r);

        Assert.Equal(3, result.Count);
        Assert.Equal("x", result.GetString(0));
        Assert.Equal((1, 0, 1), (reported!.Replaced, reported.Appended, reported.Problems.Count));
        // Parse itself refuses an append whose strRef 6 would leave a gap after a base count of 5.
        Assert.Throws<InvalidDataException>(() => TlkOverlay.Parse("""{"baseCount": 5, "appended": [{"strRef": 6, "text": "gap"}]}"""));
    }

    [Fact]
    public void AGenderedTableFallsBackToTheMaleOneWhereTheFemaleLacksAnEntry()
    {
        byte[] female = Table("F0", "F1");
        female[20 + 1] |= 0x80; // entry 0 carries UnusedFlag
        var male = TlkFile.Read(Table("M0", "M1", "M2"));

        // Only entry 0 falls back to the male text. Entry 2 also comes from the male table,
        // because the female one has just two entries.
        var table = TlkFile.Gendered(TlkFile.Read(female), male);

        Assert.Equal(["M0", "F1", "M2"], table.ReadAll().Select(e => e.Text));
    }
}
