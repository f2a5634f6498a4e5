namespace Pelbenia.Core.World.Commands;

/// A command's way of saying it couldn't do what it was asked.
public sealed class ConsoleException(string message) : Exception(message)
{
}
