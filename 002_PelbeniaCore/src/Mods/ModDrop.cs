namespace Pelbenia.Core.Mods;

/// <summary>
/// Drop a script function (will also elide the parameters)
/// </summary>
public sealed record ModDrop(string Script, string Function, int Expect);
