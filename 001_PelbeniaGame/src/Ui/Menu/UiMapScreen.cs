using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui.Components;
using Godot;


namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The World Map (GUI_MAP). A controller on its own node tree: the map with its clickable map
/// notes, the selected note's label, the note list and the Return button.
/// </summary>
public partial class UiMapScreen : Control, IUiMenuScreen
{
    public const string ScenePath = "res://Ui/Menu/MapScreen.tscn";
    /// <summary>The static map-note prompt (@349).</summary>
    const int MapNoteStrRef = 349;
    /// <summary>The default Return-note button label (@32179), when the note has no override.</summary>
    const int ReturnDefaultStrRef = 32179;
    /// <summary>The tutorial row fired on opening the screen.</summary>
    const int MapTutorialRow = 13;
    /// <summary>Hovered or selected map notes fill to this against the minimum marker.</summary>
    const float MarkerZoom = 1.6f;

    /// <summary>The map box height for a map wider than the reference width.</summary>
    const float WideMapHeight = 570f;

    /// <summary>The map panel's horizontal gap to the note column.</summary>
    const float ColumnGap = 40f;

    GameWorld? _world;
    GuiResources _gui = null!;
    PelbeniaMenu? _menu;
    MapCanvas _canvas = null!;
    UiText _note = null!;
    UiItemList _list = null!;
    UiButton _return = null!;
    bool _open;

    /// <summary>The K1-shaped children's rests, captured the first time the box is fitted so each
    /// open measures against K1, not against the previous open's relayout.</summary>
    Rect2[]? _k1Layout;

    readonly List<GameObject> _shown = [];
    readonly List<UiItemRowData> _rowData = [];
    readonly List<Prompt> _prompts = new(2);

    static readonly Prompt ReturnPrompt = new("", PadButton.West, null, InputContexts.PCGUI, null);

    MapScreenState State => _world!.MapScreen;
    MapNoteList Notes => State.Notes;

    public Control Control => this;

    internal static UiMapScreen Create(GameWorld world, GuiResources gui)
    {
        UiMapScreen screen = GD.Load<PackedScene>(ScenePath).Instantiate<UiMapScreen>();
        screen._world = world;
        screen._gui = gui;
        return screen;
    }

    public override void _Ready()
    {
        _note = GetNode<UiText>("Note");
        _list = GetNode<UiItemList>("Notes");
        _return = GetNode<UiButton>("Return");
        // In the editor only the node lookups run, and no canvas, events or runtime text are set
        // up.
        if (Engine.IsEditorHint())
            return;
        _note.Text = "";
        _note.Align = HorizontalAlignment.Center;

        // Canvases report Size 0: size to the map box they sit in.
        _canvas = new MapCanvas { Name = "MapCanvas", MarkerZoom = MarkerZoom };
        _canvas.Initialize(_world!, _gui, Notes);
        _canvas.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        GetNode<Control>("Map/View").AddChild(_canvas);
        _canvas.NoteSelected += ShowSelection;

        _list.ScreenFocus = true;
        _list.Interactive = true;
        _list.RowPressed += OnRowPressed;
        _return.Pressed += _ => AskReturn();
        _return.DisabledPressed += _ => Tell(State.ReturnRefusal);
        foreach (UiButton button in new[] { _return })
            button.Hovered += b => { if (!b.Disabled) GuiControlNode.PlaySound(GuiSound.Focus); };
        // This subscription to a static event is removed in _ExitTree, so a freed screen is no
        // longer called on theme changes.
        UiStyle.Changed += ApplyThemeColors;
    }
    public override void _ExitTree()
    {
        if (!Engine.IsEditorHint())
            UiStyle.Changed -= ApplyThemeColors;
    }

    void ApplyThemeColors()
    {
        _canvas.Colors = new MapCanvas.MarkColors(
            UiStyle.Color(UiColorRole.Accent), UiStyle.Color(UiColorRole.SelectedBorder),
            UiStyle.Color(UiColorRole.BrightAccent), UiStyle.Color(UiColorRole.Friendly),
            UiStyle.Color(UiColorRole.Accent));
        _canvas.DrawnMarks = true;
        _canvas.DrawnFogColor = UiStyle.Color(UiColorRole.Panel) with { A = 1f };
    }

    // --- IUiMenuScreen ---

    public void Opened(PelbeniaMenu menu)
    {
        _menu = menu;
        _open = true;
        State.Open(_world!);
        // Colours are applied again on every open because the theme may have changed while the
        // screen was closed.
        ApplyThemeColors();
        FitMapBox();
        _canvas.Reset();
        if (_menu.Shell.Header is { } header)
            header.Title = _world!.Area?.Name ?? "";
        // The state carries the Return label override.
        _return.Label = _gui.String(State.ReturnLabelStrRef > 0 ? State.ReturnLabelStrRef : ReturnDefaultStrRef);
        _return.Disabled = !State.ReturnEnabled;
        _return.SetPrompt(ReturnPrompt, _menu.Glyphs);
        if (_world!.Leader is { } leader)
            menu.ShowCharacter(leader, party: true);
        _menu.Shell.Footer?.Party?.SetSwapPrompt(PelbeniaMenu.SwapPrompt, _menu.Glyphs);
        BuildList();
        ShowSelection();
        UpdatePrompts();

        // Opening the map fires the fixed tutorial row.
        _world!.ShowTutorial(MapTutorialRow);
    }

    /// <summary>Restore the rest layout, then, for a map wider than the reference, size the map box
    /// to the wide height with the note under it, and the list and Return in the column beside it,
    /// Return on the map's bottom rule.</summary>
    void FitMapBox()
    {
        Control mapBox = GetNode<Control>("Map");
        Control[] children = [mapBox, _note, _list, _return];
        // Every open starts from K1's layout: a position measured against a previous layout drifts.
        _k1Layout ??= System.Array.ConvertAll(children, c => new Rect2(c.Position, c.Size));
        // The restore runs on every open before the width test, so a narrow map opened after a
        // wide one gets back the rest layout.
        for (int i = 0; i < children.Length; i++)
        {
            children[i].Position = _k1Layout[i].Position;
            children[i].Size = _k1Layout[i].Size;
        }

        AreaMap? map = _world!.Map;
        // Maps up to 440 wide, or no map at all, keep the captured rest layout unchanged; only
        // wider maps get the relayout below.
        if (map == null || map.Width <= 440)
            return;
        Rect2 mapRest = _k1Layout[0];
        // Worked example: a 512-wide map gets a 570-high box and a width of 570 * 512 / 256 =
        // 1140, so the box keeps the map's width-to-height ratio against a 256 base.
        float mapH = WideMapHeight, mapW = mapH * map.Width / 256f;
        float mapBottom = mapRest.Position.Y + mapH;
        float columnRight = _k1Layout[2].End.X;

        mapBox.Size = new Vector2(mapW, mapH);
        // The vertical gap between the map and the note in the rest layout is kept, so the note
        // sits the same distance under the taller map.
        float gap = _k1Layout[1].Position.Y - mapRest.End.Y;
        _note.Position = new Vector2(mapRest.Position.X, mapBottom + gap);
        _note.Size = new Vector2(mapW, _k1Layout[1].Size.Y);

        float columnX = mapRest.Position.X + mapW + ColumnGap;
        float footerGap = _k1Layout[3].Position.Y - _k1Layout[2].End.Y;
        // Return's bottom edge lines up with the map box's bottom, so its top is the map bottom
        // less its own rest height.
        _return.Position = new Vector2(columnX, mapBottom - _k1Layout[3].Size.Y);
        // The list and Return keep the rest list's right edge, so they narrow as the map widens.
        _return.Size = new Vector2(columnRight - columnX, _k1Layout[3].Size.Y);
        _list.Position = new Vector2(columnX, _k1Layout[2].Position.Y);
        // The list fills from its rest top down to Return, leaving the rest layout's gap between
        // list and Return.
        _list.Size = new Vector2(columnRight - columnX, _return.Position.Y - footerGap - _k1Layout[2].Position.Y);
    }

    /// <summary>Refresh the portrait of the leader.</summary>
    public void Refresh()
    {
        if (_world!.Leader is { } leader)
            _menu?.ShowCharacter(leader, party: true);
    }

    public void Left() => _open = false;

    public bool HandleKey(InputEventKey key, System.Func<string, bool> isAction)
    {
        // Key repeats do not trigger the leader change, so holding the key changes the leader only
        // once.
        if (!key.Echo && isAction("ChangeChar"))
        {
            _menu?.ChangeLeader(1);
            return true;
        }
        switch (key.Keycode)
        {
            case Key.Up: Step(Notes.Previous); return true;
            case Key.Down: Step(Notes.Next); return true;
        }
        return false;
    }

    public bool HandleNav(UiNavCommand command)
    {
        switch (command)
        {
            case UiNavCommand.Up: Step(Notes.Previous); return true;
            case UiNavCommand.Down: Step(Notes.Next); return true;
            case UiNavCommand.PrevMember: case UiNavCommand.NextMember:
                _menu?.ChangeLeader(_menu.MemberFor(command));
                return true;
            case UiNavCommand.Secondary: _return.Press(); return true;
        }
        return false;
    }

    /// <summary>The map has no scroll.</summary>
    public void Scroll(float referencePixels) { }

    public void PartyPressed(int index) => _menu?.ChangeLeader(index, true);

    public string Describe()
    {
        GameObject? note = Notes.Selected;
        return $"map: area=\"{_world!.Area?.Name}\" texture={_world.Map?.Info.Texture ?? "-"} notes={Notes.Notes.Count} shown={_shown.Count} " +
            $"selected=\"{note?.MapNote}\" focused={_list.FocusedIndex} note=\"{_note.Text}\" " +
            $"party={(State.PartySelectionAllowed ? "allowed" : "refused " + State.PartyBlock)} " +
            $"return={(State.ReturnEnabled ? "enabled" : "disabled")} label=\"{_return.Label}\" prompts=\"{PromptText()}\"";
    }

    string PromptText()
    {
        System.Text.StringBuilder text = new();
        foreach (Prompt prompt in _prompts)
            text.Append(text.Length > 0 ? ", " : "").Append(prompt.Label);
        return text.ToString();
    }

    void Step(System.Func<bool> step)
    {
        // With no selected note, stepping does not play a sound and does not select anything.
        if (Notes.Selected == null)
            return;   // nothing selected: nothing to step between
        GuiControlNode.PlaySound(GuiSound.Focus);
        // The label and list focus refresh only when the step reports that it moved.
        if (step())
            ShowSelection();
    }

    void OnRowPressed(int index)
    {
        // Row indices outside the shown list are ignored, since the list can be rebuilt between a
        // press and its handling.
        if (index < 0 || index >= _shown.Count)
            return;
        GuiControlNode.PlaySound(GuiSound.Click);
        Notes.Select(_shown[index]);
        ShowSelection();
    }

    /// <summary>Rebuild the note list from the notes currently shown.</summary>
    void BuildList()
    {
        _shown.Clear();
        _rowData.Clear();
        foreach (GameObject note in Notes.Notes)
        {
            if (!Notes.IsShown(note))
                continue;
            _shown.Add(note);
            _rowData.Add(new UiItemRowData(null, note.MapNote));
        }
        _list.SetRows(_rowData);
    }

    /// <summary>The note label under the map and the list focus.</summary>
    void ShowSelection()
    {
        _note.Text = Notes.Label(_gui.String(MapNoteStrRef));
        // A selected note that is currently hidden is not in the shown list, so IndexOf returns -1
        // and the list has no focus.
        _list.FocusedIndex = Notes.Selected != null ? _shown.IndexOf(Notes.Selected) : -1;
    }

    public override void _Process(double delta)
    {
        // The per-frame check runs only while the screen is open and visible, so a closed or
        // hidden screen does no list comparison.
        if (!_open || !IsVisibleInTree())
            return;
        // A dialog flipping a quest flag or retitling a cached note mid-screen.
        bool same = true;
        int i = 0;
        foreach (GameObject note in Notes.Notes)
        {
            if (!Notes.IsShown(note))
                continue;
            // The rows are compared by reference and in order, so a note added, removed, shown,
            // hidden or reordered counts as a change.
            same = i < _shown.Count && ReferenceEquals(_shown[i], note);
            i++;
            if (!same)
                break;
        }
        // A shorter shown list with a matching prefix leaves same true, so the count check catches
        // notes that became hidden at the end.
        if (!same || i != _shown.Count)
        {
            BuildList();
            ShowSelection();
            UpdatePrompts();
        }
    }

    // --- the Return note ---

    void AskReturn()
    {
        // Return does nothing while disabled or when the owner has no confirm dialog.
        if (!State.ReturnEnabled || _menu?.Owner is not { Confirm: { } confirm } owner)
            return;
        GuiControlNode.PlaySound(GuiSound.Click);
        confirm.Show(_gui.String(_world!.Party.ReturnQueryStrRef), withCancel: true, done: yes =>
        {
            if (yes)
            {
                // The menu closes before the return script runs.
                owner.Close();
                _world!.RunReturnScript();
            }
        });
    }

    void Tell(int strRef)
    {
        GuiControlNode.PlaySound(GuiSound.Click);
        // A refusal with no string (zero or less) still plays the click but shows no message.
        if (strRef > 0)
            _menu?.Owner.Confirm?.Show(_gui.String(strRef));
    }

    void UpdatePrompts()
    {
        if (_menu == null)
            return;
        _prompts.Clear();
        // The map-note prompt is disabled while no notes are shown.
        _prompts.Add(new Prompt(_gui.String(MapNoteStrRef), PadButton.North, null, InputContexts.PCGUI, null, MouseInput.Left) { Disabled = _shown.Count == 0 });
        _prompts.Add(new Prompt(_gui.String(CommonStrRefs.Close), PadButton.Start, "GUI", InputContexts.PCGUI, null));
        _menu.Shell.Prompts?.SetPrompts(_prompts);
    }
}
