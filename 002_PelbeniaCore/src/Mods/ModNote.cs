namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// A reminder attached to a fix of a mod, for follow-ups the engine cannot do.
    /// </summary>
    public sealed record ModNote(string ModId, string FixId, string Text);
}
