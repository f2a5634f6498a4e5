namespace Pelbenia.Core.World;

/// <summary>
/// The conversation state the world keeps between its conversations: the running one, the dialog
/// flags and holds, the dialogue locks, and who leads once it is over. The world reads and writes
/// it through its own properties of the same names.
/// </summary>
public sealed class ConversationHost
{
    /// <summary>The world makes one for itself; the state holds no reference back to it.</summary>
    public ConversationHost(GameWorld world)
    {
    }

    public Conversation? Conversation { get; set; }
    public bool DialogState { get; set; }
    public bool HoldFade { get; set; }
    public int ConversationsBegun { get; set; }

    /// <summary>Set by a posted conversation event, so the begin it leads to passes a set dialog state once.</summary>
    public bool ForcedBegin { get; set; }

    public string DialogAmbientTrack { get; set; } = "";
    public int DialogCameraCount { get; set; }
    public bool DevicesActive { get; set; }
    public uint PostDialogLeader { get; set; }
    public Func<bool>? PartySelectionShown { get; set; }

    public bool ConversationIgnoresStartRange { get; set; }

    /// <summary>Participant names a node may play without, as the dialogue file names them.</summary>
    public HashSet<string> ConversationIgnoredObjects { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool ConversationUseLeader { get; set; }

    /// <summary>World time until which the player's activation is held after a conversation ends.</summary>
    public double ActivationHeldUntil { get; set; }

    /// <summary>World time until which holstering waits after a weapon scene.</summary>
    public double HolsterHeldUntil { get; set; }

    /// <summary>The dialogue locks on the world's objects and the player character.</summary>
    public DialogLocks DialogLocks { get; set; } = new();

    /// <summary>The player-character locks a conversation raised: the conversation, the list and the player id.</summary>
    public List<(Conversation, DialogLock, uint)> ConversationPlayerLocks { get; } = new();

    /// <summary>What the dialogue locks identify the un-swapped player character by.</summary>
    public uint OriginalPlayerId { get; set; }
}
