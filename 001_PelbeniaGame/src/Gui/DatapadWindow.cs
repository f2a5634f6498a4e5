using System.Collections.Generic;
using Pelbenia.Core.Game;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Datapad reading: each read is shown in turn in a message box, with the world paused while any is up.
/// </summary>
public partial class DatapadWindow : Node
{
    /// <summary>The font the datapad text is drawn in.</summary>
    private const string MessageFont = "fnt_d16x16";

    /// <summary>The alignment code the datapad text is laid out with.</summary>
    private const int DatapadTextAlignment = 9;

    private readonly Queue<DatapadRead> _queue = new();
    private GameWorld? _world;
    private GuiResources? _gui;

    // The message box shell, as ConfirmDialog shows it elsewhere.
    private ConfirmDialog _box = null!;
    private bool _pausedHere;

    /// <summary>
    /// Requires the box to be up and the pause to be ours, so a box opened without the pause does
    /// not count.
    /// </summary>
    public bool IsShowing => _box.IsOpen && _pausedHere;

    public void Initialize(GameWorld world, GuiResources gui, CanvasLayer ui)
    {
        _world = world;
        _gui = gui;
        // TSL draws its datapads in a layout of their own.
        bool tsl = world.Data.Install.Game == GameKind.TSL;
        _box = new ConfirmDialog
        {
            Name = "DatapadBox",
            Screen = UiScreen.Datapad,
            LayoutName = tsl ? "datapad_p" : "confirm",
            DatapadMode = tsl,
            MessageAlignment = DatapadTextAlignment,
        };
        AddChild(_box);
        _box.Initialize(gui, ui);
    }

    public void Show(IReadOnlyList<DatapadRead> reads)
    {
        foreach (var read in reads) _queue.Enqueue(read);
        // While a read is up, new ones only queue; the current box's close brings them on in
        // order.
        if (!_box.IsOpen) ShowNext();
    }

    private void ShowNext()
    {
        if (!_queue.TryDequeue(out var read))
        {
            // The pause lasts across the whole queue and is lifted only once it runs dry, not
            // between reads.
            if (_pausedHere) _world!.Unpause(PauseSource.Datapad);
            _pausedHere = false;
            return;
        }

        // Paused once per run of reads so the datapad source is never taken twice.
        if (!_pausedHere)
        {
            _world!.Pause(PauseSource.Datapad, GameWorld.PausedStrRef);
            _pausedHere = true;
        }
        GuiControlNode.PlaySound(2);

        ConsoleLog.Print($"datapad: {read.Item.Tag} \"{read.Name}\"");
        // The next read is shown deferred, after the box has finished closing, so reopening it
        // does not happen inside its own close callback.
        _box.Show(read.Text, false, _ => Callable.From(ShowNext).CallDeferred(), null, read.Icon, MessageFont, "datapad");
    }

    public override void _ExitTree()
    {
        // Pending reads are dropped and the pause is released so leaving the tree never leaves the
        // world paused on the datapad's account.
        _queue.Clear();
        if (_pausedHere) _world!.Unpause(PauseSource.Datapad);
        _pausedHere = false;
    }
}
