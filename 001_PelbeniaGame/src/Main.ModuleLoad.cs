/*
 * Builds a playable area for a named module. It first decides how the current world is left: an
 * area transition stores and captures it, while a debug scenario or a resumed save starts fresh.
 * It then unloads the old area, chooses or builds the campaign, and creates and configures a new
 * GameWorld. Next it loads the area and attaches the audio, lighting and effect nodes. When a
 * player spawns, it also builds the renderers, dialogue, interaction and screens, and wires their
 * input gates. State such as _campaign, _mixer and the function table carries across loads, while
 * _area, _player and the per-area nodes are rebuilt each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbenia.Core.Audio;
using Pelbenia.Game.Audio;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Ssf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Ltr;
using Pelbenia.Core.Formats.Key;
using Pelbenia.Core.Formats.Rim;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Formats.Bif;
using Pelbenia.Core.Game;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Movies;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scripting;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Ui;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Pazaak;
using Godot;
using Button = Godot.Button;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.World;
using Environment = System.Environment;

namespace Pelbenia.Game;

public partial class Main
{
    /// <summary>
    /// Loads a module and reports progress steps 1 to 5 through progress; steps 2, 3 and 4 are
    /// reported only when a player was spawned. beforeUnload runs just before the old area is
    /// unloaded and receives the leaving world only on a transition that keeps rigs, otherwise
    /// null. Nothing happens without an install and game data.
    /// </summary>
    internal void LoadModule(string module,
        TransitionLink? arrival = null, Action<int>? progress = null,
        Action<GameWorld?>? beforeUnload = null)
    {
        if (_install == null || _data == null) return;
        // The pending-transition flag is read and reset at once, so it applies to this single load
        // only.
        var keepRigs = _transitionPending; _transitionPending = false;
        RootView.Use();
        // The arrival tracker is replaced on every load. Passing progress != null tells it whether
        // a caller reports progress, and the drawn-frame count walks its frame gates.
        _arrival = new ModuleArrival(new ArrivalOutput(this), progress != null, () => Engine.GetFramesDrawn());
        _worldStarted = false;
        _fade.Run = 0f;
        // With a progress reporter the fade rect starts opaque black; otherwise only its alpha is
        // zeroed and its colour is kept.
        _fadeRect.Color = progress != null ? Colors.Black : _fadeRect.Color with { A = 0f };
        // The pending scenario and campaign are consumed here, so a later load cannot apply them
        // again.
        var requestedScenario = _dev.PendingScenario;
        _dev.PendingScenario = null;
        var resumedCampaign = _pendingCampaign;
        _pendingCampaign = null;
        // A resumed save never inherits rigs from the area being left.
        if (resumedCampaign != null) keepRigs = false;
        GameWorld? keepWorld = null;
        if (resumedCampaign != null || requestedScenario != null)
            _autosave!.CancelPending();
        // Area -> area transition keeps the campaign's tracked NPC action queues and
        // creature layout. Console scenarios and save loads are direct starts, not area
        // transitions, so they wipe that state rather than inherit it.
        var leaving = _area?.World;
        // Store and capture happen only for a plain area transition, when there is a world to
        // leave and neither a scenario nor a save is being started.
        if (leaving != null && requestedScenario == null && resumedCampaign == null)
        {
            if (keepRigs)
            {
                using (Profiler.Scope("Load.Leave"))
                {
                    leaving.LeaveModule(); leaving.ClearNpcActionsForTransition();
                    // Store the module with its objects still alive.
                    if (_campaign != null && _area is { } saved)
                    {
                        var timer = System.Diagnostics.Stopwatch.StartNew();
                        ModuleState? stored;
                        using (Profiler.Scope("ModuleSave", "write"))
                            stored = _campaign.StoreModule(leaving, saved.ModuleName, module);
                        ConsoleLog.Print(stored is { } s
                            ? $"module state: {saved.ModuleName} stored ({s.Sav.Length} bytes, {s.PendingEvents} pending events) in {timer.Elapsed.TotalMilliseconds:0.0} ms; stored modules: {string.Join(", ", _campaign.ModuleStates.Keys)}"
                            : $"module state: {saved.ModuleName} not stored (modulesave.2da); stored modules: {string.Join(", ", _campaign.ModuleStates.Keys)}");
                    }
                }
            }
            // Capture runs on every plain transition, whether or not rigs are kept.
            _campaign?.Capture(leaving);
            // keepWorld stays null unless rigs are kept, and that is what beforeUnload receives.
            if (keepRigs) keepWorld = leaving;
        }
        beforeUnload?.Invoke(keepWorld);
        // The one scope variable is reused for every profiled phase below, and each phase disposes
        // it explicitly before the next begins.
        var scope = Profiler.Scope("Load.Unload");
        UnloadArea();
        scope.Dispose();
        FinishPipelineQueue($"the load of {module}");
        if (requestedScenario != null) PlayRunMods();
        // A staged status summary is loaded into the notifications once and then cleared.
        var staged = _stagedStatusSummary;
        if (staged != null) _notifications!.Load(staged);
        _stagedStatusSummary = null;
        // Any exception while building the area is logged below, and the arrival is still finished
        // afterwards when no progress reporter was given.
        try
        {
            // The engine function table is built from the nwscript resource on the first load and
            // reused on later ones.
            _functionTable ??= EngineFunctionTable.ForGame(_data.Resources.Read("nwscript", ResourceType.Nss));
            // A save load resumes its own campaign; console commands and new starts build one.
            if (resumedCampaign != null) _campaign = resumedCampaign;
            if (_campaign == null)
            {
                _campaign = new Campaign(_data);
                // First load only: apply debug start globals into the campaign.
                ApplyDebugStartGlobals(_campaign, requestedScenario);
            }
            if (requestedScenario != null)
            {
                _campaign = new Campaign(_data);
                if (!requestedScenario.ExactObjects) ApplyDebugStartGlobals(_campaign, requestedScenario);
                requestedScenario.ApplyToCampaign(_campaign);
            }
            // A non-null plan marks a save load; it drives SaveLoading.Begin, the leader slot
            // passed to ArriveInModule, SaveLoading.Finish and the notification hold.
            var pendingLoad = SaveLoading.NormalPlan(_campaign, module);
            var world = new GameWorld(_data, _functionTable,
                new Random(), OnWorldLog, _campaign)
            {
                SceneHidden = true,
            };
            if (pendingLoad != null) SaveLoading.Begin(world);
            // Loading stays set until the area, player and renderers are built and is cleared near
            // the end of the try block.
            world.Loading = true;
            world.LoadSettling = true;
            world.PartyUnknownToScripts = true;
            world.Fade += OnFade;
            world.DialogLocks = _dialogLocks;
            world.ModuleName = module;
            world.AutoPauseOverrides = _autoPauseOverrides;
            world.SkipThrottleOverride = _skipThrottleOverride;
            world.ApplyOptions(_data.Options);
            world.SetFrameBufferEffects(FrameBufferGlowEnabled());
            // These trace switches only check whether each environment variable is present; its
            // value is not read, except for PELBENIA_TRACE_MOVE, which is used as a tag.
            world.Trace = Environment.GetEnvironmentVariable("PELBENIA_TRACE") != null;
            world.TraceFollowers = Environment.GetEnvironmentVariable("PELBENIA_TRACE_FOLLOW") != null;
            world.TraceMoveTag = Environment.GetEnvironmentVariable("PELBENIA_TRACE_MOVE");
            world.TraceStealth = Environment.GetEnvironmentVariable("PELBENIA_TRACE_STEALTH") != null;
            AnimatedModel.TraceLook = world.TraceFollowers;
            world.Rumble = SessionRumble(world.Trace);
            world.Autosave = _autosave;
            // The mixer's Paused and Menu modes follow the world's pause flags.
            world.PauseChanged += () => { _ui!.Visible = true; _mixer?.Modes.Follow(world.PausedBy); };
            world.UiSound += PlayUiSound;
            world.Movies = _movies;
            world.StatusSummary = _notifications;
            // Notifications are held for a save load or an exact-object scenario; without a player
            // the hold ends right after spawning.
            world.HoldNotificationsForArrival(pendingLoad != null || (requestedScenario?.ExactObjects ?? false));
            world.Messages = _messages;
            // A module change request plays the transition's movies, then the transition.
            world.ModuleChangeRequested += change => OnModuleChangeRequested(world, change);
            UiRequests.Attach(world);
            scope = Profiler.Scope("Load.Area");
            // The optional anim argument, which may be absent, and the progress reporter are
            // passed through to the area loader.
            var loaded = AreaLoader.Load(_data, world, module, _args.GetValueOrDefault("anim"), progress);
            scope.Dispose();
            scope = Profiler.Scope("Load.Chunks");
            _area = loaded;
            // Corpses that finish fading are retired by this area's loader.
            world.CorpseFading += loaded.Loader.RetireCorpse;
            // These emitter statics are shared by every emitter and point at the newest area,
            // replacing the previous load's values.
            EmitterNode.Collision = loaded.RoomPick;
            EmitterNode.Ground = loaded.Ground;
            EmitterNode.Wind = new Pelbenia.Core.Formats.Mdl.WindField(loaded.Area.WindPower, (uint)Environment.TickCount);
            var chunks = new ChunkModels(loaded.Root, loaded.Loader.BuildModel, 64);
            EmitterNode.Chunks = chunks;
            // The chunk model cache is cleared when the area root leaves the tree, so it cannot
            // outlive its area.
            loaded.Root.TreeExiting += chunks.Clear;
            // Grenade chunk models are warmed in advance for every listed resource and frame.
            foreach (var (resRef, frame) in ChunkModels.GrenadeChunks)
                EmitterNode.Chunks.Warm(resRef, frame);
            // Pausable means that pausing the scene tree also stops the area's nodes.
            loaded.Root.ProcessMode = ProcessModeEnum.Pausable;
            AddChild(loaded.Root);
            // The walkmesh debug view is shown only when the walkmesh argument is present.
            loaded.WalkmeshDebug.Visible = _args.ContainsKey("walkmesh");
            PipelineStaticContent.NoteLoaded(loaded);
            scope.Dispose();

            var objects = loaded.Root.GetNode<Node3D>("Objects");
            // An object spawned in play gets its visual under the objects node; a creature spawned
            // during the load starts its first clip from rest.
            world.Spawned += obj =>
            {
                switch (obj)
                {
                    case CreatureObject creature: loaded.Loader.AddCreature(creature, objects, world.Loading); break;
                    case PlaceableObject placeable: loaded.Loader.AddPlaceable(placeable, objects); break;
                    case ItemObject item: loaded.Loader.AddFloorItem(item, objects); break;
                    // Only triggers flagged as traps get a visual as mines; other spawned kinds
                    // get none here.
                    case TriggerObject { IsTrap: true } mine: loaded.Loader.AddMine(mine, objects); break;
                }
            };

            // The mixer is created on the first load and kept across later loads.
            _mixer ??= LoadMixer();
            // The shared mixer traces obstruction through this load's world, replacing the last one's.
            _mixer.Obstruction.Trace = world.ComputeSoundObstruction;
            // Area audio is set up only when the world has music; its dialog track events are
            // bound to this player instance.
            if (world.Music is { } areaMusic)
            {
                _areaAudio = new AreaAudioPlayer { Name = "AreaAudio" };
                AddChild(FrameOrder.Place(_areaAudio, FrameOrder.AreaAudio));
                _areaAudio.Initialize(_data, _mixer, areaMusic);
                var areaAudio = _areaAudio;
                world.DialogAmbientTrackChanged += areaAudio.PlayDialogTrack;
                world.DialogAmbientTrackFading += areaAudio.FadeOutDialogTrack;
            }
            // Step 1: the area and its world-facing hooks are in place.
            progress?.Invoke(1);
            var lighting = loaded.Lighting;
            // The lighting focus follows the player's position and yields null when there is no
            // player.
            lighting.Focus = () => _player?.Core.Position;
            lighting.Rooms = loaded.Visibility;
            var miniGame = loaded.MiniGame;
            loaded.Root.AddChild(FrameOrder.Place(new LensFlarePass
            {
                Lighting = lighting,
                Resources = _data.Resources,
                RoomPick = loaded.RoomPick,
                Bodies = loaded.PickBodies,
                Models = miniGame == null ? null : () => miniGame.PickParts,
                Paused = () => world.IsPaused,
                VideoColour = () => world.ActiveVideoEffect,
            }, FrameOrder.LensFlares));
            // A weather view is added only when the world's weather can draw.
            if (world.Weather.MayDraw)
                loaded.Root.AddChild(FrameOrder.Place(new WeatherView(world, loaded.Area,
                    loaded.Loader.BuildModel, r => loaded.Loader.Materials.Textures.Get(r)?.Texture), FrameOrder.Weather));
            // Scenario area changes go in before StartModule and its object scripts run after it.
            // StartModule receives true for an exact-object scenario or a world restored from a
            // save.
            requestedScenario?.ApplyToArea(world);
            scope = Profiler.Scope("Load.StartModule");
            world.StartModule(requestedScenario?.ExactObjects == true || world.RestoredFromSave);
            requestedScenario?.RunObjectScripts(world);
            scope.Dispose();
            scope = Profiler.Scope("Load.SpawnPlayer");
            SpawnPlayer(loaded, arrival, requestedScenario, pendingLoad);
            scope.Dispose();
            // Without a player, the notification hold ends now and scripts stop treating the party
            // as unknown.
            if (_player == null)
            {
                world.EndArrivalNotificationHold();
                world.PartyUnknownToScripts = false;
            }
            _cameras.PlaceCameras(loaded.Module);
            // Becomes true only once the renderers exist; it gates the pipeline warmup further
            // down.
            var renderersReady = false;

            if (_player != null)
            {
                loaded.Loader.AddView(new CreatureView(_player.Core, _player.Visual, "pause1"));
                // The controlled creature's rebuilt body goes to the controller, which puts it in place.
                loaded.Loader.CreatureVisualReplaced += (core, rebuilt) =>
                {
                    // Only a rebuilt body for the currently controlled core goes to the player
                    // controller; rebuilds of other creatures are ignored.
                    if (_player is { } player && ReferenceEquals(core, player.Core)) player.ReplaceVisual(rebuilt);
                };
                loaded.Loader.AddInteractable(_player.Core, _player.Visual);
                world.PartyChanged += () => OnPartyChanged(world);
                UiRequests.AttachGameOver();
                scope = Profiler.Scope("Load.Arrive");
                world.ArriveInModule(_player.Core, pendingLoad?.LeaderSlot);
                if (pendingLoad != null)
                {
                    SaveLoading.Finish(world, pendingLoad);
                    // Loads place the player object at the entry point while the visible leader
                    // keeps the saved position and direction, so the camera follows the leader.
                    if (world.Leader is { } leader && leader != world.Player)
                        _cameras!.Orbit!.LookAlong(GameSpace.ToGodot(new System.Numerics.Vector3(
                            -MathF.Sin(leader.Facing), MathF.Cos(leader.Facing), 0f)));
                    // Each non-player member is listed with its party seat and a P or K marker,
                    // chosen by whether PupSlotOf returns a slot other than NoSlot.
                    ConsoleLog.Print($"save loaded: {module}, player {world.Player} at {world.Player?.Position}, leader {world.Leader}, " +
                        $"party {string.Join(", ", world.PartyMembers.Select(m => m == world.Player ? $"player {m}" : $"seat {world.PartySlotOf(m)}: {m} [{(world.PupSlotOf(m) != PartyTable.NoSlot ? "P" : "K")}] \"{m.Name}\""))}, solo {world.Party.SoloMode}");
                }
                scope.Dispose();
                // Steps 2 and 3 fall on either side of applying the scenario's leader.
                progress?.Invoke(2);
                requestedScenario?.ApplyLeader(world);
                progress?.Invoke(3);

                scope = Profiler.Scope("Load.Renderers");
                // _dialogue, _bolts and _interaction are added to Main itself and kept in fields,
                // while the other nodes below are added under the area root.
                _dialogue = new DialogueController { Name = "Dialogue" };
                AddChild(FrameOrder.Place(_dialogue, FrameOrder.Dialogue));
                var icons = new Rendering.UiIcons(_data.Resources);
                var guiResources = new GuiResources(_data, icons);
                _dialogue.Mixer = _mixer;
                _dialogue.Initialize(world, _cameras.Orbit, _ui, loaded.Git.Cameras,
                    loaded.Loader.CreatureOf, loaded.Loader.PlaceableView, guiResources, loaded.PickBodies, loaded.RoomPick);
                _bolts = new BoltRenderer { Name = "Bolts" };
                AddChild(FrameOrder.Place(_bolts, FrameOrder.Bolts));
                _bolts.Initialize(loaded, _data, _mixer);
                var lightsaberAudio = new LightsaberAudio { Name = "LightsaberAudio" };
                loaded.Root.AddChild(FrameOrder.Place(lightsaberAudio, FrameOrder.LightsaberAudio));
                lightsaberAudio.Initialize(loaded, _data, _mixer);
                var projectiles = new ProjectileRenderer { Name = "Projectiles" };
                loaded.Root.AddChild(FrameOrder.Place(projectiles, FrameOrder.Projectiles));
                projectiles.Initialize(loaded, _data, _mixer);
                var visualEffects = new VisualEffectRenderer { Name = "VisualEffects" };
                loaded.Root.AddChild(FrameOrder.Place(visualEffects, FrameOrder.VisualEffects));
                visualEffects.Initialize(loaded, _data, _mixer, _cameras.Orbit);
                renderersReady = true;
                // The hologram drawing is prepared only for TSL installs; the ghost drawing is
                // prepared for every game.
                if (_data!.Install.Game == GameKind.TSL) HologramDrawing.Prepare();
                HologramDrawing.PrepareGhost();
                var worldSounds = new WorldSounds { Name = "WorldSounds" };
                loaded.Root.AddChild(FrameOrder.Place(worldSounds, FrameOrder.WorldSounds));
                // Sound positions come from a named hook on the object's visual and are null when
                // the object has no visual or the hook is missing.
                worldSounds.Initialize(world, loaded.Root, _mixer, (obj, hook) => loaded.Loader.ObjectVisual(obj) is { } visual
                    && ModelBuilder.FindHook(visual, hook) is { } node ? node.GlobalPosition : null);
                var soundSetSounds = new SoundSetPlayer { Name = "SoundSetLines" };
                loaded.Root.AddChild(FrameOrder.Place(soundSetSounds, FrameOrder.SoundSetLines));
                soundSetSounds.Initialize(world, loaded.Root, _mixer);
                var rollingSounds = new RollingSoundPlayer { Name = "RollingSounds" };
                loaded.Root.AddChild(FrameOrder.Place(rollingSounds, FrameOrder.RollingSounds));
                rollingSounds.Initialize(world, loaded.Root, _mixer);
                var audioEnvironment = new AudioEnvironment { Name = "AudioEnvironment" };
                loaded.Root.AddChild(FrameOrder.Place(audioEnvironment, FrameOrder.AudioEnvironment));
                audioEnvironment.Initialize(loaded, _mixer);
                _roomCulling = new RoomCulling { Name = "RoomCulling" };
                loaded.Root.AddChild(FrameOrder.Place(_roomCulling, FrameOrder.RoomCulling));
                // Room visibility culling is switched off by the novis argument.
                _roomCulling.Initialize(loaded, audioEnvironment, !_args.ContainsKey("novis"));
                var grass = loaded.Grass;
                if (grass is { })
                {
                    _grass = new GrassView { Name = "Grass" };
                    loaded.Root.AddChild(FrameOrder.Place(_grass, FrameOrder.Grass));
                    _grass.Initialize(grass, loaded.RoomNodes, world, loaded.Loader.Materials.Textures);
                    _grass.Enabled = GrassEnabled;
                    _grass.ReachSquared = GrassReachSquared;
                    // Grass snaps to the ground only when the high grass-distance option is set.
                    _grass.SnapToGround = _data?.Options.Pelbenia.GrassDistanceHigh == true;
                }
                var soundObjects = new SoundObjectPlayer { Name = "SoundObjects" };
                loaded.Root.AddChild(FrameOrder.Place(soundObjects, FrameOrder.SoundObjects));
                // The audio listener statics follow this load's orbit camera, free-look state and
                // conversation microphone range.
                AudioListener.Chase = _cameras.Orbit;
                AudioListener.FreeCameraLeans = () => _cameras.InFreeLook;
                AudioListener.MicRange = () => world.Conversation?.MicRange;
                // Both sample trace hooks are set only when tracing is on; otherwise they are
                // assigned null, which also clears hooks from a previous load.
                Samples.TraceObstruction = world.Trace ? (r, o) => ConsoleLog.Print(
                    $"sound: \"{r}\" muted, cutoff {o:0.0} (game {(o <= AudioEnvironment.GameMutedCutoff ? "mutes" : "filters")})") : null;
                Samples.TraceSample = world.Trace ? s => ConsoleLog.Print(
                    s == null ? "sound: voice switched to the JAVA sample replay" : $"voice: JAVA replay, started {s} (obstructed {world.ObstructionAt(world.Conversation?.Speaker?.Position ?? world.Player?.Position ?? default):0.00})") : null;
                soundObjects.Initialize(world, _data, _mixer, _cameras.Orbit);
                scope.Dispose();
                scope = Profiler.Scope("Load.Interaction");
                _interaction = new InteractionController { Name = "Interaction" };
                AddChild(FrameOrder.Place(_interaction, FrameOrder.Interaction));
                _interaction.Initialize(loaded, _player, _cameras.Orbit, _ui, ShowMessage);
                _interaction.Cursors = _cursors;
                scope.Dispose();
                progress?.Invoke(4);

                // Dialogue, tutorials and the summary are auto-skipped while the intro is being
                // skipped or when the matching arguments or flags are set.
                var screens = _screens = new();
                var interaction = _interaction;
                screens.Build(new AreaScreens.Setup(this, world, loaded, guiResources, _ui, _data, _mixer, _areaAudio, _fadeRect,
                    () => GetViewport().GetCamera3D(), interaction,
                    _skippingIntro || _args.ContainsKey("autodialog") || _args.ContainsKey("skipdialog"),
                    _skippingIntro || _autoDismissTutorial,
                    _skippingIntro || _autoDismissSummary,
                    ReturnToMainMenu, () => OpenProblemReport(),
                    () => SaveLoadServicesFor(true)!, RequestStealth,
                    () => _cameras.Orbit?.Current == true));
                interaction.ContainerOpened += UiRequests.OpenContainer;
                interaction.WhenTutorialClosed = screens.Tutorial.WhenClosed;
                var party = screens.Party;
                // Each screen consults the shared input gates at the moment it is used, so gates
                // opened or closed later still take effect.
                screens.StatusSummary.Blocked = () => _inputGates.Any(InputGate.Summary);
                screens.Store.Refused = () => _inputGates.Any(InputGate.MenuKey);
                screens.GalaxyMap.Refused = () => _inputGates.Any(InputGate.MenuKey);
                screens.Menu.Blocked = () => _inputGates.Any(InputGate.MenuKey);
                interaction.Blocked = () => InputBlockReason() != null;
                interaction.ActivationBlocked = () => ActivationHeld;
                // The scan waits while a fade runs.
                interaction.ScanBlocked = () => _fade.Run > 0f;
                world.PartySelectionShown = () => party.IsSelecting;
                _cameras!.Orbit!.EdgePanBlocked = () => _inputGates.Any(InputGate.EdgePan);
                _cameras.Orbit.LookBlocked = () => _inputGates.Any(InputGate.Camera);
                // Player input is blocked while the input gates hold it.
                _player.Blocked = () => InputBlockReason() != null;
                // Keys stop only mid-fade.
                _player.FadeStopsKeys = () => _fade.Run > 0f;
            }

            // These three steps close the loading state: the save flag is cleared, area music is
            // prepared, and only then is Loading cleared.
            world.LoadingFromSave = false;
            _areaAudio?.PrepareMusic();
            world.Loading = false;
            scope = Profiler.Scope("Load.MiniGame");
            // The mini-game starts after loading ends, whether or not a player was spawned.
            StartMiniGame(loaded);
            scope.Dispose();
            _dev.RunOnLoadConsole();
            if (renderersReady)
                _pipelineWarmup!.BeforeArrival(loaded, _grass, GetViewport().GetCamera3D(),
                    _pipelineQueue, _scene);
            // Memory is compacted after each module load, keyed by the module name.
            LoadMemory.Compact(module);
            progress?.Invoke(5);
            ConsoleLog.Print($"instance uniforms after loading {module}: " +
                InstanceUniformCensus.Take(GetTree()).Describe());
            // Loader warnings are passed on to Godot as warnings.
            foreach (var warning in loaded.Warnings) GD.PushWarning(warning);
        }
        catch (Exception e)
        {
            // The console gets a short message, and Godot's error log gets the full exception
            // text.
            ConsoleLog.Print($"failed to load module '{module}': {e.Message}");
            GD.PushError(e.ToString());
        }
        // Without a progress reporter, the arrival is finished and updated here.
        if (progress == null)
        {
            _arrival.FinishLoad();
            UpdateArrival();
        }
    }

    /// <summary>Hands player control to the world's leader when a party change made another member leader.</summary>
    private void OnPartyChanged(GameWorld world)
    {
        // Does nothing when there is no player, no leader, or when the leader has no creature body
        // in the current area.
        if (_player != null && world.Leader is { } leader && _area?.Loader.CreatureOf(leader) is { } body)
            _player.TakeControl(body, leader);
    }
}
