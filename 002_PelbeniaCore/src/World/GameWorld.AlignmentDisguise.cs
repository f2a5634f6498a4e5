/*
 * Sets a creature's appearance to row. A creature not yet disguised goes through PutOnDisguise;
 * one already disguised keeps DisguisedFrom, gets the new row and is then moved by MoveToSafeSpot.
 */
namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
	public void ApplyAlignmentDisguise(CreatureObject creature, int row)
	{
		if (creature.AppearanceType == row)
			return;
		if (!creature.DisguisedFrom.HasValue)
		{
			PutOnDisguise(creature, row);
			return;
		}
		if (Trace)
			Log($"[trace] {creature}: alignment disguise {creature.AppearanceType} → {row} (true {creature.DisguisedFrom})");
		SetAppearance(creature, row);
		MoveToSafeSpot(creature);
	}
}
