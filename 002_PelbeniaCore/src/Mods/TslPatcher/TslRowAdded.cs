namespace Pelbenia.Core.Mods.TslPatcher;

/// <summary>
/// A row a mod added to a 2DA: the table, the row's index and its label.
/// </summary>
public sealed record TslRowAdded(string Table, int Row, string Label);
