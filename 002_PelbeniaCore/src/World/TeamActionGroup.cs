namespace Pelbenia.Core.World;

/// <summary>The group requests an action is queued with (see <see cref="ActionQueue"/>).</summary>
public static class TeamActionGroup
{
    /// <summary>Joins the queue's last group, so the action goes with the ones queued before it.</summary>
    public const int AllTeam = ActionQueue.JoinLastGroup;
}
