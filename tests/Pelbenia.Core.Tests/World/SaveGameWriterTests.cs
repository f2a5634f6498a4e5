/*
 * Round-trips saves through SaveGameWriter and reads them back with SaveGame and SaveList. Each
 * test builds an unfinished set of save files in memory and lets FinishFiles complete them. It
 * then writes them into a slot folder under a per-test temporary directory and checks what the
 * reader recovers: slot, name, player, timestamp, screenshot, and the pelbenia.res data whose
 * stamp must agree with savenfo. Smaller tests check the stamp comparison, folder naming,
 * message-view reading, screenshot cropping and two ModuleSave readers directly.
 */
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Resources;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

public class SaveGameWriterTests : IDisposable
{
    /// <summary>
    /// Unique per test instance, since xUnit builds a new class instance for each test. Dispose
    /// removes the whole tree recursively, and only if a test created it.
    /// </summary>
    private readonly string _saves = Path.Combine(Path.GetTempPath(), "pelbenia-writer-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_saves)) Directory.Delete(_saves, true);
    }

    /// <summary>A save's files before finishing: savenfo, one module's .sav and pelbenia.res.</summary>
    private static SaveFiles Unfinished(string module)
    {
        var files = new SaveFiles();
        // savenfo.res goes straight into Files as finished bytes, while the module .sav and
        // pelbenia.res go into Entries for FinishFiles to handle.
        files.Files["savenfo.res"] = new GffFile("NFO ", new GffStruct(uint.MaxValue)
            .Set("LASTMODULE", GffFieldType.String, module)
            .Set("SAVEGAMENAME", GffFieldType.String, "round trip")).Write();
        // The IFO's player list holds one struct tagged "player" and flagged as primary; the
        // read-back test expects SaveGame to find the player creature through it.
        var ifo = new GffFile("IFO ", new GffStruct(uint.MaxValue).Set("Mod_PlayerList", GffFieldType.List,
            new GffList([new GffStruct(0).Set("Tag", GffFieldType.String, "player").Set("Mod_IsPrimaryPlr", GffFieldType.Byte, (byte)1)])));
        files.Entries.Add(new ErfEntry(module, ResourceType.Sav,
            ErfWriter.Write("SAV ", [new ErfEntry("module", ResourceType.Ifo, ifo.Write())])));
        // The stamp carries the module name and the writer's Version but no StampTime.
        files.Entries.Add(new ErfEntry("pelbenia", ResourceType.Res, new GffFile("BRO ", new GffStruct(uint.MaxValue)
            .Set("Version", GffFieldType.Int, SaveGameWriter.Version)
            .Set("StampModule", GffFieldType.String, module)).Write()));
        return files;
    }

    private string WriteFolder(SaveFiles files, int slot)
    {
        // Only Files is written here, not Entries, so each test calls FinishFiles before writing
        // the folder. The folder name carries the slot that SaveGame.Read reports back.
        var folder = Path.Combine(_saves, SaveGameWriter.FolderName(slot));
        Directory.CreateDirectory(folder);
        foreach (var (name, bytes) in files.Files)
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
        return folder;
    }

    [Fact]
    public void AFinishedSave_ReadsBack_WithItsSlot_Stamp_Module_AndPicture()
    {
        var files = Unfinished("end_m01aa");
        var now = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local);
        // One RGB triple per pixel of a ScreenSize by ScreenSize frame, every pixel the same
        // colour so any resampling keeps it.
        var picture = Enumerable.Range(0, SaveGameWriter.ScreenSize * SaveGameWriter.ScreenSize)
            .SelectMany(_ => new byte[] { 200, 100, 50 }).ToArray();
        // Collects every progress value FinishFiles reports; the assertion below requires them in
        // non-decreasing order.
        var steps = new List<int>();
        SaveGameWriter.FinishFiles(files, now, picture, steps.Add);

        var save = SaveGame.Read(WriteFolder(files, 2));

        Assert.Equal(2, save.Slot);
        Assert.Equal("round trip", save.Name);
        Assert.NotNull(save.PelbeniaData);
        Assert.Equal("player", save.PlayerCreature?.GetString("Tag"));
        // The TIMESTAMP written to savenfo must convert back to exactly the local time passed in.
        Assert.Equal(now, SaveGameWriter.FromTimestamp((ulong)save.Info.GetInteger("TIMESTAMP")));
        Assert.Equal(steps.Order(), steps);
        // Screen.tga is produced by FinishFiles; it is 256 by 256 and its first pixel keeps the
        // red, green, blue order of the input.
        var screen = TgaReader.Read(files.Files["Screen.tga"]);
        Assert.Equal((256, 256), (screen.Width, screen.Height));
        Assert.Equal(new byte[] { 200, 100, 50 }, screen.Layers[0][0][..3]);
    }

    [Fact]
    public void APelbeniaResource_WhoseSavenfoWasRewritten_ReadsAsAbsent()
    {
        var files = Unfinished("end_m01aa");
        // Neither a picture nor a progress callback is required to finish a save.
        SaveGameWriter.FinishFiles(files, DateTime.Now, null, null);
        var folder = WriteFolder(files, 3);
        var info = GffFile.Read(File.ReadAllBytes(Path.Combine(folder, "savenfo.res")));
        // Moving TIMESTAMP five minutes later leaves pelbenia.res stamped for a different time, so
        // the reader reports its data as absent.
        info.Root.Set("TIMESTAMP", GffFieldType.DWord64, SaveGameWriter.Timestamp(DateTime.Now.AddMinutes(5)));
        File.WriteAllBytes(Path.Combine(folder, "savenfo.res"), info.Write());

        Assert.Null(SaveGame.Read(folder).PelbeniaData);
    }

    [Fact]
    public void ASaveBuiltWithoutATime_HasNoTimestamp_AndItsStampStillMatches()
    {
        var info = new GffStruct().Set("LASTMODULE", GffFieldType.String, "danm13");
        var pelbenia = new GffStruct().Set("StampModule", GffFieldType.String, "DANM13");

        // Module names compare without regard to case, so "danm13" matches "DANM13". A StampTime
        // with no TIMESTAMP in savenfo fails to match, and so does a different module.
        Assert.True(SaveGameWriter.StampMatches(pelbenia, info));
        Assert.False(SaveGameWriter.StampMatches(pelbenia.Set("StampTime", GffFieldType.DWord64, 5ul), info));
        Assert.False(SaveGameWriter.StampMatches(new GffStruct().Set("StampModule", GffFieldType.String, "danm14"), info));
    }

    [Theory]
    [InlineData(0, "000000 - QUICKSAVE")]
    [InlineData(1, "000001 - AUTOSAVE")]
    [InlineData(2, "000002 - Game1")]
    [InlineData(12, "000012 - Game11")]
    public void FolderNames_LeadWithTheSlotTheListReadsBack(int slot, string name)
    {
        // Slot 0 is QUICKSAVE, slot 1 AUTOSAVE, and slot n from 2 up is Game(n-1) behind a
        // six-digit slot number: 12 gives "000012 - Game11". SlotOf must parse the slot back from
        // that prefix.
        Assert.Equal(name, SaveGameWriter.FolderName(slot));
        Assert.Equal(slot, SaveList.SlotOf(name));
    }

    [Fact]
    public void MessageViews_ReadBackAsWritten_AndAMissingViewIsNull()
    {
        var pelbenia = new GffStruct().Set("CombatView", GffFieldType.List, new GffList([new GffStruct()
            .Set("Text", GffFieldType.String, "hit").Set("Category", GffFieldType.DWord, 7u).Set("Red", GffFieldType.Byte, (byte)1)]));

        // The list struct's Text, Category and Red fields fill the message, with a Red byte of 1
        // reading as true.
        Assert.Equal(new[] { new FeedbackMessage("hit", 7, true, true) }, SaveGameWriter.ReadMessageList(pelbenia, "CombatView", true));
        // A missing list field and a null struct both give null, while ReadDialogLocks on null
        // gives an empty result rather than null.
        Assert.Null(SaveGameWriter.ReadMessageList(pelbenia, "FeedbackView", false));
        Assert.Null(SaveGameWriter.ReadMessageList(null, "CombatView", true));
        Assert.Empty(SaveGameWriter.ReadDialogLocks(null));
    }

    [Fact]
    public void AWideFrame_IsCroppedToItsCentre_AndAveraged()
    {
        // 8 × 3: the 4:3 crop is the middle 4 columns, painted white; the sides are black.
        var frame = new byte[8 * 3 * 3];
        for (int y = 0; y < 3; y++)
            for (int x = 2; x < 6; x++)
                frame.AsSpan(((y * 8) + x) * 3, 3).Fill(255);

        // For height 3 a 4:3 crop is 4 wide and centred at (8 - 4) / 2 = 2 over the full height,
        // giving (2, 0, 4, 3).
        Assert.Equal((2, 0, 4, 3), SaveGameWriter.ScreenCrop(8, 3));
        // Every output byte is 255 only if the black side columns stay out of the average.
        Assert.All(SaveGameWriter.ScreenFromFrame(frame, 8, 3), b => Assert.Equal(255, b));
    }

    [Fact]
    public void SecondSetMarks_AndTrueAppearance_ReadOnlyWhatTheyMark()
    {
        // Only a BrWeaponSet of 18 gives a slot; a value of 4 and an absent field both give null.
        Assert.Equal(18, ModuleSave.SecondSetSlot(new GffStruct().Set("BrWeaponSet", GffFieldType.Byte, (byte)18)));
        Assert.Null(ModuleSave.SecondSetSlot(new GffStruct().Set("BrWeaponSet", GffFieldType.Byte, (byte)4)));
        Assert.Null(ModuleSave.SecondSetSlot(new GffStruct()));

        var disguised = new GffStruct().Set("Appearance_Type", GffFieldType.Word, (ushort)6)
            .Set("EffectList", GffFieldType.List, new GffList([new GffStruct().Set("Type", GffFieldType.Word, (ushort)62)]));
        // Appearance_Type is reported as the true appearance only when EffectList holds an effect
        // of Type 62; without that effect the result is null.
        Assert.Equal(6, ModuleSave.SavedTrueAppearance(disguised));
        Assert.Null(ModuleSave.SavedTrueAppearance(new GffStruct().Set("Appearance_Type", GffFieldType.Word, (ushort)6)));
    }
}
