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
        // The hub is attached to the tab's view once and stays there; coming back to the tab
        // shows it again.
        if (Host.Count == 0) Host.Push(_hub, view);
        else if (Host.Top == _hub) _hub.Reopened();
    }

    /// <summary>Leaving the tab closes the panels opened over the hub.</summary>
    public override void Hidden()
    {
        while (Host.Count > 1 && Host.Top is { } panel) Host.Pop(panel);
    }
}
