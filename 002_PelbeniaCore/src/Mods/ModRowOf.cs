using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// Names one entry of one table. <paramref name="Label"/> is the name a
    /// report gives the entry.
    /// </summary>
    public sealed record ModRowOf(ResourceId Table, string? Label);
}
