using System;
using Godot;

namespace Pelbenia.Game.Automation;

/// <summary>
/// Mirrors Godot's output into the tap, so engine messages,
/// push_error and push_warning calls land in the same buffer as
/// our ConsoleLog mirror. Messages written by the ConsoleLog
/// writer thread are skipped, since they are already in the tap.
/// </summary>
public sealed partial class GodotLogTap : Logger
{
    private readonly Pelbenia.Core.Automation.LogTap _tap;

    public GodotLogTap(Pelbenia.Core.Automation.LogTap tap)
    {
        _tap = tap;
    }

    public override void _LogMessage(string message, bool error)
    {
        // Writes made on the ConsoleLog writer thread are already in the tap, so adding them here
        // would log each line twice.
        if (!ConsoleLog.IsWriterThread)
            _tap.Add(message.TrimEnd('\n'));
    }

    public override void _LogError(
        string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType,
        Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
    {
        // Godot's error types arrive as an int; any value outside 1–3 is reported as a plain
        // error.
        string kind = errorType switch
        {
            1 => "WARNING",
            2 => "SCRIPT ERROR",
            3 => "SHADER ERROR",
            _ => "ERROR",
        };
        // Falls back to the raw code when no rationale is given, so the entry is never empty.
        string body = rationale.Length > 0 ? rationale : code;
        _tap.Add($"{kind}: {body}");
    }
}
