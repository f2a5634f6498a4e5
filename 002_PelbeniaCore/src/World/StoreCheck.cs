using Pelbenia.Core.Game;

namespace Pelbenia.Core.World;

/// <summary>
/// One condition a store transaction is checked against before anything is charged, with
/// the string reference shown on failure and the limit that applied.
/// </summary>
public sealed record StoreCheck(StoreCheckKind Kind, ItemObject Item, int StrRef = 0, int Limit = 0);
