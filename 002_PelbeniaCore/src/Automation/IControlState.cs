using Pelbenia.Core.World;

namespace Pelbenia.Core.Automation;

/// <summary>
/// What automation reads from the running game: its clock, pause and conversation state,
/// its objects and its open windows.
/// </summary>
public interface IControlState
{
    /// <summary>Whether a world is loaded.</summary>
    bool Loaded { get; }

    /// <summary>The frame count.</summary>
    long Frame { get; }

    /// <summary>An opaque stamp on the loaded world - equal while the same world stays loaded.</summary>
    object WorldIdentity { get; }

    /// <summary>The game clock, in seconds.</summary>
    double WorldTime { get; }

    /// <summary>Whether the world is paused.</summary>
    bool Paused { get; }

    /// <summary>Why the world is held back - <c>null</c> while it runs on its own.</summary>
    string? PauseReason { get; }

    /// <summary>Whether a conversation is open, whether replies wait in it, and a summary of it.</summary>
    bool InConversation { get; }
    /// <summary>
    /// Meaningful only while InConversation is true.
    /// </summary>
    bool RepliesWaiting { get; }
    string? ConversationSummary { get; }

    /// <summary>The object a name means - null when there is no such object.</summary>
    GameObject? Find(string name);

    /// <summary>Whether <paramref name="obj"/> is settled doing nothing.</summary>
    bool IsIdle(GameObject obj);

    // Defaulted, so a host that carries none of these pieces still fits.

    /// <summary>The pending module's id - <c>null</c> when none.</summary>
    public string? PendingModule => null;

    /// <summary>The game's transcript stream - <c>null</c> when the host has none.</summary>
    public LogTap? Log => null;

    /// <summary>The prompt windows open now.</summary>
    public IReadOnlyList<OpenPrompt> Prompts => [];

    /// <summary>Whether the game makes a view for <paramref name="obj"/> - <c>null</c> when it cannot say.</summary>
    public bool? HasView(GameObject? obj) => null;

    /// <summary>What an object's drawn view last faced - <c>null</c> when unknown.</summary>
    public float? DrawnFacing(GameObject obj) => null;

    /// <summary>The open conversation - <c>null</c> when none.</summary>
    public Conversation? Talk => null;

    /// <summary>The route status of the open conversation's dialog - <c>null</c> when none.</summary>
    public DialogRouteStatus? Route => null;

    /// <summary>A dotted path's value (<c>obj.field</c>) - null when the path is unset.</summary>
    public string? ReadProperty(string path) => null;
}
