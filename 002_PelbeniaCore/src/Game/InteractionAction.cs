/*
 * Interaction kinds, numbered from None 0 to Bash 9.
 */
namespace Pelbenia.Core.Game
{
    public enum InteractionAction
    {
        None,
        Open,
        Close,
        Locked,
        Use,
        Talk,
        Attack,
        DisableMine,
        RecoverMine,
        Bash
    }
}
