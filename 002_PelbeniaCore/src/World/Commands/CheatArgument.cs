/*
 * Lists the argument shapes a command can take; None is zero, the default.
 */
namespace Pelbenia.Core.World.Commands;

public enum CheatArgument
{
    None,
    Text,
    Int,
}
