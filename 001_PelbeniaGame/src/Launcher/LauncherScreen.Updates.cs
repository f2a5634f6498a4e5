using System.Collections.Concurrent;
using Godot;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.Install;
using Pelbenia.Core.Localization;
using Pelbenia.Core.Mods;
using Pelbenia.Core.Mods.Workshop;
using Pelbenia.Core.Updates;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
    /// <summary>
    /// With updates shown, the notes are filtered to the channel the player reads; otherwise every
    /// note loaded is shown unfiltered.
    /// </summary>
    private ReleaseNotes ChannelNotes()
    {
        return UpdatesShown ? _notes.For(_settings.EffectiveChannel) : _notes;
    }

    private ReleaseNotes VersionNotes()
    {
        return ChannelNotes().UpTo(Installed);
    }

    /// <summary>
    /// Covers the versions strictly after the installed one up to and including the release being
    /// offered, so the dialog lists what the update brings.
    /// </summary>
    private ReleaseNotes UpdateNotes(UpdateRelease release)
    {
        return ChannelNotes().After(Installed).UpTo(release.Version);
    }

    /// <summary>
    /// Fetches the release notes from the feed of the chosen channel, once per
    /// channel. Only a successful fetch changes what is shown; until then the
    /// copy that shipped with the build stays.
    /// </summary>
    private async void FetchNotesIfNeeded()
    {
        UpdateChannel target = _settings.EffectiveChannel;
        // A finished fetch is repeated only when the channel has changed since it ran; a fetch
        // already under way is never doubled.
        bool again = _notesFetch == NotesFetch.Done && _notesLane != target;
        if (_notesFetch == NotesFetch.Fetching || (_notesFetch == NotesFetch.Done && !again))
        {
            return;
        }

        // Setting PELBENIA_NOTES_FEED to any non-blank value allows a fetch even when updates are
        // not shown.
        bool diagnostic = !string.IsNullOrWhiteSpace(
            System.Environment.GetEnvironmentVariable("PELBENIA_NOTES_FEED"));
        if (!UpdatesShown && !diagnostic)
        {
            // Nothing configured and nobody listening: there is no network
            // feed to derive the notes from, and no reason to open one.
            return;
        }

        string? source = ReleaseNotes.FeedSource(
            UpdatesShown ? UpdateFeed.ConfiguredUrl(target) : null);
        if (source is null)
        {
            return;
        }
        // If this source has already been merged in, only the channel is recorded, so switching
        // back to a channel fetched earlier costs no request.
        if (_notesFetch == NotesFetch.Done && _notesSource.Contains(source, StringComparison.Ordinal))
        {
            _notesLane = target;
            return;
        }
        // Marked as fetching before the first await, so a second call made while this one waits
        // returns at the check above instead of starting another request.
        _notesFetch = NotesFetch.Fetching;
        _notesLane = target;
        try
        {
            byte[] key = UpdateFeed.ConfiguredKey(target);
            // One client is kept and reused for every fetch; the 20 second timeout bounds how long
            // the state stays at fetching.
            _notesHttp ??= new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            ReleaseNotes fetched = await ReleaseNotes.FetchAsync(source, key, _notesHttp);
            // The screen can be freed while the request is in flight; touching its fields or nodes
            // after that would use a dead object.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            // Fetched notes are merged into the shipped copy rather than replacing it.
            _notes = _notes.Merge(fetched);
            // The source text grows with each merge, for example "shipped+fetched a" then
            // "shipped+fetched a+fetched b", which is what the check above searches; the initial
            // "none" is dropped rather than kept as a prefix.
            _notesSource = (_notesSource is "none" ? "" : _notesSource + "+") + "fetched " + source;
            _notesFetch = NotesFetch.Done;
            ConsoleLog.Print($"launcher: release notes from {source}: {fetched.Count} versions");
            if (_versionModal.Visible)
            {
                FillNotes(_versionNotes, VersionNotes(), Installed, "installed");
            }
            if (_updateModal.Visible)
            {
                UpdateRelease? update = _update;
                if (update is not null)
                {
                    FillNotes(_updateNotes, UpdateNotes(update), update.Version, "update");
                }
            }
            // Open dialogs were refilled, so the layout is asked to fit again over the next two
            // frames.
            _fitFrames = 2;
        }
        catch (Exception e)
        {
            // A failed fetch is tried again on the next call.
            if (GodotObject.IsInstanceValid(this))
            {
                // Left untouched when the screen is gone, since its fields no longer matter.
                _notesFetch = NotesFetch.Failed;
            }
            ConsoleLog.Print($"launcher: release notes not fetched from {source}: {e.Message}");
        }
    }

    private void FillNotes(VBoxContainer target, ReleaseNotes notes, SemanticVersion? marked,
        string tag)
    {
        // Children are detached at once and freed at the end of the frame, so the new rows are not
        // laid out beside the old ones for a frame.
        foreach (Node child in target.GetChildren())
        {
            target.RemoveChild(child);
            child.QueueFree();
        }

        if (notes.Count == 0)
        {
            target.AddChild(LauncherTheme.Label(Strings.T("launcher.updates.no_release_notes"), 14, LauncherTheme.Faint));
            return;
        }

        foreach (ReleaseNoteGroup group in notes.Groups())
        {
            VBoxContainer block = new VBoxContainer();
            block.AddThemeConstantOverride("separation", 6);
            target.AddChild(block);

            HBoxContainer bar = new HBoxContainer();
            bar.AddThemeConstantOverride("separation", 10);
            block.AddChild(bar);
            bar.AddChild(LauncherTheme.Label(group.Version.ToString(), 18, LauncherTheme.Text, weight: 600));
            // A version with no release of its own is one known only through its pre-releases, and
            // is labelled as not released instead of carrying bullets.
            if (group.Release is null)
            {
                bar.AddChild(Centered(LauncherTheme.Label(Strings.T("launcher.updates.not_released"), 12, LauncherTheme.Faint)));
            }
            else if (group.Release.Version.Equals(marked))
            {
                bar.AddChild(Pill(tag));
            }
            block.AddChild(Rule());

            if (group.Release is { } own)
            {
                AddBullets(block, own);
            }
            foreach (ReleaseNote beta in group.PreReleases)
            {
                HBoxContainer line = new HBoxContainer();
                line.AddThemeConstantOverride("separation", 10);
                MarginContainer indent = new MarginContainer();
                indent.AddThemeConstantOverride("margin_top", 6);
                indent.AddChild(line);
                block.AddChild(indent);
                line.AddChild(LauncherTheme.Label(beta.Version.ToString(), 14, LauncherTheme.Muted, weight: 600));
                if (beta.Version.Equals(marked))
                {
                    line.AddChild(Pill(tag));
                }
                // The bullets go into the block, not the indented line, so they align with the
                // release bullets above.
                AddBullets(block, beta);
            }
        }
    }

    /// <summary>
    /// Wraps the content in a margin on its right, so wrapped text stops short
    /// of the edge.
    /// </summary>
    private static Control Padded(Control content)
    {
        MarginContainer box = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("margin_right", 16);
        box.AddChild(content);
        return box;
    }

    /// <summary>
    /// Centres the control vertically in a row taller than itself.
    /// </summary>
    private static Control Centered(Control control)
    {
        control.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return control;
    }

    /// <summary>
    /// An empty note still shows a placeholder line, so a version never appears with nothing
    /// beneath it.
    /// </summary>
    private static void AddBullets(VBoxContainer box, ReleaseNote note)
    {
        if (note.Lines.Count == 0)
        {
            box.AddChild(LauncherTheme.Label(Strings.T("launcher.updates.no_notes"), 13, LauncherTheme.Faint));
            return;
        }
        foreach (string line in note.Lines)
        {
            HBoxContainer bullet = new HBoxContainer();
            bullet.AddThemeConstantOverride("separation", 8);
            box.AddChild(bullet);
            Label dot = LauncherTheme.Label("•", 14, new Color(LauncherTheme.Accent, 0.8f));
            // The fixed width keeps the text of every bullet starting at the same column.
            dot.CustomMinimumSize = new Vector2(10, 0);
            dot.VerticalAlignment = VerticalAlignment.Top;
            dot.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            bullet.AddChild(dot);
            Label text = LauncherTheme.Label(line, 14, new Color(LauncherTheme.Text, 0.86f), wrap: true);
            text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            bullet.AddChild(text);
        }
    }

    private static Control Pill(string tag)
    {
        // Any tag other than "installed" draws the filled update pill; "installed" draws an
        // outlined one.
        bool solid = tag != "installed";
        Control holder = new PanelContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        StyleBoxFlat pill = LauncherTheme.Box(solid ? LauncherTheme.Accent : new Color(LauncherTheme.Accent, 0.08f),
            new Color(LauncherTheme.Accent, solid ? 1f : 0.7f), radius: 8, border: 1);
        pill.ContentMarginLeft = pill.ContentMarginRight = 7;
        pill.ContentMarginTop = 0;
        pill.ContentMarginBottom = 1;
        holder.AddThemeStyleboxOverride("panel", pill);
        holder.AddChild(LauncherTheme.Label(Strings.T(solid ? "launcher.updates.pill_update" : "launcher.updates.pill_installed"), 11,
            solid ? LauncherTheme.AccentText : LauncherTheme.Accent, weight: 600));
        return holder;
    }

    /// <summary>
    /// Asks the release feed whether a newer build exists; nothing is installed
    /// yet. A failed check shows in the update state and the button stays
    /// hidden.
    /// </summary>
    private async Task CheckForUpdateAsync(bool offerSwitch = false)
    {
        if (!UpdateFeed.HasFeed)
        {
            return;
        }
        // Each check takes a new run number; a slower earlier check whose number no longer matches
        // drops its result instead of overwriting a newer one.
        int run = ++_updateCheckRun;
        UpdateChannel channel = _settings.EffectiveChannel;
        // Earlier results are cleared before the await, so a button from the previous channel
        // cannot be used while this check runs.
        _update = null;
        _updateFeed = null;
        _downgrade = false;
        _updateButton.Visible = false;
        _updateLabel.Visible = false;
        SetUpdateState(UpdateCheck.Checking, Strings.T("launcher.updates.checking"));
        FetchNotesIfNeeded();
        try
        {
            // Reads the feed of the player's chosen channel.
            UpdateFeed? feed = UpdateFeed.ForThisBuild(channel);
            if (feed is null)
            {
                return;
            }
            // A build without a public key accepts an unsigned feed, and the log says so.
            ConsoleLog.Print($"launcher: update check, {UpdateChannels.Name(channel)} channel: {feed.FeedUrl}{(feed.PublicKey is null ? " (unsigned accepted: no key in this build)" : "")}");
            Pelbenia.Core.Updates.UpdateCheck result = await feed.CheckAsync();
            if (!GodotObject.IsInstanceValid(this) || run != _updateCheckRun)
            {
                return;
            }
            if (result.Status == UpdateStatus.Available && result.Latest is { } release)
            {
                _update = release;
                _updateFeed = feed;
                _updateButton.Text = Strings.T("launcher.updates.update_to", release.Version);
                _updateButton.Visible = true;
                SetUpdateState(UpdateCheck.Available, Strings.T("launcher.updates.available", release.Version));
                ConsoleLog.Print($"launcher: update {release.Version} available");
            }
            else
            {
                SetUpdateState(UpdateCheck.UpToDate, Strings.T("launcher.updates.up_to_date"));
                ConsoleLog.Print($"launcher: up to date ({result.Running}; the {UpdateChannels.Name(channel)} feed has {result.Latest?.Version})");
            }
            // The switch is offered from whatever the feed's newest release is, even when the
            // check reports up to date, since that covers an older build on the new channel.
            if (offerSwitch && result.Latest is { } newest)
            {
                OfferSwitch(channel, feed, newest);
            }
        }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException or TaskCanceledException or IOException)
        {
            if (GodotObject.IsInstanceValid(this) && run == _updateCheckRun)
            {
                SetUpdateState(UpdateCheck.Failed, Strings.T("launcher.updates.check_failed"));
            }
            ConsoleLog.Print($"launcher: update check failed: {e.Message}");
        }
    }

    /// <summary>
    /// Records what is known about updates and shows it on the version button's
    /// tooltip and in the version palette, refreshing the palette's notes when
    /// it is open.
    /// </summary>
    private void SetUpdateState(UpdateCheck check, string state)
    {
        _updateCheck = check;
        _updateState = state;
        _versionButton.TooltipText = state;
        RefreshVersionModal();
        // Null-conditional because this can run before the palette exists.
        if (_versionModal?.Visible == true)
        {
            FillNotes(_versionNotes, VersionNotes(), Installed, "installed");
        }
    }

    /// <summary>
    /// What the Beta builds switch does: persists the choice — Beta builds and
    /// Recommended, the only two offered — and asks the feed it now answers to.
    /// </summary>
    private void SetPreviewBuilds(bool on)
    {
        UpdateChannel channel = on ? UpdateChannel.Beta : UpdateChannel.Stable;
        // Ignored while downloading, so a channel change cannot redirect a transfer under way, and
        // when the channel would not change.
        if (_downloading || !PreviewSwitchShown || _settings.EffectiveChannel == channel)
        {
            return;
        }
        // The new channel is kept in memory even when saving it fails; the failure is only logged.
        _settings = _settings with { Channel = channel };
        try
        {
            _settings.Save(_paths.SettingsFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print($"launcher: couldn't save {_paths.SettingsFile}: {e.Message}");
        }
        ConsoleLog.Print($"launcher: update channel {UpdateChannels.Name(channel)}");
        // An earlier download failure no longer applies to the new channel.
        _downloadFailure = "";
        // Not awaited; the check finishes on its own, and the run number guards against
        // overlapping checks.
        CheckForUpdateAsync(offerSwitch: true);
    }

    /// <summary>
    /// Says the channel has moved on and asks what the player wants their copy
    /// to do: take the newer build of that channel, or explicitly go back to
    /// its older one.
    /// </summary>
    private void OfferSwitch(UpdateChannel channel, UpdateFeed feed, UpdateRelease latest)
    {
        // Compares the channel's newest version with the installed one; an offer other than
        // upgrade or downgrade asks nothing.
        ChannelSwitchOffer offer = ChannelSwitch.Offer(latest.Version, Installed);
        ConsoleLog.Print($"launcher: channel switch to {UpdateChannels.Name(channel)}: {latest.Version} is {offer.ToString().ToLowerInvariant()}");
        switch (offer)
        {
            case ChannelSwitchOffer.Newer:
                _confirm.Ask(Strings.T("launcher.updates.upgrade_question", UpdateChannels.Title(channel), latest.Version),
                    Strings.T("launcher.common.yes"), UpdateNow, null,
                    Strings.T("launcher.updates.later"));
                break;
            case ChannelSwitchOffer.Older:
                _confirm.Ask(Strings.T("launcher.updates.downgrade_question", UpdateChannels.Title(channel), latest.Version),
                    Strings.T("launcher.common.yes"), delegate
                    {
                        // The check left no update for an older build, so the chosen release and
                        // its feed are set here before installing it.
                        _update = latest;
                        _updateFeed = feed;
                        _downgrade = true;
                        ConsoleLog.Print($"launcher: installing the older {latest.Version} ({UpdateChannels.Name(channel)})");
                        UpdateNow();
                    }, null,
                    Strings.T("launcher.updates.wait_until_next", UpdateChannels.TitleInSentence(channel)));
                break;
        }
    }

    /// <summary>
    /// Opens the update dialog and starts the download, on demand — the update
    /// button appears once the check finds a release, nothing downloads
    /// unattended.
    /// </summary>
    private void UpdateNow()
    {
        HideNow(_versionModal);
        OpenUpdateDialog();
        // A portable copy doesn't start the download from here.
        if (!PortableMode.IsOn)
        {
            StartUpdate();
        }
    }

    /// <summary>
    /// Keeps the channel of the release being taken in the settings on disk,
    /// so the updated build reads the same channel after it restarts.
    /// </summary>
    private void PinChannel()
    {
        // A channel the player picked is already on disk and is left as it is.
        if (_settings.ChannelPicked)
        {
            return;
        }
        // Writes the effective channel explicitly, so the restarted build does not fall back to a
        // different default.
        _settings = _settings with { Channel = _settings.EffectiveChannel };
        try
        {
            _settings.Save(_paths.SettingsFile);
            ConsoleLog.Print($"launcher: update channel {UpdateChannels.Name(_settings.EffectiveChannel)} kept for the update");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ConsoleLog.Print($"launcher: couldn't save {_paths.SettingsFile}: {e.Message}");
        }
    }

    private async void StartUpdate()
    {
        // Needs a release and its feed, and no download already running.
        if (_update is not { } release || _downloading || _updateFeed is null) return;
        if (!SelfUpdating)
        {
            // No installed build of this code to replace (run from source, or in
            // the loose debug shape): point at the download page instead.
            Uri page = UpdateFeed.DownloadPage(_updateFeed.FeedUrl);
            ConsoleLog.Print($"launcher: update {release.Version}: opening the download page {page}");
            // The shell open through portable mode is tried first; the engine's own shell open is
            // the fallback.
            if (!PortableMode.TryShellOpen(page.ToString()))
            {
                OS.ShellOpen(page.ToString());
            }
            return;
        }

        // The flag is set before the first await, so a second call during the download returns at
        // the guard above.
        _downloading = true;
        _downloadFailure = "";
        _downloadCancel = new CancellationTokenSource();
        _updateButton.Disabled = true;
        _updateLabel.Text = Strings.T("launcher.updates.downloading");
        _updateLabel.Visible = true;
        _updateBar.Value = 0;
        RefreshUpdateDialog();
        RefreshVersionModal();
        ConsoleLog.Print($"launcher: downloading the update {release.Version}");
        try
        {
            DownloadSink progress = new DownloadSink(this);
            if (OperatingSystem.IsLinux())
            {
                await InstallLinuxUpdate(_updateFeed, release, progress, _downloadCancel.Token);
                return;
            }
            // On other systems the downloaded setup is started and the launcher quits so the setup
            // can replace it.
            string specimen = await _updateFeed.DownloadAsync(release, null, progress, _downloadCancel.Token);
            ConsoleLog.Print($"launcher: update downloaded to {specimen}; starting the setup and quitting");
            // Pinned only after the download succeeded, so a failed or cancelled download leaves
            // the settings alone.
            PinChannel();
            UpdateFeed.StartSetup(specimen);
            QuitRequested?.Invoke();
        }
        catch (OperationCanceledException) when (_downloadCancel?.IsCancellationRequested == true)
        {
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            // A cancel restores the button without recording a failure message.
            _downloading = false;
            _updateButton.Disabled = false;
            _updateLabel.Visible = false;
            RefreshUpdateDialog();
            RefreshVersionModal();
        }
        catch (Exception e)
        {
            ConsoleLog.Print($"launcher: update failed: {e.Message}");
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            _downloading = false;
            _updateButton.Disabled = false;
            // Kept separately from the label, so the description and a later refresh still report
            // the failure once the label changes.
            _downloadFailure = Strings.T("launcher.updates.failed", e.Message);
            _updateLabel.Text = _downloadFailure;
            _updateLabel.Visible = true;
            RefreshUpdateDialog();
            RefreshVersionModal();
        }
    }

    /// <summary>
    /// The folder the running executable lives in.
    /// </summary>
    private static string AppFolder => Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";

    private bool SelfUpdating => UpdateFeed.SelfUpdates(_update, AppFolder);

    /// <summary>
    /// Downloads the Linux package, unpacks it beside this copy, and leaves a
    /// helper to make it the copy and start it, then asks the launcher to quit
    /// so the swap can happen under nothing. The helper outlives Pelbenia, which
    /// is the point: see <see cref="LinuxSelfUpdate"/>.
    /// </summary>
    private async Task InstallLinuxUpdate(UpdateFeed feed, UpdateRelease release, DownloadSink progress, CancellationToken cancel)
    {
        // A release without a Linux package fails here, and the failure branch of the caller shows
        // it.
        UpdateAsset package = release.Linux
            ?? throw new InvalidOperationException("the feed has no Linux package");
        string folder = UpdateFeed.DownloadFolder;
        string specimen = await feed.DownloadAsync(package, UpdateFeed.LinuxPackageName(release.Version), folder, progress, cancel);
        ConsoleLog.Print($"launcher: update downloaded to {specimen}; unpacking beside {AppFolder}");
        _updateLabel.Text = Strings.T("launcher.common.installing");
        RefreshUpdateDialog();

        string install = AppFolder;
        // Unpacking runs off the main thread so the screen keeps drawing.
        string staged = await Task.Run(() => LinuxSelfUpdate.Stage(specimen, install));
        ConsoleLog.Print($"launcher: update unpacked to {staged}; the helper swaps it in after Pelbenia quits");
        PinChannel();
        string helper = LinuxSelfUpdate.StartHelper(install, specimen, folder,
            release.Version.ToString());
        ConsoleLog.Print($"launcher: update helper {helper} started (log {Path.Combine(folder, "update.log")}); quitting");
        QuitRequested?.Invoke();
    }

    /// <summary>
    /// Puts the download's progress on the update button's label and on
    /// whichever download panel is open.
    /// </summary>
    private void ShowDownloadProgress()
    {
        (long received, long total) progress;
        // The download writes progress from another thread; the version counter lets frames with
        // no new progress skip the redraw.
        lock (_downloadGate)
        {
            if (_downloadVersion == _downloadSeen)
            {
                return;
            }
            _downloadSeen = _downloadVersion;
            progress = _download;
        }
        _updateLabel.Text = progress.total > 0
            ? Strings.T("launcher.recommended.downloaded_of", Bytes(progress.received), Bytes(progress.total))
            : Strings.T("launcher.recommended.downloaded", Bytes(progress.received));
        // Without a known total the bar keeps its value and only the received count is shown.
        if (progress.total > 0)
        {
            // For example 25 MB received of 100 MB sets the bar to 25.
            _updateBar.Value = 100.0 * progress.received / progress.total;
        }
        if (_updateModal.Visible)
        {
            // Its button sits behind the dim, so its own status line is the
            // only place the transfer is visible.
            _updateDialogStatus.Text = _updateLabel.Text;
        }
        if (_versionModal.Visible)
        {
            _versionStatus.Text = _updateLabel.Text;
        }
    }

    /// <summary>
    /// The update button and version palette's state, as description lines.
    /// </summary>
    private void DescribeUpdates(List<string> lines)
    {
        lines.Add("version_window=" + (_versionModal.Visible ? "open" : "closed"));
        lines.Add("version_button=" + (_versionButton.IsHovered() ? "hover" : "rest"));
        lines.Add("update_window=" + (_updateModal.Visible ? "open" : "closed") + (_downloading ? " downloading" : ""));
        // A running download shows its progress text, then a failure, and otherwise the last
        // check's state.
        lines.Add("update_state=\"" + (_downloading ? _updateLabel.Text : _downloadFailure.Length > 0 ? _downloadFailure : _updateState) + "\"");
        lines.Add($"notes={_notes.Count} source={_notesSource} fetch={_notesFetch.ToString().ToLowerInvariant()}");
        lines.Add("notes.version=" + string.Join(',', VersionNotes().Entries.Select(e => e.Version.ToString())));
        lines.Add("notes.update=" + (_update is { } update ? string.Join(',', UpdateNotes(update).Entries.Select(e => e.Version.ToString())) : ""));
    }

    /// <summary>
    /// The remembered workshop state, loaded on first use.
    /// </summary>
    private WorkshopRecord WorkshopMemory =>
        _workshopRecord ??= WorkshopRecord.Load(_paths.WorkshopFile);

    private WorkshopNames Names
    {
        get
        {
            // Rebuilt whenever the memory it reads is a different one.
            if (_workshopNames is null || !ReferenceEquals(_workshopNames.Record, WorkshopMemory))
            {
                _workshopNames = new WorkshopNames(WorkshopMemory,
                    CheckRun && !OS.GetCmdlineUserArgs().Contains("--network"));
                _workshopNames.Updated += () =>
                {
                    if (_modsModal.Visible)
                    {
                        // A name that arrives redraws the lists.
                        RefreshMods();
                    }
                    _workshopWait?.ShowRows();
                };
            }
            return _workshopNames;
        }
    }

    /// <summary>
    /// The workshop library given on the command line as workshoplibrary=path,
    /// if any.
    /// </summary>
    private static string? WorkshopLibraryOption =>
        OS.GetCmdlineUserArgs()
            .Select(a => a.TrimStart('-').Split('=', 2))
            .FirstOrDefault(p => p.Length == 2 && p[0] == "workshoplibrary")?[1];

    /// <summary>
    /// The workshop library for a game at a path.
    /// </summary>
    private static WorkshopLibrary? WorkshopLibraryFor(GameKind game, string path)
    {
        return WorkshopLibrary.ForRun(game, path, WorkshopLibraryOption, CheckRun);
    }

    /// <summary>
    /// The workshop library for the game being opened by a launch request,
    /// resolved the same way under the scripted game probes.
    /// </summary>
    private static WorkshopLibrary? GameWorkshopLibrary(LaunchRequest request)
    {
        bool scripted = OS.GetCmdlineUserArgs()
            .Any(a => a.StartsWith("--gameprobe", StringComparison.Ordinal) || a.StartsWith("--gamecontrol", StringComparison.Ordinal));
        return WorkshopLibrary.ForRun(request.Game, request.Path, WorkshopLibraryOption, scripted);
    }

    private ModCatalog LoadModsCatalog(GameKind game)
    {
        ModCatalog catalog = LoadCatalog(game);
        // Cleared before anything can fail, so a game without a library never keeps the previous
        // game's workshop.
        _workshop = null;
        _workshopOverlaps = null;
        GameSourceRecord? source = Chosen(game);
        WorkshopLibrary? library = source is not null ? WorkshopLibraryFor(game, source.Path) : null;
        if (library is null)
        {
            return catalog;
        }
        try
        {
            _workshop = library.ScanCurrent();
            GameInstall install = GameInstall.Open(source!.Path, game);
            _tslrcmItem = KnownWorkshopItems.Tslrcm.ItemFor(install);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ConsoleLog.Print($"launcher: workshop: not read: {e.Message}");
            return catalog;
        }
        ConsoleLog.Print($"launcher: {_workshop.Describe()}");
        Names.Ask(_workshop.Items);
        return catalog.WithWorkshop(game, _workshop.Installed);
    }

    /// <summary>
    /// Marks the installed workshop items as seen, saving the memory when that
    /// changed it.
    /// </summary>
    private void SeeWorkshopItems()
    {
        // Saved only when marking changed something, so repeat opens cost no write.
        if (_workshop is null || !WorkshopMemory.MarkSeen(_workshop.Installed))
        {
            return;
        }
        WorkshopMemory.Save();
    }

    /// <summary>
    /// Adds the workshop items beneath the game's own mods, behind a divider
    /// when there is anything above them.
    /// </summary>
    private void AddWorkshopRows(ModCatalog catalog, ModSettings settings, bool anyAbove)
    {
        _shownWorkshop = _workshop is null
            ? Array.Empty<WorkshopRow>()
            : WorkshopRows.For(_workshop, catalog, settings, WorkshopMemory, _workshopOverlaps);
        if (_shownWorkshop.Count == 0)
        {
            return;
        }
        if (anyAbove)
        {
            _modsList.AddChild(this.Named(ListDivider(), "Mods.WorkshopDivider"));
            // The "|" entry stands for the divider in the list of shown rows, keeping that list in
            // step with the children added.
            _shownRows.Add(("|", ""));
        }
        foreach (WorkshopRow row in _shownWorkshop)
        {
            _modsList.AddChild(WorkshopItemRow(row));
            _shownRows.Add((row.Item.ModId, row.Tooltip));
        }
    }
}
