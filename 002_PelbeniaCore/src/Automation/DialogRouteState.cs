/*
 * Progress of a dialog route: still going, reached or failed.
 */
namespace Pelbenia.Core.Automation
{
    public enum DialogRouteState
    {
        Going,
        Reached,
        Failed
    }
}
