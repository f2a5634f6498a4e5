/*
 * Save type: a normal save or a PC autosave.
 */
namespace Pelbenia.Core.Game
{
    public enum SaveKind
    {
        Normal,
        PcAutosave
    }
}
