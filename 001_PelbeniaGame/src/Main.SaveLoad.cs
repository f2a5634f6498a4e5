/*
 * Loads a saved game into the running scene. It finds and reads the save, builds a campaign from
 * it and checks that the module exists and which mods are missing. If mods are missing it can stop
 * and ask the player in a modal box, then re-enter itself once the player agrees. The scene work
 * (closing the front end, swapping mods, playing movies, showing the load screen) is deferred with
 * CallDeferred, so LoadSave returns before any of it runs. The talk gender is changed early, so
 * every failure path puts the earlier value back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Ui;
using Pelbenia.Game.Ui.Components;
using Godot;

namespace Pelbenia.Game;

public partial class Main : Node3D
{
    /// <summary>
    /// Used when a load fails after the player has already answered the question, so no caller is
    /// waiting for the returned error. If no box can be shown, onCancel runs at once so the cancel
    /// path still completes.
    /// </summary>
    private void ShowLoadErrorAfterQuestion(string folder, string error, System.Action onCancel)
    {
        var text = ShortLoadError(folder, error) ?? error;
        if (!ShowOwnBox("This save can't be loaded.\n\n" + text, false, "message",
                _ => onCancel?.Invoke())) onCancel?.Invoke();
    }

    /// <summary>
    /// Returns false and shows nothing when game data or UI is not ready. Otherwise the box is kept
    /// in _modsQuestion until it is answered.
    /// </summary>
    private bool ShowOwnBox(string text, bool withCancel, string kind, System.Action<bool> done,
        string okText = null, bool returnCancels = false)
    {
        if (_data == null || _ui == null) return false;
        var box = new ConfirmDialog { Name = "MainBox", ReturnCancels = returnCancels, BlocksInput = true };
        AddChild(FrameOrder.Place(box, 1360));
        box.Initialize(new GuiResources(_data, new UiIcons(_data.Resources)), _ui);
        _modsQuestion = box;
        box.Show(text, withCancel, allow =>
        {
            // Clears the field only if it still holds this box, because a newer box may have
            // replaced it.
            if (_modsQuestion == box) _modsQuestion = null;
            box.QueueFree();
            done(allow);
        }, okText, kind: kind);
        return true;
    }

    /// <summary>
    /// Returns null when the load has started or is waiting on the missing-mods question, and an
    /// error message otherwise. missingAccepted skips that question, and quickLoad keeps the
    /// current talk gender.
    /// </summary>
    internal string LoadSave(string name, System.Action beforeStart = null, System.Action onCancel = null,
        bool missingAccepted = false, bool quickLoad = false)
    {
        if (_data == null || _install == null) return "no game loaded";
        if (ModsQuestionOpen) return "a load is waiting for its question's answer";
        if (SaveBusy) return "a save is being written";
        var folder = ResolveSaveFolder(name);
        if (folder == null) return $"no save '{name}'";
        // Kept so that each failure below can undo the gender set from the save.
        var priorGender = _data.TalkGender;
        SaveGame save;
        Campaign campaign;
        try
        {
            save = SaveGame.Read(folder, _data.TextPage);
            // a quick load keeps the talkies the game already chose.
            if (!quickLoad) _data.SetTalkGender(save.TlkTableGender);
            campaign = Campaign.FromSave(_data, save);
            campaign.StartPlayedSession();
        }
        catch (Exception x) when (x is InvalidDataException or IOException)
        {
            _data.SetTalkGender(priorGender);
            return $"load '{folder}': {x.Message}";
        }
        // Module names match without regard to case. If no name matches, the load fails before
        // anything in the scene changes.
        var module = _modules.FirstOrDefault(m => m.Equals(save.LastModule, StringComparison.OrdinalIgnoreCase));
        if (module == null)
        {
            _data.SetTalkGender(priorGender);
            return $"load '{folder}': no module '{save.LastModule}' in this install";
        }
        var plan = campaign.PendingLoad;

        // With no mod session, an empty plan is used, so nothing counts as missing.
        var modPlan = _modSession?.PlanFor(save.PelbeniaData) ?? new ModLoadPlan(Array.Empty<Mod>(), Array.Empty<ModPartLeftOut>(), null);
        var missing = modPlan.Missing;
        if (missing != null)
        {
            ConsoleLog.Print(missing.Note);
            if (!missingAccepted)
            {
                _data.SetTalkGender(priorGender);
                var loadFolder = folder;
                if (!AskLoadWithoutMissingMods(missing,
                        () =>
                        {
                            // Re-enters with missingAccepted set, so the question is not asked
                            // again. Any error from this call is shown in a box instead of being
                            // returned.
                            var late = LoadSave(loadFolder, beforeStart, onCancel, true, quickLoad);
                            if (late != null) ShowLoadErrorAfterQuestion(loadFolder, late, onCancel);
                        },
                        onCancel))
                    return $"load '{folder}': can't ask about its missing mods";
                // Null here means the question is open, not that loading has begun.
                return null;
            }
        }

        // Worked out now and acted on in the deferred step, after the area is unloaded.
        var switchMods = _modSession?.Differs(modPlan) ?? false;
        _saveMods = ModSaveRecord.Read(save.PelbeniaData);
        var comparison = ModSaveRecord.Compare(_saveMods, modPlan.Mods);
        var note = ModSaveRecord.Note(comparison);
        if (note != null) ConsoleLog.Print(note);
        var leftOutNote = ModSaveRecord.LeftOutNote(_saveMods, _modsLeftOut);
        if (leftOutNote != null) ConsoleLog.Print(leftOutNote);
        var planNote = modPlan.Note;
        if (planNote != null) ConsoleLog.Print(planNote);
        _saveFolderPrint = InstallSaveRecord.Read(save.PelbeniaData);
        var folderNote = InstallSaveRecord.Note(_saveFolderPrint, _install?.Fingerprint);
        if (folderNote != null) ConsoleLog.Print(folderNote);
        ConsoleLog.Print($"load {folder}: '{Strings.InEnglish(() => save.Name)}' ({save.Kind}), {save.LastModule} ({save.AreaName}), " +
                         $"party [{string.Join(", ", campaign.Party.Members)}], leader slot {plan.LeaderSlot}, {campaign.ModuleStates.Count} stored modules");
        var restored = SaveDifficulty.Restore(_data.Options, save.Info);
        if (restored is { } difficulty)
            ConsoleLog.Print($"saveload: difficulty {difficulty.Item1} -> {difficulty.Item2} from the save");
        // Set before deferring, so the deferred step can tell whether a later load replaced this
        // campaign.
        _pendingCampaign = campaign;
        beforeStart?.Invoke();

        Callable.From(() =>
        {
            CloseFrontEnd();
            var musicNode = _areaAudio?.ReleaseMusic() ?? _menuMusic?.ReleaseTrack();
            var previousMusic = HoldForLoad(musicNode);
            _notifications.Reset();
            // If another load replaced the pending campaign in the meantime, the mods are not
            // switched. After a switch, the campaign and its plan are rebuilt.
            if (switchMods && _pendingCampaign == campaign)
            {
                UnloadArea();
                SwitchSessionMods(modPlan);
                _modsWarning = modPlan.Warning;
                campaign = CampaignForSwitchedMods(save, campaign);
                _pendingCampaign = campaign;
                plan = campaign.PendingLoad;
            }
            // Cutscene saves enter through a transition to the plan's start waypoint. The pending
            // load is cleared here because the transition takes its place.
            if (plan.Kind == SaveKind.Cutscene)
            {
                campaign.PendingLoad = null;
                foreach (var planLine in plan.Notes) ConsoleLog.Print($"save load: {planLine}");
                _stagedStatusSummary = plan.StatusSummary;
                var target = new TransitionLink(module, plan.StartWaypoint);
                if (plan.Movies.Count > 0)
                {
                    // Music is paused while the movies play. The load is deferred once more after
                    // they finish.
                    if (previousMusic != null) previousMusic.StreamPaused = true;
                    _movies.PlayNamed(plan.Movies, () =>
                        Callable.From<Task>(() => LoadBehindLoadScreen(module, target, previousMusic)).CallDeferred());
                }
                else LoadBehindLoadScreen(module, target, previousMusic);
            }
            else
            {
                // Other save kinds load with no transition target.
                _stagedStatusSummary = plan.StatusSummary;
                LoadBehindLoadScreen(module, null, previousMusic);
            }
        }).CallDeferred();
        return null;
    }

    /// <summary>
    /// Created on first use and reused after that.
    /// </summary>
    private GameUiRequests UiRequests => _uiRequests ??= new GameUiRequests(new OriginalUi(this));
}
