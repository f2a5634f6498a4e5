using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Pelbenia.Core.Data;
using Pelbenia.Core.Game;
using Pelbenia.Core.Input;
using Pelbenia.Core.Library;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Conversation;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Menus;
using Pelbenia.Game.Gui.Menus.Controls;
using Pelbenia.Game.Gui.Menus.Options;
using Pelbenia.Game.Gui.Menus.Persistence;
using Pelbenia.Game.Gui.Prompts;
using Pelbenia.Game.Gui.Toolchain;
using Pelbenia.Game.Input;
using Pelbenia.Game.Rendering;
using Godot;
using Key = Godot.Key;
namespace Pelbenia.Game;

/// <summary>
/// The root scene's script.
/// </summary>
public partial class Main : Node3D
{
    /// <summary>
    /// Writes a screenshot of the current scene to the given path and quits. It first lets ten
    /// frames pass, then waits for the party's arrival and the fade-in (giving up after 20 s).
    /// `--delay &lt;s&gt;` lets that many more real seconds pass before the shot. The player, the
    /// target, the party, the shadows and the transition panel are logged alongside.
    /// </summary>
    private async Task Screenshot(string path)
    {
        // A few frames first, then the arrival and the fade-in.
        System.Numerics.Vector3? start = _player?.Position;
        // Ten drawn frames pass before the arrival check, so the first checks see a scene that has
        // been drawn outside loading.
        for (int i = 0; i < 10; i++) await FrameDrawnOutsideLoad();
        ulong waited = Time.GetTicksMsec();
        // The 20000 ms cap means a party that never arrives still gets its shot, about 20 s late.
        while (ScreenshotWaitsForArrival() && Time.GetTicksMsec() - waited < 20000)
            await FrameDrawnOutsideLoad();
        // Waits of 50 ms or less go unlogged; "(gave up)" means the arrival or fade was still
        // pending when the cap hit.
        if (Time.GetTicksMsec() - waited > 50)
            ConsoleLog.Print(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"screenshot: waited {(Time.GetTicksMsec() - waited) / 1000.0:0.00} s for the arrival and fade-in{(ScreenshotWaitsForArrival() ? " (gave up)" : "")}"));
        // `--delay <s>` lets that many more real seconds pass, so a menu's fades and a
        // conversation can play out before the shot.
        if (_args.TryGetValue("delay", out string? d) && float.TryParse(d, System.Globalization.CultureInfo.InvariantCulture, out float seconds)
            && seconds > 0)
        {
            await ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);
            // A frame drawn after the timer is waited for, so the shot holds what the delay let
            // play out.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }
        if (_player != null) ConsoleLog.Print($"player: start {start} now {_player.Position} facing {Mathf.RadToDeg(_player.Facing):0.0} anim {_player.CurrentAnimation}");
        if (_interaction != null) ConsoleLog.Print($"target: {DescribeTarget(_interaction.Focused)}; hovered {DescribeTarget(_interaction.Hovered)} ({_interaction.HoverLayer}), hover reticle {DescribeTarget(_interaction.ShownHoverReticle)}{(_interaction.ShownHoverReticle != null && _screens?.Hud is { HoverReticleDrawn: false } ? " (not drawn)" : "")}, mouse at {_interaction.MousePosition}, cursor {_interaction.Cursor}");
        if (_area != null) ConsoleLog.Print($"party: {string.Join(", ", _area.World.PartyMembers.Select(m => $"{m.Tag}#{m.Id:X} at {m.Position}"))}; leader {_area.World.Leader?.Id:X}; conversation {_area.World.Conversation?.ResRef}:{_area.World.Conversation?.Entry?.Index}; world time {_area.World.Time:0.00} s");
        if (_area != null) ConsoleLog.Print($"shadow: {SceneShadows.Level} {_area.Lighting.ShadowStatus}");
        if (_area != null)
        {
            GameObject? shownPanel = _screens?.TransitionPanel?.Shown;
            ConsoleLog.Print($"transition panel: {(shownPanel != null ? $"{shownPanel.Tag} \"{GameWorld.TransitionPanelText(shownPanel)}\" gathered {_area.World.IsPartyGathered()}" : "hidden")}; pending {_area.World.TransitionPending}");
        }
        SaveScreenshot(path);
        // Flushing before the quit lets the lines logged above reach the output before the process
        // ends.
        ConsoleLog.Flush();
        GetTree().Quit();
    }
}
