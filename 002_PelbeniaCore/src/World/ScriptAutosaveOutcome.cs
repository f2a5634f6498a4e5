using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.World;

/// <summary>
/// A frame-boundary scripted request's outcome: nothing requested, the save performed, the
/// fallback with no module running, still waiting, or dropped.
/// </summary>
public enum ScriptAutosaveOutcome { None, Save, Fallback, Waiting, Dropped }
