namespace Pelbenia.Core.World;

/// <summary>Which play path chooses a character's idle animation.</summary>
public enum IdleRole
{
    /// <summary>A party member other than the leader: keeps its idle.</summary>
    Follower,

    /// <summary>The keyboard-piloted leader: the hold decides ready versus pause.</summary>
    Keyboard,

    /// <summary>Every other character: the new-idle gate's rules.</summary>
    Other
}
