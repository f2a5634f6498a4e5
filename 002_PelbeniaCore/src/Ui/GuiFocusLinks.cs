using Pelbenia.Core.Formats.Gui;

namespace Pelbenia.Core.Ui;

/// <summary>
/// A gamepad-focusable widget as <see cref="GuiFocusLinks"/> sees it: its stable id (the
/// value a <c>MoveTo</c> link names), where it is, and where the authored template says
/// focus should go.
/// </summary>
/// <remarks>
/// The id is not the index. Links name widgets by id, so the order of the target list
/// does not decide which widget a link reaches.
/// </remarks>
public readonly record struct GuiFocusTarget(int Id, FocusRect Rect, GuiMoveTo? MoveTo);

/// <summary>
/// Gamepad focus movement that honours each widget's authored pad links, falling back to
/// a geometric search where a widget has no link in the pressed direction.
/// </summary>
public static class GuiFocusLinks
{
	/// <summary>
	/// How much the sideways distance counts against a candidate in the geometric
	/// fallback. A widget wired with a pad field is reached through that field, so
	/// sideways distance cannot misroute a press the template already answered.
	/// </summary>
	public const float SidewaysWeight = 2f;

	/// <summary>
	/// Index into <paramref name="targets"/> of the widget to move to from
	/// <paramref name="current"/>, or <c>-1</c> when there is nowhere to go.
	/// </summary>
	public static int Next(
		IReadOnlyList<GuiFocusTarget> targets,
		int current,
		FocusDirection direction,
		Func<int, bool>? enabled = null)
	{
		// Nothing focused yet, or the focused widget left the list this frame: land on
		// the top-left one the caller enabled.
		if (current < 0 || current >= targets.Count)
		{
			return First(targets, enabled);
		}

		int linked = Linked(targets, current, direction, enabled);
		return linked >= 0 ? linked : Generated(targets, current, direction, enabled);
	}

	/// <summary>
	/// The unfocused landing widget: topmost-leftmost among the enabled.
	/// </summary>
	public static int First(IReadOnlyList<GuiFocusTarget> targets, Func<int, bool>? enabled = null)
	{
		int best = -1;
		for (int i = 0; i < targets.Count; i++)
		{
			if (enabled != null && !enabled(i))
			{
				continue;
			}
			FocusRect r = targets[i].Rect;
			if (best < 0)
			{
				best = i;
				continue;
			}
			FocusRect b = targets[best].Rect;
			// Ties on Y go to the smaller X; exact ties keep the earlier index.
			if (r.Y < b.Y || (r.Y == b.Y && r.X < b.X))
			{
				best = i;
			}
		}
		return best;
	}

	/// <summary>
	/// Follow the pad link in <paramref name="direction"/>: the index of the linked widget,
	/// following on through the links of disabled widgets, or of a nearer widget sitting
	/// between the two. -1 when a widget on the way carries no links, the field is
	/// negative, names no widget, or leads back to the current one.
	/// </summary>
	public static int Linked(IReadOnlyList<GuiFocusTarget> targets, int current, FocusDirection direction, Func<int, bool>? enabled = null)
	{
		int from = current;
		// Hops are capped at the list size so a ring of disabled widgets linking to each other
		// ends with -1 instead of looping.
		for (int hops = 0; hops < targets.Count; hops++)
		{
			// A widget with no MoveTo declares no edge; report that rather than treating
			// the missing fields as -1.
			if (targets[from].MoveTo is not { } pad)
			{
				return -1;
			}

			int link = direction switch
			{
				FocusDirection.Up => pad.Up,
				FocusDirection.Down => pad.Down,
				FocusDirection.Left => pad.Left,
				_ => pad.Right
			};
			if (link < 0)
			{
				return -1;
			}

			int index = IndexOfId(targets, link);
			// A link back to the starting widget, directly or through disabled ones, counts as no
			// move.
			if (index < 0 || index == current)
			{
				return -1;
			}

			if (enabled == null || enabled(index))
			{
				int between = Between(targets, current, index, direction, enabled);
				// A nearer enabled widget in the same lane overrides the authored link, so a link
				// that skips over a visible widget still stops at it.
				return between >= 0 ? between : index;
			}

			from = index; // disabled: keep following that widget's own pad
		}
		return -1;
	}

	// Where the linked widget is ahead of the current one, the nearest enabled widget
	// that is also ahead, closer than the linked one and along the row being crossed
	// takes the press instead. -1 when the linked widget is not ahead or nothing sits
	// between.
	private static int Between(
		IReadOnlyList<GuiFocusTarget> targets,
		int from,
		int to,
		FocusDirection direction,
		Func<int, bool>? enabled)
	{
		FocusRect origin = targets[from].Rect;
		float reach = Ahead(origin, targets[to].Rect, direction);
		if (reach <= 0.5f)
		{
			return -1;
		}

		int between = -1;
		// Starts at the linked widget's distance so only strictly nearer candidates win.
		float best = reach;
		for (int i = 0; i < targets.Count; i++)
		{
			if (i == from || i == to || (enabled != null && !enabled(i)))
			{
				continue;
			}
			FocusRect candidate = targets[i].Rect;
			float ahead = Ahead(origin, candidate, direction);
			if (ahead <= 0.5f || ahead >= best || !Overlaps(origin, candidate, direction))
			{
				continue;
			}
			best = ahead;
			between = i;
		}
		return between;
	}

	private static float Ahead(FocusRect from, FocusRect to, FocusDirection direction) => direction switch
	{
		FocusDirection.Up => from.CenterY - to.CenterY,
		FocusDirection.Down => to.CenterY - from.CenterY,
		FocusDirection.Left => from.CenterX - to.CenterX,
		_ => to.CenterX - from.CenterX
	};

	// Whether b shares a's span across the pressed direction.
	private static bool Overlaps(FocusRect a, FocusRect b, FocusDirection direction) => direction switch
	{
		FocusDirection.Up or FocusDirection.Down => b.X < a.X + a.Width && a.X < b.X + b.Width,
		_ => b.Y < a.Y + a.Height && a.Y < b.Y + b.Height,
	};

	/// <summary>
	/// The geometric search for a widget with no usable link in
	/// <paramref name="direction"/>: among the enabled targets ahead, the nearest one
	/// overlapping across the press, else the best-scored one no further across than
	/// ahead, else the best-scored one at all. -1 when nothing is ahead.
	/// </summary>
	public static int Generated(IReadOnlyList<GuiFocusTarget> targets, int current, FocusDirection direction, Func<int, bool>? enabled = null)
	{
		// Assumes current is in range; Next checks that before calling here.
		FocusRect from = targets[current].Rect;
		int overlap = -1, aligned = -1, any = -1;
		float overlapScore = float.MaxValue, alignedScore = float.MaxValue, anyScore = float.MaxValue;
		for (int i = 0; i < targets.Count; i++)
		{
			if (i == current || (enabled != null && !enabled(i)))
			{
				continue;
			}
			FocusRect to = targets[i].Rect;

			float ahead = Ahead(from, to, direction);

			if (ahead <= 0.5f)
			{
				continue;
			}
			float across = direction is FocusDirection.Up or FocusDirection.Down
				? MathF.Abs(to.CenterX - from.CenterX)
				: MathF.Abs(to.CenterY - from.CenterY);
			float score = ahead + SidewaysWeight * across;
			// The overlap pick ranks by distance ahead only, and requires across no larger than
			// ahead, so a far diagonal widget never beats one straight ahead.
			if (across <= ahead && Overlaps(from, to, direction) && ahead < overlapScore)
			{
				overlapScore = ahead;
				overlap = i;
			}
			if (across <= ahead && score < alignedScore)
			{
				alignedScore = score;
				aligned = i;
			}
			if (score < anyScore)
			{
				anyScore = score;
				any = i;
			}
		}
		// Tiers in order: overlapping, then within 45 degrees, then anything ahead.
		return overlap >= 0 ? overlap : aligned >= 0 ? aligned : any;
	}

	// The first target carrying the id; there is no index fallback for an id no
	// target has.
	private static int IndexOfId(IReadOnlyList<GuiFocusTarget> targets, int id)
	{
		for (int i = 0; i < targets.Count; i++)
		{
			// Duplicate ids resolve to the lowest index.
			if (targets[i].Id == id)
			{
				return i;
			}
		}
		return -1;
	}
}
