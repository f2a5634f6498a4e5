namespace Pelbenia.Core.Ui;

/// <summary>
/// Gamepad focus movement between widgets, shared by every screen that has more than one
/// widget. Deliberately free of any rendering or input types: the client converts its own
/// widget rectangle into a <see cref="FocusRect"/> and decides separately which widgets
/// are focusable and which are drawn.
/// </summary>
/// <remarks>
/// Direction is y-DOWN screen space: <see cref="FocusDirection.Up"/> is -y.
/// </remarks>
public static class FocusNavigation
{
	/// <summary>
	/// How much the sideways distance counts against a candidate that does not overlap
	/// the current widget across the pressed direction.
	/// </summary>
	public const float SidewaysWeight = 2f;

	/// <summary>
	/// Index into <paramref name="targets"/> of the widget to move to from
	/// <paramref name="current"/>, or <c>-1</c> when there is nowhere to go.
	/// </summary>
	/// <param name="enabled">
	/// Which widgets may take focus at all — visible and not disabled. Defaults to all.
	/// Disabled widgets are skipped rather than jumped over, so moving through a hidden
	/// button still lands on the next visible one.
	/// </param>
	public static int Next(
		IReadOnlyList<FocusRect> targets,
		int current,
		FocusDirection direction,
		Func<int, bool>? enabled = null)
	{
		if (current < 0 || current >= targets.Count)
		{
			// Nothing focused yet (or the focused widget was just removed): land on the
			// first reachable one, which is what "pressing a direction with nothing
			// selected" means everywhere else.
			for (int i = 0; i < targets.Count; i++)
			{
				if (enabled == null || enabled(i))
				{
					return i;
				}
			}
			return -1;
		}

		// Only reached with current in range, so indexing is safe here.
		FocusRect from = targets[current];
		int best = -1;
		float bestScore = float.MaxValue;

		for (int i = 0; i < targets.Count; i++)
		{
			if (i == current || (enabled != null && !enabled(i)))
			{
				continue;
			}

			FocusRect to = targets[i];
			float ahead;
			float across;
			bool overlaps;
			switch (direction)
			{
				case FocusDirection.Up:
					// Measured centre to centre, so a tall neighbour whose centre is level with
					// the current widget counts as not ahead.
					ahead = from.CenterY - to.CenterY;
					across = MathF.Abs(to.CenterX - from.CenterX);
					// Open intervals: widgets that only touch at an edge do not overlap, so cells
					// of a unit grid overlap only their own column.
					overlaps = to.X < from.X + from.Width && from.X < to.X + to.Width;
					break;
				case FocusDirection.Down:
					ahead = to.CenterY - from.CenterY;
					across = MathF.Abs(to.CenterX - from.CenterX);
					overlaps = to.X < from.X + from.Width && from.X < to.X + to.Width;
					break;
				case FocusDirection.Left:
					ahead = from.CenterX - to.CenterX;
					across = MathF.Abs(to.CenterY - from.CenterY);
					overlaps = to.Y < from.Y + from.Height && from.Y < to.Y + to.Height;
					break;
				default:
					ahead = to.CenterX - from.CenterX;
					across = MathF.Abs(to.CenterY - from.CenterY);
					overlaps = to.Y < from.Y + from.Height && from.Y < to.Y + to.Height;
					break;
			}

			// Not in the pressed direction at all — including "level with the current one".
			// Pressing down must never move sideways.
			if (ahead <= 0.5f)
			{
				continue;
			}

			// Along the pressed axis is what matters; across it only counts against a
			// widget that does not overlap the current one.
			float score = ahead + (overlaps ? 0f : SidewaysWeight * across);
			// Strict less-than keeps the lowest index on a tie, so equal scores always resolve the
			// same way.
			if (score < bestScore)
			{
				bestScore = score;
				best = i;
			}
		}

		return best;
	}

	/// <summary>
	/// <see cref="Next"/> for a screen whose focusable widgets are arranged as a
	/// <paramref name="columns"/>-wide grid in index order, one unit per cell.
	/// </summary>
	/// <remarks>
	/// With <paramref name="wrap"/>, a press that runs off the edge of the grid comes back
	/// in on the far side: Left and Right shift the other widgets by one whole row's width,
	/// so Right off a row's last widget leads to its first; Up and Down shift them by the
	/// grid's whole height, so Down off the last row leads to the first row.
	/// </remarks>
	public static int NextInGrid(
		int count,
		int columns,
		int current,
		FocusDirection direction,
		Func<int, bool>? enabled,
		bool wrap = true)
	{
		if (count <= 0 || columns <= 0)
		{
			return -1;
		}

		var rects = new FocusRect[count];
		for (int i = 0; i < count; i++)
		{
			// Each index becomes a unit cell at (column, row); for columns 3, index 4 sits at (1,
			// 1). A short last row simply has fewer cells.
			rects[i] = new FocusRect(i % columns, i / columns, 1f, 1f);
		}

		int found = Next(rects, current, direction, enabled);
		// Wrapping is only tried when an in-range widget found nothing ahead; an unfocused or
		// out-of-range current already got the first enabled widget from Next.
		if (found >= 0 || !wrap || current < 0 || current >= count)
		{
			return found;
		}

		// Shift every other widget one whole grid along the pressed direction and search
		// again: the nearest one beyond the edge is where the wrap lands.
		float rows = (count + columns - 1) / columns;
		(float shiftX, float shiftY) = direction switch
		{
			FocusDirection.Up => (0f, -rows),
			FocusDirection.Down => (0f, rows),
			FocusDirection.Left => (-columns, 0f),
			_ => (columns, 0f)
		};
		for (int i = 0; i < count; i++)
		{
			if (i != current)
			{
				// The current widget stays put so every shifted widget lies beyond the edge. For 3
				// columns, Right from index 2 at x 2 sees index 0 at x 3, one unit ahead, and
				// picks it.
				rects[i] = rects[i] with { X = rects[i].X + shiftX, Y = rects[i].Y + shiftY };
			}
		}
		return Next(rects, current, direction, enabled);
	}
}
