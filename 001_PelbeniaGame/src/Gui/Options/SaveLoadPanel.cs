using Pelbenia.Core.Formats.Textures;
using Pelbenia.Core.Game;
using Pelbenia.Core.IO;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui.Components;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelbenia.Game.Gui.Options;

/// <summary>The save/load services, held by the options host.</summary>
public sealed class SaveLoadServices
{
    /// <summary>The save folders in game.</summary>
    public required SaveFolders Folders { get; init; }
    /// <summary>The slot-name index in game.</summary>
    public string? NameIndex { get; init; }
    /// <summary>The game whose strings the panel uses.</summary>
    public required GameKind Game { get; init; }
    /// <summary>TRUE when a game is running.</summary>
    public required bool InGame { get; init; }
    /// <summary>Loads a save.</summary>
    public required Func<string, string?> Load { get; init; }
    /// <summary>Why saving is refused now, or null when it may save.</summary>
    public Func<string?> SaveRefusal { get; init; } = () => "no game is running";
    /// <summary>Saves into a slot.</summary>
    public Func<string, int, string?> Save { get; init; } = (_, _) => "no game is running";
    /// <summary>The character that's loaded now, for the '* current game' row.</summary>
    public Func<SaveGroup?> CurrentCharacter { get; init; } = () => null;
    /// <summary>Whether the write folder has no options file.</summary>
    public Func<bool> OptionsFileMissing { get; init; } = () => false;
}

/// <summary>The save and load panel's behaviour, kept apart from the panel's controls.</summary>
internal sealed class SaveLoadFlow(SaveLoadSession session, SaveLoadServices services,
    Func<int, string> tlk, ISaveLoadView view)
{
    public SaveLoadSession Session { get; } = session;

    public SaveLoadServices Services { get; } = services;

    /// <summary>One row for the log, as the game would display it.</summary>
    public string RowLine(SaveEntry entry) =>
        Pelbenia.Core.Localization.Strings.InEnglish(() => SaveList.RowText(entry, tlk, Session.Strings)).Replace('\n', '/');

    /// <summary>Whether the panel may open; a LOAD with nothing to load answers with the notice.</summary>
    public static bool MayOpen(SaveLoadServices services, SaveLoadMode mode, Func<int, string> tlk,
        Action<string> box)
    {
        // A SAVE always opens. A LOAD opens only when the folders hold at least one save.
        if (mode != SaveLoadMode.Load || SaveLoadSession.HasSaves(services.Folders)) return true;
        ConsoleLog.Print("saveload: no saves (42491)");
        box(tlk(SaveList.NoSavesStrRef));
        return false;
    }

    /// <summary>Rebuilds the rows, then shows them and their details.</summary>
    public void Rebuild(int select)
    {
        var read = System.Diagnostics.Stopwatch.GetTimestamp();
        var ok = Session.Rebuild(select);
        var readTime = System.Diagnostics.Stopwatch.GetElapsedTime(read);
        ConsoleLog.Print($"saveload: rows ({Session.Mode.ToString().ToLowerInvariant()}) [{string.Join(" | ", Session.Rows.Select(RowLine))}]");
        // A failed rebuild closes the panel and shows the notice, so the panel is never left open
        // with nothing to load.
        if (!ok)
        {
            view.Leave();
            ConsoleLog.Print("saveload: no saves (42491)");
            Box(tlk(SaveList.NoSavesStrRef), false);
            return;
        }

        if (Session.Split)
            ConsoleLog.Print($"saveload: character {Session.CharacterIndex + 1}/{Session.Characters.Count} \"{Session.Character ?? ""}\", {Session.Rows.Count} of {Session.AllRows.Count} rows");
        // A split list can leave the current character with no rows, so the selection may be null.
        var selectedRow = Session.SelectedRow;
        ConsoleLog.Print(selectedRow is null
            ? "saveload: selected none (the character has no save)"
            : $"saveload: selected {Session.Selected} {RowLine(selectedRow)}");
        var shown = System.Diagnostics.Stopwatch.GetTimestamp();
        view.Shown();
        ConsoleLog.Print($"saveload: timing read={readTime.TotalMilliseconds:F1}ms shown={System.Diagnostics.Stopwatch.GetElapsedTime(shown).TotalMilliseconds:F1}ms " +
            $"rows={Session.Rows.Count}/{Session.AllRows.Count}");
    }

    /// <summary>Selects a row and shows its details.</summary>
    public bool Select(int index)
    {
        if (!Session.Select(index)) return false;
        ConsoleLog.Print($"saveload: selected {index} {RowLine(Session.Rows[index])}");
        view.Shown();
        return true;
    }

    /// <summary>Saves into the selected row or loads it. fromPad skips the name box, since a pad
    /// has none.</summary>
    public void Act(bool fromPad = false)
    {
        var row = Session.SelectedRow;
        if (row is null) return;
        if (Session.Mode == SaveLoadMode.Save) SaveRow(row, fromPad);
        else LoadRow(row);
    }

    private void SaveRow(SaveEntry row, bool fromPad)
    {
        var refusal = Services.SaveRefusal();
        if (refusal is not null)
        {
            ConsoleLog.Print($"saveload: can't save: {refusal}");
            return;
        }

        // Naming a fresh slot asks nothing, so the volume needs room first.
        if (row.IsNewSlot)
        {
            var free = FreeBytes(Services.Folders.Write);
            // The shortfall depends on whether the options file is missing as well, so the same
            // free space can pass or fail.
            var shortfall = SaveList.DiskShortfall(free, Services.OptionsFileMissing());
            ConsoleLog.Print($"saveload: new slot: {free} bytes free for {Services.Folders.Write}");
            // Any positive shortfall refuses the new slot before the name box opens, since nothing
            // else is asked along the way.
            if (shortfall > 0)
            {
                ConsoleLog.Print($"saveload: {shortfall} blocks short for a new slot (47989)");
                Box(SaveList.Tokens(tlk(Session.Strings.DiskSpace), SaveList.ShortfallMegabytes(shortfall)), false);
                return;
            }
            AskName(row, fromPad);
            return;
        }
        // An existing slot asks for confirmation before it is overwritten. The name box opens only
        // on yes.
        Box(tlk(SaveList.OverwriteStrRef), true, yes => { if (yes) AskName(row, fromPad); });
    }

    /// <summary>The free bytes on the volume that holds a folder, or the largest value when it can't
    /// be asked. The folder is created when saving begins, so an absent one is asked of its nearest
    /// ancestor.</summary>
    private static long FreeBytes(string folder)
    {
        try
        {
            var full = Path.GetFullPath(folder);
            // On Windows the drive root of the full path names the volume, so the folder need not
            // exist yet.
            if (OperatingSystem.IsWindows())
            {
                var root = Path.GetPathRoot(full);
                return root is { Length: > 0 } ? new DriveInfo(root).AvailableFreeSpace : long.MaxValue;
            }
            var dir = full;
            // An absent folder is replaced by its nearest existing ancestor, so the question goes
            // to the volume the folder will be made on. When no ancestor exists, the largest value
            // lets the save go ahead.
            while (dir is { Length: > 0 } && !Directory.Exists(dir))
                dir = Path.GetDirectoryName(dir);
            return dir is { Length: > 0 } ? new DriveInfo(dir).AvailableFreeSpace : long.MaxValue;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // A volume that can't be asked counts as having room, so a failed query never blocks a
            // save.
            return long.MaxValue;
        }
    }

    private void AskName(SaveEntry row, bool fromPad)
    {
        Session.BeginName(row);
        // A pad save goes ahead without the name box.
        if (fromPad)
        {
            ConsoleLog.Print($"saveload: pad save, no name box (name '{Session.Name}')");
            AcceptName();
            return;
        }
        view.AskName();
    }

    /// <summary>Closes the name box without saving.</summary>
    public void CancelName() => Session.EndName();

    /// <summary>Saves under the name that was typed, at the slot the name stood for.</summary>
    public void AcceptName()
    {
        // Both the row and the name must still be set. After EndName has run, a second accept does
        // nothing.
        if (Session.NameRow is not { } row || Session.Name is not { } name) return;
        // The name state is cleared before the slot lookup, so it is gone even when no free slot
        // is found.
        Session.EndName();

        if (SaveList.TargetSlot(row, SaveList.SlotsIn(Services.Folders.Write)) is not { } slot)
        {
            ConsoleLog.Print("saveload: no free slot (42490)");
            Box(tlk(SaveList.MaxSavesStrRef), false);
            return;
        }
        ConsoleLog.Print($"saveload: save '{name}' into slot {slot}");
        // The panel leaves the stack before Save runs. A failed save is logged and shown in a box,
        // and the panel stays closed.
        view.Leave();
        var error = Services.Save(name, slot);
        if (error is not null)
        {
            ConsoleLog.Print($"saveload: can't save: {error}");
            Box($"The game couldn't be saved.\n\n{error}", false);
        }
    }

    private void LoadRow(SaveEntry row)
    {
        // Loading over a running game asks first. Outside a game the load starts at once.
        if (Services.InGame)
        {
            Box(tlk(SaveList.LoadInGameStrRef), true, yes => { if (yes) StartLoad(row); });
            return;
        }
        StartLoad(row);
    }

    private void StartLoad(SaveEntry row)
    {
        // A save flagged as needing live content is refused before Load is called.
        if ((row.Flags & SaveRowFlags.MissingLiveContent) != 0)
        {
            ConsoleLog.Print("saveload: the save needs live content");
            Box(tlk(0), false);
            return;
        }
        ConsoleLog.Print($"saveload: load {row.Folder}");
        var error = Services.Load(row.Folder);
        if (error is not null)
        {
            ConsoleLog.Print($"saveload: can't load: {error}");
            Box($"This save can't be loaded.\n\n{error}", false);
        }
    }

    /// <summary>True when the highlighted row can be deleted.</summary>
    public bool CanDelete => Session.SelectedRow is { Deletable: true };

    /// <summary>Deletes the highlighted row after asking.</summary>
    public void Delete()
    {
        var row = Session.SelectedRow;
        if (row is not { Deletable: true }) return;
        // The index is taken before the box opens. The rebuild after a delete then asks for the
        // same position, not the row that is gone.
        var index = Session.Selected;
        Box(tlk(SaveList.DeleteStrRef), true, yes =>
        {
            if (!yes) return;
            try
            {
                // The whole save folder is removed, together with its contents.
                Directory.Delete(row.Folder, true);
                ConsoleLog.Print($"saveload: deleted {row.Folder}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ConsoleLog.Print($"saveload: can't delete {row.Folder}: {ex.Message}");
                Box($"The save couldn't be deleted: {ex.Message}", false);
                return;
            }
            // The rows are rebuilt only after a successful delete. A failure shows its own box and
            // keeps the old rows.
            Rebuild(index);
        });
    }

    private void Box(string text, bool withCancel, Action<bool>? done = null)
    {
        GuiControlNode.PlaySound(15); // SaveLoadPanel.a_SOUND_BOX ("gui_box")
        view.Box(text, withCancel, done);
    }

    /// <summary>The screen picture, read from the file the picture stands for. Null when the file
    /// can't be read.</summary>
    public static Texture2D? ReadScreen(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            TextureData data = TgaReader.Read(File.ReadAllBytes(path));
            var image = Image.CreateFromData(data.Width, data.Height, false, Image.Format.Rgba8, data.ToRgba8());
            // The decoded picture is flipped vertically before it becomes a texture.
            image.FlipY();
            return ImageTexture.CreateFromImage(image);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            ConsoleLog.Print($"saveload: no picture from {path} ({ex.Message})");
            return null;
        }
    }
}

/// <summary>The save and load panel, pushed over the options panel. It lists the saves, shows the
/// highlighted one's details, and saves the name box's name. Esc closes it, Down and Up select a
/// row, Enter acts on it.</summary>
public sealed class SaveLoadPanel : OptionsPanel, ISaveLoadView
{
    /// <summary>The list row colors.</summary>
    private static readonly Color RowBlue = new(0f, 0.66f, 0.98f, 1f);
    private static readonly Color RowYellow = new(0.98f, 1f, 0f, 1f);
    private static readonly Color DimText = new(0f, 0.33f, 0.49f, 1f);
    private static readonly Color DimFrame = new(0.35f, 0.35f, 0.35f, 1f);

    /// <summary>The list's row height.</summary>
    private const int SaveRowHeight = 42; // lbl_lbx_game.gui,91: NwnListSize=550,42

    private SaveLoadFlow? _flow;
    private GuiListBox? _list;
    private Texture2D? _screen;

    public SaveLoadPanel(SaveLoadMode mode, bool fromMainMenu = false)
    {
        Mode = mode;
        FromMainMenu = fromMainMenu;
    }

    /// <summary>LOAD or SAVE.</summary>
    public SaveLoadMode Mode { get; }

    /// <summary>The rows as shown; test code selects a row through Select.</summary>
    public IReadOnlyList<SaveEntry> Rows => _flow?.Session.Rows ?? Array.Empty<SaveEntry>();

    /// <summary>The selected row, -1 when the list has none.</summary>
    public int SelectedRow => _flow?.Session.Selected ?? -1;

    /// <summary>TRUE when the panel opened over the main menu.</summary>
    public bool FromMainMenu { get; }

    /// <summary>Fires when the panel closes, so the one that pushed it can act on the result: the
    /// menu loads, the title screen goes back to its buttons.</summary>
    public event System.Action? Left;

    private SaveLoadServices Services => Host.SaveLoad!;

    /// <summary>
    /// The flow is made on first use, after Host is set. It lives as long as the panel.
    /// </summary>
    private SaveLoadFlow Flow => _flow ??= new SaveLoadFlow(new SaveLoadSession(Mode, Services.Folders,
        SaveStrings.For(Services.Game)) { Page = Gui.Data.TextPage }, Services, Gui.String, this);

    protected override string GuiName => "saveload";

    /// <summary>Opens the panel, or returns null when it must not open: the host has no services, a
    /// LOAD has nothing to load, or the window stack won't take it. A LOAD with nothing to load
    /// answers with the notice instead, which is why the button leaves the stack as it was.</summary>
    public static SaveLoadPanel? Open(OptionsHost host, SaveLoadMode mode, bool fromMainMenu)
    {
        var services = host.SaveLoad;
        if (services is null) return null;

        if (!SaveLoadFlow.MayOpen(services, mode, host.Gui.String, text => ShowBox(host, text, false))) return null;
        var panel = new SaveLoadPanel(mode, fromMainMenu);
        return host.Push(panel) ? panel : null;
    }

    protected override void Build()
    {
        var save = Mode == SaveLoadMode.Save;
        if (Find("LBL_PANELNAME") is { } title)
            title.Text = Gui.String(save ? SaveList.SaveTitleStrRef : SaveList.LoadTitleStrRef);
        foreach (var name in new[] { "BTN_SAVELOAD", "BTN_DELETE", "BTN_BACK" })
            if (Find(name) is { } plain) plain.Focusable = false;
        if (Find("BTN_SAVELOAD") is { } action)
        {
            action.Text = Gui.String(save ? SaveList.SaveButtonStrRef : SaveList.LoadButtonStrRef);
            action.Clicked += _ => Act();
        }
        if (Find("BTN_DELETE") is { } delete) delete.Clicked += _ => Delete();
        if (Find("LB_GAMES") is GuiListBox list)
        {
            _list = list;
            // Each row pulses while it is the selected one.
            list.FixedRowHeight = SaveRowHeight;
            // A fixed row height lets the list lay out only the rows in view.
            list.RowsInViewOnly = true;
            list.RowFactory = () => new SelectionPulseRow();
            list.RowSetup = row => { row.IgnoresHover = true; row.ClickSilent = true; };
            list.RowBound = (node, row) => (node as SelectionPulseRow)?.BindSelected(row.Selected);
            list.RowClicked += index => SelectRow(index, true);
            // A double-click on a row activates it like Enter, from either mode.
            list.RowDoubleClicked += index
                =>
                {
                    SelectRow(index, true);
                    GuiControlNode.PlaySound(0);
                    Act();
                };
        }
    }

    internal override void Opened()
    {
        base.Opened();
        Flow.Rebuild(0);
    }
    /// <summary>
    /// Resuming does nothing, so returning from the name box keeps the list and selection as they
    /// were.
    /// </summary>
    internal override void Resumed() { } // the name box leaves the control untouched

    /// <summary>Selects a row and plays the select sound.</summary>
    private void SelectRow(int index, bool sound)
    {
        if (Flow.Select(index) && sound) GuiControlNode.PlaySound(1); // lb_LIST_UP ("gui_select")
    }

    void ISaveLoadView.Shown()
    {
        ShowRows();
        // After the list knows its rows: a height has to stand for a nonzero row height.
        if (Flow.Session.Selected >= 0) _list?.EnsureVisible(Flow.Session.Selected);
        ShowSide();
    }
    private void ShowRows()
    {
        if (_list is null) return;
        var rows = Flow.Session.Rows;
        var converted = new List<GuiRow>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
            converted.Add(new GuiRow(SaveList.RowText(rows[i], Gui.String, Flow.Session.Strings, Flow.Session.Page), null, null,
                i == Flow.Session.Selected, null, rows[i]));
        _list.SetRows(converted, keepScroll: true); // keeps the top row
    }
    private void ShowSide()
    {
        var row = Flow.Session.SelectedRow;
        if (row is null) return;
        var side = SaveList.Side(row, Mode, Gui.String, Flow.Session.Page);
        if (Find("LBL_PLANETNAME") is { } planet) planet.Text = side.Planet;
        if (Find("LBL_AREANAME") is { } area) area.Text = side.Area;
        // The portraits stand in three panes, the chosen one center.
        foreach (var (name, portrait) in new[] { ("LBL_PM1", side.CentrePortrait), ("LBL_PM2", side.LeftPortrait), ("LBL_PM3", side.RightPortrait) })
            if (Find(name) is { } pane) pane.FillOverride = portrait;
        if (Find("LBL_SCREENSHOT") is { } shot)
        {
            // The picture is read from its file instead of showing the control's own texture.
            _screen?.Dispose();
            _screen = side.ScreenFile is { } file ? SaveLoadFlow.ReadScreen(file) : null;
            shot.FillTexture = _screen;
            // An empty override lets the texture read from the file show. Without a file, the
            // side's own texture name is used.
            shot.FillOverride = side.ScreenFile is null ? side.ScreenTexture : "";
            shot.Text = side.ScreenText;
            shot.TextColor = side.ScreenTextCheat ? RowYellow : null; // pro_yellow
        }
        if (Find("BTN_DELETE") is { } delete)
        {
            delete.Disabled = !side.DeleteEnabled;
            delete.TextColor = side.DeleteDim ? DimText : !side.DeleteEnabled ? RowBlue : null; // dark blue, pro_blue
            delete.FrameTint = side.DeleteDim ? DimFrame : null;
        }
        if (Find("BTN_SAVELOAD") is { } save)
        {
            save.TextColor = side.ActionDim ? DimText : null;
            save.FrameTint = side.ActionDim ? DimFrame : null;
        }
    }

    protected override void Closed()
    {
        _screen = null; // freed with the gui
        base.Closed();
    }

    public override bool HandleKey(InputEventKey key)
    {
        // A held key's repeat does nothing; the arrows swallow theirs.
        if (key.Echo) return key.Keycode is Key.Up or Key.Down;
        switch (key.Keycode)
        {
            case Key.Escape: Back(); return true;
            case Key.Down:
            case Key.Up:
                // StepTarget gives the index one row down or up. SelectRow then shows it only when
                // the flow accepts the selection.
                SelectRow(Flow.Session.StepTarget(key.Keycode == Key.Down ? 1 : -1), true);
                return true;
            case Key.KpEnter:
            case Key.Enter:
                // Enter acts only when a row is selected, but the key is handled either way.
                if (Flow.Session.Selected >= 0) { GuiControlNode.PlaySound(0); Act(); }
                return true;
            case Key.Delete:
                // Delete follows the button's state, so a disabled button also ignores the key.
                if (Find("BTN_DELETE") is { Disabled: false }) { GuiControlNode.PlaySound(0); Delete(); }
                return true;
        }
        return false;
    }

    public override void Back()
    {
        GuiControlNode.PlaySound(0); // gui_esc
        Leave();
    }

    private void Leave()
    {
        // The panel is popped before Left fires, so a listener sees the stack without it.
        Host.Pop(this);
        Left?.Invoke();
    }

    void ISaveLoadView.Leave() => Leave();

    // Act and Delete are the buttons' own actions, public so the automation surface activates them.
    public void Act() => Flow.Act();
    public void Delete() => Flow.Delete();

    void ISaveLoadView.AskName() => Host.Push(new SaveNameDialog(Flow));
    void ISaveLoadView.Box(string text, bool withCancel, Action<bool>? done)
    {
        // With no confirm box, the callback gets yes, so a confirmation goes ahead without asking.
        if (Host.Confirm is { } box)
            box.Show(text, withCancel, done);
        else
            done?.Invoke(true);
    }

    private static void ShowBox(OptionsHost host, string text, bool withCancel, Action<bool>? done = null)
    {
        GuiControlNode.PlaySound(15); // BoxMenu's soundbox
        // With no confirm box, the callback gets yes, the same as in the panel's own box.
        if (host.Confirm is { } box)
            box.Show(text, withCancel, done);
        else
            done?.Invoke(true);
    }

    /// <summary>Drives the panel's actions for scripted tests and the demo recorder, by the action
    /// names the recorder's journal carries. Returns a description, or null for an unknown action.</summary>
    public string? Automate(string action)
    {
        var parts = action.Split('=', 2);
        // A missing or non-numeric value gives -1, which the flow's Select may refuse.
        var index = parts.Length > 1 && int.TryParse(parts[1], out var i) ? i : -1;
        switch (parts[0].ToLowerInvariant())
        {
            case "click": SelectRow(index, true); return $"selected {Flow.Session.Selected}";
            case "dclick":
                SelectRow(index, true);
                GuiControlNode.PlaySound(0);
                Act();
                return $"acted on {index}";
            // "up" steps by -1 and "down" by +1, the same as the arrow keys.
            case "up": case "down": SelectRow(Flow.Session.StepTarget(parts[0] == "up" ? -1 : 1), true); return $"selected {Flow.Session.Selected}";
            case "enter": Act(); return "enter";
            case "delete":
                // DELETE answers to the button's own click, so a disabled button ignores the press.
                if (Find("BTN_DELETE") is { Disabled: false } d) { d.Click(); return "delete"; }
                return "delete is disabled";
            case "back": Back(); return "closed";
            default: return null;
        }
    }
}

/// <summary>The enter-a-name box: a one-line edit field with OK and Cancel. OK and Enter accept the
/// name; Cancel and Esc refuse it. Backspace and Delete edit the text.</summary>
internal sealed class SaveNameDialog : OptionsPanel
{
    private SaveLoadFlow flow;

    public SaveNameDialog(SaveLoadFlow flow) => this.flow = flow;

    /// <summary>The typed text; tests type by pressing keys.</summary>
    public string Text => flow.Session.Name ?? "";

    protected override string GuiName => "savename";
    protected override bool Popup => true;
    public override bool CapturesKeys => true;

    protected override void Build()
    {
        foreach (var name in new[] { "BTN_OK", "BTN_CANCEL" })
            if (Find(name) is { } plain) plain.Focusable = false;

        OnClick("BTN_OK", Ok);
        OnClick("BTN_CANCEL", Cancel);
        Show();
    }

    private void Show()
    {
        if (Find("EDITBOX") is { } box) box.Text = SaveNameBox.Shown(Text);
    }

    public override bool HandleKey(InputEventKey key)
    {
        switch (key.Keycode)
        {
            case Key.Escape:
                // An echoed Esc or Enter breaks out of the switch. Its code is below 0x20, so it
                // types nothing.
                if (!key.Echo) { Cancel(); return true; }
                break;
            case Key.KpEnter:
            case Key.Enter:
                if (!key.Echo) { Ok(); return true; }
                break;
            // Backspace goes to the session as code 8 and Delete as code 127. The session does the
            // editing.
            case Key.Backspace: Type('\b'); return true;
            case Key.Delete: Type(127); return true;
        }
        // Printable text, the code page's own control codes left alone.
        if (key.Unicode >= 0x20) Type((int)key.Unicode);
        return true;
    }

    /// <summary>One editing code; key tests use it.</summary>
    public void Type(int code)
    {
        flow.Session.Type(code);
        Show();
    }

    /// <summary>Takes the name into the save.</summary>
    public void Ok()
    {
        // The box leaves the stack first, so any notice from AcceptName opens over the panel
        // rather than over the box.
        Host.Pop(this);
        flow.AcceptName();
    }

    /// <summary>Closes without saving.</summary>
    public void Cancel()
    {
        // The box pops before the name state is cleared, the same order as Ok.
        Host.Pop(this);
        flow.CancelName();
    }

    public override void Back() => Cancel();
}
