namespace Pelbenia.Core.Scripting;

/// <summary>What a value is, for whoever answers for a hook's contract.</summary>
public enum HookType { Object, Int, Float, Bool, String, Effect, Location, Vector, Event, Talent }

/// <summary>An input or an output of a hook.</summary>
public sealed record HookInput(string Name, HookType Type,
    string? Note = null, HookEnum? Values = null);
