using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Godot;

namespace Pelbenia.Game.Ui.Components;

/// One hero's worth of every state the portrait frame draws.
public sealed record UiPartyMember(
    Texture2D Portrait,
    float Health,
    float Force,
    bool HasForce = true,
    bool CanLevelUp = false,
    bool Poisoned = false);

/// The party cluster along the battle picker's left edge: the focused hero
/// framed big and thick, the rest small in a column beneath her so every
/// portrait keeps its height while hovering one swaps her out.
[Tool, GlobalClass]
public partial class UiPartySwitcher : HBoxContainer {
    public const string ScenePath = "res://Ui/Components/PartySwitcher.tscn";
    public static readonly Vector2 CompactShownSize = new(100, 82);
    public const float CompactBarWidth = 9f;

    private UiPortraitFrame _shown;
    private Control _others;
    private UiPortraitFrame _template;
    private UiPromptBar _swap;

    private Vector2 _shownSize;
    private float _shownBar;
    private (int, int)? _sceneGaps;

    public static UiPartySwitcher Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiPartySwitcher>();

    public Control ShownFrame => _shown;
    public Control Swap => _swap;

    public float SwapWidth =>
        _swap is { Visible: true } swap ? swap.GetCombinedMinimumSize().X : 0f;

    public void SetSwapGap(float? gap) {
        if (_swap?.GetParent() is not HBoxContainer side) return;
        // Captured on the first call only, so a later null gap restores the separations the scene
        // was authored with, not an earlier override.
        _sceneGaps ??= (side.GetThemeConstant("separation"), GetThemeConstant("separation"));
        var others = _others is { Visible: true };
        // The gap goes to the side box while the others column shows, and to this row when it is
        // hidden; the other container falls back to its scene value.
        Style(side, others && gap is { } g ? (int) g : _sceneGaps.Value.Item1);
        Style(this, !others && gap is { } h ? (int) h : _sceneGaps.Value.Item2);
        return;

        static void Style(Container box, int value) {
            // Skips adding an override that equals the current value.
            if (box.GetThemeConstant("separation") != value)
                box.AddThemeConstantOverride("separation", value);
        }
    }

    public override void _Ready() {
        _shown = GetNodeOrNull<UiPortraitFrame>("Shown");
        // Side/Others on the battle switcher, a direct child on the status
        // screen's own one.
        _others = GetNodeOrNull("Side/Others") as Control ?? GetNodeOrNull<Control>("Others");
        _swap = GetNodeOrNull<UiPromptBar>("Side/Swap");
        // The column's first child is the template for added frames; without one, SetMembers does
        // nothing.
        _template = _others?.GetChildCount() > 0 ? _others.GetChild(0) as UiPortraitFrame : null;
        // Kept so leaving compact mode restores the scene's frame size and bar width.
        if (_shown is { } shown) (_shownSize, _shownBar) = (shown.CustomMinimumSize, shown.BarWidth);
        if (_compact) { _compact = false; Compact = true; }
    }

    /// The busy battle picker slims down to the focused hero alone, with a
    /// smaller frame and thinner bars and the others column hidden.
    private bool _compact;

    public bool Compact {
        get => _compact;
        set {
            if (_compact == value) return;
            _compact = value;
            if (_shown is { } shown) {
                shown.CustomMinimumSize = value ? CompactShownSize : _shownSize;
                shown.BarWidth = value ? CompactBarWidth : _shownBar;
            }
            if (_others is not null) _others.Visible = !value;
            if (_swap?.GetParent() is Control side)
                side.SizeFlagsVertical = value ? SizeFlags.ShrinkCenter : SizeFlags.ShrinkEnd;
        }
    }

    private int OthersShown { get; set; }

    private Prompt _swapPrompt;

    public void SetSwapPrompt(Prompt prompt, PromptGlyphs glyphs) {
        _swapPrompt = prompt;
        if (_swap is null) return;
        _swap.Glyphs = glyphs;
        _swap.SetPrompts(prompt is null ? [] : [prompt]);
        // Shown only with a prompt and at least one other hero on screen.
        _swap.Visible = prompt is not null && OthersShown > 0;
    }

    private System.Action<int> _memberPressed;

    public event System.Action<int> MemberPressed {
        add { _memberPressed += value;
            // Wires frames that already exist; frames added later are wired in SetMembers.
            if (_others is not null) foreach (Node child in _others.GetChildren()) Clickable((UiPortraitFrame) child); }
        remove => _memberPressed -= value;
    }

    public System.Func<int, string> MemberTooltip { get; set; }

    // A portrait's a target you pick and the frame it sits over is a window
    // you look across, so clicks fall through; this swallows its own.
    private void Clickable(UiPortraitFrame frame) {
        // A frame already set to Stop has been wired, so this returns rather than attaching a
        // second handler. With no subscriber, frames stay click-through.
        if (_memberPressed is null || Engine.IsEditorHint() || frame.MouseFilter == MouseFilterEnum.Stop)
            return;
        frame.MouseFilter = MouseFilterEnum.Stop;
        frame.MouseDefaultCursorShape = CursorShape.PointingHand;
        // Child i holds roster slot i + 1, because slot 0 is the shown hero.
        UiTooltip.Set(frame, () => MemberTooltip?.Invoke(frame.GetIndex() + 1));
        frame.GuiInput += e => {
            if (e is InputEventMouseButton {
                    Pressed: true, ButtonIndex: MouseButton.Left
                } && _others is not null) {
                frame.AcceptEvent();
                _memberPressed?.Invoke(frame.GetIndex() + 1);
            }
        };
    }

    /// Where `MemberPressed`'s place (a 1-based roster slot) is standing, the
    /// heroes column walking the party in that same order; `null` off screen.
    public Vector2? MemberCentre(int place) {
        if (_others is null || place < 1 || place > _others.GetChildCount()
                || _others.GetChild(place - 1) is not Control { } at
                || !at.IsVisibleInTree()) return null;
        var xf = at.GetGlobalTransformWithCanvas();
        // Scales the local size into canvas space: a 40×40 frame at scale 2 with origin (10, 10)
        // centres on (50, 50).
        return new Rect2(xf.Origin, xf.Scale * at.Size).GetCenter();
    }

    public void SetMembers(IReadOnlyList<UiPartyMember> members) {
        if (_shown is null || _others is null || _template is null) return;
        // An empty list hides the shown frame and every other frame.
        _shown.Visible = members.Count > 0;
        if (members.Count > 0) Fill(_shown, members[0]);
        var others = Math.Max(0, members.Count - 1);
        while (_others.GetChildCount() < others) {
            // Frames are only ever added; surplus ones are hidden below.
            var frame = (UiPortraitFrame) _template.Duplicate((int) (DuplicateFlags.Groups | DuplicateFlags.Scripts));
            // The duplicate copies the template's filter; it is reset so Clickable does not read a
            // copied Stop as already wired.
            frame.MouseFilter = MouseFilterEnum.Ignore;
            _others.AddChild(frame);
        }
        foreach (Node child in _others.GetChildren()) Clickable((UiPortraitFrame) child);
        for (var i = 0; i < _others.GetChildCount(); i++) {
            var frame = (UiPortraitFrame) _others.GetChild(i);
            frame.Visible = i < others;
            if (i < others) Fill(frame, members[i + 1]);
        }
        OthersShown = others;
        if (_swap is not null) _swap.Visible = _swapPrompt is not null && others > 0;
    }

    private void Fill(UiPortraitFrame frame, UiPartyMember member) {
        frame.Portrait = member.Portrait;
        frame.Health = member.Health;
        frame.Poisoned = member.Poisoned;
        frame.Force = member.Force;
        frame.LevelUp = member.CanLevelUp;
        // The shown hero always shows force; the others keep their own setting.
        if (frame == _shown) frame.ShowForce = true;
    }
}
