/*
 * Decides whether a game-menu tab shows an unread mark. Only Inventory and Journal can show one,
 * and Journal looks only at the active list.
 */
using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// The unread marks on the game menu's tabs: something arrived and the
    /// player hasn't been to look at it.
    /// </summary>
    public static class MenuTabUnread
    {
        public static bool Of(GameWorld world, MenuTabId tab) => tab switch
        {
            MenuTabId.Inventory => world.InventoryScreen.AnyUnseen(world),
            MenuTabId.Journal => world.Journal.ActiveUnread,
            _ => false
        };
    }
}
