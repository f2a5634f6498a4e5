using Godot;
using Pelbenia.Game.Actors;
using Pelbenia.Game.Gui;
using Pelbenia.Game.World;
using Pelbenia.Game.Gui.CharGen;
using Pelbenia.Game.Gui.Jukebox;
using Pelbenia.Game.Gui.Ship;
using Pelbenia.Game.Plot;
using Pelbenia.Game.Classes;
using Pelbenia.Core.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Places;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Movies;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Content;
using Pelbenia.Game.Editor;
using Pelbenia.Game.Gui.Game;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Panels;
using Pelbenia.Game.Ui.Report;
using Pelbenia.Game.Ui.Save;
using Settings = Pelbenia.Core.Settings;
using Pelbenia.Savegame;

namespace Pelbenia.Game;

/// <summary>
/// The game's stage — everything one needs to run a swoop sits on it: the
/// room under the player (mesh, collision, walkmesh, lightmap, entrances and
/// anything else the room carries), the rooms reached through those entrances
/// loaded and spun up on background threads, the player, and the movement the
/// <see cref="PlayerController"/> drives.
/// </summary>
public partial class Main : Node3D
{
    // Runs one paced step per visual frame: loader results, fades, and the
    // presentation that would flicker if it rode a physics tick.
    private void PresentationStep(double delta)
    {
        // All the steps below run between BeginFrame and EndFrame, so the pacer measures them all.
        _framePacer.BeginFrame();
        PollLoadingScreen();
        PollTransition();
        UpdateFade();
        UpdateSpeedBlur();
        MaintainPipelines();
        StabilizeTurretPointer();
        // AFTER the runtime recentring, so the drawn pointer agrees with the
        // position fed to the game — and so it stays inside the viewport when
        // the request fails.
        ApplyTurretPointer();
        var camera = GetViewport().GetCamera3D();
        // The viewport can have no current camera. The field of view is set again every frame, so
        // a changed option shows at once.
        if (camera != null)
            camera.Fov = UserOptions.FieldOfView;
        ApplyCheatView();
        _framePacer.EndFrame();
    }

    private void PollLogos()
    {
        // Does nothing until the logo movies have started and the player has stopped.
        if (!_logosPlaying || _moviePlayer.Playing)
            return;
        // Cleared before the fade starts, so later calls return at the guard and the menu fade
        // starts only once.
        _logosPlaying = false;
        _mainMenu?.FadeInBackground();
        // The fade starts red — then flashes, then the menu underneath.
        _fadeRect.Color = UserOptions.ColourBlind
            ? UiLayout.CbRedLight : new Color(0.55f, 0.05f, 0.04f);
        StartFade(0.9, FadeMode.FromBlack);
    }
}
