using System;
using Godot;

namespace Pelbenia.Game.Ui.Components;

[Tool]
[GlobalClass]
public partial class UiSlot : UiControl
{
    private UiSlotState _state;
    private UiSlotShape _shape;
    private Texture2D? _picture;
    private UiColorRole _rest = UiColorRole.Accent;
    private bool _up, _down, _grow = true;
    private float _radius = 16, _arrowSize = 22;
    private UiColorRole _focus = UiColorRole.FocusBorder, _disabledRole = UiColorRole.DisabledText;
    private bool _dimmed;
    public const float DimmedRestAlpha = 0.25f;
    private UiColorRole _pictureRole;
    private Texture2D? _pictureDim, _pictureLight;
    private bool _hoverHighlight, _hovered;
    private float _focusRadius = -1f, _shrink = 0.07f;
    private bool _growOutward;
    private bool _ringless;
    private bool _smoothArrows;
    private float _aspect = 1.0f, _arrowWidth = 0.8f, _arrowHead = 0.5f, _arrowCorner;
    private float _pictureAlpha = 1f;
    private UiColorRole _fill = UiColorRole.Panel;

    public const float RestInset = 0.07f;
    private float _pictureInset;
    private bool _pulse;

    [Export]
    public UiSlotState State
    {
        get => _state;
        set { Change(ref _state, value); UpdatePulse(); }
    }

    [Export]
    public UiSlotShape Shape
    {
        get => _shape;
        set => Change(ref _shape, value);
    }

    /// <summary>Outline colour at rest; resting arrows use it too.</summary>
    [Export]
    public UiColorRole RestRole
    {
        get => _rest;
        set => Change(ref _rest, value);
    }

    /// <summary>Outline colour when the slot has focus – a fixed bright role (slot.focus).</summary>
    [Export]
    public UiColorRole FocusRole
    {
        get => _focus;
        set => Change(ref _focus, value);
    }

    /// <summary>Outline colour when the slot is disabled (slot.disabled).</summary>
    [Export]
    public UiColorRole DisabledRole
    {
        get => _disabledRole;
        set => Change(ref _disabledRole, value);
    }

    // Imperative ability state (not a StateStyle state): a removed ability or an
    // off-pool free slot keeps drawing, but its pictures are faded
    // (DimmedRestAlpha ≈ 64/255 at rest).
    public bool Dimmed
    {
        get => _dimmed;
        set => Change(ref _dimmed, value);
    }

    /// <summary>Tint of the picture; None keeps the picture's own colours.</summary>
    public UiColorRole PictureRole
    {
        get => _pictureRole;
        set => Change(ref _pictureRole, value);
    }

    /// <summary>Underpaint glyph of the picture, drawn first in the faded border colour.</summary>
    public Texture2D? PictureDim
    {
        get => _pictureDim;
        set => Change(ref _pictureDim, value);
    }

    /// <summary>Overpaint highlight glyph of the picture, drawn last in white at the picture's alpha.</summary>
    public Texture2D? PictureLight
    {
        get => _pictureLight;
        set => Change(ref _pictureLight, value);
    }

    /// <summary>Pointer hover draws the ring in the bright accent unless the slot is focused or selected.</summary>
    public bool HoverHighlight
    {
        get => _hoverHighlight;
        set
        {
            // Same-value writes return early so the hover handlers are never subscribed twice; a
            // second subscription would need two removals.
            if (_hoverHighlight == value)
                return;
            _hoverHighlight = value;
            if (value)
            {
                MouseEntered += OnHoverEntered;
                MouseExited += OnHoverExited;
            }
            else
            {
                MouseEntered -= OnHoverEntered;
                MouseExited -= OnHoverExited;
                // Clearing the flag on disable matters because MouseExited is no longer heard, so
                // a slot unhooked under the pointer would otherwise stay highlighted.
                _hovered = false;
            }
            QueueRedraw();
        }
    }

    private void OnHoverEntered()
    {
        _hovered = true;
        QueueRedraw();
    }

    private void OnHoverExited()
    {
        _hovered = false;
        QueueRedraw();
    }

    [Export(PropertyHint.Range, "-1,60,1")]
    public float FocusRadius
    {
        get => _focusRadius;
        set => Change(ref _focusRadius, value);
    }

    [Export(PropertyHint.Range, "0,0.3,0.01")]
    public float ShrinkAtRest
    {
        get => _shrink;
        set => Change(ref _shrink, value);
    }

    [Export]
    public bool GrowOutward
    {
        get => _growOutward;
        set => Change(ref _growOutward, value);
    }

    [Export]
    public bool Ringless
    {
        get => _ringless;
        set => Change(ref _ringless, value);
    }

    [Export]
    public bool SmoothArrows
    {
        get => _smoothArrows;
        set => Change(ref _smoothArrows, value);
    }

    [Export(PropertyHint.Range, "0.5,2,0.05")]
    public float RadiusAspect
    {
        get => _aspect;
        set => Change(ref _aspect, value);
    }

    [Export(PropertyHint.Range, "0.4,2,0.05")]
    public float ArrowWidth
    {
        get => _arrowWidth;
        set => Change(ref _arrowWidth, value);
    }

    [Export(PropertyHint.Range, "0.2,0.8,0.01")]
    public float ArrowHead
    {
        get => _arrowHead;
        set => Change(ref _arrowHead, value);
    }

    [Export(PropertyHint.Range, "0,6,0.1")]
    public float ArrowCorner
    {
        get => _arrowCorner;
        set => Change(ref _arrowCorner, value);
    }

    [Export]
    public Texture2D? Picture
    {
        get => _picture;
        set => Change(ref _picture, value);
    }

    [Export]
    public bool ArrowUp
    {
        get => _up;
        set => Change(ref _up, value);
    }

    [Export]
    public bool ArrowDown
    {
        get => _down;
        set => Change(ref _down, value);
    }

    [Export]
    public bool GrowWhenFocused
    {
        get => _grow;
        set => Change(ref _grow, value);
    }

    [Export(PropertyHint.Range, "0,60,1")]
    public float Radius
    {
        get => _radius;
        set => Change(ref _radius, value);
    }

    [Export(PropertyHint.Range, "6,60,1")]
    public float ArrowSize
    {
        get => _arrowSize;
        set => Change(ref _arrowSize, value);
    }

    [Export(PropertyHint.Range, "0,1,0.01")]
    public float PictureAlpha
    {
        get => _pictureAlpha;
        set => Change(ref _pictureAlpha, Math.Clamp(value, 0f, 1f));
    }

    [Export]
    public UiColorRole FillRole
    {
        get => _fill;
        set => Change(ref _fill, value);
    }

    /// <summary>Entity-portrait inset multiple (0 none).</summary>
    [Export(PropertyHint.Range, "0,0.4,0.01")]
    public float PictureInset
    {
        get => _pictureInset;
        set => Change(ref _pictureInset, Math.Clamp(value, 0f, 0.4f));
    }

    /// <summary>The focused ring's alpha pulses while the slot is focused.</summary>
    [Export]
    public bool PulseWhenFocused
    {
        get => _pulse;
        set { Change(ref _pulse, value); UpdatePulse(); }
    }

    /// <summary>Sub-region of the picture to sample (a tiled portrait sheet); UV 0–1, full sheet by default.</summary>
    public Rect2 PictureRegion
    {
        get => _pictureRegion;
        set => Change(ref _pictureRegion, value);
    }

    private Rect2 _pictureRegion = new(0, 0, 1, 1);

    /// <summary>
    /// Pulsing set before the node enters the tree takes effect here, since the flag and state may
    /// be assigned before _Ready.
    /// </summary>
    public override void _Ready() => UpdatePulse();

    public override void _Process(double delta)
    {
        // Redraw only while on screen; processing runs only while a pulsing slot is focused.
        if (IsVisibleInTree())
            QueueRedraw();
    }

    /// <summary>
    /// Processing runs only in play, only with pulsing on and only while focused; every path that
    /// changes _state or _pulse must call this, or a slot that left focus keeps redrawing each
    /// frame.
    /// </summary>
    private void UpdatePulse() => SetProcess(!Engine.IsEditorHint() && _pulse && _state == UiSlotState.Focused);

    private void DrawPicture(in UiDraw d, Rect2 inner, float ir, Texture2D pic, Color tint)
    {
        // An oval slot crops its picture's vertical band to the inscribed square so the
        // glyph keeps its designed size along the major axis — CSS border-radius:50% over
        // a square portrait. Rounded slots keep whole-square fitting.
        if (_shape == UiSlotShape.Oval || inner.Size.X > inner.Size.Y + 0.5f)
        {
            // Wide slot: confine the portrait to the centered square — CSS object-fit:contain
            // over a 1:1 image. Fitting the whole image instead would scale it by the height
            // and overflow the mask, which crops around centre = the designed glyph size.
            var side = inner.Size.Y;
            // The square is centred across the width and spans the full height, so for a 80×50 box
            // it starts 15 px in and is 50×50.
            var square = new Rect2(inner.Position.X + (inner.Size.X - side) / 2f, inner.Position.Y, side, side);
            var fit = square.Intersection(inner);
            // The corner radius is capped at half the square so an oval box still masks to a
            // circle.
            var rr = MathF.Min(ir, side / 2f);
            // The texture is requested at the square's size, not the wide box's, so mip selection
            // matches what is shown.
            d.RoundedTexture(fit, UiArt.AtSize(pic, (int)MathF.Round(side)), tint, rr, rr, rr, rr, _pictureRegion);
            return;
        }
        // Downscale by mipmaps (CSS-image quality) — the raw texture's bilinear
        // kernel shimmers on large picture ↔ vector switches.
        d.RoundedTexture(inner, UiArt.AtSize(pic, (int)MathF.Round(MathF.Max(inner.Size.X, inner.Size.Y))), tint, ir, ir, ir, ir, _pictureRegion);
    }

    public override void _Draw()
    {
        var d = UiDraw.Begin(this);
        var focused = _state == UiSlotState.Focused;
        // Focus grows the slot into unused space (CSS .focused:focus), e.g. the quickbar's
        // character slot; "outward" rounds just as far beyond the fit rect as inward, so the
        // visible circle at rest matches the grow-inward ring's inner edge exactly.
        var rect = new Rect2(Vector2.Zero, Size);
        // At most one branch applies: inward growth shrinks the rest rect and focus restores full
        // size, outward growth keeps rest at full size and enlarges when focused. A ringless slot
        // never changes size. For a 64×48 slot with ShrinkAtRest 0.07 the rest rect grows by
        // −48×0.07 = −3.36 on every side.
        if (_grow && !_ringless && !_growOutward && !focused)
            rect = rect.Grow(-Mathf.Min(Size.X, Size.Y) * _shrink);
        else if (_grow && !_ringless && _growOutward && focused)
            rect = rect.Grow(Mathf.Min(Size.X, Size.Y) * _shrink);
        var fit = d.Rect(rect);
        var state = _state switch
        {
            UiSlotState.Focused => UiVisualState.Focused,
            UiSlotState.Selected => UiVisualState.Selected,
            UiSlotState.Disabled => UiVisualState.Disabled,
            _ => UiVisualState.Rest,
        };
        // Selected counts with Focused here, so the hover highlight and the ring-coloured arrows
        // treat both alike.
        var focusedState = (state & (UiVisualState.Focused | UiVisualState.Selected)) != 0;
        var stroke = d.Stroke(UiStyle.StateStroke(state, 3f));
        // Focus wins over hover, and hover over the state's own border colour; a hovered selected
        // slot keeps its state colour.
        var border = focused ? UiStyle.Color(_focus)
            : _hovered && !focusedState ? UiStyle.Color(UiColorRole.BrightAccent)
            : UiStyle.BorderColor(state, _rest, _disabledRole);
        // Only the alpha pulses, and only for the focused state, so a selected ring never
        // flickers.
        if (focused && _pulse)
            border.A *= UiTable.Pulse;
        // Oval slots are circles that scale with the grown size, like the CSS ring at 50%.
        var radius = _shape == UiSlotShape.Oval ? Mathf.Min(fit.Size.X, fit.Size.Y) / 2f
            : MathF.Min(d.Px(focused && _focusRadius >= 0 ? _focusRadius : _radius), Mathf.Min(fit.Size.X, fit.Size.Y) / 2f);
        // Only rounded slots stretch; the 0.001 tolerance keeps an edited value near 1 on the
        // plain box path.
        var aspect = _shape == UiSlotShape.Rounded && MathF.Abs(_aspect - 1f) > 0.001f;
        // Vertical radius for a stretched rounded slot (RadiusAspect other than 1).
        var ry = radius / _aspect;
        if (_fill != UiColorRole.None && !_ringless)
        {
            var fill = UiStyle.Color(_fill);
            // The fill is forced opaque so whatever lies behind the slot never shows through the
            // disc.
            fill.A = 1f;
            if (aspect) d.EllipseBox(fit, fill, default, 0, radius, ry);
            else d.Box(fit, fill, default, 0, radius);
        }
        // An empty slot draws no picture even when one is assigned, but still draws its fill, ring
        // and arrows.
        if (_picture != null && _state != UiSlotState.Empty)
        {
            // The picture sits inside the ring: half the stroke plus the picture inset.
            var inset = (stroke * 0.5f) + (MathF.Min(fit.Size.X, fit.Size.Y) * _pictureInset);
            var picRect = fit.Grow(-inset);
            // A stretched slot uses a small fixed corner, since radius − inset would follow the
            // circular radius rather than the ellipse.
            var picRadius = aspect ? d.Px(3) : MathF.Max(0f, radius - inset);
            // Disabled and dimmed-focused pictures fade to 0.45, dimmed ones at rest to DimmedRestAlpha.
            var tint = (_dimmed ? focused ? 0.45f : DimmedRestAlpha
                : _state == UiSlotState.Disabled ? 0.45f : 1f) * _pictureAlpha;
            // With no role, white leaves the texture colours unchanged while still carrying the
            // alpha.
            var pictureRoleColor = (_pictureRole == UiColorRole.None
                ? Colors.White
                : UiStyle.Color(_pictureRole)) with { A = tint };
            // Underpaint first, then the picture, then the highlight overpaint.
            if (_pictureDim != null)
            {
                DrawPicture(d, picRect, picRadius, _pictureDim, UiStyle.Color(UiColorRole.FadedBorder) with { A = tint });
            }
            DrawPicture(d, picRect, picRadius, _picture, pictureRoleColor);
            if (_pictureLight != null)
                DrawPicture(d, picRect, picRadius, _pictureLight, Colors.White with { A = tint });
        }
        // The ring is drawn after the picture so its stroke covers the picture's edge.
        if (!_ringless && aspect)
            d.EllipseBox(fit, default, border, stroke, radius, ry);
        else if (!_ringless)
            d.Box(fit, default, border, stroke, radius);
        if (_up || _down)
        {
            var len = d.Px(_arrowSize);
            var wid = len * _arrowWidth;
            // The layout box is inset by half the ring (UiControl.RingInset), so the
            // arrows sit on the old lip line flush with the ring's outer edge — and
            // stay centered on the actual disc at any text scale.
            var inset = -(_ringless ? d.Stroke(3) : stroke) / 2f;
            // The centre is rounded to whole pixels so the arrow tip does not blur across two
            // columns.
            var cx = MathF.Round(fit.Position.X + (fit.Size.X / 2f));
            // Resting arrows take the rest colour; when focused or selected they take the border colour to match the ring.
            var arrow = focusedState ? border : UiStyle.Color(_rest);
            var fillUnits = d.Px(_arrowCorner);
            if (_smoothArrows)
            {
                if (_up)
                    d.SmoothArrow(new Vector2(cx, fit.Position.Y - inset - len), true, wid, len, arrow, _arrowHead, fillUnits);
                if (_down)
                    d.SmoothArrow(new Vector2(cx, fit.End.Y + inset + len), false, wid, len, arrow, _arrowHead, fillUnits);
            }
            else
            {
                if (_up) d.Arrow(new Vector2(cx, fit.Position.Y - inset - len), true, wid, len, arrow, _arrowHead, fillUnits);
                if (_down) d.Arrow(new Vector2(cx, fit.End.Y + inset + len), false, wid, len, arrow, _arrowHead, fillUnits);
            }
        }
    }
}
