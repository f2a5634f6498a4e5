using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;

namespace Pelbenia.Core.Game;

/// <summary>A parsed save folder: SAVENFO.res for the card, SAVEGAME.sav for the module saves,
/// the party table, the globals and the optional PIFO.</summary>
public sealed class SaveGame
{
    private SaveGame(string folder, GffStruct info, GffStruct partyTable, GffStruct globals,
        List<ErfEntry> entries, GffStruct? pifo, TextCodePage page)
    {
        Folder = folder; Info = info; PartyTable = partyTable; Globals = globals;
        Entries = entries; Pifo = pifo; Page = page;
    }

    public string Folder { get; }
    public GffStruct Info { get; }
    public GffStruct PartyTable { get; }
    public GffStruct Globals { get; }
    public IReadOnlyList<ErfEntry> Entries { get; }
    public GffStruct? Pifo { get; }
    public TextCodePage Page { get; }

    /// <summary>
    /// Any non-zero PCAUTOSAVE counts as an autosave.
    /// </summary>
    public SaveKind Kind => Info.GetInt("PCAUTOSAVE", 0) == 0 ? SaveKind.Normal : SaveKind.PcAutosave;
    public string LastModule => Info.GetString("LASTMODULE", "");
    public string AreaName => Info.GetString("AREANAME", "");
    public int TlkTableGender => Info.GetInt("TLKTABLEGENDER", 0);

    /// <summary>The name the engine writes, "Old Save Game" for saves that predate the field.</summary>
    public string Name => Info.Contains("SAVEGAMENAME")
        ? Info.GetString("SAVEGAMENAME", "")
        : ExeWords.OnPage(Page, () => ExeWords.OldSaveGame);

    /// <summary>The slot read from the folder name — the x in "x - name".</summary>
    public int Slot
    {
        get
        {
            // Trailing separators are trimmed first, or GetFileName would return an empty leaf.
            var leaf = Path.GetFileName(Folder.TrimEnd('\\', '/'));
            int separator = leaf.IndexOf(" - ", StringComparison.Ordinal);
            // Needs text before " - "; a folder like " - name" or a non-numeric prefix gives -1.
            return separator > 0 && int.TryParse(leaf[..separator], out int slot) ? slot : -1;
        }
    }

    /// <summary>One resource from SAVEGAME.sav, matched case-insensitively like the engine's file names.</summary>
    public byte[]? Entry(string resRef, ResourceType type) =>
        Entries.FirstOrDefault(e => e.Type == type &&
            string.Equals(e.ResRef, resRef, StringComparison.OrdinalIgnoreCase))?.Data;

    /// <summary>The GFF one save entry carries, parsed with the save's own code page.</summary>
    public GffStruct? Gff(string resRef, ResourceType type) =>
        Entry(resRef, type) is { } bytes ? GffFile.Read(bytes, Page).Root : null;

    /// <summary>The module saves the archive carries.</summary>
    public IEnumerable<ErfEntry> ModuleSaves => Entries.Where(e => e.Type == ResourceType.Sav);

    /// <summary>
    /// Null when no .sav entry matches LASTMODULE.
    /// </summary>
    public byte[]? LastModuleSave => Entry(LastModule, ResourceType.Sav);

    /// <summary>The Pelbenia data record, present only when its stamp matches this save.</summary>
    public GffStruct? PelbeniaData =>
        Gff("pelbenia", ResourceType.Res) is { } pelbenia && SaveGameWriter.StampMatches(pelbenia, Info) ? pelbenia : null;

    /// <summary>An available NPC out of the save, by slot number.</summary>
    public GffStruct? AvailableNpc(int slot) => Gff($"availnpc{slot}", ResourceType.Utc);

    /// <summary>The player creature stored apart in the save as pc.utc.</summary>
    public GffStruct? SwappedOutPlayer => Gff("pc", ResourceType.Utc);

    /// <summary>The player creature record, from the live PIFO on autosaves and from the module's
    /// primary player entry on normal saves.</summary>
    public GffStruct? PlayerCreature
    {
        get
        {
            // Autosaves read the player from PIFO; without a PIFO they fall through to the module
            // save.
            if (Kind == SaveKind.PcAutosave && Pifo is { } pifo)
                return Primary(pifo);
            if (LastModuleSave is not { } bytes)
                return null;
            // The module save is itself an archive, so its IFO is unpacked from the nested
            // entries.
            var ifo = ErfWriter.Read(bytes).FirstOrDefault(e => e.Type == ResourceType.Ifo);
            return ifo == null ? null : Primary(GffFile.Read(ifo.Data, Page).Root);
        }
    }

    private static GffStruct? Primary(GffStruct ifo)
    {
        var players = ifo.GetList("Mod_PlayerList");
        // Falls back to the first listed player when none carries the primary flag; an empty list
        // gives null.
        return players.FirstOrDefault(p => p.GetInt("Mod_IsPrimaryPlr", 0) != 0) ?? players.FirstOrDefault();
    }

    /// <summary>Opens a save folder; throws if it's malformed or marked corrupt, and refuses saves
    /// that need live content or are reboot autosaves.</summary>
    public static SaveGame Read(string folder, TextCodePage? page = null)
    {
        // Checks run before any parse, so a corrupt marker rejects the save even when its files
        // would read.
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"No save folder '{folder}'.");
        if (File.Exists(PathUtil.FileIn(folder, "CORRUPT")))
            throw new InvalidDataException($"The save '{folder}' is marked CORRUPT.");

        // SAVENFO.res is required; ReadGff throws when it is absent.
        var info = ReadGff(folder, "savenfo.res", page);
        if (info.GetInt("LIVECONTENT", 0) != 0)
            throw new InvalidDataException("The save needs live content (LIVECONTENT).");
        if (info.GetInt("REBOOTAUTOSAVE", 0) != 0)
            throw new InvalidDataException("The save is a reboot autosave (REBOOTAUTOSAVE), which loads nothing.");
        // Rejected here because LastModuleSave and PlayerCreature both depend on LASTMODULE.
        if (info.GetString("LASTMODULE", "").Length == 0)
            throw new InvalidDataException("The save has no LASTMODULE.");

        string savePath = PathUtil.FileIn(folder, "SAVEGAME.sav");
        if (!File.Exists(savePath))
            throw new FileNotFoundException($"No SAVEGAME.sav in '{folder}'.");
        var entries = ErfWriter.Read(File.ReadAllBytes(savePath));

        // Missing party table and globals become empty structs, so callers never see null for
        // them.
        var partyTable = File.Exists(PathUtil.FileIn(folder, "PARTYTABLE.res"))
            ? ReadGff(folder, "PARTYTABLE.res", page) : new GffStruct(0u);
        var globals = File.Exists(PathUtil.FileIn(folder, "GLOBALVARS.res"))
            ? ReadGff(folder, "GLOBALVARS.res", page) : new GffStruct(0u);
        string pifoPath = PathUtil.FileIn(folder, "pifo.ifo");
        // PIFO is optional and stays null when the file is absent.
        var pifo = File.Exists(pifoPath) ? GffFile.Read(File.ReadAllBytes(pifoPath), page).Root : null;
        // The stored folder is absolute, so Slot reads the real leaf even from a relative path.
        return new SaveGame(Path.GetFullPath(folder), info, partyTable, globals, entries, pifo, page);
    }

    private static GffStruct ReadGff(string folder, string name, TextCodePage? page)
    {
        string path = PathUtil.FileIn(folder, name);
        if (!File.Exists(path)) throw new FileNotFoundException($"No {name} in '{folder}'.");
        return GffFile.Read(File.ReadAllBytes(path), page).Root;
    }
}
