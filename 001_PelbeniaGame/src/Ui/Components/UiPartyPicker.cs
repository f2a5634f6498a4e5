using System;
using System.Collections.Generic;
using System.Text;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Godot;
using Vector2 = Godot.Vector2;

namespace Pelbenia.Game.Ui.Components;

/// <summary>
/// One control for choosing a party, in three corners:
/// - the preview model, embedded at its natural size;
/// - the slots, as a grid of columns or placed on the ring;
/// - the name, the level and the slot count.
/// </summary>
[Tool, GlobalClass]
public partial class UiPartyPicker : Control, IUiProbeParts
{
	public const string ScenePath = "res://Ui/Components/PartyPicker.tscn";

	const float UnavailableAlpha = 0.45f;

	UiText _name = null!, _level = null!;
	UiText _slotsLine = null!;
	Control _grid = null!, _view = null!, _barrel = null!;
	UiPortraitFrame _template = null!;
	readonly List<UiPortraitFrame> _slots = new();
	UiPartySlotLook[] _looks = [];
	int _focused = -1;

	/// <summary>
	/// How the slots are drawn — or, for a ring, where they stand.
	/// </summary>
	public PartyArrangement Arrangement { get; private set; } = PartyArrangement.Grid(0);

	public (Control, Rect2)? ProbePart(string kind, int index)
	{
		// Only visible slots are reported, so ring places nobody fills are skipped.
		if (kind != "slot" || index < 0 || index >= _slots.Count || !_slots[index].Visible) return null;
		return (_slots[index], new Rect2(Vector2.Zero, _slots[index].Size));
	}
	public string ProbeParts => UiProbeParts.Range("slot", _slots.Count);

	/// <summary>How many columns hold this many slots — the game's own rule, whatever the count.</summary>
	public static int ColumnsFor(int count) => PartyArrangement.ColumnsFor(count);
	public int Columns => Arrangement.Columns;

	public event Action<int, bool>? SlotClicked;

	/// <summary>The preview model, once one is attached.</summary>
	public CharacterPreview? Preview { get; private set; }

	public static UiPartyPicker Create()
		=> GD.Load<PackedScene>(ScenePath).Instantiate<UiPartyPicker>();

	public override void _Ready()
	{
		_grid = GetNode<Control>("Grid");
		_template = GetNode<UiPortraitFrame>("Grid/Slot");
		_barrel = GetNode<Control>("Preview");
		_view = GetNode<Control>("Preview/Mask/View");
		_name = GetNode<UiText>("Name");
		_level = GetNode<UiText>("Level");
		_slotsLine = GetNode<UiText>("Slots");
		// The template is a picture, not a slot — it exists to be duplicated.
		if (!Engine.IsEditorHint()) _template.Visible = false;
	}

	/// <summary>
	/// Embeds the preview's scene at its natural size — one place, so attaching one is the
	/// same everywhere.
	/// </summary>
	internal CharacterPreview AttachPreview(Func<Rendering.StaticModel> buildScene)
	{
		// Attaching twice returns the first preview, and buildScene is not called again.
		if (Preview != null) return Preview;
		Preview = new CharacterPreview { Scene = buildScene(), KeepCharacters = true, MatchScreenPixels = true };
		_view.AddChild(Preview);
		Preview.SetHeightRatio(1.12f);
		Preview.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		return Preview;
	}

	internal void ShowBarrel(bool shown) => _barrel.Visible = shown;

	/// <summary>
	/// Lays the slots out as the arrangement says, as a grid or on the ring.
	/// </summary>
	internal void SetArrangement(PartyArrangement arrangement)
	{
		var slotCount = arrangement.SlotCount;
		// Slots are rebuilt only when the count changes, so looks and focus survive a relayout
		// with the same count.
		if (_slots.Count != slotCount) MakeSlots(slotCount);
		Arrangement = arrangement;
		var gap = _template.Position;
		var size = _template.Size;
		// Three columns and a gutter either side — the fixed grid's own fit.
		var full = 3 * size.X + 4 * gap.X;
		if (arrangement.IsRing)
		{
			// Every place on the ring, however many are drawn — a place nobody fills is
			// still the measure the others are drawn against.
			var minX = float.MaxValue; var minY = float.MaxValue;
			var maxX = float.MinValue; var maxY = float.MinValue;
			foreach (var place in PartyArrangement.RingPlaces)
			{
				minX = Math.Min(minX, place.CenterX); maxX = Math.Max(maxX, place.CenterX);
				minY = Math.Min(minY, place.CenterY); maxY = Math.Max(maxY, place.CenterY);
			}
			// Scale fits the ring's larger span plus one 83-unit slot into the full width less one
			// gap, so the outermost slots still sit inside the fixed grid's square.
			var scale = (full - gap.X) / (Math.Max(maxX - minX, maxY - minY) + 83f);
			// Side is floored so slots land on whole pixels; the gap is taken off each slot so
			// neighbours on the ring keep the grid's spacing.
			var side = Mathf.Floor(83f * scale - gap.X);
			// Origin centres the ring's bounding box, outermost slot included, in the full square
			// on both axes.
			var origin = new Vector2((full - (maxX - minX) * scale - side) / 2,
				(full - (maxY - minY) * scale - side) / 2);
			for (var i = 0; i < slotCount; i++)
			{
				var place = arrangement.PlaceOf(i);
				// A slot whose place is negative is hidden and keeps its old size and position;
				// ProbePart reports nothing for it.
				_slots[i].Visible = place >= 0;
				if (place < 0) continue;
				var seat = PartyArrangement.RingPlaces[place];
				_slots[i].Size = new Vector2(side, side);
				// Rounded so slot edges stay on whole pixels after scaling.
				_slots[i].Position = (origin + new Vector2(seat.CenterX - minX,
					seat.CenterY - minY) * scale).Round();
			}
			return;
		}
		var columns = arrangement.Columns;
		if (columns > 3)
		{
			// More than three columns share the same full width.
			var width = Mathf.Floor((full - (columns + 1) * gap.X) / columns);
			size = new Vector2(width, width);
		}
		for (var i = 0; i < slotCount; i++)
		{
			_slots[i].Visible = true;
			_slots[i].Size = size;
			// Grid slots fill row by row: slot i sits in column i % columns and row i / columns.
			_slots[i].Position = gap + new Vector2(i % columns, i / columns) * (size + gap);
		}
	}

	/// <summary>
	/// One frame per slot, all listening.
	/// </summary>
	void MakeSlots(int count)
	{
		// QueueFree removes the old frames at the end of the frame, so they may still be under the
		// grid during this one.
		foreach (var slot in _slots) slot.QueueFree();
		_slots.Clear();
		for (var i = 0; i < count; i++)
		{
			var slot = (UiPortraitFrame)_template.Duplicate((int)(DuplicateFlags.Groups | DuplicateFlags.Scripts));
			slot.Name = $"Slot{i}";
			slot.Visible = true;
			// GuiInput rather than pressed — the frame is the button, the same way on
			// both screens.
			slot.MouseFilter = MouseFilterEnum.Stop;
			// Copied per iteration so each handler reports its own index, not the loop's final
			// value.
			var index = i;
			slot.GuiInput += e =>
			{
				if (e is not InputEventMouseButton mouse || !mouse.Pressed
					|| mouse.ButtonIndex != MouseButton.Left) return;
				// Accepted so the click stops at the slot and doesn't also reach controls behind
				// it.
				slot.AcceptEvent();
				SlotClicked?.Invoke(index, mouse.DoubleClick);
			};
			_grid.AddChild(slot);
			_slots.Add(slot);
		}
		// Looks reset with the slots, so each rebuilt slot starts at the default look until
		// ShowSlot sets it.
		_looks = new UiPartySlotLook[count];
	}

	internal void ShowSlot(int slot, Texture2D? picture, float alpha, UiPartySlotLook look)
	{
		// Out-of-range slots are ignored rather than thrown on, as in Style and SlotRect.
		if (slot < 0 || slot >= _slots.Count) return;
		var frame = _slots[slot];
		frame.Portrait = picture;
		// An unavailable slot reads as clear — faint but not dark, on every part of it.
		frame.PortraitAlpha = look == UiPartySlotLook.Unavailable ? UnavailableAlpha : alpha;
		frame.MouseDefaultCursorShape = look == UiPartySlotLook.Unavailable
			? CursorShape.Arrow : CursorShape.PointingHand;
		_looks[slot] = look;
		Style(slot);
	}

	/// <summary>
	/// A negative slot clears focus; the previous slot is restyled either way so its focus border
	/// goes.
	/// </summary>
	internal void SetFocused(int slot)
	{
		var was = _focused;
		_focused = slot;
		if (was >= 0) Style(was);
		if (slot >= 0) Style(slot);
	}

	void Style(int slot)
	{
		if (slot < 0 || slot >= _slots.Count) return;
		var look = _looks[slot];
		// An unavailable slot never shows as focused, even when it holds focus.
		var focused = slot == _focused && look != UiPartySlotLook.Unavailable;
		var state = UiStyle.State(focused, look == UiPartySlotLook.Chosen, false, false);
		var frame = _slots[slot];
		// An unavailable slot draws no border, and its portrait keeps the faint alpha
		// the look set.
		frame.BorderRole = look == UiPartySlotLook.Unavailable && !focused
			? UiColorRole.None : UiStyle.BorderRole(state, UiColorRole.FadedBorder, UiColorRole.FadedBorder);
		frame.BorderStroke = UiStyle.StateStroke(state, 2f);
	}

	internal void ShowDetails(string name, string level) { _name.Text = name; _level.Text = level; }
	/// <summary>
	/// The slot count.
	/// </summary>
	internal void SetSlotsLine(string text) => _slotsLine.Text = text;
	internal string SlotsLine => _slotsLine.Text;

	internal Rect2 SlotRect(int slot)
	{
		if (slot < 0 || slot >= _slots.Count) return default;
		return WindowRect(_slots[slot]);
	}

	internal static Rect2 WindowRect(Control c)
	{
		var gt = c.GetGlobalTransformWithCanvas();
		// Position is the control's origin in window space; size is scaled by the transform's
		// scale, which holds only while the control is not rotated.
		return new Rect2(gt * Vector2.Zero, gt.Scale * c.Size);
	}

	internal string DescribeDetails()
	{
		var barrel = WindowRect(_barrel);
		// Invariant formatting keeps the numbers the same in every locale, so probe output can be
		// compared as text.
		return FormattableString.Invariant($"name=\"{_name.Text}\" level=\"{_level.Text}\" preview={barrel.Position.X:0},{barrel.Position.Y:0},{barrel.Size.X:0},{barrel.Size.Y:0} barrel={(_barrel.Visible ? 1 : 0)}");
	}

	internal string DescribeSlots()
	{
		var s = new StringBuilder();
		for (var i = 0; i < _slots.Count; i++)
		{
			var r = SlotRect(i);
			s.Append('\n').Append("slot.").Append(i).Append('=').Append(_looks[i])
				.Append(i == _focused ? " focused" : "").Append(_slots[i].Visible ? "" : " hidden")
				.Append(FormattableString.Invariant($" border={_slots[i].BorderRole} alpha={_slots[i].PortraitAlpha:0.##} centre={r.Position.X + r.Size.X / 2:0},{r.Position.Y + r.Size.Y / 2:0}"));
		}
		return s.ToString();
	}
}
