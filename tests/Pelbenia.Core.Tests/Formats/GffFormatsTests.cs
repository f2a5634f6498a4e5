/*
 * Checks the GFF reader and writer by building struct trees in code, writing them and reading them
 * back. The result is then handed to the GUI, dialogue and path readers to check how each maps
 * fields onto its own model. RoundTrip is the shared path: every typed reader here sees only bytes
 * that GffFile.Write produced, so these tests cover both directions at once.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Formats.Walkmesh;
using Pelbenia.Core.Game;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class GffFormatsTests
{
    /// <summary>
    /// Writes root under the given type and parses the bytes again; a type shorter than four
    /// characters comes back padded with a space, so "UTC" becomes "UTC ".
    /// </summary>
    private static GffFile RoundTrip(string type, GffStruct root) => GffFile.Read(new GffFile(type, root).Write());

    [Fact]
    public void AGffKeepsEveryKindOfFieldThroughWriteAndRead()
    {
        // Two substrings keyed by language and gender, which Resolve must find with language 0 and
        // with language 2 feminine.
        var name = new LocString { StringRef = 42 };
        name.Substrings[LocString.SubstringId(0)] = "Guard";
        name.Substrings[LocString.SubstringId(2, feminine: true)] = "Garde";
        var root = new GffStruct(uint.MaxValue)
            .Set("Name", GffFieldType.LocString, name)
            .Set("Tag", GffFieldType.ResRef, "guard01")
            .Set("Bias", GffFieldType.Char, (sbyte)-3)
            .Set("Xp", GffFieldType.Int64, -5_000_000_000L)
            .Set("Ratio", GffFieldType.Double, 0.25)
            .Set("Blob", GffFieldType.Binary, new byte[] { 1, 2, 3 })
            .Set("Position", GffFieldType.Vector, new Vector3(1, 2, 3))
            .Set("Facing", GffFieldType.Orientation, new Vector4(0, 0, 1, 0))
            .Set("Text", GffFieldType.StrRef, 7u)
            .Set("Inner", GffFieldType.Struct, new GffStruct(5).Set("Hp", GffFieldType.Short, (short)-1))
            .Set("Items", GffFieldType.List, new GffList([new GffStruct(1), new GffStruct(2).Set("N", GffFieldType.Float, 1.5f)]));

        var read = RoundTrip("UTC", root);

        Assert.Equal("UTC ", read.FileType);
        var loc = read.Root.GetLocString("Name")!;
        Assert.Equal((42u, "Guard", "Garde"), (loc.StringRef, loc.Resolve(null), loc.Resolve(null, 2, feminine: true)));
        Assert.Equal("guard01", read.Root.GetString("Tag"));
        // GetInteger widens both the signed byte and the 64-bit field and keeps their signs.
        Assert.Equal(-3, read.Root.GetInteger("Bias"));
        Assert.Equal(-5_000_000_000L, read.Root.GetInteger("Xp"));
        Assert.Equal(0.25, read.Root.Get("Ratio", 0.0));
        Assert.Equal([1, 2, 3], read.Root.Get<byte[]>("Blob", []));
        Assert.Equal(new Vector3(1, 2, 3), read.Root.GetVector("Position"));
        Assert.Equal(new Vector4(0, 0, 1, 0), read.Root.GetOrientation("Facing"));
        Assert.Equal(7u, read.Root.Get("Text", 0u));
        Assert.Equal((5u, -1), (read.Root.GetStruct("Inner")!.StructType, read.Root.GetStruct("Inner")!.GetInt("Hp")));
        // An empty struct in a list still keeps its struct type.
        Assert.Equal([1u, 2u], read.Root.GetList("Items").Select(s => s.StructType));
        Assert.Equal(1.5f, read.Root.GetList("Items")[1].GetFloat("N"));
    }

    [Fact]
    public void AGffRefusesAnotherVersionAndOffsetsPastItsEnd()
    {
        byte[] data = new GffFile("UTC").Write();
        // Byte 7 is the last character of the version tag, and changing it must make Read refuse
        // the file.
        data[7] = (byte)'1';
        Assert.Throws<InvalidDataException>(() => GffFile.Read(data));

        data = new GffFile("UTC", new GffStruct().Set("Tag", GffFieldType.String, "long text")).Write();
        // Cutting four bytes leaves the string's data reaching past the end, which Read must
        // refuse.
        Assert.Throws<InvalidDataException>(() => GffFile.Read(data[..^4]));
    }

    [Fact]
    public void ABinaryTableReadsBackWithItsOwnNumberRules()
    {
        // Values run row by row: row 0 is fire and 0x1F, row 1 is ice and 010, row 2 is empty and
        // 7.
        var table = new TwoDATable(["label", "cost"], ["0", "1", "2"], ["fire", "0x1F", "ice", "010", "", "7"]);

        var read = TwoDATable.Read(table.WriteBinary());

        Assert.True(read.IsBinary);
        // Numbers parse by prefix: 0x1F is hexadecimal 31, 010 with its leading zero is octal 8,
        // and 7 is plain. Column names match in any case.
        Assert.Equal((31, 8, 7), (read.GetInt(0, "cost"), read.GetInt(1, "cost"), read.GetInt(2, "COST")));
        Assert.Equal("ice", read.GetString(1, "label"));
        // An empty cell reads back as null rather than an empty string.
        Assert.Null(read.GetString(2, "label"));
        // Find returns the first row whose cost cell is "7", which is row 2.
        Assert.Equal(2, read.Find("cost", "7"));
    }

    [Fact]
    public void AGuiLayoutReadsItsControlTree()
    {
        static GffStruct Extent(int left, int top) => new GffStruct().Set("LEFT", GffFieldType.Int, left).Set("TOP", GffFieldType.Int, top)
            .Set("WIDTH", GffFieldType.Int, 100).Set("HEIGHT", GffFieldType.Int, 20);
        var button = new GffStruct().Set("CONTROLTYPE", GffFieldType.Int, 6).Set("TAG", GffFieldType.String, "BTN_OK")
            .Set("ID", GffFieldType.Int, 3).Set("Obj_ParentID", GffFieldType.Int, 1).Set("EXTENT", GffFieldType.Struct, Extent(10, 400))
            .Set("TEXT", GffFieldType.Struct, new GffStruct().Set("STRREF", GffFieldType.DWord, 1234u).Set("ALIGNMENT", GffFieldType.Int, 18))
            .Set("MOVETO", GffFieldType.Struct, new GffStruct().Set("UP", GffFieldType.Int, 2));
        var root = new GffStruct(uint.MaxValue).Set("CONTROLTYPE", GffFieldType.Int, 2).Set("TAG", GffFieldType.String, "main")
            .Set("ID", GffFieldType.Int, 1).Set("EXTENT", GffFieldType.Struct, Extent(0, 0))
            .Set("CONTROLS", GffFieldType.List, new GffList([button]));

        // The button sits in the root's CONTROLS list, and ParentOf returns the root for it.
        var gui = GuiFile.Read(RoundTrip("GUI", root));

        // Tags match regardless of case.
        var ok = gui.Find("btn_ok")!;
        Assert.Equal((GuiControlType.Button, new GuiRect(10, 400, 100, 20)), (ok.Type, ok.Extent));
        // ALIGNMENT 18 reads as both centred and middle.
        Assert.Equal((1234, true, true), (ok.Text!.StrRef, ok.Text.AlignCenter, ok.Text.AlignMiddle));
        // Only UP was given, so the other directions default to -1.
        Assert.Equal(new GuiMoveTo(2, -1, -1, -1), ok.MoveTo);
        Assert.Same(gui.Root, gui.ParentOf(ok));
        Assert.Null(gui.Root.Text);
    }

    private static GffStruct Link(int index, string active = "") => new GffStruct()
        .Set("Index", GffFieldType.DWord, (uint)index).Set("Active", GffFieldType.ResRef, active)
        .Set("Not", GffFieldType.Byte, (byte)1).Set("Param1", GffFieldType.Int, 4);

    [Fact]
    public void AK1DialogueReadsItsNodesLinksAndVoice()
    {
        // This node sets both Sound and VO_ResRef, and the K1 reading takes Sound as its voice.
        // Delay 3 reads back as 3.
        var entry = new GffStruct(0).Set("Speaker", GffFieldType.String, "guard").Set("Sound", GffFieldType.ResRef, "snd01")
            .Set("VO_ResRef", GffFieldType.ResRef, "vo01").Set("Delay", GffFieldType.DWord, 3u)
            .Set("Script", GffFieldType.ResRef, "k_act").Set("ActionParam2", GffFieldType.Int, 9)
            .Set("RepliesList", GffFieldType.List, new GffList([Link(0, "k_cond")]));
        var reply = new GffStruct(0).Set("EntriesList", GffFieldType.List, new GffList());
        var root = new GffStruct(uint.MaxValue).Set("EntryList", GffFieldType.List, new GffList([entry]))
            .Set("ReplyList", GffFieldType.List, new GffList([reply]))
            .Set("StartingList", GffFieldType.List, new GffList([Link(0)]))
            .Set("EndConversation", GffFieldType.ResRef, "k_end");

        var dialog = DialogFile.Read(RoundTrip("DLG", root));

        var node = dialog.Entries[0];
        Assert.Equal(("snd01", true, 3f), (node.VoiceResRef, node.ShowTextFlag, node.Delay));
        // ActionParam2 fills the second script parameter, and Param1 the first condition
        // parameter.
        Assert.Equal(("k_act", 9), (node.Script.ResRef, node.Script.Parameters[1]));
        // The link's Not byte is 1, yet the K1 reading leaves Not false.
        Assert.Equal(("k_cond", 4, false), (node.Links[0].Condition.ResRef, node.Links[0].Condition.Parameters[0], node.Links[0].Not));
        // A reply with no Delay field has a null delay, and with no voice fields an empty voice
        // name.
        Assert.Null(dialog.Replies[0].Delay);
        Assert.Equal(("", false), (dialog.Replies[0].VoiceResRef, dialog.Replies[0].SoundExists != 0));
        // No Skippable field was written, and the dialogue still reads as skippable.
        Assert.Equal((0, "k_end", true), (dialog.Starting.Single().Index, dialog.EndConversation, dialog.Skippable));
    }

    [Fact]
    public void AK2NodeWithAnAlienRaceTakesTheAlienVoice()
    {
        // AlienRaceNode 1 selects row 1 of the first table, whose angry column holds Alien_Angry;
        // the second table lists that column's label.
        var alien = new AlienVoiceTables(new TwoDATable(["angry"], ["0", "1"], ["", "Alien_Angry"]), new TwoDATable(["LABEL"], ["0"], ["angry"]));
        var entry = new GffStruct(0).Set("VO_ResRef", GffFieldType.ResRef, "vo01").Set("AlienRaceNode", GffFieldType.Int, 1)
            .Set("RepliesList", GffFieldType.List, new GffList([Link(0)]));
        var plain = new GffStruct(0).Set("VO_ResRef", GffFieldType.ResRef, "vo02").Set("Sound", GffFieldType.ResRef, "snd02");
        var root = new GffStruct(uint.MaxValue).Set("EntryList", GffFieldType.List, new GffList([entry, plain]));

        var dialog = DialogFile.Read(RoundTrip("DLG", root), GameKind.TSL, alien);

        // The alien voice comes back lower-cased and forces the text to show.
        Assert.Equal(("alien_angry", true, true), (dialog.Entries[0].VoiceResRef, dialog.Entries[0].IsAlienVoice, dialog.Entries[0].ForcesText));
        // Under TSL the same Not byte 1 that K1 ignored is honoured.
        Assert.True(dialog.Entries[0].Links[0].Not);
        // With both fields set, the TSL reading takes VO_ResRef, and without an alien voice the
        // text flag stays false.
        Assert.Equal(("vo02", false), (dialog.Entries[1].VoiceResRef, dialog.Entries[1].ShowTextFlag));
    }

    [Fact]
    public void APathReadsItsPointsAndRefusesALinkToNoPoint()
    {
        // Each point names its first entry in the connection list and how many entries follow.
        static GffStruct Point(float x, int first, int count) => new GffStruct(PthFile.PointStructId).Set("X", GffFieldType.Float, x)
            .Set("Y", GffFieldType.Float, 1f).Set("First_Conection", GffFieldType.DWord, (uint)first).Set("Conections", GffFieldType.DWord, (uint)count);
        static GffStruct To(int point) => new GffStruct(PthFile.ConnectionStructId).Set("Destination", GffFieldType.DWord, (uint)point);
        GffFile Graph(int last) => RoundTrip("PTH", new GffStruct(uint.MaxValue)
            .Set("Path_Points", GffFieldType.List, new GffList([Point(0, 0, 1), Point(5, 1, 1)]))
            .Set("Path_Conections", GffFieldType.List, new GffList([To(1), To(last)])));

        // Graph(0) links point 0 to 1 and point 1 back to 0; Graph(2) gives point 1 a destination
        // that does not exist.
        var path = PthFile.Read(Graph(0));

        Assert.Equal(new Vector2(5, 1), path.Points[1].Position);
        Assert.Equal([1], path.Neighbours(0).ToArray());
        Assert.Equal([0], path.Neighbours(1).ToArray());
        Assert.Throws<InvalidDataException>(() => PthFile.Read(Graph(2)));
    }
}
