using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// A Gui definition node drawn with the classic engine's own art. The definition carries the
/// position, size and states; the widget does the lighting-on-hover and the clicking.
/// </summary>
public partial class GuiControlNode : GuiBlendedControl
{
    /// <summary>
    /// The classic engine sizes text at 1.25 points per pixel, then converts pixels to points
    /// for the real point size — so zoom alone never wraps a line.
    /// </summary>
    public const float NativeTextScale = 1.25f;

    public const int GuiSoundClicked = 0;
    public const int GuiSoundEntered = 1;
    public const int GuiSoundError = 2;
    public const int GuiSoundCheck = 3;
    public const int GuiSoundMenuShown = 4;
    public const int GuiSoundMenuHidden = 5;
    public const int GuiSoundPrompt = 15;

    public static readonly Color OptionsHighlight = new Color(0.98f, 1f, 0f, 1f);
    public static readonly Color OptionsDisabled = new Color(0f, 0.33f, 0.49f, 1f);
    public static readonly Color OptionsBoxBlue = new Color(0f, 0.55f, 0.87f, 1f);
    public static readonly Color OptionsHighlightText = new Color(0.534f, 0.545f, 0.04f, 1f);
    private static readonly Color StepBlue = new Color(0f, 0.64f, 0.95f, 1f);
    private static readonly Color StepHighlight = new Color(0.97f, 1f, 0f, 1f);
    public static readonly Color GuiBlue = new Color(0f, 0.659f, 0.98f, 1f);
    public static readonly Color HoverYellow = new Color(0.97f, 0.99f, 0f, 1f);

    /// <summary>The uniform layout scale: controls, gaps and font size.</summary>
    public float Scale { get; set; } = 1f;

    private string _textOverride;
    private bool _hovered;
    private bool _checked;
    private Texture2D _icon;
    private float _iconAlpha = 1f;
    private float _value;
    private bool _disabled;
    private bool _lightsOnHover;
    private bool _padHinted;
    private readonly List<(Texture2D Texture, Rect2 DesignRect)> _overlays = [];
    private bool _drawingOwnBorder;
    private GuiControlNode _parentControl;
    private readonly List<GuiControlNode> _childControls = [];
    private ulong _unlitFrame = ulong.MaxValue;
    private bool _forceHilight;
    private bool _pulse;
    private bool _pulseFill;
    private bool _pulseFrame;
    private float _frameOpacity = 1f;
    private bool _doubleClickPress;
    private int _sliderValue;
    private bool _dragging;

    protected GuiResources Resources { get; private set; }
    protected override GuiResources BlendResources => Resources;
    public GuiControl Definition { get; private set; }

    public event System.Action<GuiControlNode> Clicked;

    /// <summary>A click that landed while this control was switched off.</summary>
    public event System.Action<GuiControlNode> DisabledClicked;

    /// <summary>Reports a click on a switched-off control.</summary>
    public void ClickDisabled() => DisabledClicked?.Invoke(this);

    /// <summary>The text shown; overrides the definition's.</summary>
    public string Text
    {
        get => _textOverride ?? (Definition.Text is { } style ? Resources.Text(style) : null);
        set
        {
            if (_textOverride == value)
                return;
            _textOverride = value;
            QueueRedraw();
        }
    }

    /// <summary>A bitmap drawn at the left of the control.</summary>
    public Texture2D Icon
    {
        get => _icon;
        set
        {
            if (ReferenceEquals(_icon, value))
                return;
            _icon = value;
            QueueRedraw();
        }
    }

    /// <summary>How opaque the icon is, 0–1, so callers can show a refresh timer.</summary>
    public float IconAlpha
    {
        get => _iconAlpha;
        set
        {
            if (_iconAlpha == value)
                return;
            _iconAlpha = value;
            QueueRedraw();
        }
    }

    /// <summary>Removes the textures drawn over the control each frame before its text, in
    /// unscaled design coordinates.</summary>
    public void ClearOverlays()
    {
        if (_overlays.Count == 0)
            return;
        _overlays.Clear();
        QueueRedraw();
    }

    /// <summary>Adds one texture, stretched over <paramref name="designRect"/> (unscaled design
    /// coordinates) and clipped to this control's own rectangle.</summary>
    public void AddOverlay(Texture2D texture, Rect2 designRect)
    {
        _overlays.Add((texture, designRect));
        QueueRedraw();
    }

    /// <summary>Draws the overlays added with <see cref="AddOverlay"/>.</summary>
    private void DrawOverlays()
    {
        var owner = new Rect2(Vector2.Zero, Size);
        foreach ((Texture2D texture, Rect2 designRect) in _overlays)
        {
            // Whatever lies outside this control's own rectangle is clipped away.
            var target = new Rect2(designRect.Position * Scale, designRect.Size * Scale);
            // A rect entirely outside the control has no area after intersection and is skipped.
            var drawn = target.Intersection(owner);
            if (drawn.Size.X <= 0 || drawn.Size.Y <= 0)
                continue;

            Vector2 texelSize = texture.GetSize();
            // The source region is cut by the same fraction as the clipped draw: clipping 25% off
            // a 64-texel overlay's left starts the source at texel 16.
            Vector2 region = (drawn.Position - target.Position) / target.Size * texelSize;
            Vector2 extent = drawn.Size / target.Size * texelSize;
            DrawTextureRectRegion(texture, drawn, new Rect2(region, extent), null, false, true);
        }
    }

    /// <summary>For toggles — the checkbox boxes.</summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value)
                return;
            _checked = value;
            QueueRedraw();
        }
    }

    /// <summary>For gauges and sliders, 0–1 — the bar's fill, or the slider's thumb.</summary>
    public float Value
    {
        get => _value;
        set
        {
            float clamped = Mathf.Clamp(value, 0f, 1f);
            if (clamped == _value)
                return;
            _value = clamped;
            QueueRedraw();
        }
    }

    /// <summary>Whether the control takes the pointer at all.</summary>
    public bool Clickable
    {
        get => MouseFilter != MouseFilterEnum.Ignore;
        set => MouseFilter = value ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// A control the game has switched off; a click on it only raises
    /// <see cref="DisabledClicked"/>.
    /// </summary>
    public bool Disabled
    {
        get => _disabled;
        set
        {
            if (_disabled == value)
                return;
            _disabled = value;
            RedrawChain();
        }
    }

    public bool LooksDisabled { get; set; }

    /// <summary>Whether the pointer lights this control.</summary>
    public bool LightsOnHover
    {
        get => _lightsOnHover;
        set
        {
            _lightsOnHover = value;
            RedrawChain();
        }
    }

    /// <summary>Pixels shaved off the hit area inside the control's own rectangle.</summary>
    public float HitInset { get; set; }

    public override bool _HasPoint(Vector2 point)
    {
        // A pad-hinted control is neither drawn nor hit.
        if (_padHinted)
            return false;

        // The base implementation would answer from the Control's rectangle; the hit area
        // is the drawn one, which the inset has shortened.
        var rect = new Rect2(Vector2.Zero, Size);
        // A negative grow shrinks every side by the inset times Scale: a 4-pixel inset at scale 2
        // shaves 8 from each side.
        rect = rect.Grow(-HitInset * Scale);
        return rect.HasPoint(point);
    }

    /// <summary>
    /// Hides the control from drawing and hit-testing; a control the pointer lit goes dark.
    /// </summary>
    public bool PadHinted
    {
        get => _padHinted;
        set
        {
            if (_padHinted == value)
                return;
            _padHinted = value;
            // Going dark here raises the same dimming as the pointer leaving, so a hidden control
            // does not stay lit.
            if (value && _hovered)
                PointerLeft();
            QueueRedraw();
        }
    }

    /// <summary>The per-control text, for screens that reuse one control for many rows.</summary>
    public string TextOverride => _textOverride;

    /// <summary>Whether the pointer can light this control.</summary>
    public bool Selectable => Clickable && !_disabled && _lightsOnHover;

    /// <summary>Whether the pointer's focus may land on this control.</summary>
    public bool Focusable { get; set; } = true;

    /// <summary>Raised on the control the pointer's focus lands on when the pointer enters.</summary>
    public event System.Action<GuiControlNode> Pointed;

    /// <summary>
    /// A row of a list: its rollover sound follows its own light only, not its chain's.
    /// </summary>
    internal bool IsListRow { get; set; } = false;

    /// <summary>Lays the definition out mirrored horizontally.</summary>
    public bool MirrorX
    {
        get => _mirrorX;
        set
        {
            _mirrorX = value;
            OnArranged();
        }
    }
    private bool _mirrorX;

    /// <summary>Draw the frames and lines without their fill.</summary>
    public bool HideFill { get; set; }

    /// <summary>Which rows of a row-strip fill texture to draw.</summary>
    public (int Top, int Height)? FillRows
    {
        get => _fillRows;
        set
        {
            if (_fillRows == value)
                return;
            _fillRows = value;
            QueueRedraw();
        }
    }
    private (int Top, int Height)? _fillRows;

    /// <summary>Replaces the definition's unlit fill with another texture. Null means none.</summary>
    public string FillOverride
    {
        get => _fillOverride;
        set
        {
            _fillOverride = value;
            QueueRedraw();
        }
    }
    private string _fillOverride;

    /// <summary>The matching swap for the lit side; null means none.</summary>
    public string HilightFillOverride
    {
        get => _hilightFillOverride;
        set
        {
            _hilightFillOverride = value;
            QueueRedraw();
        }
    }
    private string _hilightFillOverride;

    /// <summary>A texture drawn as the unlit border's fill in place of the definition's.</summary>
    public Texture2D FillTexture
    {
        get => _fillTexture;
        set
        {
            if (ReferenceEquals(_fillTexture, value))
                return;
            _fillTexture = value;
            QueueRedraw();
        }
    }
    private Texture2D _fillTexture;

    /// <summary>The tint of the control's own frames, lit and unlit.</summary>
    public Color? FrameTint
    {
        get => _frameTint;
        set
        {
            if (_frameTint == value)
                return;
            _frameTint = value;
            QueueRedraw();
        }
    }
    private Color? _frameTint;

    /// <summary>The tint of the unlit border, in place of <see cref="FrameTint"/>.</summary>
    public Color? BorderTint
    {
        get => _borderTint;
        set
        {
            if (_borderTint == value)
                return;
            _borderTint = value;
            QueueRedraw();
        }
    }
    private Color? _borderTint;

    /// <summary>
    /// Which fill texture a progress bar draws instead of its own definition's fill.
    /// </summary>
    public string ProgressFill
    {
        get => _progressFill;
        set
        {
            if (_progressFill == value)
                return;
            _progressFill = value;
            QueueRedraw();
        }
    }
    private string _progressFill;

    /// <summary>The colour of a progress bar's fill. Null keeps the fill's own colour.</summary>
    public Color? ProgressColor
    {
        get => _progressColor;
        set
        {
            if (_progressColor == value)
                return;
            _progressColor = value;
            QueueRedraw();
        }
    }
    private Color? _progressColor;

    /// <summary>
    /// Draws a vertical bar's fill picture cropped to the filled part instead of stretched.
    /// </summary>
    public bool ProgressCropped { get; set; }

    /// <summary>A fixed tooltip. Null falls back to the parent control's.</summary>
    public string Tooltip { get; set; }

    /// <summary>A per-tick provider of the tooltip, ahead of <see cref="Tooltip"/>.</summary>
    public Func<string> TooltipProvider { get; set; }

    /// <summary>That the shown tooltip follows every change the provider reports.</summary>
    public bool TooltipLive { get; set; }

    public virtual string GetTooltipText()
    {
        if (TooltipProvider != null)
            return TooltipProvider();
        if (!string.IsNullOrEmpty(Tooltip))
            return Tooltip;
        // Otherwise the owning control's tooltip.
        return _parentControl?.GetTooltipText();
    }

    /// <summary>A per-control font, in place of the definition's.</summary>
    public GuiFontSheet FontOverride { get; set; }

    private GuiFontSheet FontFor(GuiText style) => FontOverride ?? Resources.Font(style.Font);

    /// <summary>The font this control's text is drawn in.</summary>
    public GuiFont TextFont => Definition.Text is { } style ? FontFor(style)?.Font : null;

    /// <summary>Overrides the definition's ink colour.</summary>
    public Color? TextColor
    {
        get => _textColor;
        set
        {
            if (_textColor == value)
                return;
            _textColor = value;
            QueueRedraw();
        }
    }
    private Color? _textColor;

    /// <summary>
    /// Overrides the text's line justification for one widget of a shared definition.
    /// </summary>
    public int? TextAlignment { get; set; }

    /// <summary>Centre the ink's measured cap height rather than the font's oversized one.</summary>
    public bool CentreInk { get; set; }

    /// <summary>
    /// Multiplies the definition's text size (default 1) — the stock-count tags read a notch smaller.
    /// </summary>
    public float TextSize
    {
        get => _textSize;
        set
        {
            if (_textSize == value)
                return;
            _textSize = value;
            QueueRedraw();
        }
    }
    private float _textSize = 1f;

    /// <summary>
    /// The rectangle (design units) the text is fitted into, overriding the definition's own.
    /// </summary>
    public Rect2? TextArea { get; set; }

    /// <summary>The points-per-pixel factor text is sized against.</summary>
    public float TextScaleBase { get; set; } = NativeTextScale;

    /// <summary>The layout scale applied to glyphs.</summary>
    public float TextScale => Scale / TextScaleBase;

    internal void Initialize(GuiControl definition, GuiResources resources)
    {
        Definition = definition;
        Resources = resources;
        Name = definition.Tag.Length > 0 ? definition.Tag : definition.Type.ToString();
        if (definition.MaxValue > 0)
            _value = (float)definition.CurrentValue / definition.MaxValue;
        _checked = definition.IsSelected;

        if (definition.Type == GuiControlType.Slider)
            _sliderValue = Math.Clamp(definition.CurrentValue, 0, Math.Max(0, definition.MaxValue));

        Clickable = definition.Type is GuiControlType.ProtoItem or GuiControlType.Button
            or GuiControlType.CheckBox or GuiControlType.Slider;
        _lightsOnHover = definition.Type is GuiControlType.Button or GuiControlType.CheckBox
            or GuiControlType.Slider;

        MouseEntered += () => Enter(sound: true);
        MouseExited += () =>
        {
            // Every lit control in the chain goes dark this frame.
            for (GuiControlNode node = this; node != null; node = node._parentControl)
                if (node.Highlighted)
                    node._unlitFrame = Engine.GetProcessFrames();
            _hovered = false;
            if (PointerControl == this)
                PointerControl = null;
            RedrawChain();
        };
        TreeExiting += () =>
        {
            if (PointerControl == this)
                PointerControl = null;
        };
    }

    private void Enter(bool sound)
    {
        // The control is entered — and tooltip derivation keys on it — even where the
        // pointer lights nothing.
        PointerControl = this;
        // PointerControl is still set before this early return, so tooltips work on controls that
        // never light.
        if (IgnoresHover)
        {
            _hovered = true;
            return;
        }

        // The rollover tone sounds only where a control not already lit, and not dimmed
        // this same frame, lights up.
        ulong frame = Engine.GetProcessFrames();
        // A list row compares only its own light; other controls sound if any selectable control
        // in their chain is about to light from dark.
        bool selects = IsListRow
            ? !Highlighted && _unlitFrame != frame
            : GuiHover.LitChain<GuiControlNode>(this, n => n._parentControl, n => n.Selectable)
                .Any(node => !node.Highlighted && node._unlitFrame != frame);
        if (selects && sound)
            SoundRequested?.Invoke(GuiSoundEntered);
        _hovered = true;
        RedrawChain();

        GuiControlNode target = GuiHover.FocusTarget<GuiControlNode>(this, n => n._parentControl,
            n => n.Selectable, n => n.Focusable);
        if (target != null)
            target.Pointed?.Invoke(target);
    }

    /// <summary>The control under the pointer, for the tooltip pipeline to read.</summary>
    public static GuiControlNode PointerControl { get; private set; }

    /// <summary>
    /// The pointer reaches a control without a mouse event. <paramref name="silent"/> keeps
    /// the rollover tone quiet.
    /// </summary>
    public void PointerArrived(bool silent = false) => Enter(!silent);

    /// <summary>The pointer leaves a control — lights dimmed, descriptions blanked.</summary>
    public void PointerLeft()
    {
        _hovered = false;
        if (PointerControl == this)
            PointerControl = null;
        RedrawChain();
    }

    public bool Hovered => _hovered;

    /// <summary>Moves the pointer to the control's centre through the input pipeline.</summary>
    public void PointAt()
    {
        Vector2 centre = GetGlobalTransformWithCanvas() * (Size / 2f);
        var motion = new InputEventMouseMotion { Position = centre, GlobalPosition = centre };
        Input.ParseInputEvent(motion);
    }

    /// <summary>Points at the control and presses and releases the primary button on it.</summary>
    public void ClickAt()
    {
        PointAt();
        Vector2 centre = GetGlobalTransformWithCanvas() * (Size / 2f);
        // The release carries an empty mask, so drag handling sees the button up.
        foreach (bool pressed in new[] { true, false })
        {
            var button = new InputEventMouseButton
            {
                ButtonIndex = MouseButtons.Primary,
                Pressed = pressed,
                Position = centre,
                GlobalPosition = centre,
                ButtonMask = pressed ? PrimaryMask : default,
            };
            Input.ParseInputEvent(button);
        }
    }

    public void SimulateHover(bool hovered)
    {
        _hovered = hovered;
        RedrawChain();
    }

    /// <summary>The control this one lights and answers for.</summary>
    public GuiControlNode ParentControl
    {
        get => _parentControl;
        set
        {
            // Setting a control as its own parent is ignored, which stops the simplest loop in the
            // chain walks.
            if (ReferenceEquals(_parentControl, value) || ReferenceEquals(value, this))
                return;
            _parentControl?._childControls.Remove(this);
            _parentControl = value;
            value?._childControls.Add(this);
            RedrawChain();
        }
    }

    public bool HoverLit => GuiHover.IsLit<GuiControlNode>(this, n => n._childControls,
        n => n._hovered, n => n.Selectable);

    public bool Lit => Highlighted;

    /// <summary>
    /// ForceHilight lights the control even when IgnoresHover is set; hover alone never lights it
    /// then.
    /// </summary>
    private bool Highlighted => _forceHilight || !IgnoresHover && HoverLit;

    private void RedrawChain()
    {
        var seen = new HashSet<GuiControlNode>();
        // The seen set stops the walk if parent links ever form a cycle longer than one.
        for (GuiControlNode node = this; node != null && seen.Add(node); node = node._parentControl)
            node.QueueRedraw();
    }

    public bool ForceHilight
    {
        get => _forceHilight;
        set
        {
            if (_forceHilight == value)
                return;
            _forceHilight = value;
            QueueRedraw();
        }
    }

    /// <summary>Pulses the text's brightness.</summary>
    public bool Pulse
    {
        get => _pulse;
        set
        {
            _pulse = value;
            SetProcess(Pulsing);
            QueueRedraw();
        }
    }

    /// <summary>Pulses the fill's opacity.</summary>
    public bool PulseFill
    {
        get => _pulseFill;
        set
        {
            if (_pulseFill == value)
                return;
            _pulseFill = value;
            SetProcess(Pulsing);
            QueueRedraw();
        }
    }

    /// <summary>Pulses the frame's opacity.</summary>
    public bool PulseFrame
    {
        get => _pulseFrame;
        set
        {
            if (_pulseFrame == value)
                return;
            _pulseFrame = value;
            SetProcess(Pulsing);
            QueueRedraw();
        }
    }

    public float FrameOpacity
    {
        get => _frameOpacity;
        set
        {
            if (_frameOpacity == value)
                return;
            _frameOpacity = value;
            QueueRedraw();
        }
    }

    protected virtual bool Pulsing => _pulse || _pulseFill || _pulseFrame;

    protected void PulseChanged() => SetProcess(Pulsing);

    public override void _Ready()
    {
        SetProcess(Pulsing);
    }

    public override void _Process(double delta)
    {
        using var scope = Profiler.Scope("GuiControlNode");
        if (Pulsing && IsVisibleInTree())
            QueueRedraw();
    }

    /// <summary>A sound row the interface asks to be played.</summary>
    public static event System.Action<int> SoundRequested;

    public static void PlaySound(int row) => SoundRequested?.Invoke(row);

    internal virtual void OnArranged()
    {
        PivotOffset = Size / 2f;
        // Mirroring flips about the centre pivot, so the control stays in its own rectangle.
        base.Scale = new Vector2(MirrorX ? -1 : 1, 1f);
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Sliders take their own input path and never enter the drag-and-drop or click handling; a
        // disabled slider swallows nothing and does nothing.
        if (Definition.Type == GuiControlType.Slider)
        {
            if (!_disabled)
                SliderInput(@event);
            return;
        }

        if (DragInput(@event))
            return;

        if (@event is InputEventMouseButton { Pressed: true } secondary
            && secondary.ButtonIndex == MouseButtons.Secondary && SecondaryPressed != null)
        {
            if (!_disabled)
                SecondaryPressed.Invoke(this);
            AcceptEvent();
            return;
        }

        if (@event is InputEventMouseButton { Pressed: true } press && press.ButtonIndex == MouseButtons.Primary)
            _doubleClickPress = press.DoubleClick;

        if (@event is InputEventMouseButton { Pressed: false } release
            && release.ButtonIndex == MouseButtons.Primary && _hovered && Clickable)
        {
            // DoubleClicked is set on both this control and the click target, then cleared after
            // Click, so it reads true only during the Clicked handlers.
            DoubleClicked = _doubleClickPress;
            GuiControlNode target = GuiHover.ClickTarget<GuiControlNode>(this, n => n._parentControl,
                n => n.Selectable, n => !n._disabled);
            if (target != null)
            {
                target.DoubleClicked = _doubleClickPress;
                target.Click();
                target.DoubleClicked = false;
            }
            else if (_disabled)
            {
                DisabledClicked?.Invoke(this);
            }
            DoubleClicked = false;
            AcceptEvent();
            return;
        }

        if (@event is InputEventMouseButton { Pressed: true } wheel && Wheel != null
            && (wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown))
        {
            // Wheel up maps to -1 and wheel down to +1, matching the order of rows on screen.
            Wheel.Invoke(this, wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1);
            AcceptEvent();
        }
    }

    /// <summary>The wheel turned over the control: -1 up, 1 down.</summary>
    public event System.Action<GuiControlNode, int> Wheel;

    public event System.Action<GuiControlNode> SecondaryPressed;

    /// <summary>The definition's own ink colour.</summary>
    public Color LayoutTextColor => Definition.Text is { } style ? ToColor(style.Color) : GuiBlue;

    public bool IgnoresHover { get; set; }

    public bool ClickSilent { get; set; }

    /// <summary>Whether the click being handled is a double click.</summary>
    public bool DoubleClicked { get; private set; }

    public void DoubleClick()
    {
        DoubleClicked = true;
        Click();
        DoubleClicked = false;
    }

    public void Click()
    {
        if (Definition.Type == GuiControlType.CheckBox)
            Checked = !Checked;
        if (!ClickSilent)
            SoundRequested?.Invoke(Definition.Type == GuiControlType.CheckBox ? GuiSoundCheck : GuiSoundClicked);
        Clicked?.Invoke(this);
    }

    /// <summary>The slider's top step.</summary>
    public int SliderMax => Math.Max(0, Definition.MaxValue);

    public int SliderValue
    {
        get => _sliderValue;
        set
        {
            _sliderValue = Math.Clamp(value, 0, SliderMax);
            // A slider with top step 0 keeps Value at 0 instead of dividing by zero.
            Value = SliderMax > 0 ? (float)_sliderValue / SliderMax : 0f;
        }
    }

    public event System.Action<GuiControlNode, int> SliderChanged;
    public event System.Action<GuiControlNode, int> SliderReleased;

    /// <summary>Moves the slider by <paramref name="delta"/> steps; false where it did not move.</summary>
    public bool StepSlider(int delta)
    {
        int stepped = SliderRules.Step(_sliderValue, delta, SliderMax);
        if (stepped == _sliderValue)
            return false;
        SliderValue = stepped;
        SoundRequested?.Invoke(GuiSoundEntered);
        SliderChanged?.Invoke(this, stepped);
        return true;
    }

    public void MoveSlider(int value)
    {
        SliderValue = value;
        SliderChanged?.Invoke(this, _sliderValue);
        SliderReleased?.Invoke(this, _sliderValue);
    }

    private Rect2 ThumbRect()
    {
        if (Definition.Thumb is not { } thumb || Resources.Texture(thumb.Image) is not { } art)
            return SliderVertical
                ? new Rect2(0f, (1f - _value) * Size.Y, Size.X, 0f)
                : new Rect2(_value * Size.X, 0f, 0f, Size.Y);
        Vector2 size = art.GetSize() * Scale;
        if (SliderVertical)
            return new Rect2(new Vector2(Size.X - size.X, (1f - _value) * (Size.Y - size.Y)), size);
        // The thumb travels over the width minus its own, so at Value 1 its right edge meets the
        // control's: width 200, thumb 20 puts it at x 180.
        return new Rect2(new Vector2(_value * (Size.X - size.X), (Size.Y - size.Y) / 2f), size);
    }

    /// <summary>A slider taller than it is wide runs vertically, its top step at the top.</summary>
    private bool SliderVertical => Size.Y > Size.X;

    /// <summary>The distance along the slider, in the direction its value grows.</summary>
    private float SliderPosition(Vector2 at) => SliderVertical ? Size.Y - at.Y : at.X;

    /// <summary>A press beside the thumb steps towards it; a press on the thumb drags it.</summary>
    private void SliderInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { Pressed: true } press:
                if (press.ButtonIndex != MouseButtons.Primary)
                    return;
                Rect2 thumb = ThumbRect();
                // The press is compared against the thumb's span along the slider: below its value
                // steps down one, beyond it steps up one, on it starts a drag.
                float along = SliderPosition(press.Position);
                float low = SliderVertical ? Size.Y - thumb.End.Y : thumb.Position.X;
                float high = SliderVertical ? Size.Y - thumb.Position.Y : thumb.End.X;
                if (along < low)
                    StepSlider(-1);
                else if (along > high)
                    StepSlider(1);
                else
                    _dragging = true;
                AcceptEvent();
                return;

            case InputEventMouseMotion motion when _dragging:
                DragTo(SliderPosition(motion.Position));
                AcceptEvent();
                return;

            // Any primary release ends the slider input, whether or not a drag began, so a step
            // press still has its release accepted.
            case InputEventMouseButton release when release.ButtonIndex == MouseButtons.Primary:
                if (_dragging)
                {
                    DragTo(SliderPosition(release.Position));
                    _dragging = false;
                    // SliderReleased is raised only for a drag; StepSlider raises SliderChanged
                    // alone.
                    SliderReleased?.Invoke(this, _sliderValue);
                }
                AcceptEvent();
                return;
        }
    }

    private void DragTo(float along)
    {
        int dragged = SliderRules.DragValue(along, 0f, SliderVertical ? Size.Y : Size.X, SliderMax);
        if (dragged == _sliderValue)
            return;
        SliderValue = dragged;
        SliderChanged?.Invoke(this, dragged);
    }

    // ----- the options screen's own checkbox, stepper and label -----

    private const float OptionsBoxSide = 25f;
    private const float OptionsTextIndent = 30f;
    private const string StepLeftTexture = "lbl_leftplus";
    private const string StepRightTexture = "lbl_rightminus";
    private const float StepWidth = 24f;
    private const float StepHeight = 25f;

    private bool _optionsCheckBox;
    private bool _optionsStepper;
    private bool _optionsTextOnly;

    public bool OptionsCheckBox
    {
        get => _optionsCheckBox;
        set
        {
            _optionsCheckBox = value;
            QueueRedraw();
        }
    }

    public bool OptionsStepper
    {
        get => _optionsStepper;
        set
        {
            if (_optionsStepper == value)
                return;
            _optionsStepper = value;
            QueueRedraw();
        }
    }

    public bool OptionsTextOnly
    {
        get => _optionsTextOnly;
        set
        {
            if (_optionsTextOnly == value)
                return;
            _optionsTextOnly = value;
            QueueRedraw();
        }
    }

    private void DrawOptionsStepper(Color textColor)
    {
        Color tint = _disabled ? OptionsDisabled : Highlighted ? StepHighlight : StepBlue;
        float width = StepWidth * Scale;
        float height = StepHeight * Scale;
        float top = (Size.Y - height) / 2f;
        if (Resources.Texture(StepLeftTexture) is { } left)
            DrawTextureRect(left, Snap(new Rect2(0f, top, width, height)), false, tint);
        if (Resources.Texture(StepRightTexture) is { } right)
            DrawTextureRect(right, Snap(new Rect2(Size.X - width, top, width, height)), false, tint);

        GuiText style = Definition.Text;
        string text = Text;
        if (!string.IsNullOrEmpty(text) && style != null)
        {
            float indent = OptionsTextIndent * Scale;
            DrawText(text, style, new Rect2(indent, 0f, Size.X - 2f * indent, Size.Y), textColor);
        }
    }

    private void DrawOptionsCheckBox()
    {
        Color boxColor = _disabled ? OptionsDisabled : Highlighted ? OptionsHighlight : OptionsBoxBlue;
        Color textColor = _disabled ? OptionsDisabled : Highlighted ? OptionsHighlightText : GuiBlue;
        if (_optionsStepper)
        {
            DrawOptionsStepper(textColor);
            return;
        }

        if (_optionsTextOnly)
        {
            if (Text is { Length: > 0 } label && Definition.Text is { } labelStyle)
            {
                float labelIndent = OptionsTextIndent * Scale;
                DrawText(label, labelStyle, new Rect2(labelIndent, 0f, Size.X - labelIndent, Size.Y),
                    TextColor ?? textColor);
            }
            return;
        }

        GuiBorder box = _checked ? Definition.Selected ?? Definition.Border : Definition.Border;
        if (box != null && Resources.Texture(box.Fill) is { } art)
        {
            float side = OptionsBoxSide * Scale;
            // The box top is computed in design units and snapped with a fixed 2-unit drop: a
            // 41-unit-tall row gives 2 + trunc((41 - 25) / 2) = 10, then scaled.
            float top = Scale > 0f
                ? 2f + MathF.Truncate((Mathf.Round(Size.Y / Scale) - OptionsBoxSide) / 2f)
                : 0f;
            DrawTextureRect(art, Snap(new Rect2(0f, top * Scale, side, side)), false, boxColor);
        }

        if (Text is { Length: > 0 } text && Definition.Text is { } style)
        {
            float indent = OptionsTextIndent * Scale;
            DrawText(text, style, new Rect2(indent, 0f, Size.X - indent, Size.Y), textColor);
        }
    }

    // ----- drawing -----

    private static readonly List<Rect2> s_fillRects = [];
    private static readonly List<(int, int)> WrapLines = [];

    private GuiBorder _shapeFrame;
    private GuiBorder _shapeHilight;

    public override void _Draw()
    {
        if (_padHinted)
            return;
        if (_optionsCheckBox && Definition.Type == GuiControlType.CheckBox)
        {
            DrawOptionsCheckBox();
            return;
        }

        var rect = new Rect2(Vector2.Zero, Size);
        GuiBorder frame = CurrentFrame();
        if (frame != null && _frameOpacity > 0f)
        {
            float frameAlpha = _pulseFrame
                ? _frameOpacity * ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000d)
                : _frameOpacity;
            // With HilightOverBorder the unlit border is drawn first and the lit frame on top;
            // both use the same pulse alpha.
            if (HilightOverBorder && !ReferenceEquals(frame, Definition.Border) && Definition.Border is { } border)
                DrawOwnFrame(border, frameAlpha);
            DrawOwnFrame(frame, frameAlpha);
        }

        if (Definition.Type == GuiControlType.ProgressBar && Definition.Progress is { } progress && _value > 0f)
        {
            float width = rect.Size.X * _value;
            float height = rect.Size.Y * _value;
            // A bar taller than wide fills from the bottom up; a wide bar fills from the left or
            // right by StartFromLeft.
            bool vertical = rect.Size.Y > rect.Size.X;
            Rect2 bar = vertical
                ? new Rect2(rect.Position + new Vector2(0f, rect.Size.Y - height), new Vector2(rect.Size.X, height))
                : Definition.StartFromLeft
                    ? new Rect2(rect.Position, new Vector2(width, rect.Size.Y))
                    : new Rect2(rect.Position + new Vector2(rect.Size.X - width, 0f), new Vector2(width, rect.Size.Y));
            GuiBorder fill = ProgressFill is { } progressFill ? progress with { Fill = progressFill } : progress;
            if (vertical && ProgressCropped && Resources.Texture(fill.Fill) is { } art)
                DrawCroppedProgress(art, rect, bar, ProgressColor ?? FrameColor(fill.Color));
            else if (ProgressColor is { } color)
                DrawFrame(fill with { Color = new System.Numerics.Vector3(color.R, color.G, color.B) }, bar);
            else
                DrawFrame(fill, bar);
        }

        if (Definition.Type == GuiControlType.Slider && Definition.Thumb is { } thumb
            && Resources.Texture(thumb.Image) is { } thumbArt)
        {
            Vector2 size = thumbArt.GetSize() * Scale;
            Vector2 at = rect.Size.Y > rect.Size.X
                ? new Vector2(rect.Size.X - size.X, (1f - _value) * (rect.Size.Y - size.Y))
                : new Vector2(_value * (rect.Size.X - size.X), (rect.Size.Y - size.Y) / 2f);
            DrawTextureRect(thumbArt, new Rect2(at, size), false);
        }

        float textLeft = 0f;
        if (_icon != null)
        {
            float side = rect.Size.Y;
            DrawTextureRect(_icon, new Rect2(0f, 0f, side, side), false, new Color(1f, 1f, 1f, _iconAlpha));
            textLeft = side + 4f * Scale;
        }

        if (_overlays.Count > 0)
            DrawOverlays();

        if (Text is { Length: > 0 } text && Definition.Text is { } style)
        {
            Rect2 area = TextArea is { } designArea
                ? new Rect2(designArea.Position * Scale, designArea.Size * Scale)
                : new Rect2(textLeft, 0f, rect.Size.X - textLeft, rect.Size.Y);
            DrawText(text, style, area);
        }
    }

    /// <summary>Draws one of the control's own frames with its fill swaps and tints.</summary>
    private void DrawOwnFrame(GuiBorder frame, float frameAlpha)
    {
        bool isBorder = ReferenceEquals(frame, Definition.Border);
        if (_fillOverride != null && isBorder)
            frame = frame with { Fill = _fillOverride };
        else if (_hilightFillOverride != null && !isBorder)
            frame = frame with { Fill = _hilightFillOverride };

        Color? tint = isBorder ? _borderTint ?? _frameTint : _frameTint;
        if (tint is { } color)
            frame = frame with { Color = new System.Numerics.Vector3(color.R, color.G, color.B) };

        // This flag tells DrawFrame to use FillTexture instead of the border's fill; it is cleared
        // straight after so other frames drawn later keep their own fill.
        _drawingOwnBorder = _fillTexture != null && isBorder;
        if (EdgeAsLine)
            DrawEdgeFrame(frame, FrameRect, frameAlpha);
        else
            DrawFrame(frame, FrameRect, frameAlpha);
        _drawingOwnBorder = false;
        if (CrispEdgeLine)
            DrawEdgeBand(frame, FrameRect);
    }

    /// <summary>Draws the unlit border under a lit frame.</summary>
    public bool HilightOverBorder { get; set; }

    protected virtual Rect2 FrameRect => new Rect2(Vector2.Zero, Size);

    protected virtual bool EdgeAsLine => false;

    public GuiBorder ShapeFrame => _shapeFrame;

    /// <summary>Replaces the definition's frames with another shape's; null restores them.</summary>
    public void SetShape(GuiBorder frame, GuiBorder hilight)
    {
        // A definition whose own hilight has textures keeps that art but takes the shape's
        // dimension, in preference to the hilight passed in.
        GuiBorder ownHilight = frame != null && Definition.Hilight is { HasTextures: true } definitionHilight
            ? definitionHilight with { Dimension = frame.Dimension }
            : null;
        GuiBorder shapeHilight = frame != null ? ownHilight ?? hilight : null;
        if (object.Equals(frame, _shapeFrame) && object.Equals(shapeHilight, _shapeHilight))
            return;
        _shapeFrame = frame;
        _shapeHilight = shapeHilight;
        QueueRedraw();
    }

    private GuiBorder CurrentFrame()
    {
        bool checkedBox = _checked && Definition.Type == GuiControlType.CheckBox;
        // A checked checkbox ignores the shape and always draws its selected frames.
        if (_shapeFrame != null && !checkedBox)
            return Highlighted && _shapeHilight != null ? _shapeHilight : _shapeFrame;

        if (checkedBox)
        {
            if (Highlighted && Definition.HilightSelected is { HasTextures: true } hilightSelected)
                return hilightSelected;
            return Definition.Selected ?? Definition.Border;
        }

        if (Highlighted && Definition.Hilight is { HasTextures: true } hilight)
            return hilight;
        return Definition.Border;
    }

    /// <summary>Rounds a rectangle to whole screen pixels.</summary>
    protected Rect2 Snap(Rect2 rect)
    {
        Vector2 origin = GetGlobalTransformWithCanvas().Origin;
        Vector2 start = (origin + rect.Position).Round() - origin;
        Vector2 end = (origin + rect.End).Round() - origin;
        return new Rect2(start, end - start);
    }

    protected float FrameWidth(GuiBorder border) =>
        border.Dimension <= 0 ? 0f : Math.Max(1f, Mathf.Round(border.Dimension * Scale));

    private void DrawCroppedProgress(Texture2D art, Rect2 rect, Rect2 bar, Color color)
    {
        Rect2 snapped = Snap(rect);
        // The fill's top is rounded to a whole pixel and the picture's lower share is shown, so
        // the art's bottom stays anchored as the bar grows.
        float top = Mathf.Round(bar.Position.Y);
        float height = snapped.End.Y - top;
        if (height <= 0f || snapped.Size.Y <= 0f)
            return;
        Vector2 texel = art.GetSize();
        float share = height / snapped.Size.Y;
        DrawTextureRectRegion(art, new Rect2(snapped.Position.X, top, snapped.Size.X, height),
            new Rect2(0f, texel.Y * (1f - share), texel.X, texel.Y * share), color, false, true);
    }

    /// <summary>Draws a border's corners, edges and fill over <paramref name="rect"/>.</summary>
    protected void DrawFrame(GuiBorder border, Rect2 rect, float alpha = 1f)
    {
        Color color = FrameColor(border.Color);
        color.A = alpha;
        rect = Snap(rect);

        Texture2D corner = Resources.Texture(border.Corner);
        float thickness = corner == null ? 0f
            : border.Dimension > 0 ? FrameWidth(border)
            : border.Edge.Length > 0 ? Mathf.Round(corner.GetWidth() * Scale)
            : 0f;
        float width = rect.Size.X;
        float height = rect.Size.Y;
        // Corners are capped at half the side so opposite corners never overlap on a small rect:
        // 10 wide with 8-pixel corners gives 5 each.
        float cornerX = Math.Min(thickness, width / 2f);
        float cornerY = Math.Min(thickness, height / 2f);

        if (corner != null && thickness > 0f)
        {
            Vector2 at = rect.Position;
            var cornerSize = new Vector2(cornerX, cornerY);
            Piece(corner, at, 0f, Vector2.One, cornerSize, color);
            Piece(corner, at + new Vector2(width, 0f), 0f, new Vector2(-1f, 1f), cornerSize, color);
            Piece(corner, at + new Vector2(0f, height), 0f, new Vector2(1f, -1f), cornerSize, color);
            Piece(corner, at + new Vector2(width, height), 0f, new Vector2(-1f, -1f), cornerSize, color);

            if (Resources.Texture(border.Edge) is { } edge)
            {
                if (width > 2f * cornerX)
                {
                    Piece(edge, at + new Vector2(cornerX, 0f), 0f, Vector2.One,
                        new Vector2(width - 2f * cornerX, cornerY), color);
                    Piece(edge, at + new Vector2(cornerX, height), 0f, new Vector2(1f, -1f),
                        new Vector2(width - 2f * cornerX, cornerY), color);
                }
                if (height > 2f * cornerY)
                {
                    // The side edges reuse the horizontal edge art turned a quarter turn, so their
                    // length is measured along the height.
                    Piece(edge, at + new Vector2(0f, height - cornerY), -MathF.PI / 2f, Vector2.One,
                        new Vector2(height - 2f * cornerY, cornerX), color);
                    Piece(edge, at + new Vector2(width, cornerY), MathF.PI / 2f, Vector2.One,
                        new Vector2(height - 2f * cornerY, cornerX), color);
                }
            }
        }

        if (HideFill)
            return;
        Texture2D fill = _drawingOwnBorder ? _fillTexture : Resources.Texture(border.Fill);
        if (fill == null)
            return;
        Rect2 inner = rect.GrowIndividual(-cornerX, -cornerY, -cornerX, -cornerY);
        if (inner.Size.X <= 0f || inner.Size.Y <= 0f)
            return;

        Color fillColor = color;
        if (_pulseFill)
            fillColor.A = color.A * ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000d);
        Vector2 texel = fill.GetSize();
        if (_fillRows is { } rows)
            texel.Y = rows.Height;
        FillRects(texel, border.FillStyle, inner, Scale, s_fillRects);
        foreach (Rect2 piece in s_fillRects)
        {
            if (_fillRows is { } band)
                DrawTextureRectRegion(fill, piece, new Rect2(0f, band.Top, texel.X, band.Height), fillColor, false, true);
            else
                DrawTextureRect(fill, piece, false, fillColor);
        }
        // The shared list is cleared after use so the next call, on any instance, starts empty;
        // this relies on drawing running on one thread.
        s_fillRects.Clear();
    }

    /// <summary>
    /// The rectangles a fill texture covers <paramref name="area"/> with: stretched (style 2, 3),
    /// centred (1) or tiled (0).
    /// </summary>
    public static void FillRects(Vector2 textureSize, int fillStyle, Rect2 area, float scale, List<Rect2> rects)
    {
        // Only the low two bits of the fill style choose the mode; higher bits are ignored here.
        int mode = fillStyle & 3;
        if (mode >= 2)
        {
            rects.Add(area);
            return;
        }
        if (scale <= 0f)
            scale = 1f;

        // The area is counted in design units, at least one each way, so tiles keep their design
        // size at any scale: 100 pixels at scale 2 gives 50 columns.
        int columns = Math.Max(1, Mathf.RoundToInt(area.Size.X / scale));
        int rows = Math.Max(1, Mathf.RoundToInt(area.Size.Y / scale));
        int texelWidth = (int)textureSize.X;
        int texelHeight = (int)textureSize.Y;
        float unitX = area.Size.X / columns;
        float unitY = area.Size.Y / rows;

        if (mode == 1)
        {
            (int left, int spanX) = GuiFillLayout.Centred(columns, texelWidth);
            (int top, int spanY) = GuiFillLayout.Centred(rows, texelHeight);
            rects.Add(new Rect2(area.Position + new Vector2(left * unitX, top * unitY),
                new Vector2(spanX * unitX, spanY * unitY)));
            return;
        }

        int tilesX = GuiFillLayout.TileCount(columns, texelWidth);
        int tilesY = GuiFillLayout.TileCount(rows, texelHeight);
        for (int y = 0; y < tilesY; y++)
        {
            // Tile edges are rounded from shared boundaries, so adjacent tiles meet exactly with
            // no gap or overlap.
            float top = Mathf.Round(GuiFillLayout.TileStart(rows, tilesY, y) * unitY);
            float bottom = Mathf.Round(GuiFillLayout.TileStart(rows, tilesY, y + 1) * unitY);
            for (int x = 0; x < tilesX; x++)
            {
                float left = Mathf.Round(GuiFillLayout.TileStart(columns, tilesX, x) * unitX);
                float right = Mathf.Round(GuiFillLayout.TileStart(columns, tilesX, x + 1) * unitX);
                rects.Add(new Rect2(area.Position + new Vector2(left, top), new Vector2(right - left, bottom - top)));
            }
        }
    }

    /// <summary>Draws a fill-less frame as solid lines where its edge art allows.</summary>
    protected void DrawEdgeFrame(GuiBorder border, Rect2 rect, float alpha = 1f)
    {
        if (border.Dimension <= 0 || Resources.Texture(border.Corner) == null
            || (!HideFill && Resources.Texture(border.Fill) != null)
            || Resources.EdgeLine(border.Edge) is not { } line)
        {
            DrawFrame(border, rect, alpha);
            return;
        }

        (int inset, int thickness) = ScrollBarGeometry.LinePixels(line.Start, line.Length, line.Height,
            border.Dimension, Scale);
        Rect2 box = Snap(rect).Grow(-inset);
        if (box.Size.X <= 0f || box.Size.Y <= 0f)
            return;

        Color color = line.Color * FrameColor(border.Color);
        color.A *= ScrollBarGeometry.LineAlpha(line.Start, line.Length, line.Height, border.Dimension) * alpha;
        // The band is capped at half the box's short side so the four rectangles never cross on a
        // small box.
        float band = Math.Min(thickness, Math.Min(box.Size.X, box.Size.Y) / 2f);
        DrawRect(new Rect2(box.Position, new Vector2(box.Size.X, band)), color);
        DrawRect(new Rect2(box.Position.X, box.End.Y - band, box.Size.X, band), color);
        DrawRect(new Rect2(box.Position.X, box.Position.Y + band, band, box.Size.Y - 2f * band), color);
        DrawRect(new Rect2(box.End.X - band, box.Position.Y + band, band, box.Size.Y - 2f * band), color);
    }

    /// <summary>Draws a crisp line band over the frame's edge.</summary>
    public bool CrispEdgeLine { get; set; }

    private void DrawEdgeBand(GuiBorder border, Rect2 rect)
    {
        if (border.Dimension <= 0 || Resources.Texture(border.Corner) == null
            || Resources.EdgeBand(border.Edge) is not { } line)
            return;

        (int inset, int thickness) = ScrollBarGeometry.LinePixels(line.Start, line.Length, line.Height,
            border.Dimension, Scale);
        Rect2 box = Snap(rect).Grow(-inset);
        float corner = Mathf.Round(2f * Scale);
        // The band needs room for a corner gap of 2 design units at each end; smaller boxes get no
        // band.
        if (box.Size.X <= 2f * corner || box.Size.Y <= 2f * corner)
            return;

        Color color = line.Color * FrameColor(border.Color);
        color.A *= ScrollBarGeometry.LineAlpha(line.Start, line.Length, line.Height, border.Dimension);
        float band = thickness;
        DrawRect(new Rect2(box.Position.X + corner, box.Position.Y, box.Size.X - 2f * corner, band), color);
        DrawRect(new Rect2(box.Position.X + corner, box.End.Y - band, box.Size.X - 2f * corner, band), color);
        DrawRect(new Rect2(box.Position.X, box.Position.Y + corner, band, box.Size.Y - 2f * corner), color);
        DrawRect(new Rect2(box.End.X - band, box.Position.Y + corner, band, box.Size.Y - 2f * corner), color);
    }

    /// <summary>Draws one frame piece placed, turned and flipped about <paramref name="at"/>.</summary>
    protected void Piece(Texture2D texture, Vector2 at, float rotation, Vector2 flip, Vector2 size, Color? color = null)
    {
        DrawSetTransform(at, rotation, flip);
        DrawTextureRect(texture, new Rect2(Vector2.Zero, size), false, color ?? Colors.White);
        // The transform is reset after each piece so later draws in this control are not turned or
        // flipped.
        DrawSetTransform(Vector2.Zero, 0f);
    }

    public float TextWidth(string text) =>
        Definition.Text is { } style && FontFor(style) is { } sheet
            ? sheet.Font.Measure(text.AsSpan()) * TextScale * _textSize
            : 0f;

    public int LineCount(string text, float glyphWidth) =>
        Definition.Text is { } style && FontFor(style) is { } sheet
            ? sheet.Font.LineCount(text, glyphWidth)
            : 0;

    public int GlyphLineHeight =>
        Definition.Text is { } style && FontFor(style) is { } sheet
            ? (int)(sheet.Font.Height + sheet.Font.SpacingBottom)
            : 0;

    public float TextHeight(string text, float width)
    {
        if (Definition.Text is not { } style || FontFor(style) is not { } sheet)
            return 0f;
        GuiFont font = sheet.Font;
        float scale = TextScale * _textSize;
        // Wrapping is measured in unscaled font units, so the width is divided by the scale before
        // counting lines.
        return font.LineCount(text, width / scale) * (font.Height + font.SpacingBottom) * scale;
    }

    /// <summary>Draws wrapped bitmap-font text into <paramref name="area"/>.</summary>
    protected void DrawText(string text, GuiText style, Rect2 area, Color? colorOverride = null)
    {
        GuiFontSheet sheet = FontFor(style);
        if (sheet == null)
            return;
        GuiFont font = sheet.Font;

        Color color = colorOverride
            ?? TextColor
            ?? (_disabled ? new Color(GuiBlue, 0.4f)
                : Highlighted && Definition.Type != GuiControlType.ProtoItem ? HoverYellow
                : ToColor(style.Color));
        if (_pulse)
        {
            // The text brightness swings between 0.6 and 1.0 once per second; alpha is left alone.
            float pulse = 0.8f + 0.2f * Mathf.Sin(Time.GetTicksMsec() / 1000f * MathF.Tau);
            color = new Color(color.R * pulse, color.G * pulse, color.B * pulse, color.A);
        }

        if (TextAlignment is { } alignment)
            style = style with { Alignment = alignment };

        float scale = TextScale * _textSize;
        float lineHeight = (font.Height + font.SpacingBottom) * scale;
        // WrapLines is a shared static list that WrapRanges refills on every call.
        List<(int, int)> lines = WrapLines;
        string wrapped = font.WrapRanges(text, area.Size.X / scale, lines);
        float blockHeight = lines.Count * lineHeight;
        float y = area.Position.Y + (style.AlignBottom ? area.Size.Y - blockHeight
            : style.AlignMiddle ? (area.Size.Y - blockHeight) / 2f
            : 0f);
        // Ink centring applies only to a single middle-aligned line; wrapped text centres its
        // whole block.
        if (CentreInk && style.AlignMiddle && lines.Count == 1)
        {
            (float inkTop, float inkBottom) = sheet.CapitalInk;
            y = area.Position.Y + area.Size.Y / 2f - (inkTop + inkBottom) / 2f * scale;
        }

        Vector2 texel = sheet.Texture.GetSize();
        Vector2 origin = GetGlobalTransformWithCanvas().Origin;
        foreach ((int start, int length) in lines)
        {
            ReadOnlySpan<char> line = wrapped.AsSpan(start, length);
            float lineWidth = font.Measure(line) * scale;
            float x = area.Position.X + (style.AlignRight ? area.Size.X - lineWidth
                : style.AlignCenter ? (area.Size.X - lineWidth) / 2f
                : 0f);
            // Each line's start is rounded in screen space so glyphs land on whole pixels whatever
            // the control's offset.
            x = Mathf.Round(origin.X + x) - origin.X;
            float top = Mathf.Round(origin.Y + y) - origin.Y;
            foreach (char c in line)
            {
                if (font.Glyph(c) is { } glyph)
                {
                    // Glyph V runs bottom-up while texture rows run top-down, hence the flip with
                    // 1 - VTop.
                    var source = new Rect2(glyph.U0 * texel.X, (1f - glyph.VTop) * texel.Y,
                        (glyph.U1 - glyph.U0) * texel.X, (glyph.VTop - glyph.VBottom) * texel.Y);
                    DrawTextureRectRegion(sheet.Texture, new Rect2(x, top, glyph.Width * scale, glyph.Height * scale),
                        source, color, false, true);
                    x += (glyph.Width + font.SpacingRight) * scale;
                }
                else
                {
                    // A character with no glyph still advances by the letter spacing so the rest
                    // of the line keeps its place.
                    x += font.SpacingRight * scale;
                }
            }
            y += lineHeight;
        }
    }

    /// <summary>A definition's ink colour; the default marker means the interface blue.</summary>
    protected static Color ToColor(System.Numerics.Vector3 c) =>
        IsDefault(c) ? GuiBlue : new Color(c.X, c.Y, c.Z, 1f);

    /// <summary>A definition's frame colour; the default marker means untinted.</summary>
    protected static Color FrameColor(System.Numerics.Vector3 c) =>
        IsDefault(c) ? Colors.White : new Color(c.X, c.Y, c.Z, 1f);

    /// <summary>
    /// The definition's "default" marker is a near-grey with green at full strength and red and
    /// blue within 0.02 of each other, red strictly between 0.5 and 0.995; anything else is taken
    /// as a real colour.
    /// </summary>
    private static bool IsDefault(System.Numerics.Vector3 c) =>
        MathF.Abs(c.Y - 1f) < 0.005f && MathF.Abs(c.X - c.Z) < 0.02f && c.X < 0.995f && c.X > 0.5f;

    // ----- mouse hold-to-repeat / click-and-drag -----

    /// <summary>The pixel travel, at any Scale, that turns a press into a drag.</summary>
    public const float DragThreshold = 12f;

    private bool _held;             // a press is down, not yet resolved to a tap or a drag
    private bool _dragActive;       // it has moved far enough to follow the pointer
    private Vector2 _pressAt;       // where it went down, screen points
    private readonly List<(GuiControlNode Node, int Index)> _dragRestore = [];

    /// <summary>Whether the control can be picked up and dropped on a holster.</summary>
    public bool Draggable { get; set; }

    /// <summary>Controls that travel with this one while it is dragged.</summary>
    public List<GuiControlNode> DragCompanions { get; } = [];

    /// <summary>A dragged control came to rest where the pointer let go (the control under it, or null).</summary>
    public event System.Action<GuiControlNode, GuiControlNode> Dropped;

    /// <summary>A press went down on this control.</summary>
    public event System.Action<GuiControlNode> Pressed;

    /// <summary>A held press ended.</summary>
    public event System.Action<GuiControlNode> Released;

    /// <summary>Whether a press is down on this control that has not yet been resolved.</summary>
    public bool Held => _held;

    /// <summary>Whether the pointer has moved far enough that the control is following it.</summary>
    public bool Dragging => _dragActive;

    /// <summary>The control being dragged, if any.</summary>
    public static GuiControlNode DraggedControl { get; private set; }

    /// <summary>The primary mouse button, whichever side the platform reports it on.</summary>
    private MouseButtonMask PrimaryMask =>
        MouseButtons.Primary == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right;

    /// <summary>The screen point of a local position, for comparing events in one space.</summary>
    private Vector2 ScreenPoint(Vector2 local) => GetGlobalTransformWithCanvas() * local;

    /// <summary>The press-release protocol every dragged control follows: a press past
    /// the threshold lifts the control, follows the pointer and reports where it lands. A press
    /// that goes nowhere is laid back unmarked. Returns true while the event has been consumed.</summary>
    private bool DragInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { Pressed: true, ButtonIndex: var index } press when index == MouseButtons.Primary:
                _pressAt = ScreenPoint(press.Position);
                if (!Disabled)
                {
                    _held = true;
                    Pressed?.Invoke(this);
                }
                // The press is not consumed here, so the click, double-click and secondary-button
                // handling below still sees it.
                return false; // let the press fall through to whatever controls it

            case InputEventMouseMotion motion when _held:
                Vector2 at = ScreenPoint(motion.Position);
                if (!_dragActive)
                {
                    // A moving press lifts the control only with the primary button held,
                    // no other drag in flight and the threshold cleared.
                    if (!Draggable || (motion.ButtonMask & PrimaryMask) == 0 || DraggedControl != null)
                        return false;

                    var moved = at - _pressAt;
                    // The threshold is checked per axis in screen points: a move of 12 on both
                    // axes still counts as a tap, 13 on either lifts the control.
                    if (Mathf.Abs(moved.X) <= DragThreshold && Mathf.Abs(moved.Y) <= DragThreshold)
                        return false;

                    BeginDrag();
                }
                FollowPointer(at);
                AcceptEvent();
                return true;

            case InputEventMouseButton { Pressed: false, ButtonIndex: var index } release when index == MouseButtons.Primary:
                bool wasDragging = _dragActive;
                Vector2 releasedAt = ScreenPoint(release.Position);
                // EndPress runs before the drop is reported, so handlers of Dropped see the
                // control back in its rack at its old sibling index.
                EndPress();
                if (!wasDragging)
                    return false; // a plain click passes through to the control under it

                GuiControlNode target = ViewOf(this)?.ControlAt(releasedAt);
                Dropped?.Invoke(this, target);
                AcceptEvent();
                return true;
        }
        return false;
    }

    /// <summary>Lifts the control and its companions above their fellows so they draw last,
    /// remembering where each sat.</summary>
    private void BeginDrag()
    {
        _dragActive = true;
        DraggedControl = this;
        _dragRestore.Clear();
        _dragRestore.Add((this, GetIndex()));
        foreach (GuiControlNode companion in DragCompanions)
            _dragRestore.Add((companion, companion.GetIndex()));
        foreach ((GuiControlNode node, _) in _dragRestore)
            node.GetParent()?.MoveChild(node, -1);
    }

    /// <summary>Keeps the control centred under the pointer.</summary>
    private void FollowPointer(Vector2 screenPoint)
    {
        Vector2 local = GetGlobalTransformWithCanvas().AffineInverse() * screenPoint;
        SetDragOffset(local - Size / 2f);
    }

    /// <summary>Sets how far the drag carries the control from its rack, applied to any companions too.</summary>
    private void SetDragOffset(Vector2 offset)
    {
        DrawOffset = offset;
        QueueRedraw();
        foreach (GuiControlNode companion in DragCompanions)
        {
            companion.DrawOffset = offset;
            companion.QueueRedraw();
        }
    }

    /// <summary>Ends a press or an in-flight drag, restoring a control that was lifted.</summary>
    private void EndPress()
    {
        bool wasHeld = _held;
        _held = false;
        if (_dragActive)
        {
            _dragActive = false;
            if (DraggedControl == this)
                DraggedControl = null;
            SetDragOffset(Vector2.Zero);
            // Indices are restored lowest first so each MoveChild lands before later ones shift
            // their siblings; restoring out of order would put companions one slot off.
            _dragRestore.Sort((a, b) => a.Index.CompareTo(b.Index));
            foreach ((GuiControlNode node, int index) in _dragRestore)
                if (GodotObject.IsInstanceValid(node) && node.GetParent() is { } parent)
                    parent.MoveChild(node, Math.Min(index, parent.GetChildCount() - 1));
            _dragRestore.Clear();
        }
        if (wasHeld)
            Released?.Invoke(this);
    }

    /// <summary>The pointer leaving the window or hiding mid-press is a release: Godot does
    /// not deliver the terminating mouse-button event to a control whose window lost the
    /// pointer.</summary>
    public void CancelPress() => EndPress();

    /// <summary>Leaving the tree or being hidden is a release too — widgets rebuild under a
    /// held press.</summary>
    public override void _Notification(int what)
    {
        base._Notification(what);
        if ((what == NotificationVisibilityChanged && !IsVisibleInTree()) || what == NotificationExitTree)
            if (_held || _dragActive)
                EndPress();
    }

    private static GuiView ViewOf(Node node)
    {
        for (Node at = node.GetParent(); at != null; at = at.GetParent())
            if (at is GuiView view)
                return view;
        return null;
    }
}
