namespace Pelbenia.Core.Scripting;

/// <summary>
///     The instruction budget and call depth of one script run, shared by the
///     machines the run is made up of.
/// </summary>
public sealed class ScriptRunBudget
{
    public const int InstructionLimit = 131_072;

    /// <summary>
    ///     The deepest call nesting a run may reach.
    /// </summary>
    public const int CallDepthLimit = 128;

    /// <summary>
    /// Fields instead of auto-properties so the machines can update them directly through the
    /// internal setters.
    /// </summary>
    internal int Executed;
    internal int Depth;
    internal bool SpentByKnownLoop;
    /// <summary>
    /// Defaults to InstructionLimit and is overridden only through InstructionCap at
    /// initialisation.
    /// </summary>
    internal readonly int Limit = InstructionLimit;

    public int InstructionsExecuted { get => Executed; internal set => Executed = value; }

    public int CallDepth { get => Depth; internal set => Depth = value; }

    public int InstructionCap { get => Limit; init => Limit = value; }

    /// <summary>
    ///     Back at zero before a new run.
    /// </summary>
    internal void Reset()
    {
        Executed = 0;
        Depth = 0;
        SpentByKnownLoop = false;
    }
}
