namespace Pelbenia.Game.Ui.Menu;

/// <summary>
/// The plate a <see cref="UiItemStationScreen"/> carries: the upgrade bench with its slots and preview, or a
/// crafting station that creates (with the skill it needs) or breaks down items.
/// </summary>
public enum StationLayout
{
    Upgrade,
    Create,
    Break,
}
