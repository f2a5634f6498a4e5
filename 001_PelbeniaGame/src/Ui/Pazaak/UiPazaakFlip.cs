using Godot;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui.Pazaak;

/// <summary>The "Change Card Sign" round button. Its events carry the button itself, so one handler
/// can serve several flips. It paints with a plaque-and-glow look that brightens on mouse hover.</summary>
[Tool, GlobalClass]
public partial class UiPazaakFlip : UiControl
{
    /// <summary>Fired when this flip is clicked.</summary>
    public event System.Action<UiPazaakFlip>? Pressed;
    /// <summary>Fired on each mouse-over.</summary>
    public event System.Action<UiPazaakFlip>? Hovered;
    /// <summary>Caller-assigned index, so a handler can tell flips apart.</summary>
    public int Index { get; set; }
    private bool _hovered;

    /// <summary>A decorative flip — drawn the same, but it ignores the mouse, so it can't be hovered
    /// or pressed.</summary>
    private bool _decorative;
    [Export] public bool Decorative
    {
        get => _decorative;
        set => Change(ref _decorative, value);
    }
    private bool _change;
    [Export] public bool ChangeValue
    {
        get => _change;
        set => Change(ref _change, value);
    }

    public override void _Ready()
    {
        // The filter is set once here, so changing Decorative after the node is ready leaves the
        // mouse behaviour as it was.
        if (!Engine.IsEditorHint()) MouseFilter = _decorative ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // In the editor the flip stays static: no hover state and no events.
        if (Engine.IsEditorHint()) return;
        if (what == NotificationMouseEnter)
        {
            Change(ref _hovered, true);
            // Hovered fires on every mouse enter, even when the hover state was already set.
            Hovered?.Invoke(this);
        }
        else if (what == NotificationMouseExit) Change(ref _hovered, false);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // The click is consumed before handlers run, so controls behind the flip never see it.
            AcceptEvent();
            Pressed?.Invoke(this);
        }
    }

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        var r = d.Rect(new Rect2(Vector2.Zero, Size));
        bool hov = _hovered;
        var glow = UiStyle.Color(hov ? UiColorRole.FocusBorder : UiColorRole.FadedBorder);
        // Half the height as corner radius makes a pill, or a circle when the control is square;
        // hover thickens the stroke from 2 to 3.
        d.Box(r, UiStyle.Color(UiColorRole.Panel) with { A = 1f }, glow, d.Stroke(hov ? 3f : 2f), r.Size.Y / 2f);
        // Inset by about a quarter of the height per side, e.g. 50 high gives a 26-high inner
        // area.
        var inner = r.Grow(-Mathf.Round(r.Size.Y * 0.24f));
        if (_change)
        {
            // The font size is held at 1 or more so a tiny control still draws text.
            d.Text(r, "1/2", UiStyle.Font(UiFontRole.Title), System.Math.Max(1, (int)Mathf.Round(r.Size.Y * 0.40f)), glow);
            return;
        }
        var tex = UiPazaakArt.Flip((int)Mathf.Round(inner.Size.Y));
        // When no texture comes back, two arrows drawn in the glow colour stand in.
        if (tex != null) { d.Texture(inner, tex, glow); return; }
        var c = r.GetCenter();
        float aw = r.Size.X * 0.36f, ah = r.Size.Y * 0.20f, g = r.Size.Y * 0.06f;
        d.Arrow(c - new Vector2(0f, g + ah), UiArrowDirection.Up, aw, ah, glow);
        d.Arrow(c + new Vector2(0f, g + ah), UiArrowDirection.Down, aw, ah, glow);
    }
}
