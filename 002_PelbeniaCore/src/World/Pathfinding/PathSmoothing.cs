using System.Numerics;

namespace Pelbenia.Core.World.Pathfinding;

/// <summary>
/// Path smoothing in three passes and a final corner-cutting pass: the first subdivides long legs, the second also skips
/// ahead to the farthest line-clear point, the third only skips. All tests are line tests at a margin above perspace (grid
/// input uses perspace itself and subdivides from the short leg length).
/// </summary>
public static class PathSmoothing
{
	public const float LongLeg = 5;
	public const float ShortLeg = 1.1f;
	public const float LineMargin = 0.001f;
	public const float CornerCosine = 0.9f;

	/// <summary>10ms - the time slice of one SlicedRun pass, in microseconds.</summary>
	public const long Slice = 10000;

	public static List<Vector3> Smooth(IPathPlanningHost host, List<Vector3> path, float perspace, bool grid)
	{
		// Grid input is tested at perspace itself, other input at perspace plus LineMargin.
		var reach = grid ? perspace : perspace + LineMargin;

		// Grid paths already have short legs, so they are subdivided from ShortLeg rather than
		// LongLeg.
		var input = Pass(host, path, reach, true, false, grid ? ShortLeg : LongLeg);
		input = Pass(host, input, reach, true, true, ShortLeg);
		input = Pass(host, input, reach, false, true, 0);

		return CutCorners(host, input, perspace);
	}

	private static bool Clear(IPathPlanningHost host, Vector3 from, Vector3 to, float radius)
		=> host.LineClear(from, GameGeometry.Flat(to), radius, false);

	/// <summary>One smoothing pass run to completion: optionally skips ahead to the farthest line-clear input point, and
	/// optionally splits legs at least threshold long into 1m steps.</summary>
	public static List<Vector3> Pass(IPathPlanningHost host, List<Vector3> input, float radius, bool subdivide, bool skip, float threshold)
	{
		var pass = new PassRun(input, subdivide, skip, threshold);
		pass.Run(host, radius, null);
		return pass.Output;
	}

	/// <summary>Cuts corners: where a corner admits a line-clear diagonal, it replaces the corner, and the diagonal's own
	/// corners are cut once more.</summary>
	public static List<Vector3> CutCorners(IPathPlanningHost host, List<Vector3> input, float perspace)
	{
		if (input.Count < 3)
			return [.. input];

		var output = new List<Vector3> { input[0] };
		for (var i = 1; i < input.Count - 1; i++)
		{
			var previous = output[^1];
			var corner = input[i];
			var next = input[i + 1];
			Vector3 backDiagonal, forwardDiagonal;
			if (CutCorner(host, previous, corner, next, perspace) is { } cut)
				(backDiagonal, forwardDiagonal) = cut;
			else
			{
				output.Add(corner);
				continue;
			}

			// The diagonal's two new corners are cut in turn; each cut replaces a corner with two
			// points.
			if (CutCorner(host, previous, backDiagonal, forwardDiagonal, perspace) is { } middle)
			{
				output.Add(middle.Start);
				output.Add(middle.End);
				if (CutCorner(host, middle.End, forwardDiagonal, next, perspace) is { } forward)
				{
					output.Add(forward.Start);
					output.Add(forward.End);
				}
				else
				{
					output.Add(forwardDiagonal);
				}
			}
			else
			{
				output.Add(backDiagonal);
				if (CutCorner(host, backDiagonal, forwardDiagonal, next, perspace) is { } backward)
				{
					output.Add(backward.Start);
					output.Add(backward.End);
				}
				else
				{
					output.Add(forwardDiagonal);
				}
			}
		}

		output.Add(input[^1]);
		return output;
	}

	/// <summary>The longest line-clear diagonal across the corner: its ends lie on the incoming and outgoing legs at the same
	/// fraction of the shorter leg, found by bisection down to 10cm. Null for a degenerate leg, a corner straighter than
	/// CornerCosine, or when no diagonal is clear.</summary>
	public static (Vector3 Start, Vector3 End)? CutCorner(IPathPlanningHost host, Vector3 previous, Vector3 corner, Vector3 next, float perspace)
	{
		var incoming = GameGeometry.Flat(corner) - GameGeometry.Flat(previous);
		var outgoing = GameGeometry.Flat(next) - GameGeometry.Flat(corner);
		var incomingLength = incoming.Length();
		var outgoingLength = outgoing.Length();
		if (incomingLength < 0.0001f || outgoingLength < 0.0001f)
			return null;

		var incomingDirection = incoming / incomingLength;
		var outgoingDirection = outgoing / outgoingLength;
		// A dot of at least 0.9 means the turn is under about 26 degrees and is left as is.
		if (Vector2.Dot(incomingDirection, outgoingDirection) >= CornerCosine)
			return null;

		// The diagonal ends are measured along the shorter leg so they never pass the far ends of
		// either leg.
		var reach = MathF.Min(incomingLength, outgoingLength);
		var fraction = 0.5f;
		var step = 0.25f;
		(Vector3 Start, Vector3 End)? diagonal = null;

		do
		{
			var back = GameGeometry.Flat(corner) - incomingDirection * (fraction * reach);
			var forward = GameGeometry.Flat(corner) + outgoingDirection * (fraction * reach);
			var start = new Vector3(back, host.Floor(back, corner.Z));
			if (host.LineClear(start, forward, perspace, false))
			{
				diagonal = (start, new Vector3(forward, host.Floor(forward, corner.Z)));
				fraction += step;
			}
			else
			{
				fraction -= step;
			}

			step /= 2;
		} while (step * reach > 0.1f);

		return diagonal;
	}

	/// <summary>
	/// The three smoothing passes and the corner cut, advanced in slices of Slice microseconds: Continue returns false while
	/// work remains and true once Result holds the smoothed path.
	/// </summary>
	public sealed class SlicedRun
	{
		private readonly float _perspace;
		private readonly float _radius;
		private PassRun _run;
		private int _pass = 1;

		public SlicedRun(List<Vector3> raw, float perspace)
		{
			_perspace = perspace;
			_radius = perspace + LineMargin;
			_run = new PassRun(raw, true, false, LongLeg);
		}

		public List<Vector3>? Result { get; private set; }

		public bool Continue(IPathPlanningHost host)
		{
			while (true)
			{
				// Each pass keeps its own Slice; after a slice runs out the method returns and the
				// same pass resumes next call.
				if (!_run.Run(host, _radius, Slice))
					return false;

				if (_pass == 3)
				{
					Result = CutCorners(host, _run.Output, _perspace);
					return true;
				}

				_pass++;
				_run = _pass == 2
					? new PassRun(_run.Output, true, true, ShortLeg)
					: new PassRun(_run.Output, false, true, 0);
			}
		}
	}

	/// <summary>One smoothing pass that can be resumed: Run returns false when its slice ran out before the pass finished.</summary>
	private sealed class PassRun
	{
		private readonly List<Vector3> _input;
		private readonly bool _subdivide;
		private readonly bool _skip;
		private readonly float _threshold;
		private readonly Stack<Vector3> _pending;
		private int _i;

		public PassRun(List<Vector3> input, bool subdivide, bool skip, float threshold)
		{
			_input = input;
			_subdivide = subdivide;
			_skip = skip;
			_threshold = threshold;
			_pending = new Stack<Vector3>();
			// The input must hold at least one point; its first point always starts the output.
			Output = [_input[0]];
		}

		public List<Vector3> Output { get; }

		public bool Run(IPathPlanningHost host, float radius, long? slice)
		{
			var started = slice.HasValue ? host.Microseconds : 0;
			var last = _input.Count - 1;
			while (_i < last || _pending.Count > 0)
			{
				var from = Output[^1];
				var skipped = 0;
				if (_skip)
				{
					// Tries the farthest input points first, halving the span while it is large.
					for (var span = last - _i; span > 0; span = span >= 5 ? span / 2 : span - 1)
					{
						if (Clear(host, from, _input[_i + span], radius))
						{
							skipped = span;
							break;
						}
					}
				}

				Vector3 next;
				bool fromInput;
				if (skipped > 0)
				{
					_i += skipped;
					next = _input[_i];
					// A skip to a later input point discards pending subdivision points of the
					// abandoned leg.
					_pending.Clear();
					fromInput = true;
				}
				else if (_pending.Count > 0)
				{
					next = _pending.Pop();
					fromInput = false;
				}
				else
				{
					_i++;
					next = _input[_i];
					fromInput = true;
				}

				if (_subdivide && fromInput)
				{
					var offset = GameGeometry.Flat(next) - GameGeometry.Flat(from);
					var length = offset.Length();
					if (length >= _threshold)
					{
						var direction = offset / length;
						_pending.Push(next);
						// Points are pushed from the far end back, so popping yields them in
						// walking order 1m apart; a 3.5m leg gives points at 1, 2 and 3m, then the
						// end.
						for (var metres = 1; length - metres > 0; metres++)
						{
							var distance = length - metres;
							var point = GameGeometry.Flat(from) + direction * distance;
							// Each point's height is interpolated along the leg and then floored
							// from there.
							_pending.Push(new Vector3(point, host.Floor(point, from.Z + (next.Z - from.Z) * (distance / length))));
						}

						next = _pending.Pop();
					}
				}

				Output.Add(next);
				if (slice is { } budget && host.Microseconds - started > budget)
					return false;
			}

			return true;
		}
	}
}
