namespace Pelbenia.Core.World;

/// <summary>
/// Steering helpers for party following: acceleration, braking, look-ahead and turning.
/// </summary>
internal static class FollowSteering
{
	// Acceleration and deceleration, in m/s².
	public const float Accel = 10f;

	public const float Decel = 15f;

	// Turn rate, in rad/s.
	public const float TurnRate = 4f;

	// Look-ahead time, and the bounds of the look-ahead distance.
	public const float LookAheadTime = .25f;

	public const float LookAheadMin = .6f;

	public const float LookAheadMax = 2;

	public const float TLead = .2f;

	public const float OvershootStand = .6f;

	public const float StartGap = .05f;

	/// <summary>
	/// The highest speed from which the creature can still stop within
	/// <paramref name="distance"/>, allowing for one step of <paramref name="dt"/>.
	/// </summary>
	public static float StoppingSpeed(float distance, float dt)
	{
		float decel = Decel * dt / 2;
		// This solves v·dt/2 + v²/(2·Decel) = distance for v. For example, distance 1.2 and dt 0
		// give sqrt(2·15·1.2) = 6 m/s.
		return MathF.Max(0f, MathF.Sqrt(decel * decel + 2 * Decel * MathF.Max(0f, distance)) - decel);
	}

	/// <summary>
	/// Look-ahead distance for the speed, in metres, clamped to
	/// <see cref="LookAheadMin"/>–<see cref="LookAheadMax"/>.
	/// </summary>
	public static float LookAhead(float speed)
		=> Math.Clamp(LookAheadTime * speed, LookAheadMin, LookAheadMax);

	/// <summary>
	/// The highest speed at which a turn of <paramref name="off"/> can be made within
	/// <paramref name="distance"/>.
	/// </summary>
	public static float TurnCap(float distance, float off)
	{
		// A heading change near 0 or π puts no cap on speed; callers ask only up to a quarter turn.
		float factor = MathF.Abs(MathF.Sin(off));
		return factor < 1e-4f
			? float.PositiveInfinity
			: TurnRate * distance / (2 * factor);
	}

	/// <summary>
	/// The speed after one step of <paramref name="dt"/> toward <paramref name="wanted"/>.
	/// </summary>
	public static float Accelerate(float speed, float wanted, float dt)
	{
		return wanted > speed
			? MathF.Min(wanted, speed + Accel * dt)
			: MathF.Max(wanted, speed - Decel * dt);
	}

	/// <summary>
	/// Wrap the angle to between π and −π, so turning from one angle onto another
	/// takes the direct way round.
	/// </summary>
	public static float Wrap(float angle)
	{
		// A remainder keeps the sign of the angle, so one correction at most brings it into (−π,
		// π].
		angle %= 2 * MathF.PI;
		if (angle > MathF.PI)
			angle -= 2 * MathF.PI;
		else if (angle <= -MathF.PI)
			angle += 2 * MathF.PI;
		return angle;
	}

	/// <summary>
	/// The facing after turning no more than
	/// <see cref="TurnRate"/> times <paramref name="dt"/> from <paramref name="from"/> toward
	/// <paramref name="to"/>, without overshooting it.
	/// </summary>
	public static float Turn(float from, float to, float dt)
	{
		float difference = Wrap(to - from);
		float step = TurnRate * dt;
		return Wrap(from + Math.Clamp(difference, -step, step));
	}
}
