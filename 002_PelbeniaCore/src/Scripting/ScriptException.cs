namespace Pelbenia.Core.Scripting;

/// <summary>
///     Raised when a script run fails, for instance on an instruction limit.
/// </summary>
public sealed class ScriptException : Exception
{
    public ScriptException(string message) : base(message)
    {
    }

    /// <summary>
    /// -1 when no instruction address was recorded.
    /// </summary>
    public int Address { get; init; } = -1;
    public NcsProgram? Program { get; init; }
    /// <summary>
    /// Set when the run stopped on the instruction budget instead of failing in the script itself.
    /// </summary>
    public bool InstructionLimit { get; init; }

    /// <summary>
    ///     Whether the failure is an expected one.
    /// </summary>
    public bool Expected { get; init; }
}
