namespace Pelbenia.Core.Mods;

/// <summary>
/// Replace some code in a function
/// </summary>
public sealed record ModCode(string Script, byte[] Find, byte[] With, int Expect) {

    /// <summary>
    /// Wildcard for <c>Script</c>; denotes that any script could match
    /// </summary>
    public const string AnyScript = "*";
    
    /// <summary>
    /// Indicates whether this <c>ModCode</c> could apply for any script
    /// </summary>
    public bool ForEveryScript => AnyScript == Script;
}
