using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;

using Godot;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// The party switcher: the leader in the larger frame and the others in smaller frames copied from a
/// template, with the swap prompt beside them. <see cref="Compact"/> shrinks the leader's frame and
/// hides the others.
/// </summary>
[Tool, GlobalClass]
public partial class UiPartySwitcher : HBoxContainer
{
    /// <summary>
    /// The scene Create loads; its nodes must include "Shown" and either "Side/Others" or "Others"
    /// for SetMembers to do anything.
    /// </summary>
    public const string ScenePath = "res://Ui/Components/PartySwitcher.tscn";

    private UiPortraitFrame? _shown;
    private Control? _others;
    private UiPortraitFrame? _template;
    private UiPromptBar? _swap;

    public static UiPartySwitcher Create() =>
        GD.Load<PackedScene>(ScenePath).Instantiate<UiPartySwitcher>();

    public Control ShownFrame => _shown!;

    public override void _Ready()
    {
        _shown = GetNodeOrNull<UiPortraitFrame>("Shown");
        _others = GetNodeOrNull<Control>("Side/Others") ?? GetNodeOrNull<Control>("Others");
        _swap = GetNodeOrNull<UiPromptBar>("Side/Swap");
        // The first child of the others' container is the template for every extra frame, so the
        // scene must hold at least one frame there or SetMembers returns early.
        _template = _others?.GetChildCount() > 0 ? _others.GetChild(0) as UiPortraitFrame : null;
        // Remembers the scene's size and bar width so turning Compact off can restore them.
        if (_shown is not null) (_shownSize, _shownBar) = (_shown.CustomMinimumSize, _shown.BarWidth);
        if (_compact) { _compact = false; Compact = true; }
    }

    /// <summary>The leader's frame size while compact.</summary>
    public static readonly Vector2 CompactShownSize = new(100, 82);
    public const float CompactBarWidth = 9;
    private Vector2 _shownSize;
    private float _shownBar;

    /// <summary>At <see cref="CompactShownSize"/> with the others hidden; the leader's frame goes back
    /// to its scene size when turned off.</summary>
    public bool Compact
    {
        get => _compact;
        set
        {
            // Setting the same value twice returns early, so the scene size recorded in _Ready is
            // never overwritten.
            if (_compact == value) return;
            _compact = value;
            if (_shown is not null)
            {
                _shown.CustomMinimumSize = value ? CompactShownSize : _shownSize;
                _shown.BarWidth = value ? CompactBarWidth : _shownBar;
            }
            if (_others is not null) _others.Visible = !value;
        }
    }
    private bool _compact;

    private Prompt? _swapPrompt;

    public void SetSwapPrompt(Prompt? prompt, PromptGlyphs glyphs)
    {
        _swapPrompt = prompt;
        if (_swap is null) return;
        _swap.Glyphs = glyphs;
        _swap.SetPrompts(prompt is null ? [] : [prompt]);
        // The prompt only shows when there is someone to swap to.
        _swap.Visible = prompt is not null && OthersShown > 0;
    }

    private int OthersShown { get; set; }

    /// <summary>Raised with the member's place in the list given to <see cref="SetMembers"/> when one
    /// of the others' frames is clicked; frames are made clickable once there is a handler
    /// (<see cref="Clickable"/>).</summary>
    public event Action<int>? MemberPressed
    {
        add
        {
            _memberPressed += value;
            if (_others is not null)
                foreach (Node child in _others.GetChildren()) Clickable((UiPortraitFrame)child);
        }
        remove => _memberPressed -= value;
    }
    private Action<int>? _memberPressed;

    /// <summary>The tooltip for one of the others, by member number, asked for when the frame is
    /// hovered.</summary>
    public Func<int, string?>? MemberTooltip { get; set; }

    private void Clickable(UiPortraitFrame frame)
    {
        // A frame whose mouse filter is already Stop counts as set up, which is why new copies are
        // reset to Ignore before this runs.
        if (_memberPressed is null || Engine.IsEditorHint() || frame.MouseFilter == MouseFilterEnum.Stop) return;
        frame.MouseFilter = MouseFilterEnum.Stop;
        frame.MouseDefaultCursorShape = CursorShape.PointingHand;
        // Member numbers start at 1 because the leader is member 0; the child index is read at
        // hover or click time, so it follows the frame's current place.
        UiTooltip.Set(frame, () => MemberTooltip?.Invoke(frame.GetIndex() + 1));
        frame.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && _others is not null)
            {
                frame.AcceptEvent();
                _memberPressed?.Invoke(frame.GetIndex() + 1);
            }
        };
    }

    /// <summary>The centre of one of the others' frames on the canvas, by member number; null when that
    /// frame is missing or hidden.</summary>
    public Vector2? MemberCentre(int place)
    {
        // Place is a member number, so place 1 is the first child of the others' container.
        if (_others is null || place < 1 || place > _others.GetChildCount()
            || _others.GetChild(place - 1) is not Control frame || !frame.IsVisibleInTree()) return null;
        Transform2D global = frame.GetGlobalTransformWithCanvas();
        // Scales the size by the canvas transform so the centre stays right when the frame or
        // canvas is scaled; for an origin of (10, 20), a scale of 2 and a size of 30 by 40 the
        // centre is (40, 60).
        return new Rect2(global.Origin, global.Scale * frame.Size).GetCenter();
    }

    public void SetMembers(IReadOnlyList<UiPartyMember> members)
    {
        if (_shown is null || _others is null || _template is null) return;
        _shown.Visible = members.Count > 0;
        if (members.Count > 0) Fill(_shown, members[0]);
        int others = Math.Max(0, members.Count - 1);
        // Frames are only ever added, never removed; with fewer members the extra frames are
        // hidden below.
        while (_others.GetChildCount() < others)
        {
            UiPortraitFrame copy = (UiPortraitFrame)_template.Duplicate((int)(DuplicateFlags.Groups | DuplicateFlags.Scripts));
            // Copies of a frame already made clickable would carry the Stop filter and be skipped
            // by Clickable without a listener.
            copy.MouseFilter = MouseFilterEnum.Ignore;
            _others.AddChild(copy);
        }
        foreach (Node child in _others.GetChildren()) Clickable((UiPortraitFrame)child);
        for (int i = 0; i < _others.GetChildCount(); i++)
        {
            UiPortraitFrame frame = (UiPortraitFrame)_others.GetChild(i);
            frame.Visible = i < others;
            if (i < others) Fill(frame, members[i + 1]);
        }
        OthersShown = others;
        if (_swap is not null) _swap.Visible = _swapPrompt is not null && others > 0;
    }

    private void Fill(UiPortraitFrame frame, UiPartyMember member)
    {
        frame.Portrait = member.Portrait;
        frame.Health = member.Health;
        frame.Poisoned = member.Poisoned;
        frame.Force = member.Force;
        frame.LevelUp = member.CanLevelUp;
        // Only the leader's frame is forced to show its force bar; member.HasForce is not applied
        // here.
        if (ReferenceEquals(frame, _shown)) frame.ShowForce = true;
    }
}
