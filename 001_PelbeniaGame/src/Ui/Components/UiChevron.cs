using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// One of the triangle pair that jumps between the character cards. Dark at rest,
/// bright while hovered, focused or flashed; clicking it emits Pressed, and Flash
/// lights it for a moment.
/// </summary>
[Tool, GlobalClass]
public partial class UiChevron : UiControl
{
    public const float FlashTime = 0.15f;

    private bool _right;
    private bool _focused;
    private float _thickness = 0.4f;
    private bool _hovered;
    private float _flash;

    private readonly Vector2[] _points = new Vector2[6];
    private readonly Vector2[] _rounded = new Vector2[48];
    private readonly Vector2[] _outline = new Vector2[49];

    public event Action<UiChevron> Pressed;
    public event Action<UiChevron> Hovered;

    [Export] public bool PointsRight { get => _right; set => Change(ref _right, value); }

    /// <summary>Shows the chevron bright as if it held the keyboard focus.</summary>
    [Export] public bool Focused
    {
        get => _focused;
        set => Change(ref _focused, value);
    }

    /// <summary>How thick the chevron gets by its width - 0.1 a sliver, 0.9 the triangle drawn through.</summary>
    [Export(PropertyHint.Range, "0.1,0.9,0.01")]
    public float Thickness { get => _thickness; set => Change(ref _thickness, value); }

    public bool IsHovered => _hovered;

    /// <summary>Shows the chevron bright for FlashTime seconds.</summary>
    public void Flash()
    {
        // A second flash restarts the full duration instead of adding to what remains.
        _flash = FlashTime;
        SetProcess(true);
        QueueRedraw();
    }

    public override void _Ready()
    {
        SetProcess(false);
        // Outside the editor the chevron stops the mouse, so it gets hover notifications and
        // clicks.
        if (!Engine.IsEditorHint())
            MouseFilter = MouseFilterEnum.Stop;
    }

    /// <summary>
    /// Counts the flash down and turns processing off once it ends, so idle chevrons do no
    /// per-frame work.
    /// </summary>
    public override void _Process(double delta)
    {
        _flash -= (float)delta;
        if (_flash > 0)
            return;
        // Clamped to zero so an overshoot cannot leave Lit reading a negative remainder.
        _flash = 0;
        SetProcess(false);
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Hover tracking is skipped in the editor so the drawn state there depends only on the
        // exported properties.
        if (Engine.IsEditorHint())
            return;
        if (what == NotificationMouseEnter)
        {
            Change(ref _hovered, true);
            Hovered?.Invoke(this);
        }
        else if (what == NotificationMouseExit)
            Change(ref _hovered, false);
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only a left button press counts; releases and other buttons pass through unhandled.
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            return;
        AcceptEvent();
        Pressed?.Invoke(this);
    }

    public bool Lit => _hovered || _focused || _flash > 0;

    public override void _Draw()
    {
        UiDraw draw = UiDraw.Begin(this);
        Rect2 area = draw.Rect(new Rect2(Vector2.Zero, Size));
        float width = area.Size.X;
        float height = area.Size.Y;
        float stroke = width * _thickness;
        float left = area.Position.X;
        float top = area.Position.Y;
        // Six points trace a left-pointing chevron: tip, top outer and inner edges, inner notch,
        // bottom outer and inner edges.
        _points[0] = new Vector2(0, height / 2);
        _points[1] = new Vector2(width - stroke, 0);
        _points[2] = new Vector2(width, 0);
        _points[3] = new Vector2(stroke, height / 2);
        _points[4] = new Vector2(width, height);
        _points[5] = new Vector2(width - stroke, height);
        for (int i = 0; i < _points.Length; i++)
        {
            Vector2 p = _points[i];
            // Mirrors each x within the drawn width for a right chevron, then shifts everything by
            // the area's origin.
            _points[i] = new Vector2(left + (_right ? width - p.X : p.X), top + p.Y);
        }
        if (_right)
            Array.Reverse(_points);    // keep the outline clockwise whichever chevron this is
        Color fill = UiStyle.Color(Lit ? UiColorRole.Accent : UiColorRole.FadedBorder);
        // The corner radius scales with the stroke; a width of 20 at thickness 0.4 gives stroke 8
        // and radius 1.44.
        draw.RoundedPolygon(_points, _rounded, _outline, stroke * 0.18f, fill);
    }
}
