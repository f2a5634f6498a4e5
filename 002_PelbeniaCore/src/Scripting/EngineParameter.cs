namespace Pelbenia.Core.Scripting;

/// <summary>A function parameter with its source default.</summary>
public sealed record EngineParameter(NwType Type, string Name, string Default);
