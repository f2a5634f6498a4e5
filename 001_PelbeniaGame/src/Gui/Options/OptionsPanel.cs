using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Game.Gui.Prompts;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// Logic for one panel of the options menu: a GUI file loaded into a view
/// plus the panel's wiring, help text and keyboard navigation.
/// </summary>
public abstract class OptionsPanel
{
    public GuiView View { get; private set; } = null!;
    protected OptionsHost Host { get; private set; } = null!;
    protected GuiResources Gui => Host.Gui;
    protected GameOptions Options => Host.Options;
    protected GameData Data => Host.Data;

    protected abstract string GuiName { get; }

    /// <summary>Which list box shows help captions (x_options_helptextbox).</summary>
    protected virtual string DescriptionTag => "LB_DESC";

    /// <summary>Whether the panel is a popup over the field behind it
    /// (x_pop_up has no background image), not a full-screen page.</summary>
    protected virtual bool Popup => false;

    /// <summary>The node that holds the highlight on open.</summary>
    protected virtual GuiControlNode? InitialSelection => null;

    private Godot.Control _layer = null!;
    private bool _ownsView;

    /// <summary>
    /// Returns false, without wiring or running Build, when the layout cannot be loaded.
    /// </summary>
    internal bool Attach(OptionsHost host, GuiView? existing)
    {
        Host = host;
        if (existing is not null)
        {
            // A shared view is not owned, so Detach leaves it and its layer in place.
            View = existing;                                    // popups share the field panel's view
        }
        else
        {
            var view = GuiView.Create(host.Gui, GuiName);
            if (view is null) { Godot.GD.PushWarning($"options: GUI '{GuiName}' not found"); return false; }
            View = view;
            // optsystemsetup stretches its background over the viewport;
            // the hud default keeps the aspect.
            View.StretchBackground = host.StretchBackground && !Popup;
            _layer = host.AddLayer(view);
            _ownsView = true;
        }
        foreach (var node in View.Controls) Wire(node);
        // x_options_revert_back_button: every options panel's back tag
        // leaves the panel.
        foreach (var tag in new[] { "BTN_BACK", "BTN_EXIT" })
        {
            if (existing is not null) continue;     // a popup's view is the panel behind it
            var back = View.Find(tag);
            if (back is not null) back.Clicked += _ => BackButton();
        }

        var defaults = View.Find("BTN_DEFAULT");                // x_revert_default_button
        // Refresh runs after Default so the widgets show the restored values.
        if (defaults is not null && existing is null) defaults.Clicked += _ => { Default(); Refresh(); };

        // Build runs last, so subclasses can rely on View, Host and the generic wiring being in
        // place.
        Build();
        return true;
    }

    /// <summary>Generic mouse behaviour for non-list components: a hover
    /// highlights the row under the cursor.</summary>
    protected void Wire(GuiControlNode node)
    {
        if (node is GuiListBox) return;                 // x_options_nohilight
        node.MouseEntered += () =>
        {
            if (node.Selectable && node.Focusable && node.IsVisibleInTree())
            {
                Select(node, keyboard: false);
            }
        };
    }

    internal void Detach()
    {
        Closed();
        // _layer is only set for an owned view, so a shared view is never freed here.
        if (_ownsView) _layer?.QueueFree();
        _layer = null!;
    }

    /// <summary>Per-panel wiring, run once after the view loaded.</summary>
    protected abstract void Build();

    /// <summary>Redraws the panel from the engine's current GameOptions.</summary>
    public virtual void Refresh()
    {
    }

    /// <summary>Initial highlight on entering, per x_options_set_highlight.</summary>
    internal virtual void Opened()
    {
        Refresh();
        // Cleared so that Select does not skip the initial node when it was already the selection
        // before.
        _selected = null;
        var initial = InitialSelection;
        if (initial is not null) Select(initial, keyboard: false);

        // One frame later the cursor's last position is replayed as a mouse
        // move, so the panel opens with a hover already showing under the
        // cursor. Pad users open un-highlighted.
        Godot.Callable.From(ReplayPointer).CallDeferred();
    }

    private void ReplayPointer()
    {
        var view = View;
        // The replay is dropped if the view was freed or hidden in the meantime, if the pad is in
        // use, or if no pointer position was recorded.
        if (view is null || !Godot.GodotObject.IsInstanceValid(view)
            || !view.IsVisibleInTree() || InputMode.PadInUse
            || Host.LastPointer is not { } point) return;
        // The recorded point is mapped through the root viewport's final transform before being
        // injected as a motion event.
        var position = view.GetTree().Root.GetFinalTransform() * point;
        var motion = new Godot.InputEventMouseMotion();
        motion.Position = position;
        motion.GlobalPosition = position;
        Godot.Input.ParseInputEvent(motion);
    }

    /// <summary>Redraws the panel when it is resumed.</summary>
    internal virtual void Resumed() => Refresh();

    protected virtual void Closed()
    {
    }

    // --- navigation ---

    /// <summary>Back plays SND_MenuSelect and leaves the panel (optionscb_x).</summary>
    public virtual void Back()
    {
        GuiControlNode.PlaySound(Sound.MenuSelect);
        Host.Pop(this);
        Pelbenia.Core.Game.OptionsSavePoints.Reached(Options, Pelbenia.Core.Game.OptionsEvent.PanelLeave);
    }

    /// <summary>The Escape BACK path; by default the same as Back.</summary>
    public virtual void Escape() => Back();

    /// <summary>x_options_revert_back_button: the onscreen BACK; by default
    /// the same as Back.</summary>
    protected virtual void BackButton() => Back();

    protected virtual void Default()
    {
    }

    /// <summary>Fit a description to the panel's text page.</summary>
    protected string Fit(Func<string> make) => Pelbenia.Core.Localization.Strings.ForPage(Gui.Data.TextPage, make);

    // --- highlight + help text ---

    private readonly Dictionary<GuiControlNode, Func<string>> _descriptions = [];
    private readonly Dictionary<GuiControlNode, GuiControlNode[]> _moveTo = [];

    /// <summary>x_add_m2f_box / m2m_box: explicit up/down links, consulted
    /// before the GUI file's movement tags.</summary>
    protected void SetMoveTo(GuiControlNode node, GuiControlNode? up = null, GuiControlNode? down = null)
    {
        if (node is null) return;
        // The four slots are indexed by direction: 0 up, 1 down, 2 left, 3 right. Only up and down
        // can be set here, and a null argument keeps the existing link.
        var links = _moveTo.TryGetValue(node, out var existing) ? existing : new GuiControlNode?[4];
        links[0] = up ?? links[0];
        links[1] = down ?? links[1];
        _moveTo[node] = links;
    }

    /// <summary>
    /// direction: 0 up, 1 down, 2 left, 3 right; null means the highlight stays put.
    /// </summary>
    private GuiControlNode? Neighbour(GuiControlNode node, int direction)
    {
        // Explicit links registered through SetMoveTo override the
        // movement tags.
        if (_moveTo.TryGetValue(node, out var links) && links[direction] is { } linked)
            return linked;
        // While the pad input is dispatching, its own neighbour lookup
        // decides; otherwise the GUI file's movement tags do.
        if (OriginalPadInput.Dispatching)
            return (_padLinks ??= new OriginalPadInput())
                .Neighbour(View, node, direction switch
                {
                    0 => Pelbenia.Core.Ui.FocusDirection.Up,
                    1 => Pelbenia.Core.Ui.FocusDirection.Down,
                    2 => Pelbenia.Core.Ui.FocusDirection.Left,
                    _ => Pelbenia.Core.Ui.FocusDirection.Right,
                });
        var move = node.Definition.MoveTo;
        if (move is null) return null;
        var id = direction switch { 0 => move.Value.Up, 1 => move.Value.Down,
            2 => move.Value.Left, _ => move.Value.Right };
        // A negative id means no link. A target that is a list box, hidden or unselectable also
        // yields null rather than skipping further.
        return id < 0 ? null : View.Controls.FirstOrDefault(
            c => c.Definition.Id == id && c is not GuiListBox && Selectable(c));
    }

    /// <summary>A target counts only while it is selectable and visible.</summary>
    private static bool Selectable(GuiControlNode node) =>
        node.Selectable && node.Visible;

    private GuiControlNode? _selected;
    public GuiControlNode? Selected => _selected;

    /// <summary>The tag of the component holding the highlight.</summary>
    public virtual string? SelectedName => _selected?.Definition.Tag;

    /// <summary>Whether this panel claims keys/mouse for binding capture.</summary>
    public virtual bool CapturesKeys => false;

    /// <summary>x_options_set_highlight's x_showhide_helptext for node.</summary>
    protected void Describe(GuiControlNode? node, int strRef)
    {
        if (node is not null) _descriptions[node] = () => Gui.String(strRef);
    }

    protected void Describe(GuiControlNode? node, Func<string> text)
    {
        if (node is not null) _descriptions[node] = text;
    }

    protected void ShowDescription(string text)
    {
        // x_options_set_helptext caption form: renderless (no XML wrap in the
        // engine), bodyMainFontGUIBlue, x_align_center,middle.
        if (View.Find(DescriptionTag) is GuiListBox help)
            help.SetRows(
                [
                    new GuiRow(text, null, null, false, null, null, false, false, false)],
                snapScroll: false);
    }

    /// <summary>Highlights node (clearing the previous one), plays the menu
    /// move for keyboard navigation and shows its help text.</summary>
    public void Select(GuiControlNode node, bool keyboard)
    {
        // Re-selecting the same node does nothing: no sound, no repeat reset, and the help text is
        // not reshown.
        if (_selected == node) return;
        if (_selected is not null)
        {
            _selected.ForceHilight = false;
            Unhighlighted(_selected);
        }
        _selected = node;
        // Any highlight change stops a held-key repeat, so stepping never carries onto the new
        // node.
        _repeatDirection = 0;
        if (node is null) return;
        if (keyboard) GuiControlNode.PlaySound(Sound.MenuMove);
        node.ForceHilight = true;
        // The text is produced at highlight time, so a description built from a lambda reflects
        // current values.
        if (_descriptions.TryGetValue(node, out var text)) ShowDescription(text());
        Highlighted(node);
    }

    // --- keyboard navigation ---

    /// <summary>Arrow keys move the highlight or step the highlighted
    /// control; Enter/Space activate the highlighted component; Escape
    /// leaves the panel.</summary>
    public virtual bool HandleKey(Godot.InputEventKey key)
    {
        // Auto-repeated arrow presses are swallowed so the panel's own timed repeat is the only
        // one. Other auto-repeats are left unhandled.
        if (key.Echo) return key.Keycode is Godot.Key.Left or Godot.Key.Right or Godot.Key.Up or Godot.Key.Down;
        switch (key.Keycode)
        {
            case Godot.Key.Enter or Godot.Key.KpEnter or Godot.Key.Space:
                // Enter and Space are consumed even when nothing is highlighted or the highlight
                // cannot be activated.
                if (Selected is { } node && Selectable(node)) node.Click();
                return true;
            case Godot.Key.Escape: Escape(); return true;
            case Godot.Key.Up or Godot.Key.Down:
                return Move(key.Keycode == Godot.Key.Down ? 1 : 0);
            case Godot.Key.Left or Godot.Key.Right:
                int direction = key.Keycode == Godot.Key.Left ? -1 : 1;
                if (Selected is { } selected && LeftRight(selected, direction))
                {
                    // optxsli_leftright_control_function_keyboard loops with
                    // a 15/100 wait between steps while the key is held.
                    _repeatDirection = direction;
                    // The first step has already happened in LeftRight; the next one follows after
                    // KeyRepeatSeconds.
                    _repeatTimer = KeyRepeatSeconds;
                    return true;
                }
                // When the highlighted control takes no left/right, the arrow moves the highlight
                // instead (2 left, 3 right).
                return Move(direction < 0 ? 2 : 3);
        }
        return false;
    }

    protected virtual bool Move(int direction)
    {
        // The first arrow press with nothing highlighted only highlights the initial node; it does
        // not move.
        if (Selected is null)
        {
            var start = InitialSelection;
            if (start is not null) Select(start, keyboard: true);
            return true;
        }
        var next = Neighbour(Selected, direction);
        if (next is not null) Select(next, keyboard: true);
        // The key is consumed even at an edge with no neighbour.
        return true;
    }

    /// <summary>Steps a multi-set control left or right; the held key keeps
    /// stepping it every KeyRepeatSeconds. Subclasses extend this for panels
    /// whose left/right does more (the difficulty picker).</summary>
    protected virtual bool LeftRight(GuiControlNode node, int direction)
    {
        if (node.Definition.Type != GuiControlType.MultiSetButton) return false;
        node.StepSlider(direction);
        return true;
    }

    private int _repeatDirection;
    private double _repeatTimer;
    public const double KeyRepeatSeconds = 0.15;

    public virtual void Process(double delta)
    {
        if (_repeatDirection == 0 || Selected is null) return;
        // Releasing the key ends the repeat.
        if (!Godot.Input.IsKeyPressed(_repeatDirection < 0 ? Godot.Key.Left : Godot.Key.Right))
        { _repeatDirection = 0; return; }
        _repeatTimer -= delta;
        // The loop catches up after a long frame: with 0.15 s left and a 0.4 s frame, it steps
        // twice and leaves 0.05 s. The direction check stops the loop if a step changed the
        // selection and reset it.
        while (_repeatTimer <= 0 && _repeatDirection != 0)
        {
            _repeatTimer += KeyRepeatSeconds;
            LeftRight(Selected!, _repeatDirection);
        }
    }

    protected virtual void Highlighted(GuiControlNode node)
    {
    }

    protected virtual void Unhighlighted(GuiControlNode node)
    {
    }

    // --- helpers for subclasses ---

    protected GuiControlNode? Find(string tag) => View.Find(tag);

    protected void OnClick(string tag, Action action)
    {
        var node = View.Find(tag);
        if (node is not null) node.Clicked += _ => action();
    }

    /// <summary>The pad's neighbour lookup, made on first use.</summary>
    private OriginalPadInput? _padLinks;
}
