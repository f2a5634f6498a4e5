using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>A normal save, or the player autosave.</summary>
public enum SaveKind { Normal, PcAutosave }

/// <summary>
/// One save folder, read only: its info, party table, globals, and archive entries.
/// </summary>
public sealed class SaveGame
{
    /// <summary>
    /// Private: Read is the only way to build one, so every instance has passed its checks.
    /// </summary>
    private SaveGame(string folder, GffStruct info, GffStruct partyTable, GffStruct globals,
        List<ErfEntry> entries, GffStruct? pifo, TextCodePage page)
    {
        Folder = folder;
        Info = info;
        PartyTable = partyTable;
        Globals = globals;
        Entries = entries;
        Pifo = pifo;
        Page = page;
    }

    /// <summary>The save folder.</summary>
    public string Folder { get; }

    /// <summary>savenfo.res: the save's own name and location.</summary>
    public GffStruct Info { get; }

    /// <summary>PARTYTABLE.res.</summary>
    public GffStruct PartyTable { get; }

    /// <summary>GLOBALVARS.res.</summary>
    public GffStruct Globals { get; }

    /// <summary>SAVEGAME.sav's entries: the visited modules' .sav and whatever the mods put there.</summary>
    public IReadOnlyList<ErfEntry> Entries { get; }

    /// <summary>
    /// pifo.ifo, beside the archive: written beside a player autosave. Null when the folder has none.
    /// </summary>
    public GffStruct? Pifo { get; }

    /// <summary>The read's text page.</summary>
    public TextCodePage Page { get; }

    /// <summary>The kind the save claims.</summary>
    public SaveKind Kind => Info.GetInt("PCAUTOSAVE", 0) == 0
        ? SaveKind.Normal
        : SaveKind.PcAutosave;

    /// <summary>The module the player left from.</summary>
    public string LastModule => Info.GetString("LASTMODULE", "");

    /// <summary>The area name the save names itself by.</summary>
    public string AreaName => Info.GetString("AREANAME", "");

    /// <summary>The talk table gender the save was written with; zero when the field is missing.</summary>
    public int TlkTableGender => Info.GetInt("TLKTABLEGENDER", 0);

    /// <summary>The save's own name, or the legacy one an old save carries.</summary>
    public string Name => Info.Contains("SAVEGAMENAME") ? Info.GetString("SAVEGAMENAME", "")
        : Ui.ExeWords.OnPage(Page, () => Ui.ExeWords.OldSaveGame);

    /// <summary>The slot number of this folder's name format (n - ...), or -1 when the name says nothing.</summary>
    public int Slot
    {
        get
        {
            // Trimming trailing separators keeps GetFileName from returning an empty name for
            // "…/000012 - Game11/". That folder gives slot 12.
            string name = Path.GetFileName(Folder.TrimEnd('\\', '/'));
            int separator = name.IndexOf(" - ", StringComparison.Ordinal);
            // separator > 0 refuses a name starting with " - ", since there is no number before
            // it.
            return separator > 0 && int.TryParse(name.AsSpan(0, separator), out int n) ? n : -1;
        }
    }

    /// <summary>An entry of SAVEGAME.sav by ResRef and type, or null: the first one with the pair.</summary>
    public byte[]? Entry(string resRef, ResourceType type)
        => Entries.FirstOrDefault(e => e.Type == type
            && string.Equals(e.ResRef, resRef, StringComparison.OrdinalIgnoreCase))?.Data;

    /// <summary>An entry decoded as a GFF, or null.</summary>
    public GffStruct? Gff(string resRef, ResourceType type)
    {
        byte[]? resource = Entry(resRef, type);
        // An absent entry gives null; a present one that is not a valid GFF is left to
        // GffFile.Read to reject.
        return resource == null ? null : GffFile.Read(resource, Page).Root;
    }

    /// <summary>The module saves the archive keeps, in written order.</summary>
    public IEnumerable<ErfEntry> ModuleSaves => Entries.Where(e => e.Type == ResourceType.Sav);

    /// <summary>The last visited module's save, or null when the named one is not there.</summary>
    public byte[]? LastModuleSave => Entry(LastModule, ResourceType.Sav);

    /// <summary>
    /// pelbenia.res of the archive when its stamp matches the save's info; null otherwise.
    /// </summary>
    public GffStruct? PelbeniaData
    {
        get
        {
            GffStruct? pelbenia = Gff("pelbenia", ResourceType.Res);
            // A pelbenia.res whose stamp does not match this save's info reads as absent, just like
            // a missing one.
            return pelbenia != null && SaveGameWriter.StampMatches(pelbenia, Info) ? pelbenia : null;
        }
    }

    /// <summary>A swapped-out companion's UTC, ResRef availnpc0..availnpc9, or null.</summary>
    public GffStruct? AvailableNpc(int slot) => Gff($"availnpc{slot}", ResourceType.Utc);

    /// <summary>The player's own UTC when the party-table swap left them out of the party.</summary>
    public GffStruct? SwappedOutPlayer => Gff("pc", ResourceType.Utc);

    /// <summary>The player's own UTC, wherever the save keeps it: pifo.ifo's primary member for an autosave, else the last module's Mod_PlayerList.</summary>
    public GffStruct? PlayerCreature
    {
        get
        {
            // An autosave without pifo.ifo falls back to the last module's player list below.
            if (Kind == SaveKind.PcAutosave && Pifo != null)
            {
                return Primary(Pifo);
            }

            byte[]? module = LastModuleSave;
            if (module == null)
            {
                return null;
            }

            // Only the first IFO entry of the module archive is read.
            ErfEntry? ifo = ErfWriter.Read(module).FirstOrDefault(e => e.Type == ResourceType.Ifo);
            return ifo == null ? null : Primary(GffFile.Read(ifo.Data, Page).Root);
        }
    }

    /// <summary>The primary member among an IFO's Mod_PlayerList, else its first.</summary>
    private static GffStruct? Primary(GffStruct ifo)
    {
        GffList players = ifo.GetList("Mod_PlayerList");
        // With no member flagged primary the first one is taken; an empty list gives null.
        return players.FirstOrDefault(p => p.GetInt("Mod_IsPrimaryPlr", 0) != 0) ?? players.FirstOrDefault();
    }

    /// <summary>
    /// Reads a save folder: its info, party table, globals, archive entries, and pifo.ifo.
    /// Refuses a corrupt save, a live-content one, a reboot autosave, and one with no last module.
    /// </summary>
    public static SaveGame Read(string folder, TextCodePage? page = null)
    {
        // The checks run before any file is parsed, so a missing folder or a CORRUPT marker fails
        // without a read.
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException($"No save folder '{folder}'.");
        }

        if (File.Exists(PathUtil.FileIn(folder, "CORRUPT")))
        {
            throw new InvalidDataException($"The save '{folder}' is marked CORRUPT.");
        }

        // savenfo.res is required: ReadGff throws when it is missing.
        GffStruct info = ReadGff(folder, "savenfo.res", page);
        if (info.GetInt("LIVECONTENT", 0) != 0)
        {
            throw new InvalidDataException("The save needs live content (LIVECONTENT).");
        }

        // A missing field reads as zero, so a file without the flag is not refused.
        if (info.GetInt("REBOOTAUTOSAVE", 0) != 0)
        {
            throw new InvalidDataException("The save is a reboot autosave (REBOOTAUTOSAVE), which loads nothing.");
        }

        // LASTMODULE is required because LastModuleSave and the non-autosave path of
        // PlayerCreature look the module up by it.
        if (info.GetString("LASTMODULE", "").Length == 0)
        {
            throw new InvalidDataException("The save has no LASTMODULE.");
        }

        string archivePath = PathUtil.FileIn(folder, "SAVEGAME.sav");
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException($"No SAVEGAME.sav in '{folder}'.");
        }

        // The whole archive is read into memory, and entries keep their written order, which
        // ModuleSaves relies on.
        List<ErfEntry> entries = ErfWriter.Read(File.ReadAllBytes(archivePath));

        // A missing PARTYTABLE.res or GLOBALVARS.res gives an empty struct rather than a refusal.
        // Only savenfo.res and SAVEGAME.sav are required.
        GffStruct partyTable = File.Exists(PathUtil.FileIn(folder, "PARTYTABLE.res"))
            ? ReadGff(folder, "PARTYTABLE.res", page) : new GffStruct(0u);
        GffStruct globals = File.Exists(PathUtil.FileIn(folder, "GLOBALVARS.res"))
            ? ReadGff(folder, "GLOBALVARS.res", page) : new GffStruct(0u);

        string pifoPath = PathUtil.FileIn(folder, "pifo.ifo");
        // pifo.ifo is optional, and it is read whatever the save's kind.
        GffStruct? pifo = File.Exists(pifoPath) ? GffFile.Read(File.ReadAllBytes(pifoPath), page).Root : null;
        // Folder holds the full path even when a relative one was passed.
        return new SaveGame(Path.GetFullPath(folder), info, partyTable, globals, entries, pifo, page);
    }

    /// <summary>A GFF of the folder.</summary>
    private static GffStruct ReadGff(string folder, string name, TextCodePage? page)
    {
        string path = PathUtil.FileIn(folder, name);
        return File.Exists(path)
            ? GffFile.Read(File.ReadAllBytes(path), page).Root
            : throw new FileNotFoundException($"No {name} in '{folder}'.");
    }
}
