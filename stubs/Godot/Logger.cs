// Stand-in for Godot 4.5's logger API (Logger, ScriptBacktrace, OS.AddLogger / OS.RemoveLogger),
// which the Godot 4.4.1 C# API this game builds against lacks. It keeps the game's log tap
// compiling; the 4.4.1 engine has no hook that hands its messages to a C# logger, so a logger
// added here is kept but never called. Drop this file when the game builds against Godot 4.5.
namespace Godot;

/// <summary>Receives the engine's messages and errors once added with <see cref="OS"/>.AddLogger.</summary>
public partial class Logger : RefCounted
{
    public virtual void _LogMessage(string message, bool error)
    {
    }

    public virtual void _LogError(string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
    {
    }
}

/// <summary>A script call stack handed to <see cref="Logger._LogError"/>.</summary>
public partial class ScriptBacktrace : RefCounted
{
}

public static class OSLoggers
{
    private static readonly List<Logger> Loggers = new();

    extension(OS)
    {
        /// <summary>Adds a logger; it stays referenced until removed.</summary>
        public static void AddLogger(Logger logger)
        {
            lock (Loggers)
                if (!Loggers.Contains(logger))
                    Loggers.Add(logger);
        }

        public static void RemoveLogger(Logger logger)
        {
            lock (Loggers)
                Loggers.Remove(logger);
        }
    }
}
