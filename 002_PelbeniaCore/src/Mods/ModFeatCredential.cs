using System.Collections.Generic;

namespace Pelbenia.Core.Mods
{
    /// <summary>
    /// Grants a feat, together with the entries that grant it.
    /// </summary>
    public sealed record ModFeatCredential(int Feat, IReadOnlyList<int> GrantedBy);
}
