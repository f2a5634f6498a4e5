namespace Pelbenia.Core.World;

/// <summary>
/// The menus' party controls: the party browser in a party-hub module, the leader and the party members' buttons
/// elsewhere.
/// </summary>
public static class MenuPartyControls
{
    /// <summary>Opens the browser when the menu opens in a party-hub module.</summary>
    public static void Opened(GameWorld world, HubPartyBrowser hub)
    {
        if (world.IsPartyHubModule) hub.Open(world);
    }

    /// <summary>Whether the open menu is the browser - every rule in this file branches on it.</summary>
    public static bool Browsing(GameWorld world) => world.IsPartyHubModule;

    /// <summary>The creature the player type and inventory headers show - the browser's portrait.</summary>
    /// <returns>Null for an empty browser slot.</returns>
    public static CreatureObject? Shown(GameWorld world, HubPartyBrowser hub) =>
        world.IsPartyHubModule ? hub.ShownCreature(world) : world.Leader;

    /// <summary>True while the shown creature is the leader.</summary>
    public static bool ShowsLeader(GameWorld world, HubPartyBrowser hub) =>
        !world.IsPartyHubModule || hub.Shown == -1;

    /// <summary>A button's creature - outside the browser, party member 1 or 2.</summary>
    public static CreatureObject? ButtonCreature(GameWorld world, HubPartyBrowser hub, int button)
    {
        if (world.IsPartyHubModule) return hub.ButtonCreature(world, button);
        var members = world.PartyMembers; // two buttons, one per other seat
        // Index 0 is skipped and only 1 and 2 are allowed, as long as that many members exist. Any
        // other button gives null.
        return button >= 1 && button < members.Count && button <= 2 ? members[button] : null;
    }

    /// <summary>Whether the browser's arrows show.</summary>
    public static bool ArrowsVisible(GameWorld world, HubPartyBrowser hub) =>
        world.IsPartyHubModule && hub.ArrowsVisible;

    /// <summary>The change pass - the browser takes the slot pressed or moves to the next one, the buttons switch the leader.</summary>
    public static bool Change(GameWorld world, HubPartyBrowser hub, int member, bool picked)
    {
        if (world.IsPartyHubModule)
        {
            // A pick goes to the pressed slot. Without one, the browser advances and the change
            // always reports true.
            if (picked) return hub.Click(member, world);
            hub.Next(world);
            return true;
        }
        return world.ChangeLeaderFromMenu(member, picked);
    }

    /// <summary>A horizontal arrow's press - the browser advances or goes back.</summary>
    public static bool Arrow(GameWorld world, HubPartyBrowser hub, bool right) =>
        world.IsPartyHubModule && hub.Arrow(right, world);
}
