namespace Pelbenia.Core.World;

/// <summary>How the animation loop restores a creature once a canned one-shot (emote, taunt, gesture) finishes.</summary>
public enum TurnAnimationKind
{
    /// <summary>
    /// Anything else: combat attacks, spellcasting, doors, use object and the servermode emotes, all of which
    /// return to loop 1.
    /// </summary>
    Other,

    /// <summary>Characters running (loop 2): only anim_default gets that restore.</summary>
    Running,

    /// <summary>Characters readying a weapon (loop 2): emotes return there.</summary>
    Ready,

    /// <summary>Characters idling (loop 2): anim_default returns there.</summary>
    Idle,

    /// <summary>
    /// anim_itemloop and anim_itemready set the turn bit ($7c) on this list row for which DoAnimTurn wins on a per-dt
    /// tie.
    /// </summary>
    TurnClip,
    /// <summary>
    /// HeadTurn is the last value; Other is zero, so an unset kind restores to loop 1.
    /// </summary>
    HeadTurn,
}
