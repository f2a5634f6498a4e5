/*
 * Switches the running game from one module to another on the main thread, or builds the first
 * module of a new campaign or loaded save. The outgoing world is stored in the campaign and
 * unloaded, then a new world is created and configured. The area is loaded and its renderers,
 * audio, interaction and screens are attached to the scene tree. Progress is reported through an
 * optional callback in steps 1 to 5. The arrival object created at the start is finished at the
 * end only when no callback drives the load and no module change was queued during it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Pelbenia.Core.Automation;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Mdl;
using Pelbenia.Core.Game;
using Pelbenia.Core.Resources;
using Pelbenia.Core.Scene;
using Pelbenia.Core.Scripting;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.Rendering;
using Pelbenia.Game.World;
using Godot;
using Environment = System.Environment;
using Vector3 = System.Numerics.Vector3;

namespace Pelbenia.Game;

public partial class Main
{
    // Begins a module load on the main thread. Systems that own GPU
    // resources (particle emitters) are cleared before any new model is
    // generated, so the viewport never mixes old and new instances.
    private void LoadModuleNow(string module, TransitionLink? arrival,
        Action<int>? progress, Action<GameWorld>? beforeUnload)
    {
        // Without an installation or game data nothing is touched: no arrival is created and the
        // old area stays loaded.
        if (_install == null || _data == null)
        {
            return;
        }
        // Read before any state changes. It decides whether the outgoing module's state is stored
        // and whether the old world is handed to the unload callback.
        bool first = _transitionPending;
        RootView.Use();
        // The arrival is told whether a progress callback exists, and it gets a timestamp source.
        // At the end of the method this decides who finishes the load.
        _arrival = new ModuleArrival(new ArrivalOutput(this),
            progress != null,
            () => Stopwatch.GetTimestamp());
        _worldStarted = false;
        int setupStep = 0;
        _fade.Item4 = 0;
        // A load with a progress callback starts behind an opaque black rectangle. Otherwise the
        // current colour is kept with alpha set to 0, so nothing covers the view.
        _fadeRect.Color =
            progress != null ? Colors.Black : _fadeRect.Color with { A = 0 };
        // The staged save and pending campaign are taken and cleared at once, so each is consumed
        // by exactly one load.
        Scenario? stagedSave = _dev.PendingScenario;
        _dev.PendingScenario = null;
        Campaign? newCampaign = _pendingCampaign;
        _pendingCampaign = null;
        // A new campaign means the old world is not treated as a transition.
        if (newCampaign != null)
        {
            first = false;
        }
        GameWorld? departing = null;
        // Starting a new campaign or a save means the old session is discarded, so its pending
        // autosave is cancelled.
        if (newCampaign != null || stagedSave != null)
        {
            _autosave.CancelPending();
        }
        GameWorld? oldWorld = _area?.World;
        // Only an ordinary transition keeps the old world's state. A save load or a new campaign
        // skips leaving, storing and capturing.
        if (oldWorld != null && stagedSave == null && newCampaign == null)
        {
            if (first)
            {
                using (Profiler.Scope("Load.Leave"))
                {
                    // The module is left before NPC actions are cleared and before its state is
                    // stored, so the stored state reflects a departed world.
                    oldWorld.LeaveModule();
                    oldWorld.ClearNpcActionsForTransition();
                    if (_campaign != null)
                    {
                        LoadedArea? outgoing = _area;
                        if (outgoing != null)
                        {
                            Stopwatch sw = Stopwatch.StartNew();
                            ModuleState? state;
                            using (Profiler.Scope("ModuleSave", "write"))
                            {
                                // Receives the outgoing and destination module names. A null
                                // result means the module was not stored, and the log then lists
                                // the modules that are already held.
                                state = _campaign.StoreModule(oldWorld,
                                    outgoing.ModuleName, module);
                            }
                            ConsoleLog.Print(state == null
                                ? $"module state: {outgoing.ModuleName} not stored (modulesave.2da); " +
                                  $"stored modules: {string.Join(", ", _campaign.ModuleStates.Keys)}"
                                : $"module state: {outgoing.ModuleName} stored ({state.Sav.Length} bytes, " +
                                  $"{state.PendingEvents} pending events) in " +
                                  $"{sw.Elapsed.TotalMilliseconds:0.0} ms; " +
                                  $"stored modules: {string.Join(", ", _campaign.ModuleStates.Keys)}");
                        }
                    }
                }
            }
            // Capture runs on every ordinary transition. StoreModule above runs only when a
            // transition was pending.
            _campaign?.Capture(oldWorld);
            if (first)
            {
                // Otherwise the unload callback receives null.
                departing = oldWorld;
            }
        }
        // Invoked before UnloadArea, so the callback still sees the old world's area in the scene.
        beforeUnload?.Invoke(departing);
        using (Profiler.Scope("Load.Unload"))
        {
            UnloadArea();
        }
        // Queued pipeline work is completed before the new area builds. The text names the load it
        // is done for.
        FinishPipelineQueue($"the load of {module}");
        if (stagedSave != null)
        {
            PlayRunMods();
        }
        // A staged status summary is loaded into the notifications once and then dropped.
        if (_stagedStatusSummary is { } staged)
        {
            _notifications.Load(staged);
        }
        _stagedStatusSummary = null;
        // Any failure from here on is logged and pushed as an error. Execution then continues to
        // the arrival check at the end, so the caller is not interrupted.
        try
        {
            // Built once from the "nwscript" source resource and reused by every later load.
            _functionTable ??=
                EngineFunctionTable.ForGame(_data.Resources.Read("nwscript", ResourceType.Nss));
            // Campaign order: a new campaign replaces the current one. If there is still none, a
            // fresh one gets the debug start globals. A staged save always replaces whatever was
            // chosen with a fresh campaign.
            if (newCampaign != null)
            {
                _campaign = newCampaign;
            }
            if (_campaign == null)
            {
                _campaign = new Campaign(_data);
                ApplyDebugStartGlobals(_campaign, stagedSave);
            }
            if (stagedSave != null)
            {
                _campaign = new Campaign(_data);
                // Example: a save with ExactObjects true gets a blank campaign without debug
                // globals, and its own data is applied directly.
                if (stagedSave.ExactObjects != true)
                {
                    ApplyDebugStartGlobals(_campaign, stagedSave);
                }
                stagedSave.ApplyToCampaign(_campaign);
            }
            // A non-null plan marks a save-style party restore. It drives SaveLoading.Begin and
            // Finish, the notification hold and the camera orientation below.
            SaveLoadPlan? stagedPartyPlan =
                SaveLoading.NormalPlan(_campaign, module);
            // With a parseable "seed" argument, the world random and the seeding are both derived
            // from that seed and the module name. Otherwise a fresh Random is used.
            bool deterministic = RunSeed.TryParse(_args.GetValueOrDefault("seed"), out int runSeed);
            Random worldRandom = deterministic
                ? RunSeed.WorldRandom(runSeed, module) : new Random();
            GameWorld world = new(_data, _functionTable, worldRandom,
                OnWorldLog, _campaign);
            if (deterministic)
            {
                RunSeed.Apply(world, runSeed, module);
                ConsoleLog.Print($"seed: {runSeed}, module {module} seeded {RunSeed.ForModule(runSeed, module)}");
            }
            else if (_args.ContainsKey("seed"))
            {
                // A "seed" argument that fails to parse is reported and ignored, and the load
                // continues unseeded.
                GD.PushError($"--seed={_args["seed"]}: not a non-negative integer (ignored)");
            }
            // These flags are set before the area loads and before any module script runs. Later
            // steps clear some of them again, such as PartyUnknownToScripts when there is no
            // player.
            world.SceneHidden = true;
            if (stagedPartyPlan != null)
            {
                SaveLoading.Begin(world);
            }
            world.Loading = true;
            world.LoadSettling = true;
            world.PartyUnknownToScripts = true;
            world.Fade += OnFade;
            world.DialogLocks = _dialogLocks;
            world.ModuleName = module;
            world.FloatingText += FloatText;
            world.AutoPauseOverrides = _autoPauseOverrides;
            world.SkipThrottleOverride = _skipThrottleOverride;
            world.ApplyOptions(_data.Options);
            world.SetFrameBufferEffects(FrameBufferGlowEnabled());
            // For these switches only the presence of the variable matters. PELBENIA_TRACE_MOVE
            // instead supplies the tag.
            world.Trace = Environment.GetEnvironmentVariable("PELBENIA_TRACE") != null;
            world.TraceFollowers =
                Environment.GetEnvironmentVariable("PELBENIA_TRACE_FOLLOW") != null;
            world.TraceMoveTag =
                Environment.GetEnvironmentVariable("PELBENIA_TRACE_MOVE");
            world.TraceStealth =
                Environment.GetEnvironmentVariable("PELBENIA_TRACE_STEALTH") != null;
            // A static flag: it follows the follower trace of the most recently loaded world.
            AnimatedModel.TraceLook = world.TraceFollowers;
            world.Rumble = SessionRumble(world.Trace);
            world.Autosave = _autosave;
            // Pausing always shows the paused notice. Resuming shows its notice only when
            // _spareLayers is false. Effects are paused on both transitions.
            world.PauseChanged += () =>
            {
                if (world.Paused)
                {
                    _notifications.Paused();
                }
                else if (!_spareLayers)
                {
                    _notifications.Resumed();
                }
                _effects.Pause();
            };
            world.Destroyed += _effects.Remove;
            world.UiSound += PlayUiSound;
            world.PazaakRequested += ShowPazaak;
            world.PazaakEnded += ClosePazaak;
            world.Movies = _movies;
            world.StatusSummary = _notifications;
            // Notifications are held only for a party-plan load or an exact-object save. For
            // these, no arrival notices appear until the hold ends.
            world.HoldNotificationsForArrival(stagedPartyPlan != null ||
                                              stagedSave?.ExactObjects == true);
            world.Messages = _messages;
            // The request is only recorded together with its world, not acted on here. A recorded
            // change also stops the arrival from being finished at the end of this method.
            world.ModuleChangeRequested += change => _queuedModuleChange = (world, change);
            UiRequests.Attach(world);
            world.EndGameRequested += _ => UiRequests.RequestGameOver();
            LoadedArea loaded;
            using (Profiler.Scope("Load.Area"))
            {
                loaded = AreaLoader.Load(_data!, world, module,
                    _args.GetValueOrDefault("anim"), progress);
            }
            using (Profiler.Scope("Load.Chunks"))
            {
            // _area is assigned only after AreaLoader.Load succeeds. If loading throws, the area
            // stays cleared by UnloadArea.
            _area = loaded;
            world.CorpseFading += loaded.Loader.RetireCorpse;
            // EmitterNode uses static fields, so these point emitters at the newest area's
            // collision, ground and wind. The wind is seeded from the tick count.
            EmitterNode.Collision = loaded.RoomPick;
            EmitterNode.Ground = loaded.Ground;
            EmitterNode.Wind = new WindField(loaded.Area.WindPower,
                (uint)Environment.TickCount);
            // One chunk pool per area: disposing the loaded area frees its
            // chunks and the pool releases its shared models with them.
            ChunkModels chunks = new(loaded.Root,
                resRef => loaded.Loader.BuildModel(resRef), 64);
            EmitterNode.Chunks = chunks;
            // The pool is cleared when the area root leaves the tree, which ties its models to
            // this area's lifetime.
            loaded.Root.TreeExiting += chunks.Clear;
            foreach (var (chunkResRef, chunkParts) in ChunkModels.GrenadeChunks)
            {
                EmitterNode.Chunks.Warm(chunkResRef, chunkParts);
            }
            // Pausable makes the area stop when the scene tree is paused. InternalMode.Disabled
            // adds it as an ordinary child.
            loaded.Root.ProcessMode = ProcessModeEnum.Pausable;
            AddChild(loaded.Root, internalMode: InternalMode.Disabled);
            loaded.WalkmeshDebug.Visible = _args.ContainsKey("walkmesh");
            PipelineStaticContent.NoteLoaded(loaded);
            }
            Node3D objects = loaded.Root.GetNode<Node3D>("Objects");
            // Stays null until a player exists. Creature views spawned before then are not routed
            // through this hook, and with no player they never are.
            Action<CreatureView>? spawnedView = null;
            world.Spawned += o =>
            {
                // Area transitions are attached both to the spawned object and to each of its
                // children.
                foreach (GameObject child in o.Children)
                {
                    UiRequests.AttachAreaTransition(child);
                }
                UiRequests.AttachAreaTransition(o);
                if (o is CreatureObject { ViewSurrogate: { } id } &&
                    loaded.Loader.CreatureView(id) is { } view)
                {
                    spawnedView?.Invoke(view);
                }
            };
            // Created on the first load and shared by all later loads.
            if (_mixer == null)
            {
                _mixer = LoadMixer();
            }
            // The area's incidental sounds and music.
            if (world.Music is { } areaMusic)
            {
                _areaAudio = new AreaAudioPlayer { Name = "AreaAudio" };
                AddChild(_areaAudio.Place(1300));
                _areaAudio.Initialize(_data!, _mixer, areaMusic);
                // The local copy makes the dialog handlers target this player even if _areaAudio
                // is reassigned later.
                AreaAudioPlayer areaAudio = _areaAudio;
                void setTrack(string track) => areaAudio.SetCutsceneMusicState(track);
                void fading(float faded) => areaAudio.SetCutsceneMusicState(faded);
                world.DialogAmbientTrackChanged += setTrack;
                world.DialogAmbientTrackFading += fading;
            }
            ReportProgress(1);
            UiLighting lighting = loaded.Lighting;
            // Evaluated lazily on each use. It is null while there is no player.
            lighting.Focus = () => _player == null
                ? null : _player.Position + new Vector3(0, 1.6f, 0);
            lighting.Rooms = loaded.Visibility;
            MiniGameView? miniGame = loaded.MiniGame;
            loaded.Root.AddChild(new LensFlarePass
            {
                Lighting = lighting,
                Resources = _data.Resources,
                RoomPick = loaded.RoomPick,
                Bodies = loaded.PickBodies,
                Models = miniGame == null ? null
                    : () => miniGame.AuthoredBranchModels,
                Paused = () => world.Paused || _uiLayer?.PauseMenu.IsOpen == true,
                VideoColour = () => world.Video
            }.Place(3060));
            // The weather view is added only when the world's weather may draw.
            if (world.Weather.MayDraw)
            {
                loaded.Root.AddChild(new WeatherView(world, loaded.Area,
                    loaded.Loader.BuildModel,
                    r => loaded.Loader.Materials.GetTexture(r, 0)).Place(3045));
            }
            // The save is applied to the area before StartModule. Its object scripts run after it,
            // once the module has started.
            stagedSave?.ApplyToArea(world);
            using (Profiler.Scope("Load.StartModule"))
            {
                // StartModule is told true for an exact-object save or a world already restored
                // from a save.
                world.StartModule(stagedSave?.ExactObjects == true ||
                                  world.RestoredFromSave);
                stagedSave?.RunObjectScripts(world);
            }
            using (Profiler.Scope("Load.SpawnPlayer"))
            {
                SpawnPlayer(loaded, arrival, stagedSave, stagedPartyPlan);
            }
            // Without a player nothing will end the arrival hold, so it is released here and
            // scripts may see the party at once.
            if (_player == null)
            {
                world.EndArrivalNotificationHold();
                world.PartyUnknownToScripts = false;
            }
            _cameras.PlaceCameras(loaded.Module);
            bool renderersReady = false;
            if (_player != null)
            {
                CreatureView playerView = new(_player.Core, _player.Visual, "pause1");
                loaded.Loader.AddView(playerView);
                loaded.Loader.AddInteractable(_player.Core, _player.Visual);
                // Creatures already in the area are added now. Later spawns go through
                // spawnedView, which this assignment turns on.
                void spawn(CreatureView view) => loaded.Loader.AddCreature(view.Core);
                foreach (CreatureView creature in loaded.Creatures)
                {
                    spawn(creature);
                }
                spawnedView = spawn;
                world.PartyChanged += RefreshPartySelectionIfShown;
                // Each creature view added later gets its sight retargeted and its pending
                // equipment released.
                loaded.Loader.CreatureViewAdded += view =>
                {
                    world.RetargetCreatureSee(view.Core);
                    ReleasePendingCreatureEquipment(view.Core);
                };
                UiRequests.AttachGameOver();
                using (Profiler.Scope("Load.Arrive"))
                {
                    // The plan's leader slot, if there is one, chooses who arrives as leader. The
                    // view then snaps to the arrival point.
                    world.ArriveInModule(_player.Core, stagedPartyPlan?.LeaderSlot);
                    _player.SnapToArrival();
                    if (stagedPartyPlan != null)
                    {
                        SaveLoading.Finish(world, stagedPartyPlan);
                        // When the leader is not the player, the orbit camera looks along the
                        // leader's facing. Facing 0 gives game direction (0, 1, 0), and facing π/2
                        // gives (-1, 0, 0).
                        if (world.Leader is { } leader && !ReferenceEquals(leader, world.Player))
                        {
                            _cameras.Orbit.LookAlong(GameSpace.ToGodot(
                                new Vector3(-MathF.Sin(leader.Facing),
                                    MathF.Cos(leader.Facing), 0)));
                        }
                        ConsoleLog.Print(
                            $"save loaded: {module}, player {world.Player} at {world.Player?.Position}, leader {world.Leader}, " +
                            $"party {string.Join(", ", world.PartyMembers.Select(c => c.CreatureId))}, " +
                            $"solo {world.Party.SoloMode}");
                    }
                }
                ReportProgress(2);
                stagedSave?.ApplyLeader(world);
                ReportProgress(3);
                GuiResources guiResources;
                using (Profiler.Scope("Load.Renderers"))
                {
                // The dialogue controller resolves objects through the loader's creature and
                // placeable views, so it depends on the area being loaded.
                _dialogue = new DialogueController { Name = "Dialogue" };
                AddChild(_dialogue.Place(1320));
                UiIcons guiIcons = new(_data.Resources);
                guiResources = new(_data, guiIcons);
                _dialogue.Mixer = _mixer;
                _dialogue.Initialize(world, _cameras.Orbit, _ui, loaded.Git.Cameras,
                    o => loaded.Loader.CreatureView(o)?.Creature,
                    o => loaded.Loader.PlaceableView(o), guiResources, loaded.PickBodies,
                    loaded.RoomPick);
                BoltRenderer bolts = new() { Name = "Bolts" };
                _bolts = bolts;
                AddChild(bolts.Place(1330));
                bolts.Initialize(loaded, _data!, _mixer);
                LightsaberAudio lightsaberAudio = new() { Name = "LightsaberAudio" };
                loaded.Root.AddChild(lightsaberAudio.Place(1100));
                lightsaberAudio.Initialize(loaded, _data!, _mixer);
                ProjectileRenderer projectiles = new() { Name = "Projectiles" };
                loaded.Root.AddChild(projectiles.Place(1110));
                projectiles.Initialize(loaded, _data!, _mixer);
                VisualEffectRenderer visualEffects = new() { Name = "VisualEffects" };
                loaded.Root.AddChild(visualEffects.Place(1120));
                visualEffects.Initialize(loaded, _data!, _mixer, _cameras.Orbit,
                    _cameras.Shake);
                // Set only after the effect renderers initialise. Without a player it stays false,
                // and the pipeline warmup below is skipped.
                renderersReady = true;
                TextureOverlay.Prepare();
                HologramDrawing.Prepare();
                HologramDrawing.PrepareGhost();
                WorldSounds worldSounds = new() { Name = "WorldSounds" };
                loaded.Root.AddChild(worldSounds.Place(1130));
                worldSounds.Initialize(world, loaded.Root, _mixer, CreaturePosition);
                SoundSetPlayer soundSets = new() { Name = "SoundSetLines" };
                loaded.Root.AddChild(soundSets.Place(1140));
                soundSets.Initialize(world, loaded.Root, _mixer);
                RollingSoundPlayer rollingSounds = new() { Name = "RollingSounds" };
                loaded.Root.AddChild(rollingSounds.Place(1150));
                rollingSounds.Initialize(world, loaded.Root, _mixer);
                AudioEnvironment env = new() { Name = "AudioEnvironment" };
                loaded.Root.AddChild(env.Place(1160));
                env.Initialize(loaded, _mixer);
                _roomCulling = new RoomCulling { Name = "RoomCulling" };
                loaded.Root.AddChild(_roomCulling.Place(3000));
                // The "novis" argument turns room visibility culling off.
                _roomCulling.Initialize(loaded, env, !_args.ContainsKey("novis"));
                if (loaded.Grass is { } grassPatches)
                {
                    _grass = new GrassView { Name = "Grass" };
                    loaded.Root.AddChild(_grass.Place(3020));
                    _grass.Initialize(grassPatches, loaded.RoomNodes, world,
                        loaded.Loader.Materials.Textures);
                    // Grass exists only for areas with grass patches. Its reach and ground
                    // snapping come from the current options.
                    _grass.Enabled = GrassEnabled;
                    _grass.ReachSquared = GrassReachSquared;
                    _grass.SnapToGround = _data?.Options.Pelbenia.GrassDistanceHigh == true;
                }
                SoundObjectPlayer soundObjects = new() { Name = "SoundObjects" };
                loaded.Root.AddChild(soundObjects.Place(1170));
                AudioListener.Chase = _cameras.Orbit;
                AudioListener.FreeCameraLeans = () => _cameras.FreeCameraOnly();
                AudioListener.MicRange = () => DialogueController.MicRange;
                // These static hooks are reassigned on every load, so a load without tracing
                // clears hooks left by an earlier traced load.
                Samples.TraceObstruction =
                    world.Trace ? (tag, factor) => ConsoleLog.Print(AudioTrace.Obstruction(tag, factor))
                        : null;
                Samples.TraceSample =
                    world.Trace ? tag => ConsoleLog.Print(AudioTrace.Sample(tag)) : null;
                soundObjects.Initialize(world, _data!, _mixer, _cameras.Orbit);
                }
                using (Profiler.Scope("Load.Interaction"))
                {
                _interaction = new InteractionController { Name = "Interaction" };
                AddChild(_interaction.Place(1340));
                _interaction.Initialize(loaded, _player, _cameras.Orbit, _ui, ShowMessage);
                _interaction.Cursors = _cursors;
                }
                ReportProgress(4);
                // Skipping the intro forces automatic dialogue and automatic dismissal of
                // tutorials and summaries, whatever the separate flags say.
                AreaScreens built = _screens = new AreaScreens();
                InteractionController interaction = _interaction;
                built.Build(new AreaScreens.Setup(this, world, loaded, guiResources,
                    _ui, _data, _mixer, _areaAudio, _fadeRect,
                    () => _cameras.LinkedCamera(), interaction,
                    _skippingIntro || _args.ContainsKey("autodialog") || _args.ContainsKey("skipdialog"),
                    _skippingIntro || _autoDismissTutorial,
                    _skippingIntro || _autoDismissSummary,
                    ReturnToMainMenu, _cameras.ToggleCamera, SaveLoadServices,
                    RequestStealth, () => _cameras.FreeCameraActive));
                interaction.ContainerOpened += UiRequests.OpenContainer;
                interaction.WhenTutorialClosed = built.Tutorial.WhenClosed;
                CharacterMenu party = built.Party;
                // These predicates run at input time, not now, so they always see the current
                // modal state. The archetype screen blocks only while it is itself the open
                // screen.
                built.StatusSummary.Blocked = () => GameplayModalBlocked();
                built.Store.Refused = () => GameplayModalBlocked();
                built.GalaxyMap.Refused = () => GameplayModalBlocked();
                built.Archetype.Blocked = () => ReferenceEquals(_ui.OpenScreen, built.Archetype);
                built.Menu.Blocked = () => GameplayModalBlocked();
                interaction.Blocked = () => GameplayModalBlocked();
                interaction.ActivationBlocked = () => ActivationInputLocked();
                interaction.ScanBlocked = () => _caughtStealth != null;
                world.PartySelectionShown = () => party.IsOpen;
                _cameras.Orbit.EdgePanBlocked = () => GameplayModalBlocked();
                _cameras.Orbit.LookBlocked = () => BlockedForCamera();
                _player.Blocked = () => GameplayModalBlocked();
                // Player keys stay ignored while the fade value is above zero. It was reset to 0
                // at the start of the load.
                _player.FadeStopsKeys = () => _fade.Item4 > 0;
                // The upgrade and item station screens exist only in some areas, hence the null
                // checks.
                if (built.Upgrade != null)
                {
                    // Commit the new model on closing, after the interface stops
                    // owning the keys, since a rebuilt model discards its pose
                    built.Upgrade.Closed += RebuildPlayerVisual;
                }
                if (built.ItemStation != null)
                {
                    // Restage the visual on closing, after the interface stops
                    // owning the keys, since a rebuilt model discards its pose.
                    built.ItemStation.Closed += RebuildPlayerVisual;
                }
            }
            // Cleared whether or not a player arrived.
            world.LoadingFromSave = false;
            _areaAudio?.PrepareMusic();
            using (Profiler.Scope("Load.MiniGame"))
            {
                StartMiniGame(loaded);
            }
            using (Profiler.Scope("Load.SpawnPrepare"))
            {
                _spawnPreparation.Prepare(loaded.Loader, world);
            }
            _dev.RunOnLoadConsole();
            // The warmup needs the renderers built above, so it runs only when they were.
            if (renderersReady)
            {
                _pipelineWarmup.BeforeArrival(loaded, _grass, GetViewport().GetCamera3D(),
                    _pipelineQueue, _scene);
            }
            LoadMemory.Compact(module);
            ReportProgress(5);
            ConsoleLog.Print($"instance uniforms after loading {module}: " +
                InstanceUniformCensus.Take(GetTree()).Describe());
            foreach (string warning in loaded.Warnings)
            {
                GD.PushWarning(warning);
            }
        }
        catch (Exception e)
        {
            ConsoleLog.Print($"failed to load module '{module}': {e.Message}");
            GD.PushError(e.ToString());
        }
        // This also runs after a caught failure. With a progress callback, or a module change
        // queued during the load, the arrival is not finished here.
        if (progress == null && _queuedModuleChange == null)
        {
            _arrival.FinishLoad();
            UpdateArrival();
        }

        // Records the step in setupStep and forwards it to the optional callback.
        void ReportProgress(int step)
        {
            setupStep = step;
            progress?.Invoke(step);
        }
    }
}
