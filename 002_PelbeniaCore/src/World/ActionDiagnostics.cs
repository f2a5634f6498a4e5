using System.Text;
using Pelbenia.Core.Scripting;

namespace Pelbenia.Core.World;

/// <summary>
/// Observation of queue edits the game made behind a writer's back, and of commands that came to
/// nothing behind a free one (<see cref="GameObject.Actions"/>).
/// </summary>
internal static class ActionDiagnostics
{
    /// <summary>
    /// One line where a set-state wiped a queue that held actions, with what the queue kept.
    /// </summary>
    public static void NoteStateWipe(GameWorld world, CreatureObject creature, int state, string? before)
    {
        if (before == null)
            return;
        string afterRef = Snapshot(creature) ?? "";
        world.Log($"actions: set-state {state} wiped {creature}'s queue at {world.Time:0.000}s: {before}"
                  + (afterRef.Length > 0 ? " (kept: " + afterRef + ")" : ""));
    }

    public static string? Snapshot(GameObject obj)
    {
        if (obj.Actions.Count == 0)
            return null;
        var sb = new StringBuilder();
        foreach (ObjectAction action in obj.Actions)
        {
            if (sb.Length > 0)
                sb.Append(", ");
            sb.Append(Name(action));
        }
        return sb.ToString();
    }

    public static void NoteRefused(GameWorld world, GameObject self, ObjectAction action, EngineCall call)
    {
        if (self is not CreatureObject creature
            || (!world.IsPartyMember(creature) && action is not JumpAction and not MoveAction))
            return;
        world.Log($"actions: {creature} is uncommandable at {world.Time:0.000}s: {Name(action)}"
                  + $" from '{call.Vm.RunningProgram.Name}' not queued");
    }

    private static string Name(ObjectAction action)
    {
        string name = action.GetType().Name;
        return name.EndsWith("Action", System.StringComparison.Ordinal) && name.Length > 6
            ? name[..^6] : name;
    }
}
