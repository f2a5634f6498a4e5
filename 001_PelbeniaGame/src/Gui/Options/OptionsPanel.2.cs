using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Ui;
using Godot;
using FocusDirection = Pelbenia.Core.Ui.FocusDirection;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// Original instances stay resident: pushing another panel hides the current
/// one, popping frees it.
/// </summary>
public abstract class OptionsPanel
{
    protected abstract string GuiName { get; }
    protected OptionsHost Host { get; private set; } = null!;
    public GuiView View { get; private set; } = null!;
    protected GuiResources Gui => Host.Gui;
    protected GameOptions Options => Host.Options;
    protected GameData Data => Host.Data;

    /// <summary>Panels that show a text description below the option list
    /// (DLB_AUTOPAUSE wiring; the original's descriptions are GUI text too).</summary>
    protected virtual string DescriptionTag => "LB_DESC";
    protected virtual bool Popup => false;
    protected virtual GuiControlNode? InitialSelection => null;
    protected abstract void Build();

    public GuiControlNode? Selected => _selected;
    public virtual string? SelectedName => _selected?.Definition.Tag;
    public virtual bool CapturesKeys => false;

    private Control? _layer;
    private bool _ownsView;

    /// <summary>Attaches an existing view, or loads the panel's GUI into a
    /// layer of its own that Detach frees; back and exit buttons of a loaded
    /// view call BackButton.</summary>
    internal bool Attach(OptionsHost host, GuiView? existing)
    {
        Host = host;
        if (existing is not null)
        {
            View = existing;
        }
        else
        {
            // A missing GUI makes Attach return false and leaves the panel without a view, layer
            // or wiring.
            GuiView? loaded = GuiView.Create(host.Gui, GuiName);
            if (loaded is null)
            {
                GD.PushWarning($"options: GUI '{GuiName}' not found");
                return false;
            }
            View = loaded;
            // Popups never stretch their background, even when the host asks for it.
            View.StretchBackground = host.StretchBackground && !Popup;
            _layer = host.AddLayer(loaded);
            // Only a view loaded here is freed on Detach; an attached existing view belongs to
            // whoever passed it.
            _ownsView = true;
        }

        foreach (GuiControlNode control in View.Controls)
            Wire(control);
        foreach (string back in new[] { "BTN_BACK", "BTN_EXIT" })
        {
            // Back and exit buttons are wired only on views this panel loaded, so an existing
            // view's buttons keep their own handlers.
            if (existing is not null) continue;
            GuiControlNode? node = View.Find(back);
            if (node is not null) node.Clicked += _ => BackButton();
        }

        GuiControlNode? def = View.Find("BTN_DEFAULT");
        // Refresh follows Default so the controls show the reset values straight away.
        if (def is not null) def.Clicked += _ => { Default(); Refresh(); };

        // Build runs after the view and hover wiring exist, so subclasses can use Find and
        // Describe.
        Build();
        return true;
    }

    /// <summary>Hovering an option just moves the selector there. List boxes
    /// are skipped.</summary>
    protected void Wire(GuiControlNode node)
    {
        // Hovering a list box does not take the selection.
        if (node is GuiListBox) return;
        node.MouseEntered += () =>
        {
            if (node.Selectable && node.Focusable && node.IsVisibleInTree()) Select(node, false);
        };
    }

    internal void Detach()
    {
        Closed();
        if (_ownsView) _layer?.QueueFree();
        _layer = null;
    }

    public virtual void Refresh()
    {
    }

    internal virtual void Opened()
    {
        Refresh();
        // Clearing first makes Select run fully for the initial control even when it was selected
        // before, restoring its hilight and description.
        _selected = null;
        GuiControlNode? first = InitialSelection;
        if (first is not null) Select(first, false);
    }

    internal virtual void Resumed() => Refresh();
    protected virtual void Closed() { }

    public virtual void Back()
    {
        GuiControlNode.PlaySound(0);
        Host.Pop(this);
        OptionsSavePoints.Reached(Options, OptionsEvent.SubScreenClosed);
    }

    /// <summary>Escape: goes back unless a panel handles it otherwise.</summary>
    public virtual void Escape() => Back();

    /// <summary>The shared back button: a plain back unless a panel handles
    /// it otherwise.</summary>
    protected virtual void BackButton() => Back();
    protected virtual void Default() { }

    /// <summary>Builds a text against the GUI's text page
    /// (Localization.Strings.ForPage).</summary>
    protected string Fit(Func<string> make) => Strings.ForPage(Gui.Data.TextPage, make);

    private readonly Dictionary<GuiControlNode, Func<string>> _descriptions = new();
    private readonly Dictionary<GuiControlNode, GuiControlNode?[]> _moveTo = new();

    /// <summary>Register node 0 (Up) / node 1 (Down) neighbours that the GUI
    /// control's event list would also name (DLB_OPTIONS seats Mouse/Key <->
    /// Y Axis Sens. and X Axis Sens. <-> Fullscreen across the option stacks).</summary>
    protected void SetMoveTo(GuiControlNode node, GuiControlNode? up = null, GuiControlNode? down = null)
    {
        if (node is null) return;
        // Four slots match the direction indices 0 Up, 1 Down, 2 Left, 3 Right; only Up and Down
        // are set here.
        GuiControlNode?[] pair = _moveTo.TryGetValue(node, out GuiControlNode?[]? existing)
            ? existing : new GuiControlNode?[4];
        // A null argument keeps the earlier registration, so up and down can be registered in
        // separate calls.
        pair[0] = up ?? pair[0];
        pair[1] = down ?? pair[1];
        _moveTo[node] = pair;
    }

    private GuiControlNode? Neighbour(GuiControlNode node, int direction)
    {
        // Lookup order: registered neighbours, then pad links while pad input is dispatching, then
        // the GUI definition's MoveTo ids.
        if (_moveTo.TryGetValue(node, out GuiControlNode?[]? pair) && pair[direction] is GuiControlNode registered)
            return registered;
        if (OriginalPadInput.Dispatching)
        {
            _padLinks ??= new OriginalPadInput();
            FocusDirection focus = direction switch
            {
                0 => FocusDirection.Up,
                1 => FocusDirection.Down,
                2 => FocusDirection.Left,
                _ => FocusDirection.Right
            };
            return _padLinks.Neighbour(View, node, focus);
        }
        if (node.Definition.MoveTo is not { } m) return null;
        int id = direction switch { 0 => m.Up, 1 => m.Down, 2 => m.Left, _ => m.Right };
        // A negative id means no neighbour in that direction; the first visible, selectable,
        // non-list-box control with that id wins.
        return id < 0 ? null : Enumerable.FirstOrDefault(View.Controls, c =>
            c.Definition.Id == id && c is not GuiListBox && Selectable(c));
    }

    private static bool Selectable(GuiControlNode node) => node.Selectable && node.Visible;

    // kSuffix=1 Ctrl PButton: the left/right variant the 22-button option lists
    // and every combo fire under gamepad (FUN_005661c0).
    public const double KeyRepeatSeconds = 0.15;

    protected virtual void Highlighted(GuiControlNode node)
    {
    }

    protected virtual void Unhighlighted(GuiControlNode node)
    {
    }

    /// <summary>Keyboard focus only: up/down change the selection, Enter
    /// presses the focused button, Escape cancels. Returns false when nothing
    /// here handles the key.</summary>
    public virtual bool HandleKey(InputEventKey key)
    {
        // Held-key echoes are swallowed for arrows, since slider repeat is driven by Process;
        // other echoes are left unhandled.
        if (key.Echo) return key.Keycode is Key.Left or Key.Right or Key.Up or Key.Down;

        switch (key.Keycode)
        {
            case Key.Up:
            case Key.Down:
                return Move(key.Keycode == Key.Down ? 1 : 0);
            case Key.Left:
            case Key.Right:
                // Left/right first go to the selected control; only if it declines does the key
                // move the selection sideways.
                int direction = key.Keycode == Key.Left ? -1 : 1;
                if (_selected is not null && LeftRight(_selected, direction))
                {
                    _repeatDirection = direction;
                    // Arms the held-key repeat; the first repeat step comes KeyRepeatSeconds after
                    // the press.
                    _repeatTimer = KeyRepeatSeconds;
                    return true;
                }
                return Move(direction < 0 ? 2 : 3);
            case Key.Enter:
            case Key.KpEnter:
            case Key.Space:
                if (_selected is not null && _selected.Selectable && _selected.Visible) _selected.Click();
                // Enter and Space count as handled even with nothing selected or a hidden
                // selection.
                return true;
            case Key.Escape:
                Escape();
                return true;
        }
        return false;
    }

    protected virtual bool Move(int direction)
    {
        // With no selection any direction just selects the initial control, and the key always
        // counts as handled.
        if (_selected is null)
        {
            GuiControlNode? first = InitialSelection;
            if (first is not null) Select(first, keyboard: true);
            return true;
        }
        GuiControlNode? next = Neighbour(_selected, direction);
        if (next is not null) Select(next, keyboard: true);
        return true;
    }

    /// <summary>Sliders take left/right to move; false leaves the key to the
    /// neighbour lookup.</summary>
    protected virtual bool LeftRight(GuiControlNode node, int direction)
    {
        if (node.Definition.Type != GuiControlType.Slider) return false;
        node.StepSlider(direction);
        return true;
    }

    private GuiControlNode? _selected;
    private int _repeatDirection;
    private double _repeatTimer;
    private OriginalPadInput? _padLinks;

    /// <summary>Repeat a held left/right press while the step continues (real
    /// keyboard typematic); stops as soon as the key is no longer down.</summary>
    public virtual void Process(double delta)
    {
        if (_repeatDirection == 0 || _selected is null) return;
        if (!Input.IsKeyPressed(_repeatDirection < 0 ? Key.Left : Key.Right))
        {
            _repeatDirection = 0;
            return;
        }
        _repeatTimer -= delta;
        // Catches up for long frames: a 0.4 s delta with 0.1 s left fires 0.4 / 0.15 rounded up =
        // 3 steps; the direction check stops the loop if a step changes the selection.
        while (_repeatTimer <= 0 && _repeatDirection != 0)
        {
            _repeatTimer += KeyRepeatSeconds;
            LeftRight(_selected, _repeatDirection);
        }
    }

    protected GuiControlNode? Find(string tag) => View.Find(tag);

    protected void OnClick(string tag, Action action)
    {
        GuiControlNode? node = View.Find(tag);
        if (node is not null) node.Clicked += _ => action();
    }

    /// <summary>
    /// Sets the description and forced hover colour. Re-selecting the same
    /// node is a no-op; a keyboard move plays the selection sound.
    /// </summary>
    public void Select(GuiControlNode? node, bool keyboard)
    {
        // Also makes Select(null) a no-op when nothing is selected.
        if (ReferenceEquals(_selected, node)) return;
        if (_selected is not null)
        {
            _selected.ForceHilight = false;
            Unhighlighted(_selected);
        }
        _selected = node;
        // Changing the selection cancels any held-key repeat.
        _repeatDirection = 0;
        if (node is null) return;
        if (keyboard) GuiControlNode.PlaySound(1);
        node.ForceHilight = true;
        if (_descriptions.TryGetValue(node, out Func<string>? make))
            ShowDescription(make());
        Highlighted(node);
    }

    /// <summary>A described option; make() defers the text build-up until
    /// the node is selected.</summary>
    protected void Describe(GuiControlNode? node, int strRef)
    {
        // The string is looked up at select time, not when the description is registered.
        if (node is not null) _descriptions[node] = () => Gui.String(strRef);
    }

    protected void Describe(GuiControlNode? node, Func<string> text)
    {
        if (node is not null) _descriptions[node] = text;
    }

    protected void ShowDescription(string text)
    {
        // Does nothing when the panel's GUI has no list box under DescriptionTag.
        if (View.Find(DescriptionTag) is GuiListBox list)
            list.SetRows([new GuiRow(text, null, null, false, null, null, false, false, false)], false);
    }
}
