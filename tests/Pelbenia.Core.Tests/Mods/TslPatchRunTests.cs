/*
 * Runs a small changes.ini against a throwaway K1 game folder and captures its output in memory
 * instead of writing to the game. Apply builds the game folder with a one-entry dialog.tlk and an
 * appearance.2da in override, writes the ini with the given Settings lines, and applies it. Output
 * records written or copied files keyed by folder and name, and ignores TLK changes and the final
 * report.
 */
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Mods.TslPatcher;
using Xunit;

namespace Pelbenia.Core.Tests.Mods;

public sealed class TslPatchRunTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelbenia-tslpatch-").FullName;
    /// <summary>
    /// Every Output made in this test instance shares this map, so the second test can check that
    /// neither failing run wrote anything.
    /// </summary>
    private readonly Dictionary<string, byte[]> _written = [];

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class Output(Dictionary<string, byte[]> written) : ITslPatchOutput
    {
        public void WriteFile(string folder, string name, byte[] data, string replaces) => written[folder + "/" + name] = data;
        public void CopyFile(string folder, string name, string source, string replaces) => written[folder + "/" + name] = File.ReadAllBytes(source);
        public void WriteTlk(TlkChanges changes, string replaces) { }
        public void Finish(TslPatchReport report) { }
    }

    private TslPatchReport Apply(string settings)
    {
        string game = Directory.CreateDirectory(Path.Combine(_dir, "game", "override")).Parent!.FullName;
        File.WriteAllText(Path.Combine(game, "chitin.key"), "");
        File.WriteAllBytes(Path.Combine(game, "dialog.tlk"), TlkFile.Write(0, [new TlkEntry("Hello", "", 0f, TlkEntryFlags.None)]));
        // The table has one row: label old, cost 1.
        File.WriteAllBytes(Path.Combine(game, "override", "appearance.2da"), new TwoDATable(["label", "cost"], ["0"], ["old", "1"]).Write());
        string data = Directory.CreateDirectory(Path.Combine(_dir, "mod", "tslpatchdata")).FullName;
        // ChangeRow0 sets row 0's cost to 5. AddRow0 appends a row whose cost is high() and stores
        // that row's index in 2DAMEMORY1.
        File.WriteAllText(Path.Combine(data, "changes.ini"), $"""
            [Settings]
            {settings}
            [2DAList]
            Table0=appearance.2da
            [appearance.2da]
            ChangeRow0=change_old
            AddRow0=add_new
            [change_old]
            RowLabel=0
            cost=5
            [add_new]
            label=new
            cost=high()
            2DAMEMORY1=RowIndex
            """);
        return TslPatchRun.Apply(GameInstall.Open(game, GameKind.K1), data, new Output(_written));
    }

    [Fact]
    public void APatchChangesAndAddsRowsOfATableInOverride()
    {
        var report = Apply("LookupGameNumber=1");

        var table = TwoDATable.Read(_written["override/appearance.2da"]);
        // After the change, the column's highest cost is 5, and high() gives one more, 6. The new
        // row is index 1, which is what memory slot 1 holds.
        Assert.Equal(["old", "5", "new", "6"], table.Cells);
        Assert.Equal("1", report.Memory[1]);
        Assert.Equal(["override/appearance.2da"], report.Files);
    }

    [Fact]
    public void APatchForAnotherGameOrWantingAMissingFileWritesNothing()
    {
        // LookupGameNumber=2 targets the other game, and Required names a file that isn't there.
        // Both runs throw, and nothing reaches the output.
        Assert.Throws<TslPatchException>(() => Apply("LookupGameFolder=1\nLookupGameNumber=2"));
        Assert.Throws<TslPatchException>(() => Apply("Required=needed.2da\nRequiredMsg=Install the base mod first."));
        Assert.Empty(_written);
    }
}
