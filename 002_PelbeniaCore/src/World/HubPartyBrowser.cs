using System.Linq;

namespace Pelbenia.Core.World;

/// <summary>
/// The hub's party browser: the shown slot and two member buttons, with arrows
/// that page through the party when it has more than two others.
/// </summary>
public sealed class HubPartyBrowser
{
	public const int Player = -1;
	public const int Unset = -2;
	/// <summary>
	/// Slots run 0 to 8; the player is slot -1, which no scan can reach.
	/// </summary>
	private const int LastSlot = 8;

	public int Shown { get; private set; } = Player;
	public int Button1 { get; private set; } = Unset;
	public int Button2 { get; private set; } = Unset;

	/// <summary>
	/// Whether the arrows are shown: only when more than two slots are available.
	/// </summary>
	public bool ArrowsVisible { get; private set; }

	/// <summary>Opens on the player.</summary>
	public void Open(IReadOnlyCollection<int> available)
	{
		Shown = Player;
		Button1 = Button2 = Unset;
		Refresh(available);
	}

	/// <summary>
	/// Fills the buttons from the available slots, starting at the first button's slot.
	/// </summary>
	public void Refresh(IReadOnlyCollection<int> available)
	{
		ArrowsVisible = available.Count > 2;

		var found = new List<int>(2);
		void Walk(int from, int to)
		{
			for (int slot = from; slot <= to && found.Count < 2; slot++)
				if (slot != Shown && available.Contains(slot) && !found.Contains(slot))
					found.Add(slot);
		}

		int from = Button1 switch
		{
			Unset => Shown == Player ? LastSlot + 1 : Shown + 1,
			Player => 0,
			var lost => lost,
		};

		Walk(from, LastSlot);

		// The player gets a button whenever someone else is shown.
		if (found.Count < 2 && Shown != Player && !found.Contains(Player))
			found.Add(Player);
		// Wraps round to slots below the start. The player is added before these, so when someone
		// else is shown the player comes ahead of the lower slots.
		Walk(0, Math.Min(from, LastSlot + 1) - 1);

		Button1 = found.Count > 0 ? found[0] : Unset;
		Button2 = found.Count > 1 ? found[1] : Unset;
	}

	/// <summary>
	/// A click on a member button shows that member.
	/// </summary>
	public bool Click(int button, IReadOnlyCollection<int> available)
	{
		int slot = button == 1 ? Button1 : Button2;
		if (slot == Unset) return false;

		Shown = slot;
		// Without arrows the buttons are rebuilt from the start; with arrows, clicking button 1
		// keeps paging from where button 2 was.
		if (!ArrowsVisible) Button1 = Unset;
		else if (button == 1) Button1 = Button2;
		Refresh(available);
		return true;
	}

	/// <summary>
	/// Pages the buttons one slot down.
	/// </summary>
	public bool Left(IReadOnlyCollection<int> available)
	{
		if (Button1 == Unset || !ArrowsVisible) return false;
		int shown = Button1;
		Button2 = shown;
		int next = Below(shown - 1, available);
		// Past the lowest slot: the player, else wrap round from the top.
		if (next is Unset) next = Shown != Player && Button2 != Player ? Player : Below(LastSlot, available, Button2);
		Button1 = next is Unset ? shown : next;
		return true;
	}

	/// <summary>
	/// Pages the buttons one slot up.
	/// </summary>
	public bool Right(IReadOnlyCollection<int> available)
	{
		if (Button2 == Unset || !ArrowsVisible) return false;
		int shown = Button2;
		Button1 = shown;
		int next = Above(shown == Player ? 0 : shown + 1, available);
		// Past the highest slot: the player, else wrap round from the bottom.
		if (next is Unset) next = Shown != Player && Button1 != Player ? Player : Above(0, available, Button1);
		Button2 = next is Unset ? shown : next;
		return true;
	}

	/// <summary>
	/// Shows the next available slot, wrapping round to the player.
	/// </summary>
	public void Next(IReadOnlyCollection<int> available)
	{
		int from = Shown == Player ? 0 : Shown + 1;
		Shown = Above(from, available);
		if (Shown == Unset) Shown = Player;
		Button1 = Unset;
		Refresh(available);
	}

	private int Below(int from, IReadOnlyCollection<int> available, int exclude = Unset)
	{
		// A start above the last slot is clamped, and a negative one gives Unset straight away.
		for (int slot = Math.Min(from, LastSlot); slot >= 0; slot--)
			if (slot != Shown && slot != exclude && available.Contains(slot))
				return slot;
		return Unset;
	}

	private int Above(int from, IReadOnlyCollection<int> available, int exclude = Unset)
	{
		for (int slot = Math.Max(0, from); slot <= LastSlot; slot++)
			if (slot != Shown && slot != exclude && available.Contains(slot))
				return slot;
		return Unset;
	}

	/// <summary>
	/// The slots of the world's browsable party members.
	/// </summary>
	public static IReadOnlyCollection<int> AvailableIn(GameWorld world)
	{
		var members = new HashSet<int>();
		foreach (var (entry, _) in world.BrowsableNpcs())
			members.Add(entry);
		return members;
	}

	/// <summary><see cref="AvailableIn"/> for <paramref name="world"/>'s party.</summary>
	public void Open(GameWorld world)
		=> Open(AvailableIn(world));

	/// <inheritdoc cref="Click(int,IReadOnlyCollection{int})"/>
	public bool Click(int button, GameWorld world)
		=> Click(button, AvailableIn(world));

	/// <inheritdoc cref="Next(IReadOnlyCollection{int})"/>
	public void Next(GameWorld world)
		=> Next(AvailableIn(world));

	/// <inheritdoc cref="Left(IReadOnlyCollection{int})"/>
	/// <inheritdoc cref="Right(IReadOnlyCollection{int})"/>
	public bool Arrow(bool right, GameWorld world)
		=> right ? Right(AvailableIn(world)) : Left(AvailableIn(world));

	/// <summary>The creature in a slot; null if there is none.</summary>
	public static CreatureObject? CreatureOf(GameWorld world, int slot)
	{
		if (slot == Player) return world.Leader;
		foreach (var (entry, runner) in world.BrowsableNpcs())
			if (entry == slot) return runner;
		return null;
	}

	/// <summary>The shown slot's creature; the leader if there is none.</summary>
	public CreatureObject? ShownCreature(GameWorld world)
		=> CreatureOf(world, Shown) ?? world.Leader;

	/// <summary>The creature on a button; null if the button is empty.</summary>
	public CreatureObject? ButtonCreature(GameWorld world, int button)
	{
		int slot = button switch { 1 => Button1, 2 => Button2, _ => Unset };
		return slot is Unset ? null : CreatureOf(world, slot);
	}
}
