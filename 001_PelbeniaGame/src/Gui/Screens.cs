using Pelbenia.Core.Game;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Gui;

/// <summary>
/// What the game menu's character pages share: the shown creature's portrait, and the two party buttons
/// (BTN_CHANGE1 and BTN_CHANGE2) with the paging arrows of a party hub's browser.
/// </summary>
internal static class Screens
{
    /// <summary>Puts the creature's portrait on the control the tag names.</summary>
    public static void ShowPortrait(GuiView view, string tag, CreatureObject creature, GameWorld world, GuiResources gui)
    {
        if (view.Find(tag) is { } portrait)
            portrait.Icon = gui.Texture(ObjectAppearance.PortraitTexture(world.Data, creature) ?? "");
    }

    /// <summary>The party buttons for the other two members, without arrows; <paramref name="enabled"/> lets them take clicks.</summary>
    public static void ShowPartyMemberButtons(GuiView view, GameWorld world, GuiResources gui, bool enabled)
    {
        ShowArrows(view, false);
        var members = world.PartyMembers;
        for (var button = 1; button <= 2; button++)
            ShowButton(view, button, button < members.Count ? members[button] : null, world, gui, enabled);
    }

    public static void ShowPartyButtons(GuiView view, GameWorld world, GuiResources gui) =>
        ShowPartyMemberButtons(view, world, gui, true);

    /// <summary>
    /// A party hub's browser buttons, in the party buttons' place, with its arrows when it pages;
    /// <paramref name="overParty"/> lets them take clicks.
    /// </summary>
    public static void ShowHubButtons(GuiView view, GameWorld world, GuiResources gui, HubPartyBrowser hub, bool overParty)
    {
        ShowArrows(view, MenuPartyControls.ArrowsVisible(world, hub));
        for (var button = 1; button <= 2; button++)
            ShowButton(view, button, MenuPartyControls.ButtonCreature(world, hub, button), world, gui, overParty);
    }

    private static void ShowButton(GuiView view, int button, CreatureObject? creature, GameWorld world, GuiResources gui, bool enabled)
    {
        if (view.Find($"BTN_CHANGE{button}") is not { } node)
            return;
        // An empty seat hides its button.
        node.Visible = creature is not null;
        node.Disabled = !enabled;
        if (creature is not null)
            node.Icon = gui.Texture(ObjectAppearance.PortraitTexture(world.Data, creature) ?? "");
    }

    private static void ShowArrows(GuiView view, bool visible)
    {
        foreach (var tag in new[] { "BTN_CHARLEFT", "BTN_CHARRIGHT" })
            if (view.Find(tag) is { } arrow)
                arrow.Visible = visible;
    }
}
