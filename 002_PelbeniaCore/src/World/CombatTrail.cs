using System.Collections.Generic;

namespace Pelbenia.Core.World;

/// <summary>
/// Other holds the counterpart's id; the meaning of the text and value fields depends on Kind.
/// </summary>
internal readonly record struct CombatTrailEntry(
	double Time,
	CombatTrailKind Kind,
	uint Other,
	string? Text,
	string? Text2,
	int Value,
	int Value2);

/// <summary>
/// Per-creature combat bookkeeping between delivery times: when it last acted and was last
/// attacked, by whom, how often since it acted, whether it was reported, and a ring of the
/// most recent trail entries.
/// </summary>
internal sealed class CombatTrail
{
	/// <summary>
	/// Once 40 entries are held, each new Add overwrites the oldest.
	/// </summary>
	public const int Capacity = 40;
	private readonly CombatTrailEntry[] _entries = new CombatTrailEntry[Capacity];
	private int _next;
	private int _count;

	public double LastActedAt;
	/// <summary>
	/// Starts at negative infinity so that any elapsed-time check sees a creature that was never
	/// attacked as attacked long ago.
	/// </summary>
	public double LastAttackedAt = double.NegativeInfinity;
	public uint LastAttacker;
	public int AttackedSinceActed;
	public bool Reported;

	public void Add(in CombatTrailEntry entry)
	{
		// _next always points at the oldest slot once the ring is full, so it is both the next
		// write and the place to overwrite.
		_entries[_next] = entry;
		_next = (_next + 1) % Capacity;
		if (_count < Capacity)
		{
			_count++;
		}
	}

	/// <summary>Recorded deliveries, oldest first.</summary>
	public IEnumerable<CombatTrailEntry> Entries()
	{
		// Adding Capacity keeps the modulo non-negative. With 40 held and _next at 5, start is (5
		// - 40 + 40) % 40 = 5, the oldest entry.
		var start = (_next - _count + Capacity) % Capacity;
		for (var i = 0; i < _count; i++)
		{
			yield return _entries[(start + i) % Capacity];
		}
	}
}
