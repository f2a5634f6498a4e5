/*
 * Calls WipeParty only when no party member has at least 1 hit point. The check is skipped while
 * the game is over, while loading or when there is no leader.
 */
namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>Wipe the party once every member is down.</summary>
    private void CheckWholePartyDown()
    {
        if (GameOver || Loading || Leader == null)
        {
            return;
        }

        IReadOnlyList<CreatureObject> party = PartyMembers;
        // An empty member list never triggers a wipe.
        if (party.Count == 0)
        {
            return;
        }

        foreach (CreatureObject member in party)
        {
            if (member.CurrentHitPoints >= 1)
            {
                return;
            }
        }

        WipeParty();
    }
}
