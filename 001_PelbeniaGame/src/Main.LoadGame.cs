using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    /// <summary>
    /// Opens the main menu's own Load Game once the menu has drawn, retrying every
    /// tenth of a second up to 50 times.
    /// </summary>
    private void OpenMainMenuLoadWhenReady(int tries)
    {
        if (_mainMenu == null)
        {
            ConsoleLog.Print("saveload: can't open the main menu's Load Game: the main menu is gone");
            return;
        }
        // With 50 tries at 0.1 seconds apart, the menu gets about five seconds to draw before this
        // gives up.
        if (!_mainMenu.HasDrawn && tries < 50)
        {
            After(0.1, () => OpenMainMenuLoadWhenReady(tries + 1));
            return;
        }
        if (!_mainMenu.HasDrawn)
        {
            ConsoleLog.Print("saveload: can't open the main menu's Load Game: "
                + "the menu never passed its drawn gate");
            return;
        }
        // OpenLoadGame returns false when another screen is already open over the menu, and only
        // the log records it.
        ConsoleLog.Print(_mainMenu.OpenLoadGame()
            ? "saveload: main menu Load Game"
            : "saveload: can't open the main menu's Load Game: a screen is already open "
                + "over it");
    }

    /// <summary>
    /// A load failure's message names the save's full folder path; the player is shown
    /// only the folder's short name, while the log keeps the full message.
    /// </summary>
    private static string? ShortLoadError(string folder, string? error)
    {
        if (error == null) return null;
        // The full error goes to the log first, then the message shrinks: the log keeps
        // the paths the player's box should not.
        ConsoleLog.Print("saveload: " + error);
        string full = Path.GetFullPath(folder);
        // Trailing separators are trimmed first, or GetFileName would return an empty name for a
        // path such as "saves/001/".
        string name = Path.GetFileName(full.TrimEnd('\\', '/'));
        var loadError = "load '" + full + "': ";
        // Both the full path and the folder as given are tried, since the caller's text may use
        // either form; only the leading "load '...': " prefix is cut.
        if (error.StartsWith(loadError, StringComparison.Ordinal))
            error = error[loadError.Length..];
        else if (error.StartsWith("load '" + folder + "': ", StringComparison.Ordinal))
            error = error[("load '" + folder + "': ").Length..];
        // Any remaining mention of the path, in either form and ignoring case, becomes the short
        // name; for a folder "saves/001" the player sees "001".
        return error.Replace(full, name, StringComparison.OrdinalIgnoreCase)
                    .Replace(folder, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears and closes the in-game menu before a save is read.
    /// </summary>
    private void CloseMenuForLoad()
    {
        _screens?.Menu?.OptionsHost?.Clear();
        _screens?.Menu?.Close();
    }

    /// <summary>
    /// Whether the in-game Save screen keeps its "saving" look.
    /// </summary>
    private static bool SavesWithSpinner => PelbeniaUi.Uses(UiScreen.SaveLoad);

    /// <summary>
    /// The screenshot's bytes are awaited first, then the prepared folder commits on a
    /// worker.
    /// </summary>
    private async Task<string?> WriteInBackground(PreparedSave prepared, Task<byte[]?> picture)
    {
        // The picture is taken on the main thread; only the commit moves to a worker, after the
        // bytes are set on the prepared save.
        prepared.Screen = await AwaitPicture(picture);
        return await Task.Run(() => prepared.Commit());
    }

    /// <summary>
    /// The play-frame picture for a save. The canvas layers are masked off for the read,
    /// then come back. May return null: the save proceeds without it.
    /// </summary>
    private byte[]? CaptureSaveScreen()
    {
        var viewport = GetViewport();
        uint saved = viewport.CanvasCullMask;
        try
        {
            // A mask of zero hides every canvas layer, so menus and HUD stay out of the picture;
            // finally restores the old mask even when the read throws.
            viewport.CanvasCullMask = 0;
            // Draw the frame now so the viewport texture holds it before it is read.
            RenderingServer.ForceDraw();
            using var image = viewport.GetTexture().GetImage();
            if (image == null || image.IsEmpty()) return null;
            // The image is converted to RGB8 so ScreenFromFrame always gets three bytes per pixel,
            // whatever format the viewport texture uses.
            image.Convert(Image.Format.Rgb8);
            return SaveGameWriter.ScreenFromFrame(image.GetData(), image.GetWidth(),
                image.GetHeight());
        }
        catch (Exception error)
        {
            ConsoleLog.Print("save: no screenshot (" + error.Message + ")");
            return null;
        }
        finally
        {
            viewport.CanvasCullMask = saved;
        }
    }

    /// <summary>
    /// The quicksave and quickload keys: the quicksave writes the QUICKSAVE, the
    /// quickload loads it. A quickload pressed too soon after a quicksave is ignored.
    /// </summary>
    private bool QuickSaveKey(InputEventKey key)
    {
        var orbit = _cameras.Orbit;
        KeyBindings? keys = orbit?.Keys;
        if (keys == null || _area?.World == null) return false;
        var contexts = _cameras.InFreeLook ? InputContexts.FreeLook : InputContexts.PC;
        bool onSave = keys.Is(key, "Quicksave", contexts);
        // A key bound to both actions counts as a quicksave only.
        bool onLoad = !onSave && keys.Is(key, "QUICKLOAD", contexts);
        if (!onSave && !onLoad) return false;
        // Either a held gate or a quicksave gate blocks both keys, and the key is then left for
        // other handlers by returning false.
        if (_inputGates.Any(InputGate.Held | InputGate.QuickSave)) return false;
        long ticks = (long)Time.GetTicksMsec();
        // The lockout is checked before FlushInput, so an ignored quickload still leaves held keys
        // and the mouse capture as they were.
        if (onLoad && QuickSave.LoadLockedOut(_quickSavedAtMs, ticks))
        {
            ConsoleLog.Print("quickload: ignored, "
                + (ticks - _quickSavedAtMs) + " ms after a quicksave");
            return true;
        }
        FlushInput();
        if (onSave)
        {
            // The quickload lockout counts from this stamp.
            _quickSavedAtMs = ticks;
            var error = WriteSave("", true, null);
            // Only errors starting with "can't" are logged, so other returned texts from WriteSave
            // stay silent.
            if (error.StartsWith("can't", StringComparison.Ordinal))
                ConsoleLog.Print("quicksave: " + error);
        }
        else
        {
            ConsoleLog.Print(QuickLoad() ?? "quickload: loading the QUICKSAVE");
        }
        return true;
    }

    /// <summary>
    /// Clears held keys and the pending press, and frees a captured mouse.
    /// </summary>
    private void FlushInput()
    {
        HeldInput.Flush();
        _interaction?.FlushPress();
        if (Input.MouseMode == Input.MouseModeEnum.Captured)
            Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    /// <summary>
    /// Loads the QUICKSAVE; refuses while another load is pending or a save is being
    /// written.
    /// </summary>
    private string? QuickLoad()
    {
        if (_install == null) return "quickload: no game loaded";
        if (_pendingCampaign != null) return "quickload: refused, a save is loading";
        // One write at a time, whichever entry asked: two saves racing over one folder
        // could read off each other's unfinished record.
        if (SaveBusy) return "quickload: refused, a save is being written";
        string? refusal = QuickSave.RefuseLoad(_area?.World);
        if (refusal != null) return "quickload: refused, " + refusal;
        string? folder = QuickSave.FindForLoad(CurrentSaveFolders().Write, _area?.World);
        if (folder == null) return "quickload: no QUICKSAVE";
        var result = LoadSave(folder, quickLoad: true);
        // LoadSave's own progress lines start the log; the result line closes it.
        return result == null ? null : "quickload: " + result;
    }

    /// <summary>Whether the missing-mods question from this scene is on screen right
    /// now, still waiting for the player's answer.</summary>
    private bool ModsQuestionOpen =>
        _modsQuestion is { } box
        && GodotObject.IsInstanceValid(box) && box.IsOpen;

    /// <summary>
    /// A save names mods the session no longer carries: asks before loading. Loading
    /// anyway runs <paramref name="onLoad"/>; cancel runs <paramref name="onCancel"/>
    /// and leaves the running game untouched.
    /// </summary>
    private bool AskLoadWithoutMissingMods(ModsMissing missing, Action onLoad, Action? onCancel)
    {
        ConsoleLog.Print("mods: asking: " + missing.Question.Replace("\n\n", "\n").Replace("\n", " / "));
        return ShowOwnBox(missing.Question, true, ModsMissingPrompt, accepted =>
        {
            ConsoleLog.Print(accepted ? "mods: load anyway accepted" : "mods: load cancelled");
            if (accepted) onLoad();
            else onCancel?.Invoke();
        }, okText: "Load", returnCancels: true);
    }

    /// <summary>
    /// The load failure's own box after the missing-mods question was accepted.
    /// </summary>
    private void ShowLoadErrorAfterQuestion(string folder, string error, Action? onCancel)
    {
        string reason = ShortLoadError(folder, error) ?? error;
        // When the box cannot be shown, onCancel still runs, so the caller always hears back
        // exactly once.
        if (!ShowOwnBox("This save can't be loaded.\n\n" + reason, false, "message",
                _ => onCancel?.Invoke(), returnCancels: false))
            onCancel?.Invoke();
    }

    /// <summary>
    /// The scene's own question box (a mods warning, a load error). Returns false when
    /// no game data or UI is there to show it.
    /// </summary>
    private bool ShowOwnBox(string text, bool withCancel, string kind, Action<bool> done,
        string? okText = null, bool returnCancels = false)
    {
        if (_data == null || _ui == null) return false;
        var box = new ConfirmDialog { Name = "MainBox", ReturnCancels = returnCancels,
            BlocksInput = true };
        // The fixed frame order slot sets where the box sits among the scene's layers.
        AddChild(FrameOrder.Place(box, FrameOrder.Confirm));
        box.Initialize(new GuiResources(_data, new UiIcons(_data.Resources)), _ui);
        // Every box shown here counts toward ModsQuestionOpen, error boxes included, so LoadSave
        // refuses while any of them is open.
        _modsQuestion = box;
        box.Show(text, withCancel,
            accepted =>
            {
                // The field is cleared only if it still points at this box, so a newer box opened
                // meanwhile stays tracked.
                if (_modsQuestion == box) _modsQuestion = null;
                box.QueueFree();
                done(accepted);
            }, okText, null, null, kind);
        return true;
    }

    /// <summary>
    /// Stages a save's load: the save is read, its campaign is held as _pendingCampaign,
    /// and the module loads behind the load screen. A save that names missing mods asks
    /// first. A failure before the campaign is staged leaves the running game intact.
    /// </summary>
    internal string? LoadSave(string name, Action? beforeStart = null, Action? onCancel = null,
        bool missingAccepted = false, bool quickLoad = false)
    {
        if (_data == null || _install == null) return "no game loaded";
        // A load waiting on its missing-mods answer must not run a second time.
        if (ModsQuestionOpen) return "a load is waiting for its question's answer";
        // A save being written would clobber the very files being read.
        if (SaveBusy) return "a save is being written";
        var folder = ResolveSaveFolder(name);
        if (folder == null) return "no save '" + name + "'";
        var saveTlkGender = _data.TalkGender;
        Pelbenia.Core.World.SaveGame save;
        Pelbenia.Core.World.Campaign campaign;
        try
        {
            save = Pelbenia.Core.World.SaveGame.Read(folder, _data.TextPage);
            // The talk table follows the gender the save recorded; an unreadable save
            // restores the one that was set before.
            if (!quickLoad) _data.SetTalkGender(save.TlkTableGender);
            campaign = Pelbenia.Core.World.Campaign.FromSave(_data, save);
            campaign.StartPlayedSession();
        }
        catch (Exception e) when (e is InvalidDataException or IOException)
        {
            // Only read and format failures are caught here; any other exception propagates with
            // the talk gender already changed.
            _data.SetTalkGender(saveTlkGender);
            return $"load '{folder}': {e.Message}";
        }
        // The save names its module by short name; the install carries the full area name.
        var module = _modules.FirstOrDefault(m =>
            m.Equals(save.LastModule, StringComparison.OrdinalIgnoreCase));
        if (module == null)
        {
            _data.SetTalkGender(saveTlkGender);
            return $"load '{folder}': no module '{save.LastModule}' in this install";
        }
        var plan = campaign.PendingLoad!;
        var modPlan = _modSession?.PlanFor(save.PelbeniaData)
            ?? new ModLoadPlan(Array.Empty<Mod>(), Array.Empty<ModPartLeftOut>(), null);
        var missing = modPlan.Missing;
        {
            if (missing != null)
            {
                ConsoleLog.Print(missing.Note);
                if (!missingAccepted)
                {
                    _data.SetTalkGender(saveTlkGender);
                    // Ask first; refusing loses neither the running campaign nor the save.
                    string loadFolder = folder;
                    // The retry passes missingAccepted so the question is not asked again, and
                    // reuses quickLoad so the talk gender rule stays the same on the second pass.
                    if (!AskLoadWithoutMissingMods(missing,
                        () => { var e = LoadSave(loadFolder, beforeStart, onCancel,
                                    missingAccepted: true, quickLoad: quickLoad);
                               if (e != null) ShowLoadErrorAfterQuestion(loadFolder, e,
                                   onCancel); },
                        onCancel))
                        return "load '" + folder + "': can't ask about its missing mods";
                    // Null here means the question is showing, not that loading has started; the
                    // real load runs only when the player accepts.
                    return null;
                }
            }
        }
        bool switchMods = _modSession?.Differs(modPlan) ?? false;
        _saveMods = ModSaveRecord.Read(save.PelbeniaData);
        var modNote = ModSaveRecord.Note(ModSaveRecord.Compare(_saveMods, modPlan.Mods));
        if (modNote != null) ConsoleLog.Print(modNote);
        var leftOutNote = ModSaveRecord.LeftOutNote(_saveMods, _modsLeftOut);
        if (leftOutNote != null) ConsoleLog.Print(leftOutNote);
        if (modPlan.Note != null) ConsoleLog.Print(modPlan.Note);
        _saveFolderPrint = InstallSaveRecord.Read(save.PelbeniaData);
        var installNote = InstallSaveRecord.Note(_saveFolderPrint, _install?.Fingerprint);
        if (installNote != null) ConsoleLog.Print(installNote);
        ConsoleLog.Print($"load {folder}: '{Strings.InEnglish(() => save.Name)}' ({save.Kind}), {save.LastModule} ({save.AreaName}), " +
            $"party [{string.Join(", ", campaign.Party.Members)}], leader slot {plan.LeaderSlot}, {campaign.ModuleStates.Count} stored modules");
        if (SaveDifficulty.Restore(_data.Options, save.Info) is var (diffBefore, diffAfter))
            ConsoleLog.Print($"saveload: difficulty {diffBefore} -> {diffAfter} from the save");
        // From here the load is committed: every earlier return restores the talk gender and
        // leaves the running game as it was, while after this line _pendingCampaign holds the new
        // campaign.
        _pendingCampaign = campaign;
        beforeStart?.Invoke();
        // The scene change runs deferred, so LoadSave returns null to its caller before the front
        // end closes or the area unloads.
        Callable.From(() =>
        {
            Pelbenia.Core.Game.TransitionLink? link;
            CloseFrontEnd();
            // The music playing now is handed to the load, which restates it.
            var music = _areaAudio?.ReleaseMusic();
            music ??= _menuMusic?.ReleaseTrack();
            _notifications.Reset(_install?.Game == GameKind.K1);
            // The save's mods swap now, before the area load reads anything, and only
            // while this load is still the pending one.
            if (switchMods && _pendingCampaign == campaign)
            {
                UnloadArea();
                SwitchSessionMods(modPlan);
                _modsWarning = modPlan.Warning;
                // The campaign is rebuilt against the swapped mods, so plan is refetched from the
                // new campaign rather than kept from the old one.
                campaign = CampaignForSwitchedMods(save, campaign);
                _pendingCampaign = campaign;
                plan = campaign.PendingLoad!;
            }
            if (plan.Kind == SaveKind.PcAutosave)
            {
                // Clearing PendingLoad marks the plan as consumed; the next scene takes its state
                // from _pendingCampaign instead.
                campaign.PendingLoad = null;          // staged: the new scene reads _pendingCampaign
                foreach (var note in plan.Notes) ConsoleLog.Print("save load: " + note);
                _stagedStatusSummary = plan.StatusSummary;
                link = new Pelbenia.Core.Game.TransitionLink(module, plan.StartWaypoint, 0);
                // The save's movies play first; the load follows once they end.
                if (plan.Movies.Count > 0)
                    _movies.PlayNamed(plan.Movies, () => Callable.From(() =>
                            { LoadBehindLoadScreen(module, link, music); }).CallDeferred());
                else LoadBehindLoadScreen(module, link, music);
            }
            else
            {
                _stagedStatusSummary = plan.StatusSummary;
                LoadBehindLoadScreen(module, null, music);
            }
        }).CallDeferred();
        return null;
    }

    private GameUiRequests UiRequests => _uiRequests ??= new GameUiRequests(new OriginalUi(this));
}
