using System;
using Pelbenia.Core.Formats.Gui;
using Godot;
using Godot.NativeInterop;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A character's composite portrait: face art at the middle, framed by the side
/// bar meters of the original character box (docs/15). Pure View - the host owns
/// state and pushes it (docs/16 V2.14). Nodes declare color ROLES, never colors
/// (V3.1). Authored in the scene inspector and previewable in the editor: drop a
/// portrait into <see cref="Portrait"/> to see the art in place.
/// </summary>
[Tool]
[GlobalClass]
public partial class UiPortraitFrame : UiControl
{
    /// <summary>The face art (NPC atlas). Null leaves the frame empty.</summary>
    [Export] public Texture2D Portrait
    {
        get => _portrait;
        set => Change(ref _portrait, value);
    }

    [Export(PropertyHint.Range, "0,1,0.001")] public float Health
    {
        get => _health;
        // The value is clamped to 0 to 1 so that side bar fill arithmetic never overshoots the
        // bar.
        set => Change(ref _health, Math.Clamp(value, 0f, 1f));
    }

    /// <summary>Force fraction for the right side bar.</summary>
    [Export(PropertyHint.Range, "0,1,0.001")] public float Force
    {
        get => _force;
        set => Change(ref _force, Math.Clamp(value, 0f, 1f));
    }

    [Export] public bool ShowHealth
    {
        get => _showHealth;
        set => Change(ref _showHealth, value);
    }

    [Export] public bool Poisoned
    {
        get => _poisoned;
        set => Change(ref _poisoned, value);
    }

    [Export] public bool ShowForce
    {
        get => _showForce;
        set => Change(ref _showForce, value);
    }

    /// <summary>Side bar width, logical px.</summary>
    [Export(PropertyHint.Range, "2,60,1")] public float BarWidth
    {
        get => _barWidth;
        set => Change(ref _barWidth, value);
    }

    /// <summary>Frame border role.</summary>
    [Export] public UiColorRole BorderRole
    {
        get => _border;
        set => Change(ref _border, value);
    }

    /// <summary>Outer corner radius, logical px; anchor-flushed corners read square.</summary>
    [Export(PropertyHint.Range, "0,60,1")] public float Radius
    {
        get => _radius;
        set => Change(ref _radius, value);
    }

    /// <summary>Border stroke thickness, logical px (device-pixel crisp).</summary>
    [Export(PropertyHint.Range, "1,8,1")] public float BorderStroke
    {
        get => _stroke;
        set => Change(ref _stroke, value);
    }

    /// <summary>Opacity of the portrait art.</summary>
    [Export(PropertyHint.Range, "0,1,0.01")] public float PortraitAlpha
    {
        get => _portraitAlpha;
        set => Change(ref _portraitAlpha, Math.Clamp(value, 0f, 1f));
    }

    [Export] public bool Backdrop
    {
        get => _backdrop;
        set => Change(ref _backdrop, value);
    }

    /// <summary>Pushed level-up state (docs/23): pulses the portrait insert
    /// while set. The owner times the flag against its level-up modal.</summary>
    [Export]
    public bool LevelUp
    {
        get => _levelUp;
        set
        {
            if (_levelUp == value) return;
            _levelUp = value;
            // Processing runs only while the pulse is active and never in the editor. In the
            // editor it shows a static frame.
            SetProcess(value && !Engine.IsEditorHint());
            QueueRedraw();
        }
    }

    /// <summary>Pushed Debilitated state (docs/23): draws the ring over
    /// the portrait and the X in an additive child layer.</summary>
    [Export]
    public bool Debilitated
    {
        get => _debilitated;
        set
        {
            Change(ref _debilitated, value);
            // The additive child is built only the first time the flag is set. After that it is
            // only shown or hidden, so repeated toggling adds no more children.
            if (value && _addedX == null)
            {
                // One Add-blend material is shared by every frame instance.
                _addMaterial ??= new CanvasItemMaterial
                {
                    BlendMode = CanvasItemMaterial.BlendModeEnum.Add
                };
                _addedX = new Control
                {
                    Name = "AddedX",
                    MouseFilter = MouseFilterEnum.Ignore,
                    Material = _addMaterial
                };
                _addedX.SetAnchorsPreset(LayoutPreset.FullRect);
                // The X is drawn in the child's own draw pass, because the material applies to
                // that child, and not in this control's draw.
                _addedX.Draw += DrawAddedX;
                AddChild(_addedX);
            }
            if (_addedX != null) _addedX.Visible = value;
        }
    }

    private Godot.Texture2D _portrait;
    private float _health = 1f;
    private float _force = 1f;
    private bool _showHealth = true;
    private bool _showForce = true;
    private float _barWidth = 16f;
    private UiColorRole _border = UiColorRole.FadedBorder;
    private float _radius = 14f;
    private float _stroke = 2f;
    private bool _poisoned;
    private float _portraitAlpha = 1f;
    private bool _levelUp;
    private bool _backdrop;
    private bool _debilitated;
    private static CanvasItemMaterial _addMaterial;
    private Control _addedX;
    private Godot.Rect2 _xRect;

    /// <summary>
    /// This reapplies the processing state for a flag set before the node entered the tree.
    /// </summary>
    override public void _Ready() => SetProcess(_levelUp && !Engine.IsEditorHint());

    /// <summary>
    /// Every frame only triggers a redraw, so the pulse alpha is sampled again from the clock.
    /// </summary>
    override public void _Process(double delta) => QueueRedraw();

    override public void _Draw()
    {
        UiDraw d = UiDraw.Begin(this);
        ClipLayers.Begin(d);
        Godot.Rect2 rect = d.Rect(new Godot.Rect2(Vector2.Zero, Size));
        float r = d.Px(_radius);
        // The bar width is rounded to whole device pixels so the bar edges and the slot between
        // them land on pixel boundaries.
        float bw = MathF.Round(d.Px(_barWidth));
        float left = rect.Position.X, right = rect.End.X;

        // Opaque backdrop behind the whole frame: the panel color at full
        // alpha, rounded at every outer corner.
        if (_backdrop)
        {
            var dark = UiStyle.Color(UiColorRole.Panel);
            // The panel colour's alpha is forced to one so nothing behind shows through the
            // backdrop.
            dark.A = 1f;
            ClipLayers.Box(rect, rect, dark, default, 0,
                tl: r, tr: r, br: r, bl: r);
        }
        if (_showHealth)
        {
            // A poisoned health bar switches to the Friendly role in place of Health.
            SideBar(d, new Godot.Rect2(left, rect.Position.Y, bw, rect.Size.Y), _health,
                _poisoned ? UiColorRole.Friendly : UiColorRole.Health, r, leftSide: true);
            left += bw;
        }
        if (_showForce)
        {
            SideBar(d, new Godot.Rect2(right - bw, rect.Position.Y, bw, rect.Size.Y), _force,
                UiColorRole.Force, r, leftSide: false);
            right -= bw;
        }

        // Portrait slot (always drawn; the sprite is optional). The frame
        // rect runs a border further under each shown side bar, and only
        // the sides without a bar keep the outer corner radius.
        if (right > left)
        {
            int outerStroke = d.Stroke(_stroke);
            float half = d.Stroke(2f);
            // The frame extends by the bar stroke under each shown bar, so the bar's border and
            // the frame's border overlap rather than sitting side by side.
            float rectLeft = _showHealth ? left - half : left;
            float rectRight = _showForce ? right + half : right;
            var frameRect = new Godot.Rect2(rectLeft, rect.Position.Y, rectRight - rectLeft, rect.Size.Y);
            // The left corners keep the radius only when no health bar covers them, and the right
            // corners only when no force bar does.
            float tl = _showHealth ? 0f : r, tr = _showForce ? 0f : r;
            // Slot fill in the panel color, bordered in the border role.
            ClipLayers.Box(new Godot.Rect2(left, rect.Position.Y, right - left, rect.Size.Y),
                frameRect, UiStyle.Color(UiColorRole.Panel), UiStyle.Color(_border), outerStroke,
                tl: tl, tr: tr, br: tr, bl: tl);
            if (Portrait != null)
                // Inset by the border on the sides without a bar, with the
                // frame's radii on the outer sides.
                d.RoundedTexture(new Godot.Rect2(_showHealth ? left : left + outerStroke, rect.Position.Y + outerStroke,
                        0f, rect.Size.Y - 2 * outerStroke)
                { End = new Vector2(_showForce ? right : right - outerStroke, rect.End.Y - outerStroke) },
                    Portrait, new Color(1f, 1f, 1f, _portraitAlpha),
                    MathF.Max(0f, tl - outerStroke), MathF.Max(0f, tr - outerStroke),
                    MathF.Max(0f, tr - outerStroke), MathF.Max(0f, tl - outerStroke));
        }
        // The overlays take the slot between the bars without the border overlap, so they centre
        // on the visible art.
        if (_levelUp) DrawLevelUp(d, new Godot.Rect2(left, rect.Position.Y, right - left, rect.Size.Y));
        if (_debilitated)
            DrawDebilitated(d, new Godot.Rect2(left, rect.Position.Y, right - left, rect.Size.Y));
    }

    private void DrawDebilitated(UiDraw d, Godot.Rect2 portrait)
    {
        float size = MathF.Round(MathF.Min(portrait.Size.X, portrait.Size.Y));
        if (size < 4f) return;
        Vector2 c = portrait.GetCenter();
        // The square is rounded to whole pixels and kept in a field so the child layer draws its X
        // at exactly the ring's rect.
        _xRect = new Godot.Rect2(MathF.Round(c.X - size / 2f),
            MathF.Round(c.Y - size / 2f), size, size);
        var ring = UiArt.Get("icons", "debilitated-ring", (int)size);
        if (ring != null) d.PixelTexture(_xRect, ring, Godot.Colors.White);
        // The child redraws after every parent draw so the X follows size changes.
        _addedX?.QueueRedraw();
    }

    // The additive layer: the X tinted in the Combat role over the portrait.
    private void DrawAddedX()
    {
        // The field stays zero-sized until the parent's first draw sets it, and any earlier child
        // draw does nothing.
        if (_xRect.Size.X < 4f) return;
        var x = UiArt.Get("icons", "debilitated", (int)_xRect.Size.X);
        if (x != null)
            UiDraw.Begin(_addedX).PixelTexture(_xRect, x, UiStyle.Color(UiColorRole.Combat));
    }

    /// <summary>The level-up icon centered on a portrait rect at 80% of its
    /// shorter side, tinted with the shared pulsing alpha.</summary>
    protected static void DrawLevelUp(UiDraw d, Godot.Rect2 portrait)
    {
        float size = MathF.Round(MathF.Min(portrait.Size.X, portrait.Size.Y) * 0.8f);
        if (size < 4f) return;
        var icon = UiArt.Get("icons", "levelup", (int)size);
        if (icon == null) return;
        var pulse = UiStyle.Color(UiColorRole.LevelUp);
        // The alpha comes from the engine's uptime in seconds, so every pulsing frame shares the
        // same phase.
        pulse.A = Pelbenia.Core.Formats.Gui.ScrollBarGeometry.FramePulseAlpha(Time.GetTicksMsec() / 1000.0);
        Vector2 c = portrait.GetCenter();
        d.PixelTexture(new Godot.Rect2(c.X - size / 2f, c.Y - size / 2f, size, size), icon, pulse);
    }

    // Side bar: the empty track above the fill line and the filled part
    // below it, each with a crisp 2px border; a full or empty bar snaps the
    // line to the bar's edge. Only the outer corners take the radius.
    private void SideBar(UiDraw d, Godot.Rect2 bar, float value, UiColorRole role,
        float radius, bool leftSide)
    {
        // The health bar (left) rounds its top-left and bottom-left corners, and the force bar
        // rounds its top-right and bottom-right ones. The corners facing the portrait stay square.
        float outerR = leftSide ? radius : 0f;
        float outerB = leftSide ? 0f : radius;
        int w = d.Stroke(2f);
        var inner = bar.Grow(-w);
        // The fill height is measured inside the 2px border, so a 0.5 value on a 100px bar with a
        // 2px stroke puts the fill line 48px above the inner bottom.
        float fillTop = inner.End.Y - MathF.Round(inner.Size.Y * value);
        // The fill line snaps to the bar's outer edge only at exactly full or empty, so the other
        // section vanishes instead of leaving a border-thick sliver.
        float split = value >= 1f ? bar.Position.Y : value <= 0f ? bar.End.Y : fillTop;
        var (emptyBorder, emptyFill) = UiStyle.BarEmpty();
        var (fillBorder, fillColor) = UiStyle.BarFilled(role);
        // Both sections clip against the whole bar rect, so the border and corners stay continuous
        // across the fill line.
        ClipLayers.Box(new Godot.Rect2(bar.Position, new Vector2(bar.Size.X, split - bar.Position.Y)),
            bar, emptyFill, emptyBorder, w, outerR, outerB, outerB, outerR);
        ClipLayers.Box(new Godot.Rect2(bar.Position.X, split, bar.Size.X, bar.End.Y - split),
            bar, fillColor, fillBorder, w, outerR, outerB, outerB, outerR);
    }
}
