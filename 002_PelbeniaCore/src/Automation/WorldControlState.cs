using Pelbenia.Core.World;

namespace Pelbenia.Core.Automation;

/// <summary>
/// The inputs the control queries read, for the overworld process.
/// </summary>
public sealed class WorldControlState : IControlState
{
    /// <summary>The live world, or null between loads.</summary>
    public GameWorld? World { get; set; }

    /// <summary>Whether the traveller has reached its destination.</summary>
    public bool Arrived { get; set; }

    /// <summary>Whether the traveller has arrived and no module change is still pending.</summary>
    public bool Loaded
        => Arrived && World?.PendingModuleChange is null;

    /// <summary>The module a queued transition will load, or null when no module load is pending.</summary>
    public string? PendingModule
        => World?.PendingModuleChange?.Module;

    /// <summary>The framestep counter, for timeouts that must be deterministic under framestep.</summary>
    public long Frame { get; set; }

    /// <summary>Whether anything outside the world still keeps an object going after its own actions have run out.</summary>
    public Func<GameObject, bool>? ExtraBusy { get; set; }

    /// <summary>The process' log.</summary>
    public LogTap? Log { get; set; }

    /// <summary>The dialogue prompts currently on offer, or an empty sequence when none are.</summary>
    public Func<IReadOnlyList<OpenPrompt>>? PromptSource { get; set; }

    /// <summary>
    /// An unset source reads as no prompts rather than null, so callers can always count or iterate
    /// the result.
    /// </summary>
    public IReadOnlyList<OpenPrompt> Prompts
        => PromptSource?.Invoke() ?? Array.Empty<OpenPrompt>();

    /// <summary>Whether the client has a view for an object: a received AddObject with nothing removed.</summary>
    public Func<GameObject, bool>? ViewSource { get; set; }

    /// <summary>
    /// Null means no view source is wired up, which is distinct from false, a source that reports
    /// no view for the object.
    /// </summary>
    public bool? HasView(GameObject obj)
        => ViewSource?.Invoke(obj);

    /// <summary>The facing the client last drew an object at, read back from its render.</summary>
    public Func<GameObject, float?>? DrawnFacingSource { get; set; }

    /// <summary>
    /// Null both when no source is wired up and when the source has no drawn facing for the object.
    /// </summary>
    public float? DrawnFacing(GameObject obj)
        => DrawnFacingSource?.Invoke(obj);

    /// <summary>The talk the world currently holds, with its reply options, or null out of one.</summary>
    public Conversation? Talk
        => World?.Conversation;

    /// <summary>The state of the dialogue route being followed, or null when there is none.</summary>
    public DialogRouteStatus? Route { get; set; }

    /// <summary>The world, for the client's change count.</summary>
    public object? WorldIdentity
        => World;

    /// <summary>The world's clock, the server's current time.</summary>
    public double WorldTime
        => World?.Time ?? 0.0;

    /// <summary>Whether the whole simulation is held, whichever part requested it.</summary>
    public bool Paused
        => World?.IsPaused ?? false;

    /// <summary>What is holding the simulation, or None without a world.</summary>
    public string PauseReason
        => World?.PausedBy.ToString() ?? "None";

    /// <summary>Whether a conversation is still running on the server: a point a reply must not be served at.</summary>
    public bool InConversation
    {
        get
        {
            // Read once into a local so the null test and the Ended test see the same
            // conversation.
            var t = World?.Conversation;

            // A conversation the world still holds but has marked ended no longer counts as
            // running.
            return t is not null && !t.Ended;
        }
    }

    /// <summary>Whether the node the conversation stands on has replies left to choose over.</summary>
    public bool RepliesWaiting
        => ControlQueries.RepliesWaiting(World?.Conversation);

    /// <summary>The same, as a short line for a report and a log entry.</summary>
    public string ConversationSummary
        => ControlQueries.Summary(World?.Conversation);

    /// <summary>The object with a tag, or null when no object on the area has that tag.</summary>
    public GameObject? Find(string name)
        => World is { } world ? ControlQueries.Find(world, name) : null;

    /// <summary>Whether an object has nothing taking and nothing running: no actions queued and no special one playing.</summary>
    public bool IsIdle(GameObject obj)
        => obj.Actions.Count is 0 && ExtraBusy?.Invoke(obj) is not true;

    /// <summary>A path on the running game, '/' the root and '.' between members. Null when the path does not resolve.</summary>
    public string? ReadProperty(string path)
        => DebugCommands.Registry.ReadProperty(World, path);
}
