using System.Collections.Generic;

namespace Pelbenia.Core.Mods;

// A mod that did not start, and why.
public sealed record ModLeftOut(string Id, string Version, string Reason)
{
    /// <summary>
    /// TrimEnd drops the trailing space left by an empty Version, so Id "foo" with Version "" gives
    /// "foo: reason", not "foo : reason".
    /// </summary>
    public override string ToString() => $"{Id} {Version}".TrimEnd() + ": " + Reason;
}

// The result of the mod list: the mods in order plus the mods that did not
// start, each with its reason.
public sealed record ModStartList(IReadOnlyList<Mod> Mods, IReadOnlyList<ModLeftOut> LeftOut);
