using Godot;
using Pelbenia.Game.Gui;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// Look of one chain slot, as computed by the Assemble node.
/// </summary>
public enum UiChainSlotLook
{
    /// <summary>Exists, unchosen here — neutral at full opacity.</summary>
    Rest,
    /// <summary>Added here — shown pressed.</summary>
    Chosen,
    /// <summary>Does not currently fit — combat-coloured border, dimmed icon.</summary>
    Unavailable,
    /// <summary>Exists and is usable, but is not armed here — dimmed icon.</summary>
    Available,
    /// <summary>Explicitly owned, not armed here — accent border at full brightness.</summary>
    Owned,
}

public readonly record struct UiChainData(
    int FilledMask,
    int Current,
    Texture2D? Icon0,
    Texture2D? Icon1,
    Texture2D? Icon2,
    bool CurrentSelected = false,
    UiChainSlotLook Look0 = UiChainSlotLook.Rest,
    UiChainSlotLook Look1 = UiChainSlotLook.Rest,
    UiChainSlotLook Look2 = UiChainSlotLook.Rest)
{
    /// <summary>
    /// Bit n of the mask marks slot n as filled; the default mask 7 fills all three slots.
    /// </summary>
    public bool Filled(int slot) => (FilledMask & (1 << slot)) != 0;

    /// <summary>
    /// Any slot index other than 0 or 1 falls through to slot 2, and the same holds for Look.
    /// </summary>
    public Texture2D? Icon(int slot) => slot switch { 0 => Icon0, 1 => Icon1, _ => Icon2 };

    public UiChainSlotLook Look(int slot) => slot switch { 0 => Look0, 1 => Look1, _ => Look2 };
}

/// <summary>
/// Three-slot chain display. Right-pointing arrows lead into each filled slot that is not
/// unavailable.
/// </summary>
[Tool, GlobalClass]
public partial class UiChain : UiControl, IUiProbeParts
{
    public System.Nullable<(Control, Rect2)> ProbePart(string kind, int index)
    {
        if (kind == "slot" && index is >= 0 and < Slots) return (this, SlotRect(index));
        // There are only Slots-1 gaps, one between each neighbouring pair.
        if (kind != "gap" || index is < 0 or >= Slots - 1) return default;
        var left = SlotRect(index);
        var right = SlotRect(index + 1);
        // A gap narrower than one pixel yields null, so a probe can tell a squeezed gap from an
        // unknown part.
        return right.Position.X - left.End.X < 1f
            ? null
            : (this, new Rect2(left.End.X, left.Position.Y, right.Position.X - left.End.X, left.Size.Y));
    }

    public string ProbeParts => $"slot:0-{Slots - 1} gap:0-{Slots - 2}";

    public const int Slots = 3;
    public const float AvailableAlpha = 0.7f;
    public const float UnavailableIconAlpha = 0.4f;
    public const float IconInset = 0.12f;

    /// <summary>Clear arrow space between chained slots.</summary>
    [Export(PropertyHint.Range, "8,120,1")]
    public float ArrowSpace { get => _arrowSpace; set { this.Change(ref _arrowSpace, value, false); LayoutSlots(); } }

    /// <summary>Width of the chain at the given slot height with the minimum arrow space.</summary>
    public float WidthFor(float height) => Slots * height + (Slots - 1) * _arrowSpace;

    private readonly UiSlot[] _slots = new UiSlot[Slots];
    /// <summary>
    /// Until Show is called, all three slots count as filled for hit-testing and arrows.
    /// </summary>
    private UiChainData _data = new(7, 0, null, null, null);
    private float _arrowSpace = 44f;

    public UiChain()
    {
        for (var i = 0; i < Slots; i++)
        {
            _slots[i] = new UiSlot { Shape = UiSlotShape.Rounded, RestRole = UiColorRole.FadedBorder, GrowWhenFocused = false, FillRole = UiColorRole.None, PulseWhenFocused = true, PictureInset = IconInset, MouseFilter = MouseFilterEnum.Ignore };
            // The slots are added as front internal children, so they stay out of the scene's
            // regular child list.
            AddChild(_slots[i], @internal: InternalMode.Front);
        }
        // The chain and its slots ignore the pointer, so hit-testing goes through SlotAt instead
        // of Godot events.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>Stamps the chain state: each slot gets the look the Assemble node computed.</summary>
    public void Show(UiChainData data)
    {
        _data = data;
        for (var i = 0; i < Slots; i++)
        {
            var slot = _slots[i];
            var look = data.Look(i);
            slot.Visible = data.Filled(i);
            slot.Picture = data.Icon(i);
            slot.RestRole = look switch
            {
                UiChainSlotLook.Owned => UiColorRole.Accent,
                UiChainSlotLook.Unavailable => UiColorRole.Combat,
                _ => UiColorRole.FadedBorder,
            };
            slot.PictureAlpha = look switch
            {
                UiChainSlotLook.Available => AvailableAlpha,
                UiChainSlotLook.Unavailable => UnavailableIconAlpha,
                _ => 1.0f,
            };
            // The current slot's focus or press state wins over its look, so a Chosen look only
            // shows as pressed on the other slots.
            slot.State = i == data.Current
                ? (data.CurrentSelected ? UiSlotState.Selected : UiSlotState.Focused)
                : (look == UiChainSlotLook.Chosen ? UiSlotState.Selected : UiSlotState.Rest);
        }
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        if (what == NotificationResized) LayoutSlots();
    }

    public Rect2 SlotRect(int index)
    {
        var height = Size.Y;
        // Slots are square at the control height, and extra width is shared between the two gaps
        // but never drops below ArrowSpace. For example, width 400 and height 100 give gaps of
        // max(44, 100/2) = 50.
        var gapWidth = Mathf.Max(_arrowSpace, (Size.X - Slots * height) / (Slots - 1f));
        // Slots always start from the left edge, so a control narrower than WidthFor overflows on
        // the right.
        return new Rect2(index * (height + gapWidth), 0f, height, height);
    }

    public int SlotAt(Vector2 local)
    {
        for (var i = 0; i < Slots; i++)
        {
            var rect = SlotRect(i);
            // Only filled slots are hit; the edges count as inside.
            if (_data.Filled(i) && local.X >= rect.Position.X && local.X <= rect.End.X
                && local.Y >= rect.Position.Y && local.Y <= rect.End.Y) return i;
        }
        return -1;
    }

    private void LayoutSlots()
    {
        for (var i = 0; i < Slots; i++)
        {
            var rect = SlotRect(i);
            _slots[i].Position = rect.Position;
            _slots[i].Size = rect.Size;
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        var draw = UiDraw.Begin(this);
        var green = UiStyle.Color(UiColorRole.Accent);
        for (var i = 1; i < Slots; i++)
        {
            // An arrow leads into each filled slot that is not unavailable.
            if (!_data.Filled(i) || _data.Look(i) == UiChainSlotLook.Unavailable) continue;
            var prevEdge = SlotRect(i - 1).End.X;
            var nextEdge = SlotRect(i).Position.X;
            var centre = new Vector2((prevEdge + nextEdge) / 2f, Size.Y / 2f);
            // The arrow shrinks with the gap between the slots.
            var length = Mathf.Min(Size.Y * 0.36f, (nextEdge - prevEdge) * 0.7f);
            var head = length * 0.55f;
            var tip = new Vector2(centre.X + head / 2f, centre.Y);
            draw.Chevron(draw.Point(tip), UiArrowDirection.Right, draw.Px(length), draw.Px(head), green, 0.42f);
        }
    }
}
