using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Input;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Ui;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Controller glyphs for the commands a GUI's host reports while the gamepad is in use.
/// <para>
/// Each hinted button gets a glyph for the pad button that performs its command and a label with
/// the button's text. The pair is set in place over the button where other controls share its row,
/// spread across the strip at the foot of the screen on screens of 640x480 or more, and set in rows
/// otherwise. The backdrop under hinted buttons is repainted without their plates, and the band the
/// plate drew is used to centre the glyphs vertically.
/// </para>
/// <para>
/// Besides the command glyphs, a right-stick glyph is drawn over the scroll bar of the host's pad
/// scroll list, a pair of glyphs sits either side of an edge strip, and a switcher glyph follows
/// the control the host names.
/// </para>
/// </summary>
public sealed partial class OriginalPadHints
{
	public static readonly UiNavCommand[] DefaultOrder = { UiNavCommand.Accept, UiNavCommand.Back, UiNavCommand.Secondary, UiNavCommand.Tertiary };

	public static readonly UiNavCommand[] StepScreenOrder = { UiNavCommand.Tertiary, UiNavCommand.Secondary, UiNavCommand.Accept, UiNavCommand.Back };

	private static readonly List<OriginalPadHints> Live = new();

	private const int Slots = 4;

	// The widest margin kept free at either side of the screen when spreading the hints.
	private const int SpreadMargin = 64;

	private const int MinGlyph = 16;
	public const int HintGlyph = 16;
	private const int TextGap = 4;
	private const int RowGap = 3;
	private const int StickGlyph = 26;

	// How far, in design units, a plate's band is searched for above and below a button.
	private const int BandReach = 40;

	// The least gap between two spread hints before their labels are wrapped.
	private const int MinSpreadGap = 12;

	private readonly GuiView _view;
	private readonly InputMode _input;
	private readonly Func<GuiControlNode, bool> _isOwn;

	private readonly UiNavCommand[] _commands = new UiNavCommand[Slots];
	private readonly GuiControlNode[] _buttons = new GuiControlNode[Slots];
	private readonly bool[] _shown = new bool[Slots];
	private readonly bool[] _disabled = new bool[Slots];
	private readonly bool[] _labelled = new bool[Slots];
	private readonly bool[] _kept = new bool[Slots];
	private readonly string[] _texts = new string[Slots];
	private readonly int[] _strRefs = new int[Slots];
	private readonly GuiRect[] _rects = new GuiRect[Slots];

	private readonly Dictionary<GuiControlNode, (GuiControlNode Glyph, GuiControlNode Label)> _labels = new();
	private readonly List<GuiControlNode> _hinted = [];
	private readonly List<GuiRect> _coverRects = [];
	private string _layout = "-";

	// The slots in the order they are laid out, and the width each takes.
	private readonly int[] _order = new int[Slots];
	private readonly int[] _widths = new int[Slots];

	private readonly List<GuiControlNode> _coveredBackdrops = [];
	private readonly Dictionary<string, (Godot.ImageTexture Texture, Dictionary<GuiRect, float> Centres)> _coveredFills = new();
	private readonly Dictionary<GuiRect, float> _bandCentres = new();

	// Footer controls given a shape over the donor's band, and those of them whose text was centred for it.
	private readonly List<GuiControlNode> _shaped = [];
	private readonly HashSet<GuiControlNode> _inked = [];

	// The root backdrop whose own fill the slot cover repaints, if there is one.
	private DonorBackdrop _donor;
	private string _donorFill;

	// The floating glyph over the pad scroll list's scroll bar, and the disc behind it.
	private GuiControlNode _stickNode;
	private GuiListBox _stickList;
	private GuiRect _stickRect;
	private float _stickScale;
	private PadFamily _stickFamily;
	private GuiControlNode _stickBack;
	private static Godot.ImageTexture _disc;

	private GuiRect _panel;

	private (GuiControlNode From, GuiControlNode To)? _move;
	private GuiControlNode _movedNode;
	private bool _moveShown;

	private bool _pad;
	private PadFamily _family;
	private float _scale;
	private float? _rowCentre;

	// The strip the edge glyphs sit either side of, and their buttons.
	private GuiRect? _edgeStrip;
	private PadButton _edgeLeft;
	private PadButton _edgeRight;
	private GuiControlNode _edgeLeftNode;
	private GuiControlNode _edgeRightNode;

	// The switcher glyph, placed after the control the host names.
	private GuiControlNode _switchAfter;
	private GuiRect _switchRect;
	private UiNavCommand _switchCommand;
	private GuiControlNode _switchNode;
	private int? _switchRight;
	private const int SwitchGap = 4;

	private OriginalPadHints(GuiView view)
	{
		_view = view;
		_input = InputMode.Instance;
		if (_input != null)
		{
			_input.Changed += Apply;
		}

		view.TreeExiting += Detach;
		Live.Add(this);
		_isOwn = IsOwn;
	}

	/// <summary>
	/// One instance per view, created on first use and stored on the view.
	/// </summary>
	public static OriginalPadHints For(GuiView view) => view.PadHints ??= new OriginalPadHints(view);

	/// <summary>
	/// The string reference the step screen uses for a command, or -1.
	/// </summary>
	public static int StepScreenWording(UiNavCommand command) => command switch
	{
		UiNavCommand.Accept => 1073,
		UiNavCommand.Back => 219,
		_ => -1,
	};

	private void Detach()
	{
		if (_input != null)
		{
			_input.Changed -= Apply;
		}

		_view.TreeExiting -= Detach;
		Live.Remove(this);
		if (_view.PadHints == this)
		{
			_view.PadHints = null;
		}

		_coveredBackdrops.Clear();
		foreach (var (texture, _) in _coveredFills.Values)
		{
			texture?.Dispose();
		}

		_coveredFills.Clear();
		_donor?.Dispose();
		_donor = null;
	}

	private static Godot.ImageTexture Disc => _disc ??= MakeDisc();

	// A white disc with a soft edge, drawn behind the stick glyph.
	private static Godot.ImageTexture MakeDisc()
	{
		const int n = 64;
		var data = new byte[n * n * 4];
		for (var y = 0; y < n; y++)
		for (var x = 0; x < n; x++)
		{
			// Distance from the centre of a 64-texel square; alpha fades from full to none between
			// radius 30 and 31.
			var d = System.MathF.Sqrt((x + 0.5f - 32) * (x + 0.5f - 32) + (y + 0.5f - 32) * (y + 0.5f - 32));
			data[(y * n + x) * 4 + 3] = (byte)(255f * Math.Clamp(31f - d, 0f, 1f));
		}

		using var image = Godot.Image.CreateFromData(n, n, false, Godot.Image.Format.Rgba8, data);
		return Godot.ImageTexture.CreateFromImage(image);
	}

	private GuiRect RootRect()
	{
		var root = _view.RootNode;
		var scale = root.Scale;
		// Before the root is placed its rect falls back to the layout's extent.
		return scale > 0 && root.Size.X > 0
			? new GuiRect(0, 0, (int)MathF.Round(root.Size.X / scale), (int)MathF.Round(root.Size.Y / scale))
			: new GuiRect(0, 0, _view.Layout.Root.Extent.Width, _view.Layout.Root.Extent.Height);
	}

	/// <summary>
	/// A copy of the backdrop's fill with the plates under the hinted buttons painted over, cached by
	/// fill, area and covered boxes; null where the fill is a donor family's or nothing is covered.
	/// </summary>
	private Godot.ImageTexture CoveredFill(GuiControlNode backdrop, GuiRect backdropRect)
	{
		var border = backdrop.Definition.Border;
		var fill = backdrop.FillOverride ?? border.Fill;

		if (BackdropDonor.FamilyOf(_view.Resources.Data.Install.Game, fill) is not null
			|| _view.Resources.Texture(fill) is not { } texture)
		{
			return null;
		}

		var width = texture.GetWidth();
		var height = texture.GetHeight();
		var area = BackdropSlotCover.FillArea(border, backdropRect);
		// The cache key joins fill, area and every covered texel box, so any change to which
		// plates are covered gives a new texture rather than a stale one.
		var key = new StringBuilder(fill).Append(':').Append(area);
		var covered = new List<BackdropSlotCover.Box>();
		var hinted = new List<GuiRect>();
		foreach (var r in _coverRects)
		{
			if (BackdropSlotCover.TexelBox(area, border.FillStyle, width, height, r) is not { } b)
			{
				continue;
			}

			if (!Inside(backdropRect, r))
			{
				continue;
			}

			covered.Add(b);
			hinted.Add(r);
			key.Append(' ').Append(b);
		}

		if (covered.Count == 0)
		{
			return null;
		}

		// Cached centres are copied into _bandCentres on every call, because Apply clears that map
		// before each layout.
		if (!_coveredFills.TryGetValue(key.ToString(), out var entry))
		{
			var centres = new Dictionary<GuiRect, float>();
			var coveredFill = SlotCoveredFill(texture, area, border.FillStyle, covered, hinted, centres);
			_coveredFills[key.ToString()] = entry = (coveredFill, centres);
		}

		foreach (var (rect, at) in entry.Centres)
		{
			_bandCentres[rect] = at;
		}

		return entry.Texture;
	}

	private static Godot.ImageTexture Upload(Godot.Image image, byte[] rgba, bool mipmaps)
	{
		image.SetData(image.GetWidth(), image.GetHeight(), false, Godot.Image.Format.Rgba8, rgba);
		if (mipmaps)
		{
			image.GenerateMipmaps(false);
		}

		return Godot.ImageTexture.CreateFromImage(image);
	}

	/// <summary>
	/// Paint the plates under the given boxes out of the texture, and note for each hinted rect the
	/// design height of the band its plate drew.
	/// </summary>
	private static Godot.ImageTexture SlotCoveredFill(Godot.Texture2D texture, GuiRect area, int fillStyle, List<BackdropSlotCover.Box> buttons, List<GuiRect> rects, Dictionary<GuiRect, float> centres)
	{
		using var image = DonorBackdrop.Rgba8(texture, out var mipmaps);
		if (image == null)
		{
			return null;
		}

		var width = texture.GetWidth();
		var height = texture.GetHeight();
		var data = image.GetData();
		var imageWidth = image.GetWidth();
		var imageHeight = image.GetHeight();
		var (marginX, marginY) = BackdropSlotCover.MarginTexels(area, width, height);
		// Cover writes into data in place; the texture is rebuilt only when something was painted,
		// otherwise null comes back and the caller leaves the backdrop's fill alone.
		var covered = BackdropSlotCover.Cover(data, imageWidth, imageHeight, buttons.ToArray(), marginX, marginY, default)
			? Upload(image, data, mipmaps)
			: null;

		// The band search reach is 40 design units scaled to texels; e.g. a 480-unit-high area
		// drawn from a 960-texel image gives a reach of 80 texels. Max(1, ...) keeps a zero-height
		// area from dividing by zero.
		var reach = (int)MathF.Ceiling((float)BandReach * imageHeight / Math.Max(1, area.Height));
		for (var i = 0; i < buttons.Count; i++)
		{
			var box = buttons[i];
			if (BackdropSlotCover.BandRows(data, imageWidth, imageHeight, (box.Left + box.Right) / 2, (box.Top + box.Bottom) / 2, reach) is not { } rows)
			{
				continue;
			}

			// The band centre is the midpoint of the found rows, turned back into design units so
			// it can be compared with button rects.
			centres[rects[i]] = (float)BackdropSlotCover.DesignY(area, fillStyle, imageHeight, (rows.Item1 + rows.Item2) / 2d);
		}

		return covered;
	}

	private static bool Inside(GuiRect outer, GuiRect inner) =>
		outer.Left <= inner.Left && outer.Top <= inner.Top && outer.Right >= inner.Right &&
		outer.Bottom >= inner.Bottom;

	/// <summary>
	/// For every covered rect, repaint the smallest visible backdrop holding it, or take the band
	/// centre from the donor where the donor's backdrop is the one.
	/// </summary>
	private void CoverSlots()
	{
		var root = _view.RootNode;
		UpdateBackdrop();
		foreach (var slot in _coverRects)
		{
			GuiControlNode backdrop = null;
			var backdropRect = new GuiRect();
			for (var i = -1; i < _view.Controls.Count; i++)
			{
				var node = i < 0 ? root : _view.Controls[i];
				// Nodes already carrying a fill texture are skipped unless that texture was put
				// there by this class or they are the donor, so another feature's fill is never
				// painted over.
				if (!node.Visible || node.PadHinted || IsOwn(node) || (node.FillTexture != null && !_coveredBackdrops.Contains(node) && node != _donor?.Node))
				{
					continue;
				}

				var rect = i < 0 ? RootRect() : RectOf(node);
				// The smallest backdrop that can hold the slot wins, so a nested panel is
				// repainted rather than the root behind it.
				if (BackdropSlotCover.CanBackdrop(node.Definition, rect, slot) && (backdrop == null || rect.Width * rect.Height < backdropRect.Width * backdropRect.Height))
				{
					backdrop = node;
					backdropRect = rect;
				}
			}

			// The donor draws its own band, so its backdrop only supplies centres and is never
			// given a covered fill.
			if (backdrop != null && _donor is { } donor && backdrop == donor.Node)
			{
				DonorCentres(donor, backdropRect);
				continue;
			}

			if (backdrop == null || _coveredBackdrops.Contains(backdrop))
			{
				continue;
			}

			_coveredBackdrops.Add(backdrop);
			backdrop.FillTexture = CoveredFill(backdrop, backdrop == root ? RootRect() : backdropRect);
		}

		// Backdrops for which no covered fill could be made are dropped, so Apply does not clear
		// fills it never set.
		for (var i = _coveredBackdrops.Count - 1; i >= 0; i--)
		{
			if (_coveredBackdrops[i].FillTexture == null)
			{
				_coveredBackdrops.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Recreate the donor backdrop when the root's fill changes, and update it.
	/// </summary>
	private void UpdateBackdrop()
	{
		if (!Godot.GodotObject.IsInstanceValid(_view))
		{
			return;
		}

		var root = _view.RootNode;
		var fill = root.FillOverride ?? root.Definition.Border?.Fill ?? "";
		if (fill != _donorFill)
		{
			_donor?.Dispose();
			_donorFill = fill;
			_donor = DonorBackdrop.Create(_view, RootRect());
		}

		_donor?.Update(_isOwn);
	}

	private void DonorCentres(DonorBackdrop donor, GuiRect backdropRect)
	{
		var border = donor.Node.Definition.Border;
		var area = BackdropSlotCover.FillArea(border, backdropRect);
		if (donor.Texture is not { } texture)
		{
			return;
		}

		var height = texture.GetHeight();

		// Buttons inside the donor's band are centred on the middle of that band.
		var (top, bottom) = donor.Family.Outlines(height);
		// The band's first row is top + 1, so its midpoint is (top + 1 + bottom) / 2; e.g.
		// outlines at 100 and 140 give texel 120.5.
		var plate = BackdropSlotCover.DesignY(area, border.FillStyle, height, (top + 1 + bottom) / 2.0);

		foreach (var rect in _coverRects)
		{
			if (BackdropSlotCover.TexelBox(area, border.FillStyle, texture.GetWidth(), height, rect) is not { } box)
			{
				continue;
			}

			var mid = (box.Top + box.Bottom) / 2;
			// Only rects whose texel middle lies strictly inside the band take the band's centre;
			// rects on or outside the outlines keep their own.
			if (mid <= top || mid >= bottom)
			{
				continue;
			}

			_bandCentres[rect] = (float)plate;
		}
	}

	/// <summary>
	/// Show the right-stick glyph over the host's pad scroll list's scroll bar and keep it there.
	/// </summary>
	private void UpdateStick(IOriginalPadHost host)
	{
		var list = _pad ? host.PadScrollList : null;
		var rect = new GuiRect();
		var on = list is not null && list.IsVisibleInTree() && list.OwnScrollBar is { } shownBar &&
		         shownBar.IsVisibleInTree() && list.GetParent()?.GetParent() == _view && list.Scale > 0;
		if (on)
		{
			var bar = list.OwnScrollBar;
			var area = RectOf(list);
			var s = list.Scale;
			var left = area.Left + bar.Position.X / s;
			var top = area.Top + bar.Position.Y / s;
			var w = bar.Size.X / s;
			var h = bar.Size.Y / s;
			var glyph = Math.Min(StickGlyph, Math.Max(MinGlyph, (int)h));
			rect = new GuiRect((int)MathF.Round(left + w / 2 - glyph / 2f), (int)MathF.Round(top + h / 2 - glyph / 2f), glyph, glyph);
		}

		if (!on)
		{
			if (_stickNode is { Visible: true })
			{
				_stickNode.Visible = false;
				_stickBack.Visible = false;
			}

			_stickList = null;
			return;
		}

		if (_stickNode == null)
		{
			_stickBack = AddLabel("PADHINT_RSTICK_BG", null);
			_stickNode = AddLabel("PADHINT_RSTICK", null);
		}

		if (ReferenceEquals(list, _stickList) && rect == _stickRect && _stickScale == _scale && _stickFamily == _family && _stickNode.Visible)
		{
			return;
		}

		_stickList = list;
		_stickRect = rect;
		_stickScale = _scale;
		_stickFamily = _family;
		var size = Math.Max(4, (int)MathF.Round(rect.Width * _scale));
		_stickNode.Icon = GlyphTextures.Get(Glyphs.PadFile(_family, PadButton.RightStick), size);
		_stickBack.Icon = Disc;
		_stickBack.IconAlpha = 0.85f;
		_view.Move(_stickBack, rect);
		_view.Move(_stickNode, rect);
		_stickBack.Visible = true;
		_stickNode.Visible = true;
		// Both stick controls are moved to the end of their parent so they draw above the list,
		// disc first.
		_stickBack.GetParent()?.MoveChild(_stickBack, -1);
		_stickNode.GetParent()?.MoveChild(_stickNode, -1);
	}

	/// <summary>
	/// Read the host's commands, move and switcher, and lay the hints out again if anything changed.
	/// </summary>
	public void Update(IOriginalPadHost host)
	{
		var changed = false;
		ReadOnlySpan<UiNavCommand> order = host.PadHintOrder;
		for (var i = 0; i < Slots; i++)
		{
			var command = i < order.Length ? order[i] : default;
			var tag = command != default(UiNavCommand) ? host.PadHint(command) : null;
			var button = tag != null ? _view.Find(tag) : null;
			if (button != null && button.Definition.Type is not (GuiControlType.Button or GuiControlType.CheckBox))
			{
				button = null;
			}

			// A button already claimed by an earlier slot is dropped, so one button never gets two
			// hints; earlier slots win.
			for (var j = 0; j < i && button != null; j++)
			{
				if (_buttons[j] == button)
				{
					button = null;
				}
			}

			var shown = button?.Visible ?? false;
			var disabled = button != null && (button.Disabled || button.LooksDisabled);
			var text = button?.TextOverride;
			var strRef = button == null ? -1 : host.PadHintStrRef(command);
			var rect = button != null ? RectOf(button) : default;
			var labelled = button == null || host.PadHintLabelled(command);
			var kept = button != null && host.PadHintKeepsButton(command);
			// Text is compared by reference, not value, so a new string with the same words still
			// counts as a change and relays out.
			if (command != _commands[i] || button != _buttons[i] || shown != _shown[i] || disabled != _disabled[i] ||
			    !ReferenceEquals(text, _texts[i]) || strRef != _strRefs[i] || rect != _rects[i] ||
			    labelled != _labelled[i] || kept != _kept[i])
			{
				_commands[i] = command;
				_buttons[i] = button;
				_shown[i] = shown;
				_disabled[i] = disabled;
				_texts[i] = text;
				_strRefs[i] = strRef;
				_rects[i] = rect;
				_labelled[i] = labelled;
				_kept[i] = kept;
				changed = true;
			}
		}

		(GuiControlNode From, GuiControlNode To)? move =
			host.PadMove is { } tags && _view.Find(tags.Item1) is { } from && _view.Find(tags.Item2) is { } to
				? (from, to)
				: null;
		var moveShown = move.HasValue && move.Value.From.Visible;
		if (move?.From != _move?.From || move?.To != _move?.To || moveShown != _moveShown)
		{
			_move = move;
			_moveShown = moveShown;
			changed = true;
		}

		GuiControlNode switchAfter = null;
		UiNavCommand switchCommand = default;
		if (host.PadSwitcher is { } switcher && _view.Find(switcher.Item1) is { } after)
		{
			switchAfter = after;
			switchCommand = switcher.Item2;
		}

		var switchRect = switchAfter != null ? RectOf(switchAfter) : default;
		if (switchAfter != _switchAfter || switchCommand != _switchCommand || switchRect != _switchRect)
		{
			_switchAfter = switchAfter;
			_switchCommand = switchCommand;
			_switchRect = switchRect;
			changed = true;
		}

		var panel = RootRect();
		if (panel != _panel)
		{
			_panel = panel;
			changed = true;
		}

		Refresh(changed);
		UpdateStick(host);
		UpdateBackdrop();
	}

	public void Refresh(bool changed = false)
	{
		// A layout is redone when the host reports a change or when pad use, glyph family or view
		// scale differ from those of the last Apply.
		if (changed || InputMode.PadInUse != _pad || Family() != _family || _view.Placement.Item2 != _scale)
		{
			Apply();
		}
	}

	public void SetEdges(GuiRect strip, PadButton left, PadButton right)
	{
		// _edgeLeftNode being null means the edges were never laid out, so the first call always
		// goes through even if the values match the defaults.
		if (_edgeStrip == strip && _edgeLeft == left && _edgeRight == right && _edgeLeftNode != null)
		{
			return;
		}

		_edgeStrip = strip;
		_edgeLeft = left;
		_edgeRight = right;
		Apply();
	}

	private PadFamily Family() =>
		PadFamilies.ForGlyphs(_view.Resources.Data.Options.Pelbenia.GlyphStyle, _input?.Family ?? default);

	/// <summary>
	/// Undo the last layout and lay the hints, edges, switcher and shapes out again.
	/// </summary>
	private void Apply()
	{
		if (!Godot.GodotObject.IsInstanceValid(_view))
		{
			return;
		}

		_pad = InputMode.PadInUse;
		_family = Family();
		_scale = _view.Placement.Item2;

		// Everything the last layout did is undone first: hinted flags, label visibility, covered
		// fills, the moved control and shapes; the new layout starts from the controls' own
		// extents.
		foreach (var button in _hinted)
		{
			if (Godot.GodotObject.IsInstanceValid(button))
			{
				button.PadHinted = false;
			}
		}

		_hinted.Clear();
		foreach (var (glyph, label) in _labels.Values)
		{
			glyph.Visible = false;
			label.Visible = false;
		}

		foreach (var backdrop in _coveredBackdrops)
		{
			if (Godot.GodotObject.IsInstanceValid(backdrop))
			{
				backdrop.FillTexture = null;
			}
		}

		_coveredBackdrops.Clear();
		_bandCentres.Clear();
		_coverRects.Clear();

		if (_movedNode is { } moved && Godot.GodotObject.IsInstanceValid(moved))
		{
			_view.Move(moved, moved.Definition.Extent);
		}

		_movedNode = null;
		RestoreShapes();
		ApplyEdges();
		_layout = "-";
		_rowCentre = null;
		if (_switchNode != null)
		{
			_switchNode.Visible = false;
		}

		// The switcher glyph's right edge sits a gap plus one glyph past the control it follows;
		// e.g. a control ending at 200 gives 220.
		_switchRight = _pad && _switchAfter != null ? _switchRect.Right + SwitchGap + HintGlyph : null;
		if (_pad)
		{
			ApplyHints();
			PlaceSwitcher();
		}

		// The donor is updated after the hints so its plates see the new PadHinted flags, and
		// shapes are applied last so they skip hinted and moved controls.
		UpdateBackdrop();
		ApplyShapes();
	}

	private void RestoreShapes()
	{
		foreach (var node in _shaped)
		{
			if (!Godot.GodotObject.IsInstanceValid(node))
			{
				continue;
			}

			node.SetShape(null, null);
			if (_inked.Contains(node))
			{
				node.CentreInk = false;
				node.TextAlignment = null;
			}

			_view.Move(node, node.Definition.Extent);
		}

		_shaped.Clear();
		_inked.Clear();
	}

	/// <summary>
	/// Give the footer controls inside the donor's band their shapes, laid out around the other
	/// controls in that band.
	/// </summary>
	private void ApplyShapes()
	{
		if (_donor is not { } donor || donor.Texture is not { } texture || donor.Node.Definition.Border is not { } border)
		{
			return;
		}

		var area = BackdropSlotCover.FillArea(border, RootRect());
		var height = texture.GetHeight();
		var (top, bottom) = donor.Family.Outlines(height);
		var bandTop = BackdropSlotCover.DesignY(area, border.FillStyle, height, top + 1);
		var bandBottom = BackdropSlotCover.DesignY(area, border.FillStyle, height, bottom);

		var shaped = new List<GuiControlNode>();
		var extents = new List<GuiRect>();
		var obstacles = new List<GuiRect>();
		foreach (var node in _view.Controls)
		{
			if (IsOwn(node))
			{
				continue;
			}

			var definition = node.Definition;
			var mid = definition.Extent.Top + definition.Extent.Height / 2d;
			if (mid <= bandTop || mid >= bandBottom)
			{
				continue;
			}

			if (FooterShapes.TakesShape(definition))
			{
				if (!node.PadHinted && node != _movedNode)
				{
					shaped.Add(node);
					extents.Add(definition.Extent);
				}

				continue;
			}

			var obstacle = node.Visible && definition.Extent.Width < 300 &&
			               (definition.Type is GuiControlType.Button or GuiControlType.CheckBox ||
			                (definition.Type is GuiControlType.Label or GuiControlType.ProtoItem &&
			                 (HasText(node) || definition.Border is { HasTextures: true })));
			if (obstacle)
			{
				obstacles.Add(RectOf(node));
			}
		}

		if (shaped.Count == 0)
		{
			return;
		}

		var layout = FooterShapes.Layout(extents, obstacles, bandTop, bandBottom);
		for (var i = 0; i < shaped.Count; i++)
		{
			var node = shaped[i];
			var dimension = FooterShapes.Dimension(layout[i], FooterShapes.Frame.Dimension);
			node.SetShape(FooterShapes.Frame with { Dimension = dimension }, FooterShapes.Hilight with { Dimension = dimension });
			if (layout[i] != extents[i])
			{
				_view.Move(node, layout[i]);
			}

			if (!node.CentreInk && !node.TextAlignment.HasValue && node.Definition.Text is { } text)
			{
				// Keep the horizontal alignment, centre vertically.
				node.CentreInk = true;
				// The low three alignment bits keep the horizontal setting and 16 adds vertical
				// centring.
				node.TextAlignment = (text.Alignment & 7) | 16;
				_inked.Add(node);
			}

			_shaped.Add(node);
		}
	}

	/// <summary>
	/// Put the switcher glyph just right of the control it follows, on the hints' row where there is one.
	/// </summary>
	private void PlaceSwitcher()
	{
		if (_switchAfter == null || _switchRight is not { } right)
		{
			return;
		}

		_switchNode ??= AddLabel("PADHINT_SWITCH", null);
		var pixels = Math.Max(4, (int)MathF.Round(HintGlyph * _scale));
		_switchNode.Icon = GlyphTextures.Get(Glyphs.PadFile(_family, PadButtonOf(_switchCommand)), pixels);
		var centre = _rowCentre ?? _switchRect.Top + _switchRect.Height / 2f;
		_view.Move(_switchNode, new GuiRect(right - HintGlyph, (int)MathF.Round(centre - HintGlyph / 2f), HintGlyph, HintGlyph));
		_switchNode.Visible = true;
	}

	/// <summary>
	/// Mark the hinted buttons, fill in their glyphs and labels, cover their plates and choose how
	/// the hints are laid out: in place, spread along the foot of the screen, or in rows.
	/// </summary>
	private void ApplyHints()
	{
		var shown = 0;

		int left, top, right, bottom;
		left = top = int.MaxValue;
		right = bottom = int.MinValue;
		int minHeight = int.MaxValue;

		for (var i = 0; i < Slots; i++)
		{
			var button = _buttons[i];
			if (button == null || !_shown[i])
			{
				continue;
			}

			// Kept buttons are not marked, covered or counted in the union; they still get a hint
			// when labelled, but it stays hidden in the in-place layout.
			if (_kept[i])
			{
				if (_labelled[i])
				{
					_order[shown++] = i;
				}

				continue;
			}

			var r = RectOf(button);
			left = Math.Min(left, r.Left);
			top = Math.Min(top, r.Top);
			right = Math.Max(right, r.Right);
			bottom = Math.Max(bottom, r.Bottom);
			minHeight = Math.Min(minHeight, r.Height);
			button.PadHinted = true;
			_hinted.Add(button);
			_coverRects.Add(r);

			if (_labelled[i])
			{
				_order[shown++] = i;
			}
		}

		if (_hinted.Count == 0)
		{
			return;
		}

		var union = new GuiRect(left, top, right - left, bottom - top);
		var glyphSize = Math.Max(4, (int)MathF.Round(HintGlyph * _scale));

		for (var i = 0; i < shown; i++)
		{
			var slot = _order[i];
			var button = _buttons[slot];
			var (glyphNode, labelNode) = LabelsFor(button);
			labelNode.Text = _strRefs[slot] < 0 ? button.Text ?? "" : _view.Resources.String(_strRefs[slot]);
			glyphNode.Icon = GlyphTextures.Get(Glyphs.PadFile(_family, PadButtonOf(_commands[slot])), glyphSize);
			glyphNode.IconAlpha = _disabled[slot] ? 0.4f : 1;
			labelNode.Disabled = _disabled[slot];
			var textWidth = labelNode.TextFont is { } font ? font.Measure(labelNode.Text.AsSpan()) / labelNode.TextScaleBase : 0f;
			// Each hint's width is glyph, gap, text and half a gap; e.g. 16 + 4 + 50 + 2 = 72 for
			// text 50 units wide.
			_widths[i] = HintGlyph + TextGap + (int)MathF.Ceiling(textWidth) + TextGap / 2;
		}

		// The moved control takes the place of the hinted button it is moved onto.
		if (_move is { } move && move.From.Visible && _hinted.Contains(move.To))
		{
			_coverRects.Add(RectOf(move.From));
			_view.Move(move.From, RectOf(move.To));
			_movedNode = move.From;
		}
		CoverSlots();

		if (shown == 0)
		{
			return;
		}

		var screen = _view.Layout.Root.Extent;
		var wide = screen.Width >= 640 && screen.Height >= 480;
		// On wide screens only the bottom row of the hinted buttons, as tall as the shortest one,
		// is checked for other controls.
		var strip = wide ? new GuiRect(union.Left, union.Bottom - minHeight, union.Width, minHeight) : union;
		if (OthersIn(strip))
		{
			_layout = "buttons";
			InPlace(HintGlyph, shown);
		}
		else if (wide)
		{
			_layout = "spread";
			Spread(union, HintGlyph, minHeight, shown);
		}
		else
		{
			// With no list edge found the rows are centred; otherwise they line up with the list's
			// rows.
			var set = ListRowsLeft(union);
			_layout = set == null ? "rows-centred" : "rows-left";
			Rows(union, HintGlyph, minHeight, shown, set);
		}

		for (var i = 0; i < shown; i++)
		{
			// Kept buttons show their own face in place, so their hint stays hidden there.
			if (_kept[_order[i]] && _layout == "buttons")
			{
				continue;
			}

			var (glyphNode, labelNode) = _labels[_buttons[_order[i]]];
			glyphNode.Visible = true;
			labelNode.Visible = true;
		}
	}

	/// <summary>
	/// Spread the hints evenly across the free part of the row at the foot of the hinted buttons,
	/// wrapping the labels that save most where they do not fit.
	/// </summary>
	private void Spread(GuiRect union, int glyph, int minHeight, int count)
	{
		var screen = _view.Layout.Root.Extent;
		var width = screen.Width;
		// The side margin is the smaller of the buttons' own distance from the screen edge and
		// SpreadMargin, so hints never spread further out than 64 units.
		var left = Math.Min(Math.Min(union.Left, width - union.Right), SpreadMargin);
		var floor = Math.Max(0, left);
		var ceiling = width - floor;
		var band = union.Bottom - minHeight;

		// Other controls on the row narrow the room either side.
		foreach (var node in _view.Controls)
		{
			if (!node.Visible || node.PadHinted || IsOwn(node) || !Counts(node))
			{
				continue;
			}

			var r = RectOf(node);
			if (r.Top >= union.Bottom || r.Bottom <= band || !HoldsRow(node, r, band, union.Bottom))
			{
				continue;
			}

			if (r.Right <= union.Left)
			{
				floor = Math.Max(floor, r.Right);
			}
			else if (r.Left >= union.Right)
			{
				ceiling = Math.Min(ceiling, r.Left);
			}
		}

		// A switcher left of the hints pushes the left limit past its glyph.
		if (_switchRight is { } after && _switchRect.Right <= union.Left)
		{
			floor = Math.Max(floor, after);
		}

		var extent = Math.Max(1, ceiling - floor);
		var total = 0;
		for (var i = 0; i < count; i++)
		{
			total += _widths[i];
		}

		// While the hints and their gaps do not fit, the label whose wrapping saves the most is
		// wrapped; the loop ends when none can save more.
		while (total + (count + 1) * MinSpreadGap > extent)
		{
			var worst = -1;
			var waste = 0;
			var narrow = 0;
			for (var i = 0; i < count; i++)
			{
				if (WrappedWidth(i, glyph) is not { } n)
				{
					continue;
				}

				var saved = _widths[i] - n;
				if (saved <= waste)
				{
					continue;
				}

				worst = i;
				waste = saved;
				narrow = n;
			}

			if (worst < 0)
			{
				break;
			}

			total -= waste;
			_widths[worst] = narrow;
		}

		// Spare room is shared as count + 1 equal gaps and any remainder split evenly at both
		// ends; e.g. extent 400, total 300 and 3 hints give gaps of 25.
		var gap = Math.Max(0, (extent - total) / (count + 1));
		var x = floor + Math.Max(0, (extent - total - gap * (count + 1)) / 2) + gap;

		// The row follows the band the hinted buttons' plates drew, where known.
		var traced = 0f;
		var tallied = 0;
		foreach (var button in _hinted)
		{
			var r = RectOf(button);
			if (r.Bottom <= band || BandCentre(button) is not { } centre)
			{
				continue;
			}

			traced += centre;
			tallied++;
		}

		_rowCentre = tallied > 0 ? traced / tallied : null;

		// Without a known band the glyphs sit centred in the bottom row of the shortest button.
		var y = tallied > 0 ? (int)MathF.Round(traced / tallied - glyph / 2f) : union.Bottom - glyph - Math.Max(0, (minHeight - glyph) / 2);
		for (var i = 0; i < count; i++)
		{
			Place(_buttons[_order[i]], x, y, _widths[i], glyph);
			x += _widths[i] + gap;
		}
	}

	/// <summary>
	/// The width of the hint with its label wrapped at the space giving the narrowest two lines, if
	/// that is narrower than it is now.
	/// </summary>
	private int? WrappedWidth(int slot, int glyph)
	{
		var label = _labels[_buttons[_order[slot]]].Label;
		if (label.TextFont is not { } font || label.Text is not { Length: > 0 } text)
		{
			return null;
		}

		var longest = float.MaxValue;
		var split = text.IndexOf(' ');
		while (split > 0)
		{
			// Every space is tried as the break, keeping the one whose longer line is shortest; a
			// leading space at index 0 is never used.
			longest = Math.Min(longest, Math.Max(font.Measure(text.AsSpan(0, split)), font.Measure(text.AsSpan(split + 1))));
			split = text.IndexOf(' ', split + 1);
		}

		if (longest == float.MaxValue)
		{
			return null;
		}

		var narrow = glyph + TextGap + (int)MathF.Ceiling(longest / label.TextScaleBase) + TextGap / 2;
		// A wrap is only offered when it narrows the hint, which ends the loop in Spread.
		return narrow < _widths[slot] ? narrow : null;
	}

	/// <summary>
	/// Put each hint over its own button, aligned as the button's text is.
	/// </summary>
	private void InPlace(int glyph, int count)
	{
		for (var i = 0; i < count; i++)
		{
			var slot = _order[i];
			var button = _buttons[slot];
			var rect = RectOf(button);
			var width = _widths[i];
			var align = button.Definition.Text;
			// A hint wider than its button starts at the button's left edge rather than
			// overhanging both sides.
			var x = width >= rect.Width
				? rect.Left
				: align?.AlignCenter == true ? rect.Left + (rect.Width - width) / 2 :
				align?.AlignRight == true ? rect.Right - width : rect.Left;
			var y = BandCentre(button) is { } c ? (int)MathF.Round(c - glyph / 2f) : rect.Top + (rect.Height - glyph) / 2;
			Place(button, x, y, Math.Max(width, Math.Min(width, rect.Width)), glyph);
		}
	}

	/// <summary>
	/// Stack the hints one to a row down the hinted buttons' area, each row centred, or starting at
	/// <paramref name="left"/> to line up with a list's rows.
	/// </summary>
	private void Rows(GuiRect union, int glyph, int minHeight, int count, int? left)
	{
		// The area is shared out in equal rows, none shorter than the glyph or the shortest button.
		var row = Math.Max(glyph, Math.Max(minHeight, union.Height / Math.Max(1, count)));
		for (var i = 0; i < count; i++)
		{
			var width = Math.Min(_widths[i], union.Width);
			var x = left ?? union.Left + (union.Width - width) / 2;
			var y = union.Top + i * row + (row - glyph) / 2;
			Place(_buttons[_order[i]], x, y, width, glyph);
		}
	}

	/// <summary>
	/// The centre of the band the button's plate drew, where one was found close to the button.
	/// </summary>
	private float? BandCentre(GuiControlNode button)
	{
		var rect = RectOf(button);
		// A stored centre more than 20 units above or below the button is treated as belonging to
		// another plate and ignored.
		return _bandCentres.TryGetValue(rect, out var y) && y >= rect.Top - 20 && y <= rect.Bottom + 20 ? y : null;
	}

	private void Place(GuiControlNode button, int x, int y, int width, int glyph)
	{
		var (glyphNode, labelNode) = _labels[button];
		_view.Move(glyphNode, new GuiRect(x, y, glyph, glyph));

		// The label is tall enough for two lines, centred on the glyph.
		var lines = labelNode.TextFont is { } font ? (int)MathF.Ceiling((font.Height + font.SpacingBottom) / labelNode.TextScaleBase) : glyph;
		// The label has room for two lines plus 2 units and is never shorter than the glyph, so a
		// wrapped label stays centred on it.
		var height = Math.Max(glyph, 2 * lines + 2);
		_view.Move(labelNode, new GuiRect(x + glyph + TextGap, y + glyph / 2 - height / 2, Math.Max(8, width - glyph - TextGap), height));
	}

	/// <summary>
	/// The left edge of the rows of a visible list above the hinted buttons, where it falls within them.
	/// </summary>
	private int? ListRowsLeft(GuiRect union)
	{
		foreach (var node in _view.Controls)
		{
			if (node is not GuiListBox || !node.Visible || node.Definition.ProtoItem is not { } proto)
			{
				continue;
			}

			var list = RectOf(node);
			// Only a list ending no more than 2 units below the top of the hinted buttons and
			// overlapping them sideways counts.
			if (list.Bottom > union.Top + 2 || list.Right <= union.Left || list.Left >= union.Right)
			{
				continue;
			}

			var x = proto.Extent.Left;
			if (x > union.Left && x < union.Right)
			{
				return x;
			}
		}

		return null;
	}

	/// <summary>
	/// Whether any other visible control holds a row within the given strip.
	/// </summary>
	private bool OthersIn(GuiRect union)
	{
		foreach (var node in _view.Controls)
		{
			if (!node.Visible || node.PadHinted || IsOwn(node) || !Counts(node))
			{
				continue;
			}

			var r = RectOf(node);
			if (r.Left >= union.Right || r.Right <= union.Left || r.Top >= union.Bottom || r.Bottom <= union.Top)
			{
				continue;
			}

			if (HoldsRow(node, r, union.Top, union.Bottom))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Whether a control holds the row between top and bottom: any but text does, text only where it
	/// covers at least half of the row's height.
	/// </summary>
	private static bool HoldsRow(GuiControlNode node, GuiRect r, int top, int bottom) =>
		node.Definition.Type is not (GuiControlType.Label or GuiControlType.ProtoItem) || Math.Min(r.Bottom, bottom) - Math.Max(r.Top, top) >= (bottom - top) / 2;

	/// <summary>
	/// Whether a control counts as taking room on a row.
	/// </summary>
	private static bool Counts(GuiControlNode node) =>
		node.Definition.Type is GuiControlType.Button or GuiControlType.CheckBox or GuiControlType.Slider or GuiControlType.ListBox or GuiControlType.ProtoItem or GuiControlType.ScrollBar ||
		(node.Definition.Type is GuiControlType.Label or GuiControlType.ProtoItem && HasText(node));

	/// <summary>
	/// Whether a control shows any text.
	/// </summary>
	private static bool HasText(GuiControlNode node)
	{
		if (!string.IsNullOrEmpty(node.TextOverride))
		{
			return true;
		}

		return node.Definition.Text is { } t && (!string.IsNullOrEmpty(t.Text) || t.StrRef >= 0);
	}

	/// <summary>
	/// Whether a node is one of the controls added here.
	/// </summary>
	private bool IsOwn(GuiControlNode node)
	{
		if (node == _edgeLeftNode || node == _edgeRightNode || node == _stickNode || node == _stickBack || node == _switchNode)
		{
			return true;
		}

		foreach (var (glyph, label) in _labels.Values)
		{
			if (node == glyph || node == label)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Place the edge glyphs either side of the edge strip, shown only while the pad is in use.
	/// </summary>
	private void ApplyEdges()
	{
		if (_edgeStrip is not { } strip)
		{
			return;
		}

		_edgeLeftNode ??= AddLabel("PADHINT_EDGE_L", null);
		_edgeRightNode ??= AddLabel("PADHINT_EDGE_R", null);
		_edgeLeftNode.Visible = _pad;
		_edgeRightNode.Visible = _pad;
		if (!_pad)
		{
			return;
		}

		// Edge glyphs are half the strip's height, held between 16 and 32 units.
		var size = Math.Clamp(strip.Height / 2, MinGlyph, HintGlyph * 2);
		var pixels = Math.Max(4, (int)MathF.Round(size * _scale));
		var y = strip.Top + (strip.Height - size) / 2;
		_edgeLeftNode.Icon = GlyphTextures.Get(Glyphs.PadFile(_family, _edgeLeft), pixels);
		_edgeRightNode.Icon = GlyphTextures.Get(Glyphs.PadFile(_family, _edgeRight), pixels);
		// The left glyph ends half a gap before the strip and the right one starts half a gap
		// after it.
		_view.Move(_edgeLeftNode, new GuiRect(strip.Left - size - TextGap + TextGap / 2, y, size, size));
		_view.Move(_edgeRightNode, new GuiRect(strip.Right + TextGap / 2, y, size, size));
	}

	/// <summary>
	/// A node's rect in GUI units, from its placed position and size where it has been placed.
	/// </summary>
	private static GuiRect RectOf(GuiControlNode node)
	{
		var scale = node.Scale;
		// Unplaced nodes, with no scale or width yet, fall back to their defined extent.
		return scale <= 0 || node.Size.X <= 0 ? node.Definition.Extent : new GuiRect((int)MathF.Round(node.Position.X / scale), (int)MathF.Round(node.Position.Y / scale), (int)MathF.Round(node.Size.X / scale), (int)MathF.Round(node.Size.Y / scale));
	}

	private static PadButton PadButtonOf(UiNavCommand command) => command switch
	{
		UiNavCommand.Accept => PadButton.South,
		UiNavCommand.Back => PadButton.East,
		UiNavCommand.Secondary => PadButton.West,
		UiNavCommand.Tertiary => PadButton.North,
		UiNavCommand.Start => PadButton.Start,
		UiNavCommand.PrevTab => PadButton.LeftTrigger,
		UiNavCommand.NextTab => PadButton.RightTrigger,
		UiNavCommand.PrevMember => PadButton.LeftBumper,
		_ => PadButton.RightBumper,
	};

	/// <summary>
	/// The short name of a command in the description.
	/// </summary>
	private static string Letter(UiNavCommand command) => command switch
	{
		UiNavCommand.Accept => "A",
		UiNavCommand.Back => "B",
		UiNavCommand.Secondary => "X",
		UiNavCommand.Tertiary => "Y",
		_ => command.ToString(),
	};

	/// <summary>
	/// The glyph and label controls for a button, created the first time they are asked for.
	/// </summary>
	private (GuiControlNode Glyph, GuiControlNode Label) LabelsFor(GuiControlNode button)
	{
		if (_labels.TryGetValue(button, out var existing))
		{
			return existing;
		}

		// Glyph and label tags come from the button's tag, so two buttons with the same tag give
		// controls with the same tags.
		var pair = (AddLabel("PADHINT_GLYPH_" + button.Definition.Tag, null),
			AddLabel("PADHINT_" + button.Definition.Tag, button.Definition.Text));
		_labels[button] = pair;
		return pair;
	}

	private GuiControlNode AddLabel(string tag, GuiText style)
	{
		var control = new GuiControl
		{
			Type = GuiControlType.Label,
			Tag = tag,
			Id = -1,
			Extent = new GuiRect(0, 0, 1, 1),
			// Centred both ways.
			Text = style == null ? null : new GuiText("", -1, style.Font, 17, style.Color, false),
		};
		var node = _view.AddControl(control);
		node.Visible = false;
		// Added controls ignore the mouse so they never take clicks from the buttons beneath.
		node.MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
		node.CentreInk = true;
		return node;
	}

	private string DescribeOne()
	{
		if (!_pad || !Godot.GodotObject.IsInstanceValid(_view) || !_view.IsVisibleInTree())
		{
			return null;
		}

		var text = new StringBuilder();
		for (var i = 0; i < Slots; i++)
		{
			var button = _buttons[i];
			if (button == null || !_shown[i] || !_labels.TryGetValue(button, out var pair) || !pair.Label.Visible)
			{
				continue;
			}

			text.Append(' ').Append(Letter(_commands[i])).Append('=').Append(button.Definition.Tag).Append(":\"").Append(pair.Label.Text).Append('"');
			if (_disabled[i])
			{
				text.Append("(off)");
			}

			if (_kept[i])
			{
				text.Append("(kept)");
			}
		}

		if (_movedNode != null)
		{
			text.Append(" moved=").Append(_movedNode.Definition.Tag);
		}

		if (_donor != null)
		{
			text.Append(" donor=").Append(_donor.Node.Definition.Tag).Append(':').Append(_donor.Family.Donor);
		}

		foreach (var backdrop in _coveredBackdrops)
		{
			text.Append(" covered=").Append(backdrop.Definition.Tag);
		}

		if ((_stickNode?.Visible ?? false) && _stickList != null)
		{
			text.Append(" rstick=").Append(_stickList.Definition.Tag);
		}

		if ((_switchNode?.Visible ?? false) && _switchAfter != null)
		{
			text.Append(" switch=").Append(PadButtonOf(_switchCommand)).Append('@').Append(_switchAfter.Definition.Tag);
		}

		if (_edgeLeftNode?.Visible ?? false)
		{
			text.Append(" edges=").Append(_edgeLeft).Append('/').Append(_edgeRight);
		}

		// Row centre and plates are only added when some hint or glyph was described.
		if (text.Length > 0 && _rowCentre is { } band)
		{
			text.Append(" band=").Append(band.ToString("0.#", CultureInfo.InvariantCulture));
		}

		if (text.Length > 0 && _donor != null)
		{
			text.Append(" plates=").Append(_donor.Describe());
		}

		return text.Length != 0 ? $"gui={_view.GuiName} layout={_layout} glyphs={_family}{text}" : null;
	}

	/// <summary>
	/// A one-line description of the hints every live GUI shows.
	/// </summary>
	public static string Describe()
	{
		var parts = new List<string>();
		foreach (var hints in Live)
		{
			if (hints.DescribeOne() is { } part)
			{
				parts.Add(part);
			}
		}

		return parts.Count != 0 ? "padhints: " + string.Join("; ", parts) : "padhints: none";
	}
}
