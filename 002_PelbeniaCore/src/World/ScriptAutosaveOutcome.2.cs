namespace Pelbenia.Core.World;

/// <summary>What one notification attempt decided, the column markers being nwscript/nwsscript banners in K1a.</summary>
public enum ScriptAutosaveOutcome
{
    /// <summary>
    /// None is zero, meaning no attempt was made.
    /// </summary>
    None,

    /// <summary>Between area transition and load end: bank it for the next dt rather than drop it.</summary>
    Waiting,
    /// <summary>
    /// Fallback and Dropped follow Save, so code that compares by order must keep this sequence.
    /// </summary>
    Save,
    Fallback,
    Dropped,
}
