using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using System.Numerics;

namespace Pelbenia.Core.World;

/// <summary>
/// One picker session: holds every scanned row and the subset shown, which in a split list is only
/// the current character's saves. Selected is -1 whenever no row is chosen.
/// </summary>
public sealed class SaveLoadSession
{
    readonly SaveLoadMode        _mode;
    readonly string              _pelbeniaRoot;
    readonly string              _installRoot;
    readonly SaveStrings         _strings;
    readonly SavesLocation       _location;
    readonly IReadOnlyList<string>? _modRoots;
    List<SaveEntry>              _rows = new();
    List<SaveEntry>              _all = new();
    bool                         _split;
    SaveGroup?                   _current;
    TlkFile?                     _tlk;
    GameKind                     _game;
    List<SaveGroup>?             _characters;
    SaveNameIndex?               _names;

    public SaveLoadSession(SaveLoadMode mode, string pelbeniaRoot, string installRoot, SaveStrings strings,
        SavesLocation location = SavesLocation.Pelbenia, IReadOnlyList<string>? modRoots = null)
    {
        _mode = mode;
        _pelbeniaRoot = pelbeniaRoot;
        _installRoot = installRoot;
        _strings = strings;
        _location = location;
        _modRoots = modRoots;
        // No row is selected until a Rebuild picks one, so SelectedRow starts null.
        Selected = -1;
    }

    public SaveLoadSession(SaveLoadMode mode, SaveFolders folders, SaveStrings strings)
        : this(mode, folders.Write, folders.Other, strings, folders.Location, folders.ModSaves)
    { }

    public SaveLoadMode            Mode => _mode;
    public SaveStrings             Strings => _strings;
    public string                  PelbeniaRoot => _pelbeniaRoot;
    public string                  InstallRoot => _installRoot;
    public IReadOnlyList<SaveEntry> Rows => _rows;
    public IReadOnlyList<SaveEntry> AllRows => _all;
    public int                     Selected { get; private set; }

    /// <summary>
    /// Guarded because Selected can be -1 or stale after the rows are replaced.
    /// </summary>
    public SaveEntry? SelectedRow => Selected >= 0 && Selected < _rows.Count ? _rows[Selected] : null;

    /// <summary>Page the save previews name characters in; when null, the talk table's page is
    /// used.</summary>
    public TextCodePage? Page { get; init; }

    /// <summary>Show the saves one character at a time. <paramref name="current"/> is the running
    /// session's group, which the list opens on, and <paramref name="names"/> the cross-session name
    /// cache.</summary>
    public void SplitByCharacter(SaveGroup? current, TlkFile tlk, GameKind game = GameKind.K1,
        SaveNameIndex? names = null)
    {
        // Only records the settings; the scan and grouping happen on the next Rebuild.
        _split = true;
        _current = current;
        _tlk = tlk;
        _game = game;
        _names = names;
    }

    public bool Split => _split;

    /// <summary>Switching characters is only possible in a split list in Load mode.</summary>
    public bool CanSwitch => _split && _mode == SaveLoadMode.Load;
    public IReadOnlyList<string> Characters => _characters?.Select(g => g.Name).ToList() ?? new();
    public int CharacterIndex { get; private set; }
    public string? Character => CurrentGroup?.Name;
    /// <summary>
    /// CharacterIndex is trusted to be in range while the groups exist; Step and Open are what set
    /// it.
    /// </summary>
    public SaveGroup? CurrentGroup => _characters is { Count: > 0 } ? _characters[CharacterIndex] : null;

    public bool SwitchCharacter(int direction)
    {
        // Returns false without touching the rows when the list is not switchable or holds no
        // characters.
        if (!CanSwitch || _characters is not { Count: > 0 })
        {
            return false;
        }
        CharacterIndex = SaveCharacters.Step(CharacterIndex, direction, _characters.Count);
        _rows = SaveCharacters.Visible(_all, CurrentGroup?.Key);
        // A switch always lands on the first save of the new character, or on no selection if it
        // has none.
        Selected = _rows.Count > 0 ? 0 : -1;
        return true;
    }

    /// <summary>Rescan and reselect around <paramref name="select"/> - the list rebuild after a save
    /// or a delete. Returns false once nothing is left to show.</summary>
    public bool Rebuild(int select)
    {
        // The fill degree is 0 here, unlike the background fill that builds with its own
        // parallelism.
        _all = SaveList.Build(_mode, _pelbeniaRoot, _installRoot, _tlk, _split, _game, _names, 0, _location, _modRoots,
            Page);
        // Persist any names derived during this scan so later sessions can reuse them.
        _names?.Flush();
        // Characters are grouped only once per session, so a rebuild after a save or delete keeps
        // the character being viewed.
        if (_split && _characters is null)
        {
            var opened = SaveCharacters.Open(_all, _current);
            _characters = opened.Groups;
            CharacterIndex = opened.Index;
        }
        _rows = _split ? SaveCharacters.Visible(_all, CurrentGroup?.Key) : _all;
        // The selection is clamped against the visible rows, so a delete at the end moves it to
        // the new last row.
        Selected = SaveList.AfterDelete(select, _rows.Count);
        // Checks all rows, not the visible ones: an empty character page still counts as having
        // something to show.
        return _all.Count > 0;
    }

    public bool Select(int index)
    {
        // Reselecting the current row reports false, so callers can skip redundant updates.
        if (index < 0 || index >= _rows.Count || index == Selected)
        {
            return false;
        }
        Selected = index;
        return true;
    }

    public int StepTarget(int direction) => SaveList.Step(Selected, direction, _rows.Count);

    // ----------------------------------------------------------------- name box

    public string? Name { get; private set; }
    /// <summary>
    /// The row the name box was opened on; null whenever Name is null.
    /// </summary>
    public SaveEntry? NameRow { get; private set; }

    /// <summary>Open the name box on a row and start the edit from the row's initial name. Without a
    /// <see cref="Page"/> the page comes from <see cref="SaveCharacterName.PageOf"/>.</summary>
    public void BeginName(SaveEntry row)
    {
        NameRow = row;
        // The explicit Page wins; otherwise the page is taken from the talk table, and BeginName
        // and Type must use the same one.
        Name = SaveList.InitialName(row, Page ?? SaveCharacterName.PageOf(_tlk));
    }

    /// <summary>One key code into the box (see <see cref="SaveNameBox"/>).</summary>
    public void Type(int code)
    {
        // Keys typed while the box is closed are ignored.
        if (Name is not null)
        {
            Name = SaveNameBox.Type(Name, code, Page ?? SaveCharacterName.PageOf(_tlk));
        }
    }

    /// <summary>Close the name box.</summary>
    public void EndName()
    {
        // Both are cleared together so Name and NameRow are never out of step.
        Name = null;
        NameRow = null;
    }

    /// <summary>Whether the folders hold any save.</summary>
    public static bool HasSaves(SaveFolders folders) => folders.HasSaves;
}
