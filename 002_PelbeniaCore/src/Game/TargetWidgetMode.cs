/*
 * Target widget placement: dynamic, floating or cornered.
 */
namespace Pelbenia.Core.Game
{
    public enum TargetWidgetMode
    {
        Dynamic,
        Floating,
        Cornered
    }
}
