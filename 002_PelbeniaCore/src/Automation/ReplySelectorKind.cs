/*
 * How a reply is chosen: by position, last, index, text or route.
 */
namespace Pelbenia.Core.Automation
{
    public enum ReplySelectorKind
    {
        Position,
        Last,
        ReplyIndex,
        Text,
        Route
    }
}
