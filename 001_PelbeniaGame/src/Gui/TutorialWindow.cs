namespace Pelbenia.Game.Gui;

using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.TwoDA;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

/// <summary>
/// The window a tutorial topic opens -- an icon, a text box and a Continue
/// button. Topics queue behind the one showing and come up one after another.
/// </summary>
public partial class TutorialWindow : Node
{
    private const int ContinueStrRef = 38623;
    private const string MessageFont = "fnt_d16x16";
    private readonly TutorialQueue _queue = new();
    private GameWorld? _world;
    private GameData? _data;
    private GuiResources? _gui;
    private ConfirmDialog? _box;
    private KeyMap? _keys;

    /// <summary>
    /// When set, a topic closes on the spot instead of showing; it is still
    /// logged as opened and dismissed.
    /// </summary>
    public bool AutoClose { get; set; }

    /// <summary>
    /// _box is set only by Initialize, so reading this earlier throws.
    /// </summary>
    public bool IsShowing => _queue.Showing && _box!.IsOpen;

    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui)
    {
        _world = world;
        // The world-less overload leaves _world null, so every world call below is skipped.
        Initialize(world.Data, gui, ui);
    }

    /// <summary>
    /// The window alone, without a running world.
    /// </summary>
    public void Initialize(GameData data, GuiResources gui, CanvasLayer ui)
    {
        _data = data;
        _gui = gui;
        _keys = data.KeyMap;
        KeyBindings bindings = new(data);
        _box = new ConfirmDialog
        {
            Name = "TutorialBox",
            LogsPrompt = false,
            Screen = UiScreen.Tutorial,
            PointerToOk = true,
            BlocksInput = true,
            // The pause binding or the left shoulder button acts like Continue.
            PauseInput = e => e is InputEventKey key ? bindings.Is(key, "Pause", InputContexts.PC)
                : e is InputEventJoypadButton button && button.ButtonIndex == JoyButton.LeftShoulder,
        };
        AddChild(_box);
        _box.Initialize(gui, ui);
    }

    /// <summary>
    /// Leaving the tree drops any prompt this window still has registered.
    /// </summary>
    public override void _ExitTree() => OpenPrompts.Closed(this);

    /// <summary>Queues the topic; it comes up once any topic already showing has closed.</summary>
    public void Show(int row)
    {
        // ShowNext runs only when the queue says so. Otherwise the row waits until RowClosed
        // brings it up.
        if (_queue.Enqueue(row))
            ShowNext();
    }

    /// <summary>
    /// Runs the action once the topic has closed, or now when the queue
    /// doesn't hold it back.
    /// </summary>
    public void WhenClosed(int row, Action action)
    {
        if (!_queue.Defer(row, action))
            action();
    }

    /// <summary>Closes the showing topic as its Continue button would.</summary>
    public bool Dismiss()
    {
        if (!IsShowing)
            return false;
        _box!.Dismiss();
        return true;
    }

    /// <summary>Dismisses the showing topic, pressing again while the same topic stays up (three tries at most).</summary>
    public bool AutoDismiss()
    {
        if (!IsShowing)
            return false;
        int shown = _queue.Current;
        ConsoleLog.Print($"autodismiss: tutorial {shown}");
        // This stops as soon as a different topic comes up, so a queued follow-up is never
        // dismissed by mistake. It makes three presses at most.
        for (int tries = 0; tries < 3 && IsShowing && _queue.Current == shown; tries++)
            _box!.Dismiss();
        return true;
    }

    private void ShowNext()
    {
        if (!_queue.TryNext(out int row))
            return;
        // Autoclose skips the window, the topic closing on the spot.
        if (AutoClose)
        {
            // Both lines are logged so an auto-closed topic leaves the same trace as one opened
            // and then dismissed.
            ConsoleLog.Print($"tutorial window {row}");
            ConsoleLog.Print($"autodismiss: tutorial {row}");
            // This skips TutorialWindowOpened and the prompt registration, but RowClosed still
            // notifies the world and runs the deferred actions.
            RowClosed(row);
            return;
        }
        ConsoleLog.Print($"tutorial window {row}");
        _world?.TutorialWindowOpened();
        GuiControlNode.PlaySound(2); // the window opens with its cue
        string message = ShowPage(row, page: 0);
        // Showing the page can already close or replace the topic, so the prompt is registered
        // only while this same row is still up.
        if (IsShowing && _queue.Current == row)
            OpenPrompts.Opened(this, "tutorial", $"row {row}: {message}", "dismiss tutorial",
                _ => Dismiss() ? null : "not showing");
    }

    /// <summary>
    /// Shows one page of the topic; a topic has up to three pages, and each
    /// page's Continue moves on to the next one. Returns the page's text.
    /// </summary>
    private string ShowPage(int row, int page)
    {
        TwoDATable table = _data!.Get2DA("tutorial");
        GameKind game = _data.Install.Game;
        // A missing cell becomes -1, the same as an absent string reference.
        int strRef = table.GetInt(row, GameWorld.TutorialMessageColumn(game, page)) ?? -1;
        // Pages run 0 to 2. A next page exists only below page 2 and when its column holds a
        // non-negative string reference.
        bool more = page < 2
            && table.GetInt(row, GameWorld.TutorialMessageColumn(game, page + 1)) is int next && next >= 0;
        // Without a world, the raw string is used before key names are substituted.
        string message = _keys!.SubstituteKeys(_world?.DisplayText(_gui!.String(strRef)) ?? _gui!.String(strRef));
        string label = table.GetString(row, "label");
        string iconTga = table.GetString(row, "icon");
        TutorialIcon icon = TutorialIcon.For(label, iconTga);
        // A heading appears only for topics tied to a menu tab; -1 means no heading.
        int headingStrRef = icon.Tab is MenuTabId tab ? MenuTabNames.StrRef(_data.Install.Game, tab) : -1;
        UiDialogBox.BoxIcon? boxIcon = BoxIconFor(icon, _gui!);
        _box!.Show(
            message,
            false,
            _ => { if (more) ShowPage(row, page + 1); else RowClosed(row); },
            _gui!.String(more ? ContinueStrRef : CommonStrRefs.Ok),
            icon: iconTga,
            font: MessageFont,
            title: headingStrRef >= 0 ? _gui.String(headingStrRef) : null,
            boxIcon: boxIcon);
        return message;
    }

    /// <summary>
    /// The icon a tutorial window shows: the menu tab's glyph, a side marker,
    /// or the topic's art; null when there is none.
    /// </summary>
    internal static UiDialogBox.BoxIcon? BoxIconFor(TutorialIcon icon, GuiResources gui)
    {
        if (icon.Tab is MenuTabId tab)
            return UiDialogBox.BoxIcon.Tab(UiTabIcons.Order[(int)tab]);
        if (icon.Side is int side)
            return UiDialogBox.BoxIcon.Side(side == 2);
        return icon.Art is string art && gui.Texture(art) is Texture2D texture
            ? UiDialogBox.BoxIcon.Game(art, texture)
            : null;
    }

    // Closes the topic, runs the actions that waited on it and brings up the
    // next queued topic.
    private void RowClosed(int row)
    {
        // The row leaves the queue before its waiting actions run. ShowNext comes last, so the
        // next topic opens only after those actions have run.
        List<Action> actions = _queue.Close(row);
        _box!.ReleasePointer();
        OpenPrompts.Closed(this);
        _world?.TutorialWindowClosed();
        foreach (Action action in actions)
            action();
        ShowNext();
    }
}
