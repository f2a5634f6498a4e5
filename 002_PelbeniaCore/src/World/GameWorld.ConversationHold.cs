namespace Pelbenia.Core.World;

public sealed partial class GameWorld
{
    /// <summary>The creatures whose rounds a running conversation holds, with the owner that holds them.</summary>
    private readonly Dictionary<CreatureObject, GameObject> _conversationHeld = new();

    /// <summary>
    /// Per frame: while a conversation runs, the combat rounds of creatures hostile to the leader
    /// that take no part in it, nor fight a cutscene round, are held, so no one strikes the party in
    /// mid-dialogue; once it has ended, the rounds it held go on.
    /// </summary>
    private void HoldHostilesInConversation()
    {
        if (Conversation is { Ended: false } conversation && Leader is { } leader)
        {
            foreach (GameObject obj in Objects)
            {
                if (obj is CreatureObject { Destroyed: false, IsDead: false, InCombat: true } hostile
                    && !hostile.Round.CutsceneRound && !hostile.Round.PauseHeld && !InConversation(hostile)
                    && Factions.IsEnemy(this, hostile, leader) && _conversationHeld.TryAdd(hostile, conversation.Owner))
                {
                    Pause(hostile.Round, conversation.Owner, 0f, true);
                    if (Trace) Log($"[trace] {Time:0.000}s {hostile}: round held by the conversation");
                }
            }
            return;
        }
        if (_conversationHeld.Count == 0) return;
        // Only a hold the conversation still has is released; one taken over since is left alone.
        foreach ((CreatureObject held, GameObject owner) in _conversationHeld)
            if (held.Round.PauseHeld && ReferenceEquals(held.Round.PausedBy, owner))
                UnpauseRound(held.Round);
        _conversationHeld.Clear();
    }

    /// <summary>Whether a creature's swing goes unseen: it takes part in a running conversation,
    /// which holds its clips, outside a cutscene round.</summary>
    private bool SwingUnseenInConversation(CreatureObject creature) =>
        !creature.Round.CutsceneRound && InConversation(creature);
}
