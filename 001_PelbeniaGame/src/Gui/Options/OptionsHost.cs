using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Game;
using Pelbenia.Game.Ui;
using Godot;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The in-game option screens (<c>optionsmain</c> and its sub-screens),
/// hosted on their own layer <see cref="Control"/>. This host runs a
/// <b>stack</b>: the <c>optionsmain</c> hub opens sub-screens, and closing one
/// brings back the screen below it.
/// </summary>
public partial class OptionsHost : Node, IOriginalPadHost
{
    private Control _layer;

    public GameData Data { get; private set; }
    public GuiResources Gui { get; private set; }
    public GameOptions Options => Data.Options;

    /// <summary>The message box the screens ask questions / report through.</summary>
    public ConfirmDialog Confirm { get; private set; }

    /// <summary>The save/load services, when the game has them; otherwise <c>null</c>.</summary>
    public SaveLoadServices SaveLoad { get; set; }

    /// <summary><c>stretch_background</c> of <c>options.gd</c> / <c>optionsadv.gd</c>.</summary>
    public bool StretchBackground { get; set; }

    /// <summary>
    /// Whether the host drives its own keyboard + joypad input rather than
    /// leaving it to the shared navigator.
    /// </summary>
    public bool OwnInput { get; set; }

    /// <summary>The stack has been closed back to empty.</summary>
    public event Action Emptied;

    /// <summary>
    /// Sets the shared services every screen reads through the host; must run before the first
    /// Push, since Options, Gui and the layer are read from here.
    /// </summary>
    public void Initialize(GameData data, GuiResources gui, Control layer, ConfirmDialog confirm)
    {
        Data = data;
        Gui = gui;
        _layer = layer;
        Confirm = confirm;
        // Always checks for input, even while the tree is paused.
        ProcessMode = Godot.Node.ProcessModeEnum.Always;
    }

    // ----- the stack --------------------------------------------------------

    /// <summary>Top of the panel stack — the screen the player is on, or <c>null</c>.</summary>
    public OptionsPanel Top => _stack.Count > 0 ? _stack[^1] : null;

    /// <summary>Screens on the stack.</summary>
    public int Count => _stack.Count;

    /// <summary>
    /// A screen is covering the hub (<c>SubScreenOpen</c> of <c>options.gd</c>).
    /// </summary>
    public bool SubScreenOpen => _stack.Count > 1;

    public IReadOnlyList<OptionsPanel> Stack => _stack;

    /// <summary>
    /// Open a panel: attach it to this host and put it on top of the stack.
    /// <paramref name="existing"/> is an already loaded view handed to the
    /// panel instead of a fresh one.
    /// </summary>
    public bool Push(OptionsPanel panel, GuiView existing = null)
    {
        // A panel that fails to attach never joins the stack, so Opened is not called and the
        // caller gets false.
        if (!panel.Attach(this, existing))
            return false;
        _stack.Add(panel);
        panel.Opened();
        return true;
    }

    public void Pop(OptionsPanel panel)
    {
        // Popping a panel that is not on the stack does nothing, so Emptied, Resumed and Popped
        // fire at most once per panel.
        if (!_stack.Remove(panel))
            return;
        panel.Detach();
        // Removing the last screen raises Emptied instead of Resumed; otherwise the screen now on
        // top is resumed before Popped fires.
        if (_stack.Count == 0)
            Emptied?.Invoke();
        else
            _stack[^1].Resumed();
        Popped?.Invoke();
    }

    /// <summary>A panel has been taken off the stack.</summary>
    public event Action Popped;

    /// <summary>Close every panel.</summary>
    public void Clear()
    {
        // Detaches from the top down, so each screen leaves before the one under it; Emptied and
        // Popped are not raised here.
        for (var i = _stack.Count - 1; i >= 0; i--)
            _stack[i].Detach();
        _stack.Clear();
    }

    /// <summary>
    /// A full-rect <see cref="Control"/> holding <paramref name="view"/>,
    /// added to the host's layer.
    /// </summary>
    internal Control AddLayer(GuiView view)
    {
        // Stop keeps mouse clicks from reaching whatever lies under the open screen.
        var layer = new Control
        {
            Name = "Options_" + view.Name,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        layer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(view);
        _layer.AddChild(layer);
        return layer;
    }

    // ----- input ------------------------------------------------------------

    /// <summary>
    /// Keyboard navigation onto the top screen. <see cref="OwnInput"/>
    /// hosts read their own keys in <see cref="_UnhandledInput"/>.
    /// </summary>
    public bool HandleKey(InputEventKey key) => Confirm?.IsOpen == true ? false : Top?.HandleKey(key) == true;

    /// <summary>
    /// Keys are only taken while OwnInput is set, and a key stays unhandled when the top screen did
    /// not use it, so other nodes still see it.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        // A key the top screen used is not passed on.
        if (OwnInput && @event is InputEventKey key && key.Pressed && HandleKey(key))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        // Pad: gamepad button/axis events go to the host's own pad input.
        if (OwnInput && Top != null && Confirm?.IsOpen != true
            && (@event is InputEventJoypadButton || @event is InputEventJoypadMotion))
        {
            // Pad events are consumed even with an open dialog excluded, so while a dialog is open
            // they fall through to other handlers.
            _pad.Feed(@event, this);
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Advances the top screen and the pad's held-button handling.
    /// </summary>
    public override void _Process(double delta)
    {
        // Panel clocks run on unscaled time.
        var app = delta / Math.Max(Godot.Engine.TimeScale, 1e-6);
        // Dividing by the time scale undoes slow motion or pause scaling; the 1e-6 floor keeps a
        // scale of 0 from dividing by zero, e.g. delta 0.016 at scale 0 gives 16000.
        Top?.Process(app);

        if (OwnInput && Top != null
            && Confirm?.IsOpen != true)
        {
            // The pad only ticks when it owns input for a visible screen with no dialog; every
            // other frame clears its held-button state so a press cannot carry over.
            _pad.Tick(app, this);
            return;
        }
        _pad.Reset();

        // While a dialog holds the keys, the hints still refresh.
        if (OwnInput && Top != null)
            OriginalPadInput.UpdateHints(this);
    }

    /// <summary>The control the pad has focused on the top screen.</summary>
    public GuiControlNode PadFocus => _pad.FocusIn(Top?.View);

    // ----- IOriginalPadHost --------------------------------------------

    GuiView IOriginalPadHost.PadView => Top?.View;
    bool IOriginalPadHost.PadKey(InputEventKey key) => HandleKey(key);
    bool IOriginalPadHost.PadCommand(UiNavCommand command) => PadButton(this, command);
    string IOriginalPadHost.PadHint(UiNavCommand command) => PadButtonTag(this, command);

    /// <summary>
    /// Which tag's button a command means on <paramref name="host"/>'s top
    /// screen — the shared rule for <see cref="PadButton"/> and the hints:
    /// on a sub-screen Secondary maps to Default and Tertiary to Back.
    /// </summary>
    internal static string PadButtonTag(OptionsHost host, UiNavCommand command)
    {
        // On the hub itself no command maps to a tag, so Secondary and Tertiary do nothing there.
        if (!host.SubScreenOpen)
            return null;
        return command switch
        {
            UiNavCommand.Secondary => "BTN_DEFAULT",
            UiNavCommand.Tertiary => "BTN_BACK",
            _ => null,
        };
    }

    /// <summary>
    /// Press the tag's button when it exists, is selectable and is showing —
    /// else nothing.
    /// </summary>
    internal static bool PadButton(OptionsHost host, UiNavCommand command)
    {
        var panel = host.Top;
        if (panel == null)
            return false;
        var tag = PadButtonTag(host, command);
        // A command without a tag, a missing button, an unselectable one or a hidden one all leave
        // the press unused, returning false.
        var node = tag != null ? panel.View.Find(tag) : null;
        if (node is not { Selectable: true } || !node.IsVisibleInTree())
            return false;
        node.Click();
        return true;
    }

    /// <summary>
    /// Leaving the tree detaches every open screen.
    /// </summary>
    public override void _ExitTree() => Clear();

    // ----- sub-screens --------------------------------------------------------

    /// <summary>
    /// The sub-screen for a name, or <c>null</c> when there is none.
    /// </summary>
    public static OptionsPanel CreateSubScreen(string name) => name.ToLowerInvariant() switch
    {
        "gameplay" => new GameplayOptionsPanel(),
        "mouse" => new MouseOptionsPanel(),
        "feedback" => new FeedbackOptionsPanel(),
        "autopause" => new AutopauseOptionsPanel(),
        "pelbenia" => new PelbeniaOptionsPanel(),
        "graphics" => new GraphicsOptionsPanel(),
        "graphicsadv" => new AdvancedGraphicsOptionsPanel(),
        "resolution" => new ResolutionOptionsPanel(),
        "sound" => new SoundOptionsPanel(),
        "keymap" => new KeyMappingOptionsPanel(),
        _ => null,
    };

    private readonly List<OptionsPanel> _stack = new();
    private readonly OriginalPadInput _pad = new();

    /// <summary>
    /// For a screen Pelbenia lacks: logs and shows a message that the screen is not
    /// built yet.
    /// </summary>
    public void ShowPlaceholder(string what)
    {
        // An unknown screen is still reported to the player when a dialog exists, and only logged
        // when Confirm is null.
        var message = $"{what} isn't built in Pelbenia yet.";
        ConsoleLog.Print("options: placeholder: " + message);
        Confirm?.Show(message);
    }
}
