using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The menu's map tab in the game's own view: the area map with its fog, the party's marks and the
/// map notes on a canvas under the view's controls, BTN_RETURN for the party's Return note and
/// BTN_PRTYSLCT for the party selection.
/// </summary>
internal sealed class MapScreen(GameWorld world, GuiResources gui) : MenuScreen
{
    /// <summary>The tutorial row opening the map fires.</summary>
    private const int MapTutorialRow = 13;

    /// <summary>The Return button's label when the party gives none.</summary>
    private const int ReturnDefaultStrRef = 32179;

    private MapCanvas? _canvas;
    private GameMenu? _menu;

    private MapScreenState State => world.MapScreen;

    public override void Build(GuiView view, GameMenu menu)
    {
        _menu = menu;
        // Without a frame the canvas fits the map into its own rectangle, here the whole view; as
        // the root's first child it draws over the backdrop and under every control.
        _canvas = new MapCanvas { Name = "MapCanvas" };
        _canvas.Initialize(world, gui, State.Notes, null);
        _canvas.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        view.RootNode.AddChild(_canvas);
        view.RootNode.MoveChild(_canvas, 0);
        if (view.Find("BTN_RETURN") is { } back)
            back.Clicked += _ => AskReturn();
        if (view.Find("BTN_PRTYSLCT") is { } party)
            party.Clicked += _ => PartySelection();
    }

    public override void Refresh(GuiView view)
    {
        State.Open(world);
        _canvas?.Reset();
        if (view.Find("BTN_RETURN") is { } back)
        {
            back.Text = gui.String(State.ReturnLabelStrRef > 0 ? State.ReturnLabelStrRef : ReturnDefaultStrRef);
            back.Disabled = !State.ReturnEnabled;
        }
        world.ShowTutorial(MapTutorialRow);
    }

    private void AskReturn()
    {
        if (!State.ReturnEnabled)
        {
            Tell(State.ReturnRefusal);
            return;
        }
        if (_menu is not { Confirm: { } confirm } menu)
            return;
        confirm.Show(gui.String(world.Party.ReturnQueryStrRef), true, yes =>
        {
            if (!yes) return;
            // The menu closes before the return script runs.
            menu.Close();
            world.RunReturnScript();
        });
    }

    private void PartySelection()
    {
        if (!State.PartySelectionAllowed)
        {
            Tell(State.PartyBlock);
            return;
        }
        // Asked for from the map, not by a script: no exit script and no forced members.
        world.RequestPartySelection("", -1, -1, false);
    }

    /// <summary>A refusal's message; one with no string (zero or less) shows nothing.</summary>
    private void Tell(int strRef)
    {
        if (strRef > 0)
            _menu?.Confirm?.Show(gui.String(strRef), false);
    }
}
