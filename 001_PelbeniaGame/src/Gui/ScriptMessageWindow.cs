/*
 * Shows a script's message in a confirm dialog and reports back to the world's message box when it
 * closes. Initialize must run first to build the dialog; Show logs the request and opens the
 * dialog, and leaving the tree also reports it closed.
 */
using Pelbenia.Core.Formats.Gui;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

public partial class ScriptMessageWindow : Node
{
    GameWorld _world;
    GuiResources _gui;
    ConfirmDialog _box;
    /// <summary>
    /// True only while the dialog and the world's message box are both open.
    /// </summary>
    public bool IsOpen => _box.IsOpen && _world.MessageBox.IsOpen;

    // the halted script waits; the dialog reports with Closed once clicked
    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui)
    {
        _world = world;
        _gui = gui;
        _box = new ConfirmDialog { Name = "ScriptMessageBox", Screen = UiScreen.MessageBox };
        AddChild(_box);
        _box.Initialize(gui, ui);
    }

    // the popup sound plays as the window opens
    public void Show(ScriptMessageRequest request)
    {
        GuiControlNode.PlaySound(2);
        ConsoleLog.Print($"message box: {request.StrRef}{(request.Icon.Length > 0 ? $" icon {request.Icon}" : "")} \"{request.Text}\"");
        // An empty icon name becomes null, so the dialog gets no icon.
        var icon = request.Icon.Length > 0 ? request.Icon : null;
        _box.Show(request.Text, false, done: _ => _world.MessageBox.Closed(), icon: icon,
            boxIcon: TutorialWindow.BoxIconFor(TutorialIcon.For(null, icon), _gui));
    }

    /// <summary>
    /// The null check covers a node that leaves the tree before Initialize ran.
    /// </summary>
    public override void _ExitTree() => _world?.MessageBox.Closed();
}
