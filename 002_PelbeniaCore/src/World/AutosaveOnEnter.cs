namespace Pelbenia.Core.World;

/// <param name="Save">Whether autosave inputs allow a save attempt.</param>
/// <param name="Reason">Diagnostic reason code, if any.</param>
public readonly record struct AutosaveOnEnter(bool Save, string? Reason);
