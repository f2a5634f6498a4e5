using System;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Gui;

/// <summary>
/// Asks the player before toggling solo mode: a yes/no dialog, then the world toggles solo mode.
/// The world stays paused while the dialog is open.
/// </summary>
public partial class SoloModeQuery : Node
{
    private GameWorld? _world;
    private GuiResources? _gui;
    private ConfirmDialog? _confirm;

    public bool IsOpen { get; private set; }

    /// <summary>Runs after solo mode was toggled from the stealth toggle.</summary>
    public Action? StealthToggleRequested { get; set; }

    public void Initialize(GameWorld world, GuiResources gui, ConfirmDialog confirm)
    {
        _world = world;
        _gui = gui;
        _confirm = confirm;
    }

    /// <summary>False if the query is already open or can't be shown.</summary>
    public bool Show(bool fromStealth = false)
    {
        if (IsOpen)
            return false;
        // A dialog already open from elsewhere blocks this one; the error sound tells the player
        // why nothing appeared.
        if (!_world!.CanShowSoloModeQuery() || _confirm!.IsOpen)
        {
            GuiControlNode.PlaySound(GuiControlNode.GuiSoundError);
            return false;
        }

        // Set before the dialog opens so a second Show call returns false instead of stacking
        // queries.
        IsOpen = true;
        _world.Pause(PauseSource.Menu, PauseScreen.PausedStrRef);
        _confirm.Show(_gui!.String(_world.SoloModeQueryStrRef(fromStealth)), true, done: ok =>
        {
            if (ok)
            {
                _world.ToggleSoloMode();
                // The stealth callback fires only after a confirmed toggle, never on a declined
                // one.
                if (fromStealth)
                    StealthToggleRequested?.Invoke();
            }
            // Runs on both answers, so the flag clears and the menu pause is released whether or
            // not the toggle happened.
            IsOpen = false;
            _world.Unpause(PauseSource.Menu);
        }, kind: "solo-query");
        return true;
    }
}
