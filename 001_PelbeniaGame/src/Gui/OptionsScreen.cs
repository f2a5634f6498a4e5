using Pelbenia.Game.Gui.Options;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The menu's options tab: the in-game options hub on the tab's own view, with the panels it opens
/// stacked on the options host.
/// </summary>
internal sealed class OptionsScreen(OptionsHost host) : MenuScreen
{
    private InGameOptionsHub? _hub;

    public OptionsHost Host { get; } = host;

    public override void Build(GuiView view, GameMenu menu) => _hub = new InGameOptionsHub(menu);

    public override void Refresh(GuiView view)
    {
        if (_hub is null) return;
        // The hub shares the tab's view; coming back to the tab shows it again as it was.
        if (Host.Count == 0) Host.Push(_hub, view);
        else if (Host.Top == _hub) _hub.Reopened();
    }

    /// <summary>Leaving the tab closes the hub and every panel over it.</summary>
    public override void Hidden() => Host.Clear();
}
