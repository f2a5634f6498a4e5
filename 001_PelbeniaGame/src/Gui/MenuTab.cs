using Pelbenia.Core.Ui;

namespace Pelbenia.Game.Gui;

// One entry of the menu bar.

/// <param name="Id">The tab identifier.</param>
/// <param name="Gui">The screen it leads to; null if not a navigable screen.</param>
/// <param name="KeyAction">The control action it matches; null if none.</param>
/// <param name="SubScreen">The sub-screen selected for this tab; 0 for tabs whose screen has no sub-screen.</param>
/// <param name="Kind">The kind of menu tab.</param>
/// <param name="Screen">The screen it opens.</param>
/// <param name="IconId">Explicit icon id for this tab; null falls back to <c>Id</c>.</param>
public sealed record MenuTab(
    // the tab identifier
    string Id,
    // the screen it leads to; null if not a navigable screen
    string Gui,
    // the control action matching its button
    string KeyAction,
    // the sub-screen for this tab (0 for tabs whose screen has no sub-screen)
    int SubScreen,
    // the kind of menu tab
    MenuTabId Kind,
    // which screen it opens
    UiScreen Screen,
    // explicit icon id for this tab; null falls back to its Id
    string IconId = null)
{
    // the id used for this tab icon: the own IconId or its own Id
    public string Icon => IconId ?? Id;
}
