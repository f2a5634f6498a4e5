using System;
using System.Collections.Generic;
using Pelbenia.Game.Ui.Components;
using Godot;
namespace Pelbenia.Game.Ui.Menu;
/// <summary>
/// The star map's icon row – one circular marker per system, centred on its anchor.
/// Hover and selection swell the marker, and a named system shows its name in a pill
/// below its ring.
/// </summary>
[Tool]
public partial class UiGalaxyMarkers : UiControl
{
	#region Constants

	/// <summary>A star marker's diameter at rest – the small circlet drawn on the star.</summary>
	public const float RestSize = 26f;
	/// <summary>A star marker's diameter while the pointer rests on it.</summary>
	public const float HoverSize = 38f;
	/// <summary>A star marker's diameter while its system is selected.</summary>
	public const float SelectedSize = 44f;
	/// <summary>The gap kept between a star marker's ring and its system icon.</summary>
	public const float RingGap = 7f;
	/// <summary>How close to pick a star's icon on a click or hover.</summary>
	public const float HitRadius = 30f;

	private const int NameSize = 19;

	#endregion

	#region Fields

	private readonly List<UiGalaxyMarker> _markers = new List<UiGalaxyMarker>();
	private int _selected = -1;
	private int _hovered = -1;

	#endregion

	#region Constructor

	/// <summary>
	/// Pass lets clicks that miss every marker reach the controls beneath the map; a hit is
	/// consumed by AcceptEvent.
	/// </summary>
	public UiGalaxyMarkers()
	{
		MouseFilter = MouseFilterEnum.Pass;
	}

	#endregion

	#region Properties

	/// <summary>Every star marker, in draw order.</summary>
	public IReadOnlyList<UiGalaxyMarker> Markers => _markers;

	/// <summary>
	/// The list is copied, so later changes to the caller's list are not seen until the next call.
	/// </summary>
	public void SetMarkers(IReadOnlyList<UiGalaxyMarker> markers)
	{
		_markers.Clear();

		for (int i = 0; i < markers.Count; i++)
			_markers.Add(markers[i]);

		QueueRedraw();
	}

	/// <summary>The selected system's row index, or -1 for none.</summary>
	public int Selected
	{
		get => _selected;
		set => Change(ref _selected, value);
	}

	/// <summary>The hovered system's row index, or -1 for none.</summary>
	public int Hovered
	{
		get => _hovered;
		set => Change(ref _hovered, value);
	}

	#endregion

	#region Query

	/// <summary>Where a star's icon centre lies in this control's pixel space.</summary>
	public Vector2 Centre(UiGalaxyMarker marker) => marker.At * Size;

	/// <summary>The marker for a row, or null when that system carries none.</summary>
	public UiGalaxyMarker? Find(int row)
	{
		foreach (UiGalaxyMarker m in _markers)
			if (m.Row == row) return m;

		return default;
	}

	/// <summary>The row of the marker nearest a local position, within its hit radius.</summary>
	public int At(Vector2 local)
	{
		int best = -1;
		// Starting at the hit radius squared means a marker farther than HitRadius is never
		// picked. With HitRadius 30, a pointer 31 px from every centre returns -1.
		float bestSq = HitRadius * HitRadius;

		foreach (UiGalaxyMarker m in _markers)
		{
			float sq = (Centre(m) - local).LengthSquared();

			// Using <= lets a later marker win an exact tie, so of two overlapping markers the one
			// drawn later, and so drawn on top, is picked.
			if (sq <= bestSq)
			{
				bestSq = sq;
				best = m.Row;
			}
		}

		return best;
	}

	#endregion

	#region Input

	public override void _GuiInput(InputEvent e)
	{
		switch (e)
		{
			case InputEventMouseMotion motion:
				int hovered = At(motion.Position);

				// Reporting only on change keeps MarkerHovered from firing on every motion event
				// over the same marker.
				if (hovered != _hovered)
				{
					Hovered = hovered;
					MarkerHovered?.Invoke(hovered);
				}

				break;

			case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
				int row = At(press.Position);

				// A click on empty space is left unaccepted so it can pass on.
				if (row >= 0)
				{
					MarkerPressed?.Invoke(row);
					AcceptEvent();
				}

				break;
		}
	}

	public override void _Notification(int what)
	{
		base._Notification(what);

		// Leaving the control gives no motion event off a marker, so the hover is cleared here to
		// avoid a marker left swollen.
		if (what == NotificationMouseExit && _hovered >= 0)
		{
			Hovered = -1;
			MarkerHovered?.Invoke(-1);
		}
	}

	#endregion

	#region Drawing

	public override void _Draw()
	{
		var ui = UiDraw.Begin(this);
		var font = UiStyle.Font(UiFontRole.Title);
		int stroke = ui.Stroke(2f);

		// The selection swells above its neighbours; draw the rest, then the selection on top.
		foreach (UiGalaxyMarker m in _markers)
			if (m.Row != _selected) DrawMarker(ui, font, stroke, m);

		// Skipped when nothing is selected, since Find(-1) matches no marker unless one carries
		// row -1.
		if (Find(_selected) is { } selected)
			DrawMarker(ui, font, stroke, selected);
	}

	/// <summary>Draws one star's marker ring, icon and – for a named star – its name pill.</summary>
	private void DrawMarker(UiDraw ui, Font font, int stroke, UiGalaxyMarker m)
	{
		bool isSel = m.Row == _selected;
		// Selection outranks hover, so a selected marker keeps its larger size and selected
		// styling under the pointer.
		bool isHover = m.Row == _hovered && !isSel;

		float size = isSel ? SelectedSize : isHover ? HoverSize : RestSize;
		var state = UiStyle.State(isSel, false, !m.Pickable);
		var p = ui.Point(Centre(m));

		// The ring is always drawn and swells with the marker; it clears the icon by a
		// fixed gap on each side.
		float icon = ui.Px(size);
		// With RingGap 7, a resting 26 px marker gets a 40 px ring and a selected 44 px one a 58
		// px ring, before scaling.
		float ring = ui.Px(size + RingGap * 2f);

		var ringStroke = isSel
			? UiStyle.BorderColor(state, UiColorRole.Accent, UiColorRole.FadedBorder)
			: !m.Pickable ? UiStyle.Color(UiColorRole.FadedBorder) : isHover ? UiStyle.Color(UiColorRole.BrightAccent) : UiStyle.Color(UiColorRole.FadedBorder);

		var ringBox = new Rect2(p - new Vector2(ring, ring) / 2f, new Vector2(ring, ring));
		// A corner radius of half the side turns the square box into a circle.
		ui.Box(ringBox, Colors.Transparent, ringStroke, isSel ? ui.Stroke(UiStyle.StateStroke(state)) : stroke, ring / 2f);

		if (m.Icon is { } texture)
		{
			var area = new Rect2(p - new Vector2(icon, icon) / 2f, new Vector2(icon, icon));
			DrawTextureRect(texture, area, false, m.Pickable ? Colors.White : new Color(1f, 1f, 1f, 0.4f));
		}

		// The star name's small pill hangs below the ring; unnamed stars show none.
		if (m.Name.Length == 0) return;

		var name = UiStyle.TextColor(state, isHover ? UiColorRole.BrightAccent : UiColorRole.TitleText);
		var label = UiFonts.Caps(m.Name);
		int nameSize = ui.FontPx(NameSize);
		float pillWidth = Mathf.Round(font.GetStringSize(label, HorizontalAlignment.Left, -1f, nameSize).X + ui.Px(16f));
		// The pill is as tall as a resting marker at every state, so names keep one height while
		// markers swell.
		float pillHeight = Mathf.Round(ui.Px(RestSize));
		// Rounding keeps the pill on whole pixels so its edges and text stay sharp.
		var pill = new Rect2(Mathf.Round(p.X - pillWidth / 2f), Mathf.Round(ringBox.End.Y + ui.Px(4f)), pillWidth, pillHeight);
		ui.Box(pill, UiStyle.Color(UiColorRole.Panel) with { A = 0.8f }, Colors.Transparent, 0, pillHeight / 2f);
		ui.Text(pill, label, font, nameSize, name, HorizontalAlignment.Center);
	}

	#endregion

	#region Events

	/// <summary>A star's icon was clicked – the row index of the system chosen.</summary>
	public event Action<int>? MarkerPressed;

	/// <summary>The pointer moved onto (or, with -1, off) a star's icon.</summary>
	public event Action<int>? MarkerHovered;

	#endregion
}
