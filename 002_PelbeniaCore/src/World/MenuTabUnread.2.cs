using Pelbenia.Core.Ui;

namespace Pelbenia.Core.World;

/// <summary>What each surface-graph tab's menu would tell about unread items, from the world's state alone.</summary>
public static class MenuTabUnread
{
    /// <summary>
    /// Whether the tab's menu would dot its tab - an unseen new item for the inventory, an unread active quest for the
    /// journal; false for the other tabs.
    /// </summary>
    public static bool Of(GameWorld world, MenuTabId tab) => tab switch
    {
        MenuTabId.Inventory => world.InventoryScreen.AnyUnseen(world),
        MenuTabId.Journal => world.Journal.ActiveUnread,
        _ => false,
    };
}
