using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The Load and Save screens, driven by <see cref="SaveLoadFlow"/>. The list of saves is on the
/// left; the side panel shows the selected save's planet, area, picture and its text, the comment,
/// the date and three portraits, with the character above them. The prompt bar carries Act
/// (load or save), Switch (when the saves are split by character), Delete and Back.
/// </summary>
public partial class UiSaveLoadScreen : Control, ISaveLoadView
{
    public const string ScenePath = "res://Ui/Menu/SaveLoadScreen.tscn";

    /// <summary>The string for the Switch prompt, with a localized fallback.</summary>
    private const int SwitchCharactersStrRef = 124124;

    /// <summary>The picture text shown when nothing is selected, with a localized fallback.</summary>
    private const int NoSavesShortStrRef = 128527;

    private static string SwitchCharactersText => Strings.T("menu.saveload.switch_characters");
    private static string NoSavesShortText => Strings.T("menu.saveload.no_saves");

    private readonly List<Hint> _hints = new(4);
    private GuiResources _gui = null!;

    private IUiSaveLoadHost? _host;
    internal SaveLoadSession? Session => _flow?.Session;
    private SaveLoadFlow? _flow;

    private UiTextList _rows = null!;
    private string _actLabel = "", _deleteLabel = "", _backLabel = "", _switchLabel = "";

    // Whether Act is dimmed, whether Delete is off and whether the rows are split by character.
    private bool _actDim, _deleteOff, _split;

    // The host's prompt bar, handed back on every close.
    private UiPromptBar? _bar;
    private readonly List<UiTextRowData> _rowData = [];
    private readonly List<Prompt> _prompts = new(3);

    // The bar handlers, kept so they can be unhooked again.
    private Action<int>? _hintPressed, _hintHovered;

    public bool IsOpen => _host != null;

    public SaveLoadMode Mode => Session?.Mode ?? SaveLoadMode.Load;

    private UiText _planet = null!, _area = null!, _info = null!, _date = null!, _character = null!;
    private UiText _pictureText = null!;
    private UiImage _picture = null!;
    private UiPortraitFrame _portrait1 = null!, _portrait2 = null!, _portrait3 = null!;
    private Texture2D? _ownedPicture;

    /// <summary><see cref="ISaveLoadView"/>: the host's confirmation box, or an immediate yes without one.</summary>
    void ISaveLoadView.Box(string text, bool withCancel, Action<bool>? done)
    {
        // Without a confirmation box, every question counts as answered yes, and done is still
        // called.
        var box = _host?.Confirm;
        if (box != null) box.Show(text, withCancel, done);
        else done?.Invoke(true);
    }

    public bool Naming => _nameBox?.IsOpen == true;
    private NameBox? _nameBox;

    /// <summary>Built from <see cref="ScenePath"/>.</summary>
    internal static UiSaveLoadScreen Create(GuiResources gui)
    {
        var screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiSaveLoadScreen>();
        screen._gui = gui;
        return screen;
    }

    public override void _Ready()
    {
        // Resolved by node name; only live wiring stays behind the editor check.
        _rows = GetNode<UiTextList>("Rows");
        _planet = GetNode<UiText>("Planet");
        _area = GetNode<UiText>("Area");
        _picture = GetNode<UiImage>("Picture");
        _pictureText = GetNode<UiText>("PictureText");
        _info = GetNode<UiText>("Info");
        _date = GetNode<UiText>("Date");
        _portrait1 = GetNode<UiPortraitFrame>("Portrait1");
        _portrait2 = GetNode<UiPortraitFrame>("Portrait2");
        _portrait3 = GetNode<UiPortraitFrame>("Portrait3");
        _character = GetNode<UiText>("Character");
        // The nodes are resolved in the editor too, but the row events are only hooked up at run
        // time.
        if (Engine.IsEditorHint()) return;
        _rows.RowPressed += index => Select(index, sound: true);
        _rows.RowDoubleClicked += index =>
        {
            Select(index, sound: true);
            GuiControlNode.PlaySound(0);
            // A double click selects the row and then acts on it at once. _flow may still be null
            // if the scene is clicked before Open.
            _flow?.Act();
        };
    }

    public override void _ExitTree()
    {
        // The name box lives under the UiRoot, not under this screen, so it has to be released
        // here by hand.
        _nameBox?.Free();
        _nameBox = null;
        ReleaseBar();
        DropPicture();
    }

    /// <summary>Fill the toolbar and start the flow; <see cref="SaveLoadFlow"/>.</summary>
    internal void Open(IUiSaveLoadHost host, SaveLoadMode mode, SaveLoadServices services)
    {
        _host = host;

        var session = new SaveLoadSession(
            mode, services.Folders, SaveStrings.For(services.Game)) { Page = _gui.Data.TextPage };

        // Loading always splits by character; saving only when the current character has a key.
        var save = mode == SaveLoadMode.Save;
        var current = services.CurrentCharacter();
        // A save with no keyed current character stays a single flat list. Loading splits even
        // when current is null.
        if (!save || current is { Key: { Length: > 0 } })
            session.SplitByCharacter(current, _gui.Data.Tlk, services.Game,
                services.NameIndex is { } index ? SaveNameIndex.Open(index) : default);

        _flow = new SaveLoadFlow(session, services, _gui.String, this);
        _split = session.Split;
        _actLabel = _gui.String(save ? SaveList.SaveButtonStrRef : SaveList.LoadButtonStrRef);
        _deleteLabel = Label("BTN_DELETE", GameStrings.Get(new GameStrRef(1560, "Delete")));
        _backLabel = Label("BTN_BACK", _gui.String(CommonStrRefs.Cancel));
        _switchLabel = TlkOr(SwitchCharactersStrRef, SwitchCharactersText);

        // The order here is the bar's prompt order. PressHint maps a pressed prompt index back
        // through this list, so Switch takes a slot only when the session can switch, and the
        // later prompts shift by one.
        _hints.Clear();
        _hints.Add(Hint.Act);
        if (session.CanSwitch) _hints.Add(Hint.Switch);
        _hints.Add(Hint.Delete);
        _hints.Add(Hint.Back);

        // The label changes with the selection, the node's toggle stays on.
        _character.Visible = true;
        // When loading, the character label stays empty until Shown fills it from the session's
        // split.
        _character.Text = save ? current?.Name ?? "" : "";

        TakeBar(host.PromptBar);
        host.SetHeader(_gui.String(save ? SaveList.SaveTitleStrRef : SaveList.LoadTitleStrRef));
        ShowPrompts();
        Visible = true;
        _rows.ScrollToTop();
        ConsoleLog.Print($"saveload: pelbenia {mode.ToString().ToLowerInvariant()} screen");
        _flow.Rebuild(0);
    }

    /// <summary>Hide the screen and hand the bar back.</summary>
    internal void Close()
    {
        // Closing while the box is open hides it without going through Answer, so neither
        // AcceptName nor CancelName runs. EndName ends the name entry on the session instead.
        if (_nameBox?.IsOpen == true) _nameBox.Hide();
        _flow?.Session.EndName();
        _host = null;
        Visible = false;
        ReleaseBar();
        DropPicture();
    }

    /// <summary>Claim the host's prompt bar and wire it.</summary>
    private void TakeBar(UiPromptBar? bar)
    {
        ReleaseBar();
        if (bar == null) return;
        _bar = bar;
        // The handlers are created once and then reused. That way the same delegate instances can
        // be removed again with -= in ReleaseBar. A new lambda on each take could never be
        // unhooked.
        _hintPressed ??= PressHint;
        _hintHovered ??= _ => GuiControlNode.PlaySound(1);
        bar.PromptPressed += _hintPressed;
        bar.PromptHovered += _hintHovered;
        bar.Clickable = true;

        // The prompts in two columns.
        bar.Columns = 2;
    }

    /// <summary>Return the bar, if it is still alive.</summary>
    private void ReleaseBar()
    {
        if (_bar == null) return;
        // The host may have freed the bar first. Touching a freed Godot object throws, so a bar
        // that is no longer valid is only forgotten, never unhooked.
        if (GodotObject.IsInstanceValid(_bar))
        {
            _bar.PromptPressed -= _hintPressed;
            _bar.PromptHovered -= _hintHovered;
            _bar.Clickable = false;
            _bar.Columns = 0;
        }
        _bar = null;
    }

    /// <summary>Rebuild the bar's prompts from the current hints.</summary>
    private void ShowPrompts()
    {
        _prompts.Clear();
        foreach (var hint in _hints)
        {
            _prompts.Add(hint switch
            {
                Hint.Act => new Prompt(_actLabel, PadButton.South, null, InputContexts.PCGUI, "RETURN")
                    { Disabled = _actDim },
                Hint.Switch => new Prompt(_switchLabel, PadButton.West, null, InputContexts.PCGUI, "TAB"),
                Hint.Delete => new Prompt(_deleteLabel, PadButton.North, null, InputContexts.PCGUI, "DELETE")
                    { Disabled = _deleteOff },
                _ => new Prompt(_backLabel, PadButton.East, null, InputContexts.PCGUI, "ESC"),
            });
        }
        _host?.SetPrompts(_prompts);
    }

    /// <summary>A bar prompt pressed: Act, Switch, Delete or Back.</summary>
    private void PressHint(int index)
    {
        // The index check also covers the Automate "switch" path, where IndexOf returns -1 when
        // there is no Switch hint.
        if (_flow == null || index < 0 || index >= _hints.Count) return;
        switch (_hints[index])
        {
            case Hint.Act:
                if (_flow.Session.Selected >= 0) Click(() => _flow.Act());
                break;
            case Hint.Switch:
                SwitchCharacter(1);
                break;
            case Hint.Delete:
                Delete();
                break;
            case Hint.Back:
                Back();
                break;
        }
    }

    /// <summary>
    /// A toolbar button's text from its tag in the given layout, falling back when the layout
    /// has no text for it.
    /// </summary>
    private string Label(string tag, string fallback, string gui = "saveload")
    {
        // A layout entry that resolves to empty text counts as missing, and the fallback is used.
        var resolved = _gui.Layout(gui)?.Find(tag)?.Text is { } text ? _gui.Text(text) : null;
        return resolved is { Length: > 0 } ? resolved : fallback;
    }

    /// <summary><see cref="Label"/>'s counterpart for a string reference.</summary>
    private string TlkOr(int strRef, string fallback)
        => _gui.String(strRef) is { Length: > 0 } text ? text : fallback;

    /// <summary>
    /// The save's difficulty line; empty when the save carries no difficulty or it has no name.
    /// </summary>
    private string DifficultyText(SaveEntry row)
    {
        return row.Difficulty is { } tier && SaveDifficulty.NameStrRef(_gui.Data, tier) is { } nameRef
            ? Strings.T("menu.saveload.difficulty_line", GameStrings.Get(GameWords.Difficulty), _gui.String(nameRef))
            : "";
    }

    /// <summary><see cref="ISaveLoadView"/>: the name box.</summary>
    void ISaveLoadView.AskName()
    {
        // If there is no UiRoot to place the box under, the name request is cancelled straight
        // away, so the flow is not left waiting for an answer.
        if (RootOf(this) is not { } root || _flow == null) { _flow?.CancelName(); return; }
        _nameBox ??= new NameBox(this);
        _nameBox.Show(root);
    }

    /// <summary>Nearest <see cref="UiRoot"/> above the node.</summary>
    private static UiRoot? RootOf(Node node)
    {
        for (var parent = node.GetParent(); parent != null; parent = parent.GetParent())
        {
            if (parent is UiRoot root) return root;
        }
        return null;
    }

    /// <summary><see cref="ISaveLoadView"/>: back out to whatever opened the screen.</summary>
    void ISaveLoadView.Leave()
    {
        // The host is kept before Close, because Close sets _host to null and the host still has
        // to be told that the screen closed.
        var host = _host;
        Close();
        host?.Closed();
    }

    /// <summary><see cref="ISaveLoadView"/>: repaint the panel and the rows.</summary>
    void ISaveLoadView.Shown()
    {
        if (_flow == null) return;
        var session = _flow.Session;

        // Rebuilt only when the rows changed: an identical rebuild keeps the scroll.
        if (!ReferenceEquals(session.Rows, _shownRows))
        {
            _shownRows = session.Rows;
            _rowData.Clear();
            foreach (var row in session.Rows)
            {
                var (label, detail) = SaveRowSummary.Lines(row, _gui.String, _flow.Session.Strings);
                _rowData.Add(new UiTextRowData(label, Detail: detail));
            }
            _rows.SetRows(_rowData);
        }
        _rows.FocusedIndex = session.Selected;
        if (session.Split) _character.Text = session.Character ?? "";
        ShowSide();
    }

    private IReadOnlyList<SaveEntry>? _shownRows;

    /// <summary>Paint the side panel from the selected row.</summary>
    private void ShowSide()
    {
        if (_flow == null) return;

        if (_flow.Session.SelectedRow is not { } row)
        {
            // Everything clears; the picture text says there are no saves.
            _planet.Text = _area.Text = _info.Text = _date.Text = "";
            DropPicture();
            _pictureText.Text = TlkOr(NoSavesShortStrRef, NoSavesShortText);
            _pictureText.ColorRole = UiColorRole.TitleText;
            _portrait1.Portrait = _portrait2.Portrait = _portrait3.Portrait = null;
            SetDims(actDim: true, deleteOff: true);
            return;
        }
        var side = SaveList.Side(row, _flow.Session.Mode, _gui.String);
        _planet.Text = side.Planet;
        _area.Text = side.Area;
        // The previous picture is released before the new one is set. A texture read from a save
        // file is owned here and freed in DropPicture. Named textures are only referenced.
        DropPicture();
        switch (side.ScreenFile)
        {
            case { } screen:
                // The texture read from the save file is kept in _ownedPicture so the next
                // DropPicture can dispose of it.
                _picture.Texture = _ownedPicture = SaveLoadFlow.ReadScreen(screen);
                break;
            default:
                _picture.Texture = side.ScreenTexture.Length > 0 ? _gui.Texture(side.ScreenTexture) : null;
                break;
        }

        // A cheat screen text gets its own colour.
        _pictureText.Text = side.ScreenText;
        _pictureText.ColorRole = side.ScreenTextCheat ? UiColorRole.BrightAccent : UiColorRole.BodyText;
        // The first line of the row text; empty for a new slot.
        var comment = row.IsNewSlot ? "" : SaveList.RowText(row, _gui.String, _flow.Session.Strings);
        // Only the text up to the first newline goes into the info field. For example, "Docks\nday
        // 3" shows as "Docks".
        var newline = comment.IndexOf('\n');
        _info.Text = newline >= 0 ? comment[..newline] : comment;

        // The play time joins the info field when the row text does not carry it.
        if (!row.IsNewSlot && !_flow.Session.Strings.TimeInRow)
            _info.Text += "  ·  " + SaveList.TimeText(row, _gui.String, _flow.Session.Strings);

        // A new slot shows no date. The difficulty is appended with a separator, or stands alone
        // when there is no date. For example, a date and "Hard" become "date  ·  Hard".
        _date.Text = (SaveRowSummary.SavedAt(row) is { } realDate && !row.IsNewSlot)
            ? SaveRowSummary.DateText(realDate, CultureInfo.CurrentCulture)
            : "";
        if (DifficultyText(row) is { Length: > 0 } difficulty)
            _date.Text = _date.Text.Length > 0 ? _date.Text + "  ·  " + difficulty : difficulty;
        _portrait1.Portrait = _gui.Texture(side.CentrePortrait);
        _portrait2.Portrait = _gui.Texture(side.LeftPortrait);
        _portrait3.Portrait = _gui.Texture(side.RightPortrait);
        SetDims(side.ActionDim, !side.DeleteEnabled);
    }

    /// <summary>Dim Act and Delete together and repaint the bar.</summary>
    private void SetDims(bool actDim, bool deleteOff)
    {
        // The bar is rebuilt only when one of the two flags really changes. ShowSide runs on every
        // repaint and would otherwise rebuild the prompts each time.
        if (actDim == _actDim && deleteOff == _deleteOff) return;
        _actDim = actDim;
        _deleteOff = deleteOff;
        ShowPrompts();
    }

    /// <summary>
    /// Clear the picture and free the one read from a save file; named textures belong to
    /// <c>GuiResources</c>.
    /// </summary>
    private void DropPicture()
    {
        if (_picture != null) _picture.Texture = null;
        _ownedPicture?.Dispose();
        _ownedPicture = null;
    }

    /// <summary>Select the row; <c>sound</c> plays the change sound when the focus moved.</summary>
    private void Select(int index, bool sound = false)
    {
        // The change sound plays only when the flow reports that the selection actually moved.
        if (_flow?.Select(index) == true && sound) GuiControlNode.PlaySound(1);
    }

    private static void Click(Action action)
    {
        GuiControlNode.PlaySound(0);
        action();
    }

    /// <summary>Backs out without touching anything.</summary>
    public void Back()
    {
        GuiControlNode.PlaySound(0);
        ((ISaveLoadView)this).Leave();
    }

    /// <summary>Erase the selected save, <see cref="SaveLoadFlow.CanDelete"/> decides.</summary>
    private void Delete()
    {
        if (_flow?.CanDelete != true) return;
        Click(() => _flow.Delete());
    }

    /// <summary>Step to the previous (<c>-1</c>) or next (<c>1</c>) character, <see cref="SaveLoadSession.SwitchCharacter"/>.</summary>
    private void SwitchCharacter(int direction)
    {
        // Nothing plays, logs or repaints when switching is off or the session refuses the step.
        if (_flow?.Session is not { } session || !session.CanSwitch || !session.SwitchCharacter(direction)) return;
        GuiControlNode.PlaySound(0);
        ConsoleLog.Print($"saveload: character {session.CharacterIndex + 1}/{session.Characters.Count} "
            + $"\"{session.Character}\", {session.Rows.Count} rows");
        // A new character brings a new row list, so the list is scrolled to the top before Shown
        // rebuilds it.
        _rows.ScrollToTop();
        ((ISaveLoadView)this).Shown();
    }

    #region INPUT

    /// <summary>
    /// A keypress; the name box takes them all while open. Tab switches the character (Shift
    /// goes back), Up/Down step the selection, Left/Right turn the page, Enter and Space act,
    /// Delete erases and Escape backs out. Returns whether the press was consumed.
    /// </summary>
    internal bool HandleKey(InputEventKey key, Func<string, bool> isAction)
    {
        if (_flow == null) return false;
        // While the name box is open it takes every key, including Escape and Enter, so the
        // screen's own shortcuts cannot fire under it.
        if (Naming) return _nameBox!.HandleKey(key);
        switch (key.Keycode)
        {
            case Key.Tab:
                // Held-key repeats are ignored for switching, acting, deleting and backing out.
                // Up/Down and Left/Right keep repeating on purpose, so the selection keeps moving
                // while the key is held.
                if (!key.Echo) SwitchCharacter(key.ShiftPressed ? -1 : 1);
                return true;

            // One keypress, one row; Left/Right walk a page at a time.
            case Key.Up or Key.Down:
                Select(_flow.Session.StepTarget(key.Keycode == Key.Up ? -1 : 1), sound: true);
                return true;
            case Key.Left or Key.Right:
                Select(_rows.TurnPage(_flow.Session.Selected, key.Keycode == Key.Left ? -1 : 1), sound: true);
                return true;

            case Key.Enter or Key.KpEnter or Key.Space:
                if (!key.Echo && _flow.Session.Selected >= 0) Click(() => _flow.Act());
                return true;
            case Key.Delete:
                if (!key.Echo) Delete();
                return true;

            case Key.Escape:
                if (!key.Echo) Back();
                return true;
            default:
                // Any other key that maps to the "GUI" action also backs out, but only on its
                // first press. Keys that match nothing are left unconsumed.
                if (!key.Echo && isAction("GUI"))
                {
                    Back();
                    return true;
                }
                return false;
        }
    }

    /// <summary>
    /// Pad and panel motion: Up/Down step the selection, Left/Right turn the page, Accept acts,
    /// Secondary and the member buttons switch the character, Tertiary deletes and Back backs out.
    /// </summary>
    internal bool HandleNav(UiNavCommand command)
    {
        if (_flow == null) return false;
        switch (command)
        {
            case UiNavCommand.Up or UiNavCommand.Down:
                Select(_flow.Session.StepTarget(command == UiNavCommand.Up ? -1 : 1), sound: true);
                return true;
            case UiNavCommand.Left or UiNavCommand.Right:
                Select(_rows.TurnPage(_flow.Session.Selected, command == UiNavCommand.Left ? -1 : 1), sound: true);
                return true;
            case UiNavCommand.Accept:
                if (_flow.Session.Selected >= 0) Click(() => _flow.Act(fromPad: true));
                return true;
            case UiNavCommand.Secondary:
                SwitchCharacter(1);
                return true;
            case UiNavCommand.PrevMember or UiNavCommand.NextMember:
                SwitchCharacter(command == UiNavCommand.PrevMember ? -1 : 1);
                return true;
            case UiNavCommand.Tertiary:
                Delete();
                return true;
            case UiNavCommand.Back:
                Back();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The wheel scrolls the row list: no selection change and no sound.
    /// </summary>
    internal void Scroll(float referencePixels) => _rows.ScrollBy(referencePixels);

    #endregion

    #region AUTOMATION

    /// <summary>
    /// A scripted command: <c>click=N</c>, <c>dclick=N</c>, <c>up</c>, <c>down</c>, <c>enter</c>,
    /// <c>delete</c>, <c>back</c>, <c>switch</c>, <c>next</c> and <c>prev</c>; null for an unknown one.
    /// </summary>
    internal string? Automate(string action)
    {
        if (_flow == null) return null;
        var parts = action.Split('=', 2);
        // A missing or unparsable number gives row -1, which is passed on to Select as it is.
        var row = parts.Length > 1 && int.TryParse(parts[1], out var index) ? index : -1;
        switch (parts[0].ToLowerInvariant())
        {
            case "click":
                Select(row, sound: true);
                return $"selected {_flow.Session.Selected}";
            case "dclick":
                Select(row, sound: true);
                GuiControlNode.PlaySound(0);
                _flow.Act();
                return $"acted on {row}";
            case "up" or "down":
                Select(_flow.Session.StepTarget(parts[0] == "up" ? -1 : 1), sound: true);
                return $"selected {_flow.Session.Selected}";
            case "enter":
                _flow.Act();
                return "enter";
            case "delete":
                if (!_flow.CanDelete) return "delete is disabled";
                Delete();
                return "delete";
            case "back":
                Back();
                return "closed";
            case "switch" or "next" or "prev":
                // Switching needs both CanSwitch and at least one character. Otherwise a message
                // is returned instead of acting.
                if (_flow.Session is not { CanSwitch: true, Characters.Count: > 0 })
                    return "no characters to switch between";
                // "switch" goes through PressHint, the same path as a bar click, while "next" and
                // "prev" step directly.
                if (parts[0] == "switch") PressHint(_hints.IndexOf(Hint.Switch));
                else SwitchCharacter(parts[0] == "prev" ? -1 : 1);
                return $"character \"{_flow.Session.Character}\"";
            default:
                return null;
        }
    }

    /// <summary>Type the text into the open name box, one character at a time.</summary>
    internal bool TypeName(string text)
    {
        if (!Naming) return false;
        foreach (var c in text)
            _nameBox!.Type(c);
        return true;
    }

    internal bool AnswerName(bool ok)
    {
        if (!Naming) return false;
        _nameBox!.Answer(ok);
        return true;
    }

    #endregion

    #region PRESENTATION

    /// <summary>
    /// The modal box that asks for a save's name, with an OK and a Cancel button.
    /// </summary>
    private sealed class NameBox(UiSaveLoadScreen screen) : IModalPrompt, IModalPadPrompt
    {
        private UiDialogBox? _box;
        private UiTextField? _field;
        private readonly UiNav _nav = new();
        private bool _open;

        public bool IsOpen => _open;
        bool IModalPrompt.PromptOpen => _open && _box is { } box && GodotObject.IsInstanceValid(box);

        public void Show(UiRoot root)
        {
            var gui = screen._gui;
            // The box is created again whenever the previous one was freed. The field is created
            // along with it.
            if (_box == null || !GodotObject.IsInstanceValid(_box))
            {
                _box = UiDialogBox.Create();
                _box.Name = "SaveNameBox";
                _box.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

                // Added to the root, above the screen.
                root.AddChild(_box);
                _box.ButtonPressed += (index, clicked) =>
                {
                    if (clicked) GuiControlNode.PlaySound(0);
                    // Button 0 is OK and any other index cancels. Only a mouse click plays the
                    // click sound.
                    Answer(index == 0);
                };
                _box.ButtonHovered += _ => GuiControlNode.PlaySound(1);

                _field = new UiTextField { Name = "Name" };
            }
            else if (_box.GetParent() != root)
            {
                _box.GetParent()?.RemoveChild(_box);
                root.AddChild(_box);
            }
            // Moving the box to the last child index draws it above every sibling, including this
            // screen.
            root.MoveChild(_box, -1);
            _box.Glyphs = screen._host?.Glyphs;
            var ok = gui.String(CommonStrRefs.Ok);
            var cancel = gui.String(CommonStrRefs.Cancel);

            // The layout's title text, or a localized prompt.
            var prompt = gui.Layout("savename")?.Find("LBL_TITLE")?.Text is { } text && gui.Text(text) is { Length: > 0 } found
                ? found : Strings.T("menu.saveload.save_name_prompt");

            _field.Text = screen.Session?.Name ?? "";
            _field.Focused = true;

            _box.Open(gui.String(SaveList.SaveTitleStrRef), prompt, null,
                [new UiDialogBox.ButtonSpec(ok, new Prompt(ok, PadButton.South, null,
                        InputContexts.PCGUI, "RETURN")),
                    new UiDialogBox.ButtonSpec(cancel, new Prompt(cancel, PadButton.East, null,
                        InputContexts.PCGUI, "ESC"))],
                cancelIndex: 1, content: _field, contentSize: new Vector2(580, 68));
            _open = true;
            _nav.Reset();
            ModalPrompts.Opened(this);
            OpenPrompts.Opened(this, "savename", _field.Text,
                "save.screen name=TEXT; dismiss savename ok|cancel",
                arg => Answer(OpenPrompts.Yes(arg)) ? null : "not open");
        }

        public void Hide()
        {
            // IsOpen becomes false before the modal registries are told, so anything reacting to
            // the close already sees the box as shut.
            _open = false;

            if (_box != null && GodotObject.IsInstanceValid(_box)) _box.Visible = false;
            ModalPrompts.Closed(this);
            OpenPrompts.Closed(this);
        }

        /// <summary>
        /// Hide and release the dialog: the box is queued for freeing, the field is freed here
        /// only when it was never added to the box.
        /// </summary>
        public void Free()
        {
            Hide();

            // A parented field goes with the box.
            if (_field is { } owned && GodotObject.IsInstanceValid(owned) && owned.GetParent() == null) owned.Free();
            if (_box is { } box && GodotObject.IsInstanceValid(box)) box.QueueFree();
            _box = null;
            _field = null;
        }

        public bool Answer(bool ok)
        {
            if (!_open) return false;
            // The box is hidden before the flow is called back, so the flow can open it again from
            // AcceptName or CancelName.
            Hide();
            if (ok) screen._flow?.AcceptName();
            else screen._flow?.CancelName();
            return true;
        }

        public void Type(int code)
        {
            screen.Session?.Type(code);
            if (_field != null)
                _field.Text = screen.Session?.Name ?? "";
        }

        /// <summary>
        /// The field's key input: Backspace and Delete edit, printable characters are typed, and
        /// Enter and Escape are left to the box's own buttons. Every key is consumed.
        /// </summary>
        public bool HandleKey(InputEventKey key)
        {
            switch (key.Keycode)
            {
                case Key.Backspace:
                    // Backspace is passed on as code 8 and Delete as code 127.
                    Type(8);
                    break;
                case Key.Delete:
                    Type(127);
                    break;
                case Key.Enter or Key.KpEnter or Key.Escape:
                    break;
                default:
                    // Codes below 32 are control characters and are dropped, so only printable
                    // input reaches the name.
                    if (key.Unicode >= 32) Type((int)key.Unicode);
                    break;
            }
            return true;
        }

        void IModalPrompt.PromptAccept() => Answer(true);
        void IModalPrompt.PromptCancel() => Answer(false);

        /// <summary>Pad motion through the dialog's own focus.</summary>
        bool IModalPadPrompt.PromptPad(InputEvent e)
        {
            if (!_open || _box == null) return false;
            var command = _nav.Feed(e);
            if (command != UiNavCommand.None) _box.Nav(command);
            // While the box is open every pad event is consumed, even one that maps to no command.
            return true;
        }

        public string Describe() => _box?.Describe() ?? "dialog: shown=0";
    }

    /// <summary>
    /// The screen's state in one line, for scripts and tests.
    /// </summary>
    public string Describe()
    {
        if (_flow == null) return "saveload: open=0";
        var session = _flow.Session;
        var row = session.SelectedRow is { } selected
            ? Strings.InEnglish(() => SaveRowSummary.Lines(selected, _gui.String, session.Strings).Item1) : "-";
        return $"saveload: open={(IsOpen ? 1 : 0)} mode={session.Mode} rows={session.Rows.Count} selected={session.Selected} "
            + $"row=\"{row}\" "
            + $"act=\"{_actLabel}\"{(_actDim ? " (dim)" : "")} delete={(_deleteOff ? "off" : "on")} picture={(_picture.Texture != null ? 1 : 0)} "
            + $"planet=\"{_planet.Text}\" area=\"{_area.Text}\" info=\"{_info.Text}\" date=\"{_date.Text}\" "
            + $"difficulty=\"{(session.SelectedRow is { } diffRow ? DifficultyText(diffRow) : "")}\" picturetext=\"{_pictureText.Text}\" "
            + $"split={(session.Split ? 1 : 0)} character=\"{session.Character ?? ""}\" characters=\"{string.Join("|", session.Characters)}\" "
            + $"switch={(_hints.Contains(Hint.Switch) ? "on" : "off")} "
            + $"hints=\"{string.Join("|", _prompts.Select(p => p.Label + (p.Disabled ? " (dim)" : "")))}\" grid={_bar?.Columns ?? 0} naming={(Naming ? 1 : 0)}"
            + (Naming ? $" name=\"{session.Name}\" {_nameBox!.Describe()}" : "");
    }

    #endregion

    /// <summary>A toolbar prompt's kind; <see cref="PressHint"/> and <see cref="ShowPrompts"/> agree on what each does.</summary>
    private enum Hint
    {
        Act,
        Switch,
        Delete,
        Back,
    }
}
