namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// Chains a script onto another one, to run after it.
    /// </summary>
    public sealed record ModHook(string Script, string After);
}
