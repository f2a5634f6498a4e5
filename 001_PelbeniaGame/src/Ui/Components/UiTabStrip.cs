using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// The menu's tab strip: one mark per page (<see cref="UiTabIcons"/>), the current one ringed, gated ones dimmed,
/// an unread cue on the pages with news. Under a controller the tab-switch triggers flank the strip. Framed, it
/// draws its own outline; on the menu header band the band is its frame.
/// </summary>
[Tool, GlobalClass]
public partial class UiTabStrip : UiControl, IUiTooltipParts
{
    /// <summary>Width of one tab.</summary>
    public const float TabWidth = 72f;
    /// <summary>Height of the strip's tabs.</summary>
    public const float TabHeight = 56f;
    /// <summary>A tab's mark, square.</summary>
    public const float IconSize = 40f;
    /// <summary>The unread cue at a tab's top right corner.</summary>
    public const float UnreadSize = 18f;
    /// <summary>Room a trigger glyph takes at either end of the strip.</summary>
    const float GlyphSlot = 48f;
    const float GlyphSize = 40f;

    static readonly Prompt PrevTabPrompt = new("", PadButton.LeftTrigger);
    static readonly Prompt NextTabPrompt = new("", PadButton.RightTrigger);

    string[] _tabs = [];
    readonly HashSet<int> _disabled = new();
    readonly HashSet<int> _unread = new();
    int _current = -1;
    int _hovered = -1;
    bool _framed = true;

    /// <summary>Fired with the clicked tab (enabled tabs only).</summary>
    public event Action<int>? TabPressed;

    /// <summary>A tab's tooltip text, or null for none.</summary>
    public Func<int, string>? TabTooltip { get; set; }

    /// <summary>Sets the tabs by mark name, in order; the current tab and the cues are kept by index.</summary>
    public void SetTabs(IEnumerable<string> names)
    {
        _tabs = names.ToArray();
        UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>Number of tabs.</summary>
    public int Count => _tabs.Length;

    /// <summary>The shown page's tab; -1 marks none.</summary>
    [Export] public int Current { get => _current; set => Change(ref _current, value); }

    /// <summary>Draws the strip's own outline (off on the menu header band).</summary>
    [Export] public bool Framed { get => _framed; set => Change(ref _framed, value); }

    /// <summary>Marks a tab unavailable: dimmed, and a click on it does nothing.</summary>
    public void SetDisabled(int index, bool disabled)
    {
        if (disabled ? _disabled.Add(index) : _disabled.Remove(index)) QueueRedraw();
    }

    public bool IsDisabled(int index) => _disabled.Contains(index);

    /// <summary>Shows or clears a tab's unread cue.</summary>
    public void SetUnread(int index, bool unread)
    {
        if (unread ? _unread.Add(index) : _unread.Remove(index)) QueueRedraw();
    }

    public bool IsUnread(int index) => _unread.Contains(index);

    /// <summary>Binds the shared glyph source; under a controller the trigger glyphs flank the strip.</summary>
    public PromptGlyphs? Glyphs
    {
        get => _glyphs;
        set
        {
            if (_glyphs is not null && _glyphsChanged is not null) _glyphs.Changed -= _glyphsChanged;
            _glyphs = value;
            _glyphsChanged ??= () => { UpdateMinimumSize(); QueueRedraw(); };
            if (_glyphs is not null) _glyphs.Changed += _glyphsChanged;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }
    PromptGlyphs? _glyphs;
    Action? _glyphsChanged;

    bool ShowGlyphs => _glyphs is { Mode: InputModeKind.Pad };
    float Slot => ShowGlyphs ? GlyphSlot : 0f;

    /// <summary>The strip's natural size: its tabs, and the glyph slots when they show.</summary>
    public Vector2 StripSize => new(_tabs.Length * TabWidth + 2 * Slot, TabHeight);

    public override Vector2 _GetMinimumSize() => StripSize;

    public override void _Ready()
    {
        // Stop keeps mouse events on this control so hover and clicks are handled here.
        if (!Engine.IsEditorHint()) MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _ExitTree() => Glyphs = null;

    /// <summary>The tabs' row, right-aligned in the control as the scene places the strip by its right edge.</summary>
    Rect2 TabsRect()
    {
        var width = _tabs.Length * TabWidth;
        return new Rect2(MathF.Max(Slot, Size.X - Slot - width), (Size.Y - TabHeight) / 2f, width, TabHeight);
    }

    Rect2 TabRect(int index)
    {
        if (index < 0 || index >= _tabs.Length) return default;
        var row = TabsRect();
        return new Rect2(row.Position.X + index * TabWidth, row.Position.Y, TabWidth, TabHeight);
    }

    /// <summary>A tab's centre in canvas coordinates, or null when it isn't shown.</summary>
    public Vector2? TabCentre(int index)
    {
        var r = TabRect(index);
        return r.Size == Vector2.Zero || !IsVisibleInTree() ? null : GetGlobalTransformWithCanvas() * r.GetCenter();
    }

    int TabAt(Vector2 local)
    {
        for (int i = 0; i < _tabs.Length; i++)
            if (TabRect(i).HasPoint(local)) return i;
        return -1;
    }

    public int TooltipPartAt(Vector2 local) => TabTooltip != null ? TabAt(local) : -1;

    public string TooltipText(int part) => TabTooltip?.Invoke(part);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm)
        {
            int h = TabAt(mm.Position);
            if (h != _hovered) { _hovered = h; QueueRedraw(); }
        }
        else if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            int hit = TabAt(mb.Position);
            // A click on a gated tab is taken but opens nothing.
            if (hit < 0) return;
            AcceptEvent();
            if (!_disabled.Contains(hit)) TabPressed?.Invoke(hit);
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationMouseExit && _hovered >= 0) { _hovered = -1; QueueRedraw(); }
    }

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        var row = TabsRect();
        if (_framed)
            d.Box(d.Rect(row), default, UiStyle.Color(UiColorRole.FadedBorder), d.Stroke(UiStyle.Border), d.Px(14f));
        int px = (int)MathF.Round(d.Px(IconSize));
        for (int i = 0; i < _tabs.Length; i++)
        {
            var tab = TabRect(i);
            bool current = i == _current, disabled = _disabled.Contains(i);
            if (current)
            {
                var state = UiStyle.State(false, true);
                d.Box(d.Rect(tab.Grow(-4f)), default, UiStyle.BorderColor(state), d.Stroke(UiStyle.StateStroke(state)), d.Px(10f));
            }
            var color = disabled ? UiStyle.Color(UiColorRole.DisabledText) with { A = UiStyle.DisabledAlpha }
                : current ? UiStyle.Color(UiColorRole.TitleText)
                : i == _hovered ? UiStyle.Color(UiColorRole.BrightAccent)
                : UiStyle.Color(UiColorRole.Accent);
            var icon = new Rect2(tab.Position + (tab.Size - new Vector2(IconSize, IconSize)) / 2f, IconSize, IconSize);
            if (UiTabIcons.Get(_tabs[i], px) is { } mark)
                d.Texture(d.Rect(icon), mark, color);
            if (_unread.Contains(i))
            {
                var cue = new Rect2(tab.End.X - UnreadSize - 6f, tab.Position.Y + 6f, UnreadSize, UnreadSize);
                if (UiTabIcons.Get(UiTabIcons.Unread, (int)MathF.Round(d.Px(UnreadSize))) is { } unread)
                    d.Texture(d.Rect(cue), unread, UiStyle.Color(UiColorRole.NewText));
                else
                    d.Circle(d.Point(cue.GetCenter()), d.Px(UnreadSize / 3f), UiStyle.Color(UiColorRole.NewText));
            }
        }
        if (ShowGlyphs && _glyphs is not null)
        {
            int glyphPx = d.FontPx(GlyphSize);
            float gy = row.Position.Y + (row.Size.Y - GlyphSize) / 2f;
            if (_glyphs.Texture(PrevTabPrompt, glyphPx) is { } prev)
                d.PixelTexture(d.Rect(new Rect2(row.Position.X - GlyphSlot, gy, GlyphSize, GlyphSize)), prev, Colors.White);
            if (_glyphs.Texture(NextTabPrompt, glyphPx) is { } next)
                d.PixelTexture(d.Rect(new Rect2(row.End.X + GlyphSlot - GlyphSize, gy, GlyphSize, GlyphSize)), next, Colors.White);
        }
    }
}
