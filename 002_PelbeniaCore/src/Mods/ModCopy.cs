using System.Collections.Generic;

using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// Adds a copy of an entry under a new key. Fields given in <c>Set</c> replace the
    /// copied ones.
    /// </summary>
    public sealed record ModCopy(
        ResourceId Source,
        ResourceId As,
        IReadOnlyDictionary<string, object> Set,
        ModProperties? Properties);
}
