using System.Collections.Generic;

using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// Changes a property list: the properties of <c>From</c>, without those in
    /// <c>Without</c>, plus those in <c>Plus</c>.
    /// </summary>
    public sealed record ModProperties(ResourceId From, IReadOnlyList<int> Without, IReadOnlyList<IReadOnlyDictionary<string, long>> Plus);
}
