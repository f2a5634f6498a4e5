using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.MiniGames;
using Godot;

namespace Pelbenia.Game.Gui;

public partial class PauseScreen : Node
{
    // Pause counters the panel shows up for; the others explain themselves elsewhere.
    const PauseSource ShownFor = PauseSource.Player | PauseSource.AutoPause | PauseSource.Script;

    public const int PausedStrRef = 1508;
    public const int ForfeitStrRef = 136309;
    public const int UnpauseMiniGameStrRef = 136318;

    GameWorld _world;
    GuiResources _resources;
    GuiView _view;
    KeyMap _keys;
    bool _wanted;
    string _pressDefault;

    // one sibling move: within the UI node, right where the fade sits
    public void PlaceUnder(CanvasItem fade)
    {
        // Only reorders when the panel and the fade share a parent; otherwise the call does
        // nothing.
        if (_view?.GetParent() is not { } parent || parent != fade.GetParent()) return;
        // Taking the fade's index pushes the fade one slot later, so the panel draws just beneath
        // it.
        parent.MoveChild(_view, fade.GetIndex());
    }

    public void Initialize(GameWorld world, GuiResources resources, CanvasLayer ui)
    {
        _world = world;
        _resources = resources;
        _keys = world.Data.KeyMap;
        // Falls back to the "pause_p" layout when "pause" is absent; if neither exists the screen
        // runs with no view.
        _view = GuiView.Create(resources, "pause") ?? GuiView.Create(resources, "pause_p");
        if (_view is not null)
        {
            _view.Visible = false;
            // placed in screen pixels, not in the play area
            _view.ScreenPixels = true;
            // Each resize re-runs placement, because the position is computed from the view's
            // current size.
            _view.Resized += Place;
            ui.AddChild(_view);
            var button = _view.Find("BTN_UNPAUSE");
            if (button is not null)
                button.Clicked += _ => TogglePlayerPause(_world, "pause panel");
            // the reason label pulses
            var reason = _view.Find("LBL_PAUSEREASON");
            if (reason is not null) reason.Pulse = true;
            // and so do the key-press instructions
            var press = _view.Find("LBL_PRESS");
            if (press is not null) press.Pulse = true;
        }
        // Subscribed after the view exists, and Refresh runs once at once so a pause already
        // active at startup shows.
        world.PauseChanged += Refresh;
        Refresh();
    }

    public static void TogglePlayerPause(GameWorld world, string source)
    {
        world.TogglePlayerPause();
        ConsoleLog.Print(world.IsPaused
            ? $"pause key: paused ({source}) by {world.PausedBy}"
            : $"pause key: resumed ({source})");
    }

    public override void _ExitTree()
    {
        _world.PauseChanged -= Refresh;
        _view?.QueueFree();
    }

    public static bool PanelShown(GameWorld world)
        => (world.PausedBy & ShownFor) != PauseSource.None
           && (world.PausedBy & (PauseSource.Menu | PauseSource.Container | PauseSource.Store | PauseSource.Upgrade | PauseSource.GalaxyMap)) == PauseSource.None
           && !world.GameOver;

    public Func<bool> Replaced { get; set; } = () => false;

    // the panel's top while a dialogue is up; null keeps it in the default corner
    public Func<float?> PanelTop { get; set; } = () => null;

    public bool Shown => _view?.Visible ?? false;

    public override void _Process(double delta)
    {
        if (_view is null) return;
        // Replaced and GameOver are rechecked every frame, since neither raises PauseChanged.
        var wanted = _wanted && !Replaced() && !_world.GameOver;
        if (_view.Visible != wanted) _view.Visible = wanted;
    }

    void Place()
    {
        if (_view is null || _view.Size.X <= 0) return;
        // The floor of 0.01 keeps the divisions below from dividing by zero or a negative scale.
        var scale = Math.Max(0.01f, _view.Design.Scale);
        // during mini-games the panel sits dead center;
        // otherwise it measures from the viewport's right edge with a 3px margin
        if (_world.MiniGame is not null)
        {
            var size = _view.Layout.Root.Extent;
            // Centering counts RootGrowth, so a panel grown by a long reason stays centered
            // vertically.
            _view.PanelPosition = new Vector2I(((int)(_view.Size.X / scale) - size.Width) / 2,
                ((int)(_view.Size.Y / scale) - (size.Height + _view.RootGrowth)) / 2);
            return;
        }
        var x = (int)(_view.Size.X / scale) - _view.Layout.Root.Extent.Width - 3;
        var y = 3;
        if (PanelTop() is { } top)
        {
            // below the dialogue's top, aligned to the HUD gutter on the right
            y += (int)MathF.Ceiling((top - _view.Design.Offset.Y) / scale);
            var hx = (int)((_view.Size.X - OriginalHudGutter.Margin(_view.Size) - _view.Design.Offset.X) / scale);
            x = hx - _view.Layout.Root.Extent.Width;
        }
        _view.PanelPosition = new Vector2I(x, y);
    }

    // the mini-game asks for its own key hint line
    public static int? MiniGamePressStrRef(GameWorld world)
    {
        // Only the IceBattle install with a running mini-game supplies a hint; PvP offers
        // forfeiting, others unpausing.
        if (world.Data.Install.Game != GameKind.TSL || world.MiniGame is not { } mode) return null;
        return mode.Type == (int)MiniGameType.TSL ? ForfeitStrRef : UnpauseMiniGameStrRef;
    }

    void Refresh()
    {
        if (_view is null) return;
        var shown = PanelShown(_world);
        _wanted = shown;
        // _wanted keeps the raw result so _Process can show the panel once Replaced turns false.
        _view.Visible = shown && !Replaced();
        if (!shown) return;
        var reason = _view.Find("LBL_PAUSEREASON");
        if (reason is null) return;
        Place();
        var pressOverride = MiniGamePressStrRef(_world);
        // With a mini-game hint the reason is the fixed "paused" string instead of the world's
        // reason.
        var shownStrRef = pressOverride is null ? _world.PauseReason : PausedStrRef;
        var reasonText = _keys.SubstituteKeys(AutoPauseOptions.WithoutKeyHint(_resources.String(shownStrRef))).ToUpperInvariant();
        reason.Text = reasonText;
        var windowScale = Math.Max(0.01f, _view.Placement.Scale);
        // Text is measured at window scale and converted back to design units, rounded up so
        // wrapped lines never clip.
        int Height(GuiControlNode label, string s) => (int)MathF.Ceiling(label.TextHeight(s, label.Definition.Extent.Width * windowScale) / windowScale);
        // the label grows down with its wrapped lines: measure in design units
        var reasonRect = reason.Definition.Extent;
        var bottom = reasonRect.Top + Height(reason, reasonText);
        _view.Move(reason, reasonRect with { Top = reasonRect.Top, Height = bottom - reasonRect.Top });
        var press = _view.Find("LBL_PRESS");
        if (press is not null)
        {
            press.Visible = pressOverride is not null || AutoPauseOptions.ShowsPressLine(_world.PauseReason);
            // the label's own line, for when no mini-game hint replaces it
            _pressDefault ??= press.Text ?? "";
            press.Text = pressOverride is { } strRef ? _keys.SubstituteKeys(_resources.String(strRef)) : _pressDefault;
            if (press.Visible)
            {
                var pressRect = press.Definition.Extent;
                // The press line starts 2 units under the reason label.
                var pressTop = bottom + 2;
                bottom = pressTop + Height(press, press.Text ?? "");
                _view.Move(press, pressRect with { Top = pressTop, Height = bottom - pressTop });
            }
        }
        // Leaves 5 units under the last label; RootGrowth is the extra height beyond the layout's
        // root, e.g. rowTop 90 on a root 70 tall grows it by 20.
        var rowTop = bottom + 5;
        _view.RootGrowth = rowTop - _view.Layout.Root.Extent.Height;
        // the button spans the grown panel with equal margins above and below
        var button = _view.Find("BTN_UNPAUSE");
        if (button is not null)
            _view.Move(button, button.Definition.Extent with { Height = rowTop - 2 * button.Definition.Extent.Top });
        // Centering depends on RootGrowth, which changes above, so mini-game placement runs again.
        if (_world.MiniGame is not null) Place();
    }
}
