/*
 * Routes the game menu's party buttons to one of two behaviours, chosen by world.IsPartyHubModule.
 * Inside a hub they drive the HubPartyBrowser. Outside one they act on the leader and the party
 * list. Every method checks the flag itself and keeps no state, so the module can change between
 * calls without anything going stale here.
 */
using Pelbenia.Core.Game;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// The game menu's party controls, which can mean two things: the party, or
    /// the followers one at a time.
    ///
    /// Outside a party hub the buttons change the leader. In a hub they page
    /// through the members and show whoever is picked.
    /// </summary>
    public static class MenuPartyControls
    {
        /// <summary>
        /// The screen's Open.
        /// </summary>
        public static void Opened(GameWorld world, HubPartyBrowser hub)
        {
            // Outside a hub the browser is never opened.
            if (world.IsPartyHubModule) hub.Open(world);
        }

        public static bool Browsing(GameWorld world) => world.IsPartyHubModule;

        /// <summary>Who the screen's creature buttons address.</summary>
        public static CreatureObject Shown(GameWorld world, HubPartyBrowser hub)
        {
            if (!world.IsPartyHubModule) return world.Leader;
            return hub.ShownCreature(world);
        }

        /// <summary>Whether the leader is who's shown.</summary>
        public static bool ShowsLeader(GameWorld world, HubPartyBrowser hub)
        {
            if (!world.IsPartyHubModule) return true;
            // In a hub, a value of -1 from hub.Shown means the leader is the one shown.
            return hub.Shown == -1;
        }

        /// <summary>The creature a portrait button is drawing.</summary>
        public static CreatureObject ButtonCreature(GameWorld world, HubPartyBrowser hub, int button)
        {
            if (world.IsPartyHubModule) return hub.ButtonCreature(world, button);
            var members = world.PartyMembers;
            // Outside a hub only buttons 1 and 2 draw anyone, and only when the party reaches that
            // index. For a party of two, button 1 gives members[1] and button 2 gives null.
            return button >= 1 && button < members.Count && button <= 2 ? members[button] : null;
        }

        /// <summary>Whether the paging arrows draw - and so are clickable.</summary>
        public static bool ArrowsVisible(GameWorld world, HubPartyBrowser hub) =>
            world.IsPartyHubModule && hub.ArrowsVisible;

        /// <summary>
        /// A member change: in a hub, a picked member is shown, otherwise the
        /// browse steps on; outside one, the leader changes.
        /// </summary>
        public static bool Change(GameWorld world, HubPartyBrowser hub, int member, bool picked)
        {
            if (world.IsPartyHubModule)
            {
                if (picked) return hub.Click(member, world);
                // An unpicked change in a hub only pages on to the next member, and it always
                // reports success.
                hub.Next(world);
                return true;
            }
            return world.ChangeLeaderFromMenu(member, picked);
        }

        /// <summary>Whether the weapon-swap footer is drawn while this screen is open.</summary>
        public static bool WeaponSwapShown(GameWorld world) => !Browsing(world);

        /// <summary>
        /// Outside a hub an arrow press does nothing and reports false.
        /// </summary>
        public static bool Arrow(GameWorld world, HubPartyBrowser hub, bool right) =>
            world.IsPartyHubModule && hub.Arrow(right, world);
    }
}
