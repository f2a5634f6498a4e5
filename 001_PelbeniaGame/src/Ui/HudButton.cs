using System;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Ui;

/// <summary>
/// A round HUD toggle (solo, stealth, pause, weapon swap): a ring around the state's icon, brighter while
/// hovered, the checked icon while <see cref="Checked"/>. Pelbenia's own art, where it ships
/// (<see cref="SetArtIcons(Texture2D, Texture2D, Texture2D, Texture2D)"/>), takes the place of the original
/// interface's; with no art at all the button shows its <see cref="Text"/>.
/// </summary>
[Tool, GlobalClass]
public partial class HudButton : UiControl
{
    /// <summary>Part of the original toggle art's side taken by its own ring, on each side.</summary>
    public const float RingInset = 0.125f;

    private Texture2D? _normal, _normalHover, _checked, _checkedHover;
    private Texture2D? _art, _artDim, _artChecked, _artCheckedDim;
    private bool _isChecked, _hovered;
    private float _artScale = 1f;
    private string _text = "";

    /// <summary>Fired on a left click.</summary>
    public event Action<HudButton>? Clicked;

    [Export] public bool Checked { get => _isChecked; set => Change(ref _isChecked, value); }

    /// <summary>The icon's size as a part of the button's.</summary>
    [Export(PropertyHint.Range, "0.2,2,0.01")] public float ArtScale { get => _artScale; set => Change(ref _artScale, value); }

    /// <summary>The word shown when no icon ships.</summary>
    [Export] public string Text { get => _text; set => Change(ref _text, value ?? ""); }

    /// <summary>Whether the pointer is over the button.</summary>
    public bool IsHovered => _hovered;

    /// <summary>
    /// The original toggle art cut to the square inside the ring it draws round its mark, since the button
    /// draws its own. Art too small to hold a ring is a stand-in: it is returned whole, and
    /// <paramref name="placeholder"/> is set.
    /// </summary>
    public static Texture2D? WithoutRing(Texture2D? art, ref bool placeholder)
    {
        if (art == null) return null;
        Vector2 size = art.GetSize();
        float inset = MathF.Floor(MathF.Min(size.X, size.Y) * RingInset);
        if (inset < 1f)
        {
            placeholder = true;
            return art;
        }
        return new AtlasTexture { Atlas = art, Region = new Rect2(inset, inset, size.X - 2 * inset, size.Y - 2 * inset) };
    }

    /// <summary>The original interface's icons: unchecked and checked, each at rest and hovered.</summary>
    public void SetStateIcons(Texture2D? normal, Texture2D? normalHover, Texture2D? checkedIcon, Texture2D? checkedHover)
    {
        _normal = normal;
        _normalHover = normalHover;
        _checked = checkedIcon;
        _checkedHover = checkedHover;
        QueueRedraw();
    }

    /// <summary>Pelbenia's art: off and on, each full and dimmed; the dimmed one shows at rest.</summary>
    public void SetArtIcons(Texture2D? off, Texture2D? offDim, Texture2D? on, Texture2D? onDim)
    {
        _art = off;
        _artDim = offDim;
        _artChecked = on;
        _artCheckedDim = onDim;
        QueueRedraw();
    }

    /// <summary>Art for a button with no checked state: full, and dimmed at rest.</summary>
    public void SetArtIcons(Texture2D? art, Texture2D? dim) => SetArtIcons(art, dim, art, dim);

    public override void _Ready()
    {
        if (Engine.IsEditorHint()) return;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationMouseEnter || what == NotificationMouseExit)
        {
            _hovered = what == NotificationMouseEnter;
            QueueRedraw();
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
        AcceptEvent();
        Clicked?.Invoke(this);
    }

    /// <summary>The icon for the state: the art where it ships, else the original's; the dimmed art at rest.</summary>
    private Texture2D? Icon()
    {
        Texture2D? art = _isChecked ? (_hovered ? _artChecked : _artCheckedDim ?? _artChecked)
            : (_hovered ? _art : _artDim ?? _art);
        if (art != null) return art;
        return _isChecked ? (_hovered ? _checkedHover ?? _checked : _checked) : (_hovered ? _normalHover ?? _normal : _normal);
    }

    public override void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        Rect2 full = d.Rect(new(Vector2.Zero, Size));
        float radius = MathF.Min(full.Size.X, full.Size.Y) / 2f;
        UiVisualState state = UiStyle.State(false, _isChecked);
        Color ring = _hovered && !_isChecked ? UiStyle.Color(UiColorRole.BrightAccent) : UiStyle.BorderColor(state);
        d.Box(full, UiStyle.Color(UiColorRole.Panel), ring, d.Stroke(UiStyle.StateStroke(state)), radius);
        if (Icon() is { } icon)
        {
            Vector2 side = full.Size * _artScale;
            d.Texture(new Rect2(full.Position + (full.Size - side) / 2f, side), icon, Colors.White);
        }
        else if (_text.Length > 0)
        {
            d.Text(full, _text, UiFonts.Title, d.FontPx(UiStyle.StatSize), UiStyle.TextColor(state), HorizontalAlignment.Center, true);
        }
    }
}
