/*
 * Starts the original game through Steam, adds the Steam-launch switch to the task panel, and
 * builds the version strip, the version window and the update window along with the release notes
 * they show. Each modal is built once into fields. Opening a modal fills its notes, refreshes it
 * from shared update state (_update, _downloading, _downloadFailure, _updateState, _updateCheck)
 * and fades it in. Fades run through tweens kept per modal in _fades, so a new fade or HideNow
 * first kills the old one. FitUpdateModals sizes the notes scrolls to the window height, and
 * LoadLocalNotes picks notes from the repo or from a notes.json beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Pelbenia.Core;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Updates;
using Godot;
using Label = Godot.Label;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
    // ───────────────────────────────── original ──────────────────────────────────

    void LaunchOriginal(GameKind game, string folder)
    {
        string exe = SteamLaunch.ExePath(folder, game);
        string url = $"steam://rungameid/{InstallDetector.SteamAppId(game)}";
        try
        {
            SteamLaunch.RequestOriginal(_paths.UserDirectory, exe);
            // The portable shell open is tried first. Only when it reports false does
            // Process.Start hand the URL to the OS. UseShellExecute must be true here, because a
            // URL is not a file that can be run directly.
            if (!PortableMode.TryShellOpen(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            Status($"launched the original {game} through Steam ({url})", log: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only IO, access and Win32 errors are caught, and Process.Start raises Win32Exception
            // when nothing handles the scheme. These show a CheckFailed task with the exception
            // text. Any other exception propagates.
            ShowTask(TaskState.CheckFailed, Strings.T("launcher.steam.cant_start_original", GameName(game)), ex.Message, LauncherTheme.Bad);
            ConsoleLog.Print("launcher: launch original failed: " + ex.Message);
        }
    }

    // ───────────────────────────────── task panel steam ──────────────────────────────

    void BuildTaskSteamButton()
    {
        // The press handler reads _taskFolder and _taskGame when it runs, not when the button is
        // built, so it acts on whichever task is current.
        _taskSteam = Named(new Button { Text = Strings.T("launcher.steam.enable"), TooltipText = Strings.T("launcher.steam.switch_tooltip") }, "Task.SteamLaunch");
        _taskSteam.Pressed += () =>
        {
            // With no folder there is nothing to switch, so the press does nothing.
            if (_taskFolder is null)
            {
                return;
            }
            // SetSteamLaunch reports through the callback. On failure the panel is left exactly as
            // it was.
            SetSteamLaunch(_taskGame, _taskFolder, on: true, ok =>
            {
                if (!ok)
                {
                    return;
                }
                // Shown while Initialized this can only have been turned on from there:
                // starting a way to play switches it underneath.
                if (_task == TaskState.Initialized)
                {
                    _taskSteam.Visible = false;
                    _taskProgress.Text = Strings.T("launcher.steam.task_success");
                }
                // When the switch succeeded, the lists are rebuilt whatever the task state.
                RebuildLists();
            });
        };
    }

    /// <summary>
    /// All six tests must hold, and they short-circuit left to right. The property patterns bind
    /// non-null folder and source for the later calls, and SteamLaunchPossible only runs when the
    /// launch is not already on.
    /// </summary>
    bool TaskOffersSteamLaunch(TaskState state) =>
        state == TaskState.Initialized
        && _taskFolder is { } folder
        && _taskSource is { } source
        && OffersSteamLaunch(source)
        && !IsSteamLaunchOn(_taskGame, folder)
        && SteamLaunchPossible(_taskGame, folder);

    // ───────────────────────────────── version lane and the notes ──────────────────

    bool UpdatesShown => _checkUpdates && UpdateFeed.HasFeed;

    /// <summary>The version lane at the foot of the list column, the way the mockup has it.</summary>
    void BuildVersionLine()
    {
        // Ignore keeps the strip itself from catching clicks, while its child buttons still
        // receive them.
        HBoxContainer line = new() { Name = "VersionLine", MouseFilter = Control.MouseFilterEnum.Ignore };
        line.AddThemeConstantOverride("separation", 12);
        // With the bottom-left preset, offsets of -32 and -6 give a 26-pixel strip sitting 6
        // pixels above the bottom edge and 18 in. GrowVertical Begin makes extra height grow
        // upward.
        line.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomLeft);
        line.OffsetLeft = 18;
        line.OffsetTop = -32;
        line.OffsetBottom = -6;
        line.GrowVertical = Control.GrowDirection.Begin;
        AddChild(line);

        // A packaged build shows the bare version. Otherwise the version is wrapped in the
        // dev-build string.
        string version = PelbeniaVersion.IsPackaged ? PelbeniaVersion.Current : Strings.T("launcher.updates.dev_build_version", PelbeniaVersion.Current);
        // A flat button reading as a link, rather than a Label: a Label keeps the pointing hand
        // even with its MOUSE_FILTER off, which reads as something you can press.
        _versionButton = Named(new Button
        {
            Text = version,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            Alignment = HorizontalAlignment.Left,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        }, "Version");
        // Nothing round it - not the hover chrome, not the focus ring.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
        {
            // Each state gets its own empty box, so nothing is drawn, but the 3- and 4-pixel
            // margins still pad the text.
            _versionButton.AddThemeStyleboxOverride(state, new StyleBoxEmpty
            {
                ContentMarginTop = 3,
                ContentMarginBottom = 3,
                ContentMarginLeft = 4,
                ContentMarginRight = 4,
            });
        }
        _versionButton.AddThemeFontSizeOverride("font_size", 12);
        // Lifting on hover and weighting up with the pointer over it; toggling the font is what
        // keeps the lane from sliding.
        _versionButton.AddThemeFontOverride("font", LauncherAssets.Font(500));
        // At rest the text is at 36% alpha. Hover and pressed states raise it to 82%.
        _versionButton.AddThemeColorOverride("font_color", new Color(LauncherTheme.Text, 0.36f));
        foreach (string state in new[] { "font_hover_color", "font_pressed_color", "font_hover_pressed_color" })
        {
            _versionButton.AddThemeColorOverride(state, new Color(LauncherTheme.Text, 0.82f));
        }
        // The width of the bold version: room for the text alone.
        _versionButton.CustomMinimumSize = new Vector2(
            LauncherAssets.Font(700).GetStringSize(version, HorizontalAlignment.Left, -1, 12).X + 10, 0);
        // The minimum width was measured with the weight-700 font plus 10 pixels, which covers the
        // 4+4 side margins with 2 to spare. Swapping between weight 700 and weight 500 therefore
        // never changes the button's width.
        _versionButton.MouseEntered += () => _versionButton.AddThemeFontOverride("font", LauncherAssets.Font(700));
        _versionButton.MouseExited += () => _versionButton.AddThemeFontOverride("font", LauncherAssets.Font(500));
        _versionButton.Pressed += OpenVersion;
        line.AddChild(_versionButton);

        // Starts hidden, and its press opens the update dialog.
        _updateButton = Named(LauncherTheme.IconButton(Strings.T("launcher.common.update"), "arrow_download", 16), "Update.Install");
        _updateButton.Visible = false;
        LauncherTheme.Primary(_updateButton);
        // The standard pill, rounded and tightened, so the button does not come up the height
        // of the strip.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed" })
        {
            // Only states whose stylebox is a StyleBoxFlat are reshaped. Duplicate(false) makes a
            // copy, so the rounding to 11 and the 2/8/10 margins change this button only and not
            // the shared theme box.
            if (_updateButton.GetThemeStylebox(state) is StyleBoxFlat normal)
            {
                StyleBoxFlat box = (StyleBoxFlat)normal.Duplicate(false);
                box.SetCornerRadiusAll(11);
                box.ContentMarginTop = box.ContentMarginBottom = 2;
                box.ContentMarginLeft = 8;
                box.ContentMarginRight = 10;
                _updateButton.AddThemeStyleboxOverride(state, box);
            }
        }
        _updateButton.AddThemeFontSizeOverride("font_size", 12);
        _updateButton.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _updateButton.Pressed += OpenUpdateDialog;
        line.AddChild(_updateButton);

        // Starts empty and hidden. While downloading, its text is what both RefreshVersionModal
        // and RefreshUpdateDialog show as progress.
        _updateLabel = LauncherTheme.Label("", 12, new Color(LauncherTheme.Text, 0.5f));
        _updateLabel.VerticalAlignment = VerticalAlignment.Center;
        _updateLabel.Visible = false;
        _updateLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        line.AddChild(_updateLabel);
    }

    /// <summary>
    /// The frame is added to this screen so it overlays the launcher. The frame is returned so
    /// callers can fade it, and the content box comes back through out.
    /// </summary>
    Control Modal(string name, int width, out VBoxContainer box)
    {
        ColorRect frame = ActionModal.Frame(name, width, out box);
        AddChild(frame);
        return frame;
    }

    /// <summary>
    /// The close button goes into the header, and the title label is returned so the caller can set
    /// its text.
    /// </summary>
    Label ModalHeader(VBoxContainer box, string icon, string closeName, Action close)
    {
        box.AddChild(ActionModal.MakeHeader(icon, CloseButton(closeName, close), out Label title));
        return title;
    }

    Button CloseButton(string name, Action pressed) =>
        IconOnlyButton("dismiss", 20, 34, Strings.T("launcher.common.close"), name, pressed);

    /// <summary>
    /// The normal state is transparent and hover and pressed use surface colours, all at radius 6.
    /// The side sets a square minimum, for example 34×34 around a 20-pixel icon for the close
    /// button.
    /// </summary>
    Button IconOnlyButton(string icon, int iconSize, int side, string tooltip, string name, Action pressed)
    {
        Button button = Named(new Button { Icon = LauncherAssets.Icon(icon, iconSize), TooltipText = tooltip, FocusMode = Control.FocusModeEnum.None }, name);
        button.AddThemeStyleboxOverride("normal", LauncherTheme.Box(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 6));
        button.AddThemeStyleboxOverride("hover", LauncherTheme.Box(LauncherTheme.SurfaceHover, new Color(0, 0, 0, 0), 6));
        button.AddThemeStyleboxOverride("pressed", LauncherTheme.Box(LauncherTheme.SurfaceRaised, new Color(0, 0, 0, 0), 6));
        button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        button.CustomMinimumSize = new Vector2(side, side);
        button.IconAlignment = HorizontalAlignment.Center;
        button.VerticalIconAlignment = VerticalAlignment.Center;
        button.Pressed += pressed;
        return button;
    }

    void FadeIn(Control modal)
    {
        // Any fade still running on this modal is killed and dropped first. Otherwise an earlier
        // fade-out's hide callback could fire after the modal was shown again.
        if (_fades.Remove(modal, out Tween? running))
        {
            running?.Kill();
        }
        modal.Visible = true;
        // Opacity restarts at zero, so the 0.14-second tween to white plays from fully transparent
        // even if a fade-out was stopped halfway.
        modal.Modulate = new Color(1, 1, 1, 0);
        Tween tween = _fades[modal] = CreateTween();
        tween.TweenProperty(modal, "modulate", Colors.White, 0.14).SetEase(Tween.EaseType.Out);
        _fitFrames = 2;
    }

    // A quick fade rather than a snap, and the window is hidden once it is gone.
    void FadeOut(Control modal)
    {
        if (_fades.Remove(modal, out Tween? running))
        {
            running?.Kill();
        }
        Tween tween = _fades[modal] = CreateTween();
        // Fades to transparent over 0.1 seconds with ease-in. The callback then hides the modal,
        // and the tween stays in _fades until the next fade or HideNow replaces it.
        tween.TweenProperty(modal, "modulate", new Color(1, 1, 1, 0), 0.1).SetEase(Tween.EaseType.In);
        tween.TweenCallback(Callable.From(() => modal.Visible = false));
    }

    /// <summary>Gone right now, for a swap between two modals standing at the same spot.</summary>
    void HideNow(Control modal)
    {
        if (_fades.Remove(modal, out Tween? running))
        {
            running?.Kill();
        }
        // No tween is involved. Modulate is left as it is, which is harmless because FadeIn resets
        // it to zero before showing the modal.
        modal.Visible = false;
    }

    /// <summary>
    /// Notes sized to their text, with the cap only for where there is no room. The height is
    /// worked from the current parts rather than trusted to the window's minimum-size cascade.
    /// </summary>
    void FitScroll(ScrollContainer scroll, Control content, Control modal)
    {
        // The window's padding and the scroll's own vertical strips are common to both modals.
        if (!modal.Visible || scroll.GetParent()?.GetParent() is not Control card)
        {
            // A hidden modal, or a scroll that does not sit two levels under a Control card, is
            // left unsized.
            return;
        }
        // Subtracting the scroll's own minimum from the card's combined minimum leaves the height
        // of everything else in the card.
        float chrome = card.GetCombinedMinimumSize().Y - scroll.CustomMinimumSize.Y;
        // The cap is the screen height minus fixed margins of 52, 40 and 8 and the chrome, and
        // never less than 120. For example, a 720-pixel screen with 300 of chrome gives 720 − 52 −
        // 40 − 300 − 8 = 320.
        float maxHeight = Math.Max(120, Size.Y - 52 - 40 - chrome - 8);
        // The scroll takes its content's height, clamped between 60 and the cap. With a cap of
        // 320, content 500 pixels tall gets 320 and content 40 pixels tall gets 60.
        scroll.CustomMinimumSize = new Vector2(0, Math.Min(Math.Max(content.GetCombinedMinimumSize().Y, 60), maxHeight));
    }

    /// <summary>Everything that sizes one of the update modals, and the offer modal once it exists.</summary>
    void FitUpdateModals()
    {
        // Nothing is sized before the version modal has been built.
        if (_versionScroll is null)
        {
            return;
        }
        FitScroll(_versionScroll, _versionNotes, _versionModal);
        FitScroll(_updateScroll, _updateNotes, _updateModal);
        // The offer modal is optional and is sized only once its scroll exists.
        if (_offerScroll is not null)
        {
            FitScroll(_offerScroll, _offerList, _offerModal);
        }
    }

    // ───────────────────────────────── version modal ──────────────────────────────

    void BuildVersionModal()
    {
        _versionModal = Modal("VersionWindow", 640, out VBoxContainer box);
        // The header's title label is set straight away to the running version.
        ModalHeader(box, "info", "Version.Close", CloseVersion).Text = Strings.T("launcher.updates.pelbenia_version", PelbeniaVersion.Current);

        // The lane the pill is in, the way the mockup's meta line has it.
        _versionLane = LauncherTheme.Label("", 13, LauncherTheme.Muted);
        box.AddChild(_versionLane);

        box.AddChild(Rule());
        HBoxContainer status = new();
        status.AddThemeConstantOverride("separation", 10);
        _versionStatusIcon = new TextureRect { StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        status.AddChild(_versionStatusIcon);
        _versionStatus = LauncherTheme.Label("", 14, LauncherTheme.Text);
        _versionStatus.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _versionStatus.VerticalAlignment = VerticalAlignment.Center;
        status.AddChild(_versionStatus);
        // The same primary pill the launcher's other update control wears.
        _versionUpdate = Named(LauncherTheme.IconButton(Strings.T("launcher.common.update"), "arrow_download", 16), "Version.Update");
        LauncherTheme.Primary(_versionUpdate);
        _versionUpdate.AddThemeFontSizeOverride("font_size", 14);
        _versionUpdate.Visible = false;
        _versionUpdate.Pressed += () =>
        {
            HideNow(_versionModal);
            // The version window goes at once rather than fading, so the update window opens in
            // its place without the two overlapping.
            OpenUpdateDialog();
        };
        status.AddChild(_versionUpdate);
        box.AddChild(status);

        // Shown only when the catalogue carries both lanes: a switch needs somewhere to switch.
        _channelRow = new VBoxContainer { Visible = PreviewSwitchShown };
        _channelRow.AddThemeConstantOverride("separation", 2);
        box.AddChild(_channelRow);
        // Any channel other than Stable shows the switch as on.
        _previewSwitch = Named(new CheckButton
        {
            Text = Strings.T("launcher.updates.preview_builds"),
            ButtonPressed = _settings.EffectiveChannel != UpdateChannel.Stable,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        }, "Update.Preview");
        _previewSwitch.AddThemeFontSizeOverride("font_size", 14);
        _previewSwitch.Toggled += SetPreviewBuilds;
        _channelRow.AddChild(_previewSwitch);
        Label previewHint = LauncherTheme.Label(Strings.T("launcher.updates.preview_builds_hint"), 12, LauncherTheme.Faint, wrap: true);
        // A width of 560 gives the wrapping hint something to wrap against inside the 640-wide
        // frame.
        previewHint.CustomMinimumSize = new Vector2(560, 0);
        _channelRow.AddChild(previewHint);

        box.AddChild(Rule());
        box.AddChild(LauncherTheme.Heading(Strings.T("launcher.updates.release_notes")));
        _versionScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, Name = "VersionNotes" };
        box.AddChild(_versionScroll);
        _versionNotes = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _versionNotes.AddThemeConstantOverride("separation", 18);
        // FitScroll later reads _versionNotes' own minimum height, not the padded wrapper's.
        _versionScroll.AddChild(Padded(_versionNotes));
    }

    void OpenVersion()
    {
        // A second press while the window is open does nothing, so the notes are not refilled and
        // the scroll is not reset.
        if (_versionModal.Visible)
        {
            return;
        }
        // The status is refreshed before the fade so the window opens showing current state.
        RefreshVersionModal();
        FillNotes(_versionNotes, VersionNotes(), Installed, "installed");
        // Each open starts the notes at the top.
        _versionScroll.ScrollVertical = 0;
        FadeIn(_versionModal);
        ConsoleLog.Print($"launcher: version window ({VersionNotes().Count} versions of notes, {_notesSource})");
        // Anything less than what this window would show triggers the fetch.
        FetchNotesIfNeeded();
    }

    void CloseVersion()
    {
        if (_versionModal.Visible)
        {
            FadeOut(_versionModal);
        }
    }

    void RefreshVersionModal()
    {
        // Safe to call before the modal is built: it simply returns.
        if (_versionModal is null)
        {
            return;
        }
        UpdateChannel channel = _settings.EffectiveChannel;
        // With updates shown, the lane reads as the channel title. Without them it is empty for a
        // packaged build and reads as the dev-build text otherwise. An empty lane is hidden.
        _versionLane.Text = UpdatesShown ? Strings.T("launcher.updates.channel", UpdateChannels.Title(channel))
            : PelbeniaVersion.IsPackaged ? "" : Strings.T("launcher.updates.dev_build");
        _versionLane.Visible = _versionLane.Text.Length > 0;

        // Status precedence: download progress, then a failure message, then _updateState. When
        // all three are empty, it reads as "checking" with updates shown and "not checked"
        // without.
        string state = _downloading ? _updateLabel.Text
            : _downloadFailure.Length > 0 ? _downloadFailure
            : _updateState;
        _versionStatus.Text = state.Length > 0 ? state
            : UpdatesShown ? Strings.T("launcher.updates.checking") : Strings.T("launcher.updates.not_checked");
        (string icon, Color tint) = _update is not null ? ("arrow_download", LauncherTheme.Accent)
            : _downloadFailure.Length > 0 || !_downloading && _updateCheck == UpdateCheck.Failed ? ("error_circle", LauncherTheme.Bad)
            : !_downloading && _updateCheck == UpdateCheck.UpToDate ? ("checkmark_circle", LauncherTheme.Good)
            : !UpdatesShown ? ("info", LauncherTheme.Faint)
            : ("arrow_sync", LauncherTheme.Muted);
        // The icon is the first match in order: a known update, then a failure or failed check,
        // then up to date, then updates not shown, then syncing. So an update with a failure
        // present still shows the download icon.
        _versionStatusIcon.Texture = LauncherAssets.Icon(icon, 20);
        _versionStatusIcon.Modulate = tint;
        _versionUpdate.Visible = _update is not null;
        UpdateRelease? found = _update;
        if (found is not null)
        {
            _versionUpdate.Text = Strings.T("launcher.updates.update_to_ellipsis", found.Version);
        }
        // During a download neither the update button nor the channel switch can be used.
        _versionUpdate.Disabled = _downloading;
        _previewSwitch.Disabled = _downloading;
        // Set back from the settings rather than trusted to the press.
        _previewSwitch.SetPressedNoSignal(_settings.EffectiveChannel != UpdateChannel.Stable);
        _channelRow.Visible = PreviewSwitchShown;
    }

    // The switch only appears when the preview lane carries builds this launcher could take:
    // present but disabled, the default Godot check button is the wrong answer.
    bool PreviewSwitchShown => UpdatesShown && UpdateFeed.HasBothLanes;

    // ───────────────────────────────── update modal ──────────────────────────────

    void BuildUpdateModal()
    {
        _updateModal = Modal("UpdateWindow", 640, out VBoxContainer box);
        // The title label is kept so each release can set it. The header's close runs
        // CancelUpdateDialog, the same as the Cancel button.
        _updateTitle = ModalHeader(box, "arrow_download", "UpdateDialog.Close", CancelUpdateDialog);
        _updateSubtitle = LauncherTheme.Label("", 13, LauncherTheme.Muted);
        box.AddChild(_updateSubtitle);

        box.AddChild(Rule());
        box.AddChild(LauncherTheme.Heading(Strings.T("launcher.updates.whats_new")));
        _updateScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, Name = "UpdateNotes" };
        box.AddChild(_updateScroll);
        _updateNotes = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _updateNotes.AddThemeConstantOverride("separation", 18);
        _updateScroll.AddChild(Padded(_updateNotes));

        box.AddChild(Rule());
        // A thin progress bar and a status line, the way the mockup's updater does it.
        _updateBar = new ProgressBar { MinValue = 0, MaxValue = 100, CustomMinimumSize = new Vector2(0, 8), ShowPercentage = false, Visible = false };
        box.AddChild(_updateBar);
        HBoxContainer buttons = new();
        buttons.AddThemeConstantOverride("separation", 10);
        box.AddChild(buttons);
        _updateDialogStatus = LauncherTheme.Label("", 13, LauncherTheme.Muted, wrap: true);
        _updateDialogStatus.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _updateDialogStatus.VerticalAlignment = VerticalAlignment.Center;
        buttons.AddChild(_updateDialogStatus);
        _updateDialogCancel = Named(new Button { Text = Strings.T("launcher.common.cancel"), FocusMode = Control.FocusModeEnum.None }, "UpdateDialog.Cancel");
        _updateDialogCancel.Pressed += CancelUpdateDialog;
        buttons.AddChild(_updateDialogCancel);
        _updateDialogUpdate = Named(LauncherTheme.IconButton(Strings.T("launcher.common.update"), "arrow_download", 16), "UpdateDialog.Update");
        _updateDialogUpdate.FocusMode = Control.FocusModeEnum.None;
        LauncherTheme.Primary(_updateDialogUpdate);
        _updateDialogUpdate.Pressed += StartUpdate;
        buttons.AddChild(_updateDialogUpdate);
    }

    void OpenUpdateDialog()
    {
        // With no update known there is nothing to offer, so the dialog does not open.
        if (_update is not { } update)
        {
            return;
        }
        // The version window is dropped at once in both branches below.
        HideNow(_versionModal);
        // A portable copy asks before opening the website rather than showing the update window.
        if (PortableMode.IsOn)
        {
            // Accepting runs StartUpdate, declining runs nothing, and the update window is not
            // shown.
            _confirm.Ask(
                Strings.T("launcher.updates.website_question"),
                Strings.T("launcher.updates.open_website"),
                StartUpdate,
                null);
            ConsoleLog.Print($"launcher: update {update.Version}: asking to open the website (portable)");
            return;
        }
        _updateTitle.Text = Strings.T("launcher.updates.pelbenia_version", update.Version);
        // The size is zero when there is no build for this platform or it carries no size. The
        // subtitle then leaves the size out.
        long size = update.ForThisPlatform?.Size ?? 0;
        _updateSubtitle.Text = size > 0 ? Strings.T("launcher.updates.installed_download", Installed, Bytes(size)) : Strings.T("launcher.updates.installed", Installed);
        FillNotes(_updateNotes, UpdateNotes(update), update.Version, "update");
        _updateScroll.ScrollVertical = 0;
        RefreshUpdateDialog();
        // Titles, notes and status are refilled every time, but the fade and the log line only
        // happen when the window was not already open.
        if (!_updateModal.Visible)
        {
            FadeIn(_updateModal);
            ConsoleLog.Print($"launcher: update window ({update.Version}, {UpdateNotes(update).Count} versions of notes)");
        }
        FetchNotesIfNeeded();
    }

    void CancelUpdateDialog()
    {
        // The token source may be null, hence the null-conditional cancel.
        if (_downloading)
        {
            _downloadCancel?.Cancel();
            ConsoleLog.Print("launcher: update download cancelled");
        }
        if (_updateModal.Visible)
        {
            FadeOut(_updateModal);
        }
        // Cancelling the downgrade offer is the same as having never asked for the build.
        if (_downgrade)
        {
            // Dropping the update, the feed and the failure, then refreshing, leaves the version
            // window no longer offering the build.
            _downgrade = false;
            _update = null;
            _updateFeed = null;
            _downloadFailure = "";
            _updateLabel.Visible = false;
            RefreshVersionModal();
        }
    }

    void RefreshUpdateDialog()
    {
        if (_updateModal is null)
        {
            return;
        }
        // Disabled during a download or when there is no update.
        _updateDialogUpdate.Disabled = _downloading || _update is null;
        // Without self-updating the button opens the download page. After a failure it offers a
        // retry, and otherwise it reads as Update.
        _updateDialogUpdate.Text = !SelfUpdating ? Strings.T("launcher.updates.open_download_page") : _downloadFailure.Length > 0 ? Strings.T("launcher.updates.try_again") : Strings.T("launcher.common.update");
        _updateBar.Visible = _downloading;
        // Status precedence: the manual hint (with a Linux variant), then progress in muted
        // colour, then the failure in Bad, then empty.
        if (!SelfUpdating)
        {
            _updateDialogStatus.Text = OperatingSystem.IsLinux() ? Strings.T("launcher.updates.manual_linux") : Strings.T("launcher.updates.manual");
            _updateDialogStatus.AddThemeColorOverride("font_color", LauncherTheme.Muted);
        }
        else if (_downloading)
        {
            _updateDialogStatus.Text = _updateLabel.Text;
            _updateDialogStatus.AddThemeColorOverride("font_color", LauncherTheme.Muted);
        }
        else if (_downloadFailure.Length > 0)
        {
            _updateDialogStatus.Text = _downloadFailure;
            _updateDialogStatus.AddThemeColorOverride("font_color", LauncherTheme.Bad);
        }
        else
        {
            _updateDialogStatus.Text = "";
            _updateDialogStatus.AddThemeColorOverride("font_color", LauncherTheme.Faint);
        }
    }

    /// <summary>The shipped notes, the repo's own copy from a run out of a checkout.</summary>
    void LoadLocalNotes()
    {
        // The folder the program itself runs from: inside a Mac bundle that is MacOS with notes.json
        // a level along, in Resources.
        string execFolder = Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";
        if (OperatingSystem.IsMacOS() && Path.GetFileName(execFolder) == "MacOS")
        {
            execFolder = Path.Combine(Path.GetDirectoryName(execFolder)!, "Resources");
        }
        // When no branch below matches, _notes and _notesSource keep whatever they held before.
        try
        {
            // A run out of a checkout wants the repo's own copy first.
            if (!PelbeniaVersion.IsPackaged && ReleaseNotes.FindRepoFolder(ProjectSettings.GlobalizePath("res://")) is { } repo)
            {
                _notes = ReleaseNotes.FromFolder(repo);
                _notesSource = "repo";
            }
            else if (File.Exists(Path.Combine(execFolder, "notes.json")))
            {
                // The notes.json beside the executable, or in Resources on a Mac bundle, is read
                // and parsed, and the source is recorded as "baked".
                _notes = ReleaseNotes.Parse(File.ReadAllText(Path.Combine(execFolder, "notes.json")));
                _notesSource = "baked";
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Read, access and data errors are only logged and the notes stay as they were. Other
            // exceptions propagate.
            ConsoleLog.Print("launcher: release notes not read: " + ex.Message);
        }
    }
}
