namespace Pelbenia.Core.World;

/// <summary>
/// One answer of the autosave Decide() gate, naming the reason behind it.
/// </summary>
/// <param name="Save">Whether Decide() would start an autosave into the new module.</param>
/// <param name="Reason">The modulesave.2da row behind the answer, or what stopped it.</param>
public readonly record struct AutosaveOnEnter(bool Save, string Reason);
