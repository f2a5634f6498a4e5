namespace Pelbenia.Core.Game;

/// <summary>One row of bindablekeys.2da: a physical key, its name, the string that names it and whether it may be rebound.</summary>
public sealed record BindableKey(int Id, string KeyName, int KeyNameStrRef, bool Bindable);
