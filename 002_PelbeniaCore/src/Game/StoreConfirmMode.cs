/*
 * Store confirm setting: Vanilla, Expensive or Never.
 */
namespace Pelbenia.Core.Game
{
    public enum StoreConfirmMode
    {
        Vanilla,
        Expensive,
        Never
    }
}
