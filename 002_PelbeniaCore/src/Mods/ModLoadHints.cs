namespace Pelbenia.Core.Mods;

using System;
using System.Collections.Generic;

using Pelbenia.Core.Mods.Workshop;

// Where the early mods sit in the load order: the restoration mods, then the
// community patches, ahead of the mods that have no known place.
public static class ModLoadHints
{
    public const string K1CommunityPatch = "k1-community-patch";
    public const string K2CommunityPatch = "k2-community-patch";

    public const string Tslrcm = "tslrcm";
    public const string K1Restoration = "k1-restoration";

    // The mods that load first, in this order.
    static readonly string[] Early = [Tslrcm, K1Restoration, K1CommunityPatch, K2CommunityPatch];

    // A known Workshop item counts as the mod it stands for.
    public static int? Rank(string id) =>
        Array.IndexOf(Early, KnownWorkshopItems.OfModId(id)?.StandsFor ?? id) is var at and not -1
            ? at
            : null;

    // The early mods are the base the rest of the load order builds on.
    public static bool IsBase(string id) => Rank(id) is not null;

    public static int InsertAt(IReadOnlyList<string> order, string id)
    {
        if (Rank(id) is not { } early)
        {
            // A mod with no known place goes at the end.
            return order.Count;
        }
        var i = 0;
        // Stops at the first mod with no known place or a higher rank: order [tslrcm,
        // k1-community-patch, x] with k1-restoration (rank 1) gives 1.
        while (i < order.Count && Rank(order[i]) is { } at && at <= early)
        {
            i++;
        }
        return i;
    }
}
