/*
 * Result of one reply step: pick a reply, reached, or failed.
 */
namespace Pelbenia.Core.Automation
{
    public enum ReplyStepKind
    {
        Pick,
        Reached,
        Failed
    }
}
