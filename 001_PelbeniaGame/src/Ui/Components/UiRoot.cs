using System;
using Pelbenia.Core.Game;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// A container for children placed by anchors and offsets (anonymous or from a scene). The scale
/// composes a transform over the offsets, so the root fills the viewport divided by the factor —
/// every child on plain offsets inherits the shift. The size under the viewport is divided: a
/// control that learned the viewport's rect in _Ready overruns the bottom bar's offset and the
/// screen does not fit. &lt;see cref="FitTo"/&gt; declares what the windows need in whole pixels
/// at scale 1; the largest window, never less than the scale — on a small screen it overruns the
/// edge.
/// </summary>
public partial class UiRoot : Control
{
    public const float MenuMargin = 20f;

    /// <summary>The scale factor computed in Fit.</summary>
    public float UiScaleFactor { get; private set; } = 1f;

    Action<OptionKey> _optionChanged;
    GameOptions _options;

    Vector2 _needs;

    public override void _Ready()
    {
        // The root never takes mouse events itself, so clicks reach its children and whatever lies
        // below empty areas.
        MouseFilter = MouseFilterEnum.Ignore;
        GetViewport().SizeChanged += Fit;
        _options = PelbeniaUi.Options;
        if (_options != null)
        {
            _optionChanged = key =>
            {
                // Only the UI scale option triggers a refit; every other option change is ignored
                // here.
                if (key == OptionsSchema.UiScale) Fit();
            };
            _options.Changed += _optionChanged;
        }
        Fit();
    }

    public override void _ExitTree()
    {
        // The viewport can already be gone while leaving the tree, so unsubscribe only when it is
        // still there.
        var vp = GetViewport();
        if (vp != null) vp.SizeChanged -= Fit;
        if (_options != null && _optionChanged != null) _options.Changed -= _optionChanged;
    }

    /// <summary>
    /// What the windows need in whole pixels at scale 1 — the largest window, never less than the
    /// scale, so that nothing overruns the edge on a small screen. Setting it declares what the
    /// container needs; &lt;see cref="FitTo"/&gt; declares it from the windows.
    /// </summary>
    public Vector2 Needs
    {
        get => _needs;
        set
        {
            // Setting an equal value does nothing. Outside the tree the value is only stored, and
            // the Fit call in _Ready applies it later.
            if (_needs == value) return;
            _needs = value;
            if (IsInsideTree()) Fit();
        }
    }

    /// <summary>
    /// Declares what the windows need in whole pixels at scale 1. From each window's position, the
    /// margin that belongs to it comes out by itself. Declaring it covers windows drawn in
    /// code.
    /// </summary>
    public void FitTo(float margin, params Control[] windows) => Needs = NeedsOf(margin, windows);

    /// <summary>
    /// The size in whole pixels at scale 1 that holds the windows: their position at <em>that</em>
    /// scale — what they take up — plus the slack of <paramref name="margin"/>; in each
    /// direction, margin that is already left over does not count. When that is larger than the
    /// screen, the minimum scale applies.
    /// </summary>
    public static Vector2 NeedsOf(float margin, params Control[] windows)
    {
        float w = 0, h = 0;
        foreach (var f in windows)
        {
            w = MathF.Max(w, Need(f.AnchorLeft, f.AnchorRight, f.OffsetLeft, f.OffsetRight, margin));
            h = MathF.Max(h, Need(f.AnchorTop, f.AnchorBottom, f.OffsetTop, f.OffsetBottom, margin));
        }
        return new(w, h);
    }

    /// <summary>
    /// What the anchor span [aStart, aEnd], with offsets [start, end], needs in whole pixels at
    /// scale 1. A pivot clamp falls on an anchor with no pivot; a window taking up the whole span
    /// needs no margin at all.
    /// </summary>
    static float Need(float aStart, float aEnd, float start, float end, float margin)
    {
        float f = 0;
        // With the left anchor at 0.5, offset -200 and margin 20, the screen must be at least
        // (20+200)/0.5 = 440 wide.
        if (aStart > 0) f = MathF.Max(f, (margin - start) / aStart);
        // This is the same rule measured from the far edge, for anchors short of 1.
        if (aEnd < 1) f = MathF.Max(f, (end + margin) / (1 - aEnd));
        // A stretched window needs room for its offsets. With anchors 0..1 and offsets 10 and -10,
        // the screen must be at least 20 wide.
        if (aEnd > aStart) f = MathF.Max(f, (start - end) / (aEnd - aStart));
        return f;
    }

    void Fit()
    {
        var vp = GetViewport();
        // A zero Needs means nothing was declared, so the default scale is used.
        float s = _needs == Vector2.Zero ? PelbeniaUi.Scale(vp) : PelbeniaUi.FitScale(vp, _needs);
        // A scale of zero or below would break the division below, so the previous layout is kept.
        if (s <= 0) return;
        UiScaleFactor = s;
        var screen = vp.GetVisibleRect().Size;
        Position = Vector2.Zero;
        Scale = new Vector2(s, s);
        // Size is set in unscaled units so the scaled root covers the screen exactly. For example,
        // a 1920 screen at scale 1.5 gives a size of 1280.
        Size = screen / s;
    }
}
