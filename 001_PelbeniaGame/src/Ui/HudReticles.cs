using System;
using Godot;
using Pelbenia.Game.Ui.Components;

namespace Pelbenia.Game.Ui;

public partial class HudReticles : Control
{
    // screen rects for the focus and hover reticles; null when none
    private Rect2? _focus, _hover;
    // the selection arrow: screen rect + its rotation in degrees; null when none
    private (Rect2 Rect, float Degrees)? _arrow;
    private bool _focusHostile, _hoverHostile;
    private bool _focusMine, _hoverMine; // your own: never the enemy art
    private bool _arrowHostile;
    private bool _swapped; // focus and hover trade their art
    private bool _combat; // combat-only view: a focus not your own draws at 80%
    private readonly Control _added; // additive layer the reticles draw on
    private static CanvasItemMaterial _addMaterial; // shared additive blend
    private const float AddedStrength = .8f;
    private const float FocusStrength = 1f; // full strength
    private const string HoverArt = "reticle_hover"; // the plain frame

    public HudReticles()
    {
        // The overlay must never take clicks from the controls under it.
        MouseFilter = MouseFilterEnum.Ignore;
        // Created once and shared by every instance; all reticles blend additively through the
        // child layer.
        _addMaterial ??= new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        _added = new Control { Name = "Added", MouseFilter = MouseFilterEnum.Ignore, Material = _addMaterial };
        _added.SetAnchorsPreset(LayoutPreset.FullRect);
        _added.Draw += DrawAdded;
        AddChild(_added);
    }

    /// <summary>
    /// Updates the reticles and redraws only when something changed. Null rects
    /// hide.
    /// </summary>
    public void Set(Rect2? focus, bool focusHostile, bool focusMine,
        Rect2? hover, bool hoverHostile, bool hoverMine, (Rect2 Rect, float Degrees)? arrow,
        bool swapped, bool combat)
    {
        // Equal inputs skip the redraw, so calling this every frame costs nothing while the
        // targets hold still.
        if (_focus == focus && _hover == hover && Nullable.Equals(_arrow, arrow)
            && _focusHostile == focusHostile && _hoverHostile == hoverHostile
            && _focusMine == focusMine && _hoverMine == hoverMine
            && _swapped == swapped && _combat == combat) return;
        _focus = focus; _hover = hover; _arrow = arrow;
        _focusHostile = focusHostile; _hoverHostile = hoverHostile;
        _focusMine = focusMine; _hoverMine = hoverMine;
        // There is no separate hostile flag for the arrow; it always follows focusHostile.
        _arrowHostile = focusHostile; // the arrow takes the focus's side
        _swapped = swapped; _combat = combat;
        _added.QueueRedraw();
    }

    // in the combat-only view a focus not your own keeps its focus art, at 80%
    private bool CombatFocus => _combat && !_focusMine;

    /// <summary>
    /// Swapped outside the combat-only view shows the plain frame on the focus; in combat a foreign
    /// focus keeps its own art.
    /// </summary>
    private string FocusArtNow => !CombatFocus && _swapped ? HoverArt
        : FocusArt(_focusHostile, _focusMine);

    /// <summary>
    /// Both the swapped look and a foreign focus in the combat-only view dim the focus to 80%, so
    /// the arrow dims with it.
    /// </summary>
    private float FocusStrengthNow => _swapped || CombatFocus
        ? AddedStrength : FocusStrength;

    private void DrawAdded()
    {
        var d = UiDraw.Begin(_added);
        // the arrow first, so the focus reticle draws over it
        if (_arrow is (Rect2 arrow, float degrees))
            Arrow(d, arrow, degrees, Role(_arrowHostile), FocusStrengthNow);
        if (_focus is Rect2 f)
            Reticle(d, f, FocusArtNow, Role(_focusHostile), FocusStrengthNow);
        // hover draws at 80%; swapped, it takes the focus art
        if (_hover is Rect2 h)
            Reticle(d, h, _swapped ? FocusArt(_hoverHostile, _hoverMine) : HoverArt,
                Role(_hoverHostile), AddedStrength);
    }

    // focus art: the enemy frame for a hostile not your own, the focus frame otherwise
    private static string FocusArt(bool hostile, bool mine)
        => hostile && !mine ? "reticle_enemy" : "reticle_focus";

    // red for hostile, the bright accent otherwise
    private static UiColorRole Role(bool hostile) =>
        hostile ? UiColorRole.Health : UiColorRole.BrightAccent;

    // art sized up to the next multiple of 8px, tinted by role
    private static void Reticle(UiDraw d, Rect2 screen, string name, UiColorRole role,
        float opacity)
    {
        // Rounds the width up to a multiple of 8 so nearby sizes share one art size, e.g. 41.2px
        // gives ceil 42, and (42+7)/8*8 = 48.
        int art = ((int)MathF.Ceiling(screen.Size.X) + 7) / 8 * 8;
        var tex = UiArt.Get("reticles", name, art);
        // Missing art draws nothing for this reticle rather than failing the whole layer.
        if (tex == null) return;
        var color = UiStyle.Color(role);
        color.A *= opacity;
        // The texture keeps the screen size, so the 8px art size only picks the source and is
        // scaled to fit.
        d.Texture(new Rect2(screen.Position - d.Origin, screen.Size), tex, color);
    }

    private static void Arrow(UiDraw d, Rect2 screen, float degrees, UiColorRole role,
        float opacity)
    {
        // Same 8px rounding as the reticles, so the arrow art scales the same way.
        int art = ((int)MathF.Ceiling(screen.Size.X) + 7) / 8 * 8;
        var tex = UiArt.Get("reticles", "reticle_arrow", art);
        if (tex == null) return;
        var color = UiStyle.Color(role);
        color.A *= opacity;
        d.TextureRotated(new Rect2(screen.Position - d.Origin, screen.Size), tex,
            Mathf.DegToRad(degrees), color);
    }
}
