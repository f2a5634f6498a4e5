using System;
using System.Collections.Generic;
using System.IO;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Menu;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The credits roll, shown from the main menu or over a world, on its own canvas layer.
/// </summary>
public partial class CreditsScreen : Node
{
    private const int Layer = 90;

    private GameWorld? _world;
    private GuiResources? _gui;
    private ICreditsMusic? _audio;
    private CanvasLayer? _layer;
    private CreditsView? _view;
    private CreditsView? _closing;
    private bool _hidPointer;

    public bool IsOpen => _view != null;

    /// <summary>True while the screen is up <em>or</em> its exit is still in progress.</summary>
    public bool Covers => _view != null || (_closing != null && GodotObject.IsInstanceValid(_closing));

    /// <summary>No world underneath: the credits were opened from the main menu.</summary>
    public bool AtMainMenu => _world == null;

    public event Action? Closed;

    public void Initialize(GameWorld world, GuiResources gui, ICreditsMusic? audio)
    {
        // The screen keeps processing while the tree is paused, so the roll and its input still
        // run over a paused world.
        ProcessMode = ProcessModeEnum.Always;
        _world = world;
        _gui = gui;
        _audio = audio;
        _layer = new CanvasLayer { Name = "CreditsLayer", Layer = Layer };
        AddChild(_layer);
    }

    /// <summary>
    /// Withdraws the dismiss prompt if the node leaves the tree while the credits are still up.
    /// </summary>
    public override void _ExitTree() => OpenPrompts.Closed(this);

    public void Open(CreditsRequest request)
    {
        // A second open while one is showing is ignored rather than stacking two rolls.
        if (_view != null) return;

        // A view still playing its exit from the last close is dropped at once, so the new roll
        // never shares the layer with it.
        if (_closing is { } fading && GodotObject.IsInstanceValid(fading)) fading.QueueFree();
        _closing = null;

        var entries = Entries();
        bool pelbenia = PelbeniaUi.Uses(UiScreen.Credits);
        CreditsView view = pelbenia ? new UiCreditsView() : new CreditsPanel();
        view.Name = pelbenia ? "PelbeniaCredits" : "Credits";
        view.MouseFilter = Control.MouseFilterEnum.Ignore;
        view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer!.AddChild(view);
        // Over a world the exit holds black; from the main menu it need not.
        view.HoldBlackAfterClose = !AtMainMenu;
        view.Begin(_gui!, request, entries);
        _view = view;

        bool playing = _audio?.PlayCreditsMusic(request.Music) ?? false;
        // The pointer is hidden only if it was visible, and the flag records that so the close
        // restores only what was changed here.
        _hidPointer = Input.MouseMode == Input.MouseModeEnum.Visible;
        if (_hidPointer) Input.MouseMode = Input.MouseModeEnum.Hidden;

        ConsoleLog.Print($"credits: open ({(pelbenia ? "Pelbenia" : "original")} view, {entries.Count} entries, background {(request.TransparentBackground ? "none" : "black")}, music '{request.Music}'{(playing ? "" : request.Music.Length > 0 ? " not played" : "")}{(request.MovieMode ? ", movie mode" : "")})");
        OpenPrompts.Opened(this, "credits", view.Describe(), "dismiss credits", _ => Dismiss() ? null : "not showing");
    }

    /// <summary>credits.2da's name column, each entry a string reference resolved to its text.</summary>
    private List<string> Entries()
    {
        var entries = new List<string>();
        try
        {
            var table = _gui!.Data.Get2DA("credits");
            // A missing table or column leaves the list empty; the roll then opens with no entries
            // instead of failing.
            for (int i = 0; i < table.RowCount; i++)
                entries.Add(_gui.String(table.GetInt(i, "name") ?? 0));
        }
        catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException or KeyNotFoundException)
        {
            ConsoleLog.Print("credits: no credits.2da (" + ex.Message + ")");
        }
        return entries;
    }

    public bool Dismiss()
    {
        if (_view == null) return false;
        Close("dismissed");
        return true;
    }

    public string Describe() => _view?.Describe() ?? "closed";

    public override void _Process(double delta)
    {
        var view = _view;
        if (view == null) return;

        // The roll holds while the world underneath is paused.
        if (_world?.IsPaused != true) view.Advance((float)delta);
        if (view.SkipRequested) { Close("skipped"); return; }
        // The scroll's end is not the end: the music is let play out before closing.
        if (view.AtEnd && _audio?.CreditsMusicPlaying != true) Close("ended");
    }

    public override void _Input(InputEvent e)
    {
        var view = _view;
        if (view == null) return;

        // The console toggle and the debug function keys pass through to their own handlers rather
        // than being spent on the credits.
        if (e is InputEventKey { Keycode: Key.Quoteleft or Key.F1 or Key.F2 or Key.F3 or Key.F4 or Key.F12 }) return;

        GetViewport().SetInputAsHandled();
        view.Input(e);
        if (view.SkipRequested) Close("skipped");
    }

    private void Close(string why)
    {
        var view = _view;
        if (view == null) return;
        // Cleared first so a second close reached during this one returns early.
        _view = null;
        _audio?.StopCreditsMusic();
        OpenPrompts.Closed(this);
        ConsoleLog.Print("credits: closed (" + why + ") at " + view.Describe());

        // The exit may spend seconds; the view outlives this hand-off so it plays on – with input
        // already released, so the key that began it cannot be read again.
        if (view.BeginClosing()) _closing = view;
        else view.QueueFree();

        // The pointer is shown again only if it is still hidden, leaving alone a mode another
        // handler set meanwhile.
        if (_hidPointer && Input.MouseMode == Input.MouseModeEnum.Hidden) Input.MouseMode = Input.MouseModeEnum.Visible;
        _hidPointer = false;

        // The world and listeners are told only after the view and pointer are settled.
        _world?.EndCreditSequence();
        Closed?.Invoke();
    }
}
