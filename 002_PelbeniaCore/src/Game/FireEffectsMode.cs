/*
 * Fire effects setting: original or enhanced, numbered 0 and 1.
 */
namespace Pelbenia.Core.Game
{
    public enum FireEffectsMode
    {
        Original,
        Enhanced
    }
}
