using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.World;

namespace Pelbenia.Game.Gui;

/// <summary>
/// The menu's messages tab in the game's own view: one kind of the message log (the dialog, the
/// non-combat feedback or the combat) in the view's list box, and BTN_SHOW to step to the next kind.
/// </summary>
internal sealed class MessagesScreen(GameWorld world, GuiResources gui) : MenuScreen
{
    /// <summary>The tutorial row opening the messages fires.</summary>
    private const int TutorialRow = 12;

    private GuiListBox? _list;

    private MessageLog Log => world.Messages;

    public override void Build(GuiView view, GameMenu menu)
    {
        _list = view.Controls.OfType<GuiListBox>().FirstOrDefault();
        if (view.Find("BTN_SHOW") is { } show)
            show.Clicked += _ =>
            {
                // Dialog, then feedback, then combat, then dialog again.
                Log.View = (MessagesView)(((int)(Log.View ?? MessagesView.Dialog) + 1) % 3);
                Refresh(view);
            };
    }

    public override void Refresh(GuiView view)
    {
        IEnumerable<string> lines = (Log.View ?? MessagesView.Dialog) switch
        {
            MessagesView.Feedback => Log.NonCombatFeedback.Select(m => m.Text),
            MessagesView.Combat => Log.Combat.Select(m => m.Text),
            _ => Log.Dialog.Select(m => m.RowText),
        };
        var rows = lines.Select(text => new GuiRow(text)).ToList();
        _list?.SetRows(rows);
        // The newest message is the last row; the list opens on it.
        _list?.EnsureVisible(rows.Count - 1);
        world.ShowTutorial(TutorialRow);
    }
}
