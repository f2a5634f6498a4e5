using Pelbenia.Core.World;

namespace Pelbenia.Core.Mods;

/// <summary>
/// The merged credential set, indexed by feat: which granter feats count
/// toward a feat for a character holding one of them. A mod with no
/// credentials grants nothing.
/// </summary>
public sealed class FeatCredentials
{
    private readonly Dictionary<int, int[]> _grantedBy;

    /// <summary>
    /// Merges the credentials, unioning the granters of each feat.
    /// </summary>
    public FeatCredentials(IEnumerable<ModFeatCredential> credentials)
    {
        var index = new Dictionary<int, HashSet<int>>();
        foreach (var credential in credentials)
        {
            if (!index.TryGetValue(credential.Feat, out var granters))
                index[credential.Feat] = granters = [];
            // Several credentials for one feat merge, so the granters of every credential for it
            // count.
            granters.UnionWith(credential.GrantedBy);
        }
        // Each feat's granters are deduplicated and sorted ascending, so {7, 3, 7} becomes [3, 7].
        _grantedBy = index.ToDictionary(p => p.Key, p => p.Value.Order().ToArray());
    }

    /// <summary>
    /// Designated granters of a feat, ascending; empty for a
    /// feat nothing credits.
    /// </summary>
    public IReadOnlyList<int> GrantersOf(int feat) =>
        _grantedBy.TryGetValue(feat, out var granters) ? granters : [];

    /// <summary>
    /// Whether the character counts as holding the feat: one of the
    /// feat's granters is among its feats or its bonus feats.
    /// </summary>
    public bool Grants(CreatureObject creature, int feat) =>
        _grantedBy.TryGetValue(feat, out var granters) &&
        granters.Any(granter => creature.Feats.Contains(granter) || creature.BonusFeats.Contains(granter));
}
