using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The client's own system double-click interval — the OS's setting, not the game's. Windows keeps
/// it in the registry (HKCU\Control Panel\Mouse\DoubleClickSpeed).
/// </summary>
public static class SystemDoubleClick
{
    /// <summary>An unreadable setting — no registry, or an unusable value — keeps Windows's own 500 milliseconds.</summary>
    public const double DefaultSeconds = 500.0 / 1000.0;

    private static double? _seconds;

    [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();

    /// <summary>
    /// Read once on first use and cached for the life of the process.
    /// </summary>
    public static double Seconds => _seconds ??= Read();

    /// <summary>
    /// <c>GetDoubleClickTime</c> returns whatever the setting holds; a value outside 1..5000 ms keeps the default.
    /// </summary>
    private static double Read()
    {
        if (!OperatingSystem.IsWindows()) return DefaultSeconds;
        try
        {
            uint ms = GetDoubleClickTime();
            // Zero or anything above 5000 ms is taken as unusable; e.g. 400 gives 0.4 seconds.
            return ms is > 0 and <= 5000 ? ms / 1000.0 : DefaultSeconds;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return DefaultSeconds;
        }
    }
}

/// <summary>
/// A window's tooltip balloon. It walks the hovered controls up to the first node with text, shows its box
/// once the balloon delay has been held, and forgets everything on a click or a wheel turn.
/// </summary>
public partial class TooltipLayer : CanvasLayer
{
    public const int LayerIndex = 90;

    private GameData? _data;
    private GuiResources? _gui;
    private KeyBindings? _keys;
    private GuiControl? _definition;
    private GuiControlNode? _box;
    private readonly TooltipTimer _timer = new();
    private GuiControlNode? _owner;

    /// <summary>
    /// The delta accumulates raw ticks rather than the engine's clamped delta, so a slow frame still counts.
    /// </summary>
    private ulong _lastTicks;
    private Vector2 _mouse;

    /// <summary>
    /// The Pelbenia-rendered box, a sibling of the Original one — both hang off this layer. null before Initialize.
    /// </summary>
    private UiTooltip? _uiBox;
    private UiRoot? _uiRoot;
    /// <summary>The control part under the pointer, kept while it stays the same.</summary>
    private UiHover? _uiHovered;
    /// <summary>The shown Pelbenia balloon's holder, kept to follow its live text.</summary>
    private UiHover? _uiOwner;
    private float _uiShownScale;
    private string _uiShownText = "";
    private bool _uiShownTitle;

    /// <summary>A Pelbenia control part a tooltip is bound to; <see cref="Part"/> is the part's index.</summary>
    private sealed class UiHover(Godot.Control control, int part)
    {
        public readonly Godot.Control Control = control;
        public readonly int Part = part;
        public bool Live;
    }

    /// <summary>What is up — Original half, or a shown Pelbenia balloon.</summary>
    public string? ShownText => _timer.Shown
        ? (_uiBox is { Visible: true } u ? u.ShownText : _box is { Visible: true } o ? o.Text : null)
        : null;

    /// <summary>The glyph's name for the log, when the balloon shows one.</summary>
    private string GlyphField => _uiBox?.GlyphName is { } name ? $" glyph={name}" : "";

    private const InputContexts KeyContexts = InputContexts.None | InputContexts.PC | InputContexts.FreeLook;

    public void Rebind(GameData data, GuiResources gui)
    {
        _data = data;
        _gui = gui;
        _keys = new KeyBindings(data);
    }

    public void Initialize(GameData data, GuiResources gui)
    {
        _data = data;
        _gui = gui;
        _keys = new KeyBindings(data);
        Layer = LayerIndex;
        // Always: the tooltip has to run while the tree is paused too.
        ProcessMode = ProcessModeEnum.Always;
        _lastTicks = Time.GetTicksUsec();

        // Pelbenia sibling, hidden until shown; it shares the Original balloon's layer.
        _uiRoot = new UiRoot { Name = "PelbeniaTooltip" };
        AddChild(_uiRoot);
        _uiBox = new UiTooltip { Name = "Box", Visible = false };
        _uiRoot.AddChild(_uiBox);

        // The tooltip8x6_p layout is only looked up when tooltip8x6 is absent.
        _definition = gui.Layout("tooltip8x6") is { } layout
            ? layout.Find("tooltip") : gui.Layout("tooltip8x6_p")?.Find("tooltip");
        if (_definition == null)
        {
            ConsoleLog.Print("tooltips: the game has no tooltip8x6.gui");
            // Without a definition the Original box is never built, but the Pelbenia sibling above
            // stays usable.
            return;
        }
        _box = new GuiControlNode { Visible = false };
        _box.Initialize(_definition, gui);
        // Not clickable, so the balloon never takes the pointer and changes what counts as
        // hovered.
        _box.Clickable = false;
        _box.CrispEdgeLine = true;
        _box.TextScaleBase = 1f;
        AddChild(_box);
    }

    public override void _Input(InputEvent @event)
    {
        // The position is kept from any mouse event, since HoveredControl and placement read it
        // later in the frame.
        if (@event is InputEventMouse mouse) _mouse = mouse.Position;
        if (@event is not InputEventMouseButton { Pressed: true } button) return;

        switch (button.ButtonIndex) {
            // Any left or right press hides the balloon, and the timer is told so its delay can
            // change.
            case MouseButton.Left or MouseButton.Right: _timer.Pressed(); break;
            case MouseButton.WheelUp or MouseButton.WheelDown: _timer.Wheel(); break;
            // Other buttons leave the balloon as it is.
            default: return;
        }
        HideBox();
    }

    public override void _Process(double delta)
    {
        using var zone = Profiler.Scope("Tooltip");
        ulong now = Time.GetTicksUsec();
        // Microseconds elapsed since the previous frame, taken before the early return below so a
        // frame without key bindings still moves the baseline; e.g. 16667 ticks give 0.016667
        // seconds.
        float held = (now - _lastTicks) / 1000000f;
        _lastTicks = now;
        if (_keys == null) return;
        _timer.Enabled = _data!.Options.Game.EnableTooltips;
        _timer.SetKeyHeld(_keys.IsHeld("ToolTips", KeyContexts));
        var hovered = HoveredControl();
        _timer.HoverChanged(hovered);

        // A box the timer no longer holds goes.
        if (!_timer.Shown && (_box is { Visible: true } || _uiBox is { Visible: true })) HideBox();

        // Tooltips turned off, or the holder gone from the screen, close the balloon.
        if (_timer.Shown && (!_timer.Enabled || !OwnerShown())) {
            _timer.Hide();
            HideBox();
        }

        // Follow the balloon across a ui-scale change.
        if (_uiBox is { Visible: true } shown && _uiOwner is { } uiOwner && _uiRoot != null
            && _uiRoot.UiScaleFactor != _uiShownScale)
            ShowUiBox(uiOwner, _uiShownText, _uiShownTitle);

        if (_timer.Tick(held))
        {
            // An Original holder with no text, or one the timer refuses, falls through to the
            // Pelbenia check below.
            if (hovered is GuiControlNode o && _box != null)
            {
                if (o.GetTooltipText() is { } text && _timer.Show(o))
                {
                    ShowBox(o, text);
                    return;
                }
            }
            if (hovered is UiHover su)
            {
                var (text, dynamic, title) = UiTooltip.TextOf(su.Control, su.Part);
                if (text is { Length: > 0 } && _timer.Show(su))
                {
                    // Only a holder whose text is dynamic is re-read each frame while its balloon
                    // is up.
                    su.Live = dynamic;
                    ShowUiBox(su, text, title);
                }
            }
        }
        else if (_timer.Shown)
        {
            // A live holder's text is followed while its balloon is up.
            if (_owner is { TooltipLive: true } live && _box != null && live.GetTooltipText() is { } current)
            {
                _box.Text = current;
                return;
            }

            if (_uiOwner is { Live: true } uo && _uiBox != null && _uiRoot != null && UiTooltip.TextOf(uo.Control, uo.Part) is { } grown
                && grown.text is { Length: > 0 } t && t != _uiBox.Text)
                _uiBox.SetText(t, grown.title, _uiRoot.UiScaleFactor);
        }
    }

    /// <summary>Whether the bound control is, by its own visibility flags, still up on screen.</summary>
    private bool OwnerShown()
    {
        // An Original holder freed by the engine counts as gone rather than being touched.
        if (_owner != null) return GodotObject.IsInstanceValid(_owner) && _owner.IsVisibleInTree();
        // A Pelbenia holder counts as gone once pad mode is on, closing a balloon the pointer
        // opened.
        return _uiOwner != null && GodotObject.IsInstanceValid(_uiOwner.Control) && _uiOwner.Control.IsVisibleInTree()
            && !PadMode;
    }

    /// <summary>
    /// The tooltip is in pad mode — pad-first, the same switch the help footer and buttons follow.
    /// </summary>
    private static bool PadMode => InputMode.Instance is { } m && m.Mode == Pelbenia.Core.Input.InputModeKind.Pad;

    /// <summary>The hovered tooltip holder: the nearest GuiControlNode up the tree, or a control part with a tooltip.</summary>
    private object? HoveredControl()
    {
        for (Node? node = GetViewport().GuiGetHoveredControl(); node != null; node = node.GetParent()) {
            if (node is GuiControlNode controlled) return controlled;
            if (node is Control control && UiTooltip.PartAt(control, _mouse) is int part && part >= 0) {
                // In pad mode the pointer opens no tooltip.
                if (PadMode) return null;
                // The same control and part reuse the kept UiHover, so the timer sees an unchanged
                // hover and keeps counting; a new pair replaces it and restarts the wait.
                return _uiHovered is { } again && ReferenceEquals(again.Control, control) && again.Part == part ? again : _uiHovered = new(control, part);
            }
        }
        return null;
    }

    private void ShowBox(GuiControlNode owner, string text)
    {
        if (_box == null || _definition?.Text is not {} tags)
            return;
        if (_gui!.Font(tags.Font) is not { } normal)
            return;
        var small = SmallFont(tags.Font);
        var font = small ?? normal;
        _owner = owner;

        // One design pixel on this screen: the smaller of the width and height ratios to 800x600.
        var view = GetViewport().GetVisibleRect().Size;
        // At 1600x900 this is min(2, 1.5) = 1.5, so an 800x600 design keeps its proportions and
        // fits the shorter side.
        float scale = Mathf.Min(view.X / 800.0f, view.Y / 600.0f);
        var (boxW, boxH) = TooltipBox.BoxSize(TooltipBox.FitText(font.Font, text));
        // The box is measured in design pixels and then scaled to the screen.
        var size = new Vector2(boxW, boxH) * scale;
        var mouse = _mouse;
        var (boxX, boxY) = TooltipBox.Place(
            mouse.X, mouse.Y, size.X, size.Y, view.X, view.Y, scale);

        // Null means the control's own font; an override is set only when the small variant exists
        // and is chosen.
        _box.FontOverride = ReferenceEquals(font, normal) ? null : font;

        _box.Scale = scale;
        // Whole pixels keep the edge lines and text crisp.
        _box.Position = new Vector2(boxX, boxY).Round();
        _box.Size = size.Round();
        _box.Text = text;
        _box.OnArranged();
        _box.Visible = true;
        ConsoleLog.Print($"tooltip: shown at {_box.Position} size {_box.Size} scale {scale:0.###} " +
                         $"delay {_timer.Delay} for {owner.Name}: \"{text.Replace('\n', '|')}\"");
    }

    /// <summary>Pelbenia half — the same wrap/layer/position, on its own viewport model.</summary>
    private void ShowUiBox(UiHover owner, string text, bool title)
    {
        if (_uiBox == null || _uiRoot == null) return;
        _uiOwner = owner;
        float uiScale = _uiRoot.UiScaleFactor;
        _uiShownScale = uiScale;
        _uiShownText = text;
        _uiShownTitle = title;
        _uiBox.SetText(text, title, uiScale);
        var view = GetViewport().GetVisibleRect().Size;
        float scale = Mathf.Min(view.X / 800.0f, view.Y / 600.0f);

        // The box size is in ui units, so it is multiplied up to screen pixels for placement.
        Vector2 size = _uiBox.Size * uiScale;
        var (x, y) = TooltipBox.Place(_mouse.X, _mouse.Y, size.X, size.Y, view.X, view.Y, scale);
        // Position is clamped to the top-left edge on screen, then divided back into ui units;
        // e.g. x 300 at factor 1.5 becomes 200.
        _uiBox.Position = (new Vector2(Mathf.Max(0f, x), Mathf.Max(0f, y)) / uiScale).Round();
        _uiBox.Visible = true;
        var frame = _uiBox.GetGlobalRect();
        ConsoleLog.Print($"tooltip: shown (pelbenia) at {frame.Position.Round()} size {frame.Size.Round()} " +
                         $"delay {_timer.Delay} for {owner.Control.Name}#{owner.Part}: \"{_uiBox.ShownText.Replace('\n', '|')}\"{GlyphField}");
    }

    /// <summary>The small variant of a font, its name plus "a", when the small-fonts option is on.</summary>
    private GuiFontSheet? SmallFont(string name) =>
        _data!.Options.Game.UseSmallFonts ? _gui!.FontSheet(name + "a") : null;

    private void HideBox()
    {
        // Both holders are cleared so OwnerShown and the live-text follow stop seeing the old
        // balloon.
        _owner = null;
        _uiOwner = null;
        if (_box is { Visible: true }) _box.Visible = false;
        if (_uiBox is { Visible: true }) _uiBox.Visible = false;
    }

    /// <summary>
    /// What is up right now, with the balloon's frame in screen pixels, and on request every tooltip source.
    /// </summary>
    public string Describe(bool sources)
    {
        var sb = new StringBuilder();
        var inv = CultureInfo.InvariantCulture;
        string? text = ShownText;
        if (text == null)
            sb.Append(inv, $"tooltip: shown=0 enabled={(_timer.Enabled ? 1 : 0)} timer={_timer.Timer:0.###} " +
                           $"delay={_timer.Delay} suppressed={(_timer.Suppressed ? 1 : 0)} pad={(PadMode ? 1 : 0)} " +
                           $"hovered={GetViewport().GuiGetHoveredControl()?.Name.ToString() ?? "none"}");
        else {
            bool pelbenia = _uiBox is { Visible: true };
            // The Pelbenia box is checked first, matching the order ShownText uses.
            var frame = pelbenia ? _uiBox!.GetGlobalRect() : _box!.GetGlobalRect();
            string owner = !pelbenia ? _owner?.Name ?? "" : $"{_uiOwner?.Control.Name}#{_uiOwner?.Part}";
            sb.Append(inv, $"tooltip: shown=1 view={(pelbenia ? "pelbenia" : "original")} owner={owner} " +
                           $"rect={frame.Position.X:0},{frame.Position.Y:0},{frame.Size.X:0},{frame.Size.Y:0} " +
                           $"text=\"{text.Replace('\n', '|')}\"{(pelbenia ? GlyphField : "")}");
        }
        if (sources) ListSources(GetTree().Root, sb);
        return sb.ToString();
    }

    /// <summary>Every visible control that would open a tooltip, in tree order.</summary>
    private static void ListSources(Node node, StringBuilder sb)
    {
        // A hidden item hides its whole subtree, so none of its descendants are listed.
        if (node is CanvasItem { Visible: false }) return;
        if (node is Control c && UiTooltip.Has(c)) {
            var rect = c.GetGlobalRect();
            var centre = rect.GetCenter();
            sb.Append(CultureInfo.InvariantCulture,
                      $"\nsource: {c.GetPath()} centre={centre.X:0},{centre.Y:0} rect={rect.Position.X:0},{rect.Position.Y:0},{rect.Size.X:0},{rect.Size.Y:0}");
        }
        // Internal children are included, so engine-made nodes are searched too.
        foreach (var child in node.GetChildren(true))
            ListSources(child, sb);
    }
}
