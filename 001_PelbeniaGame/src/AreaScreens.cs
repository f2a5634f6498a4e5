using Pelbenia.Core.Audio;
using Pelbenia.Core.Diagnostics;
using Pelbenia.Core.Game;
using Pelbenia.Core.World;
using Pelbenia.Game.Audio;
using Pelbenia.Game.Gui;
using Pelbenia.Game.Gui.Options;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game;

/// <summary>
/// A play area's whole merchant/interface <i>screen</i> stack — the inventory container, shops, upgrade
/// and item stations, the galaxy map, Pazaak, the tutorial and datapad viewers, the party chooser, the
/// pause and in-game menus over their Holocron options flow with its save/load backend, the mode-switch
/// query — and the chrome that rests over them (floating damage text, the status summary notice, the
/// area-transition banner). Each one is a <see cref="Control"/> built and wired in
/// <c>AreaScene._Ready</c>, and tearing an area down means walking every one through its own
/// <c>Close()</c> so an open window unwinds its cursor lock, pause, dialogue link and looping sound (the
/// one thing a bare <c>QueueFree()</c> would skip is exactly that restore). Grouping them is what makes
/// the screen stack a unit rather than one reference a frame.
/// </summary>
public sealed class AreaScreens
{
    /// <summary>What <see cref="Build"/> needs from the scene that hosts the screens.</summary>
    public sealed record Setup(
        Node Host,
        GameWorld World,
        LoadedArea Area,
        GuiResources Gui,
        CanvasLayer Ui,
        GameData Data,
        SoundMixer Mixer,
        AreaAudioPlayer AreaAudio,
        ColorRect FadeRect,
        System.Func<Camera3D> Camera,
        InteractionController Interaction,
        bool PartyAutoAccept,
        bool TutorialAutoClose,
        bool SummaryAutoClose,
        System.Action QuitToMainMenu,
        System.Action ReportProblem,
        System.Func<SaveLoadServices> InGameSaveLoad,
        System.Action RequestStealth,
        System.Func<bool> TransitPanelNormalView);

    public ContainerScreen Container { get; private set; } = null!;
    public ConfirmDialog Confirm { get; private set; } = null!;
    public PartySelectionScreen Party { get; private set; } = null!;
    public SoloModeQuery SoloQuery { get; private set; } = null!;
    public TutorialWindow Tutorial { get; private set; } = null!;
    public DatapadWindow Datapads { get; private set; } = null!;
    public ScriptMessageWindow ScriptMessage { get; private set; } = null!;
    public CreditsScreen Credits { get; private set; } = null!;
    public BarkBubble Bark { get; private set; } = null!;
    public StoreScreen Store { get; private set; } = null!;
    public UpgradeScreen Upgrade { get; private set; } = null!;
    public ItemStationScreen ItemStation { get; private set; } = null!;
    public GalaxyMapScreen GalaxyMap { get; private set; } = null!;
    public ArchetypeWindow Archetype { get; private set; } = null!;
    public Gui.Pazaak.PazaakScreen Pazaak { get; private set; } = null!;
    public PauseScreen Pause { get; private set; } = null!;
    public GameMenu Menu { get; private set; } = null!;
    public Hud Hud { get; private set; } = null!;
    public FloatingTextLayer FloatingText { get; private set; } = null!;
    public StatusSummaryWindow StatusSummary { get; private set; } = null!;
    public AreaTransitionPanel TransitionPanel { get; private set; } = null!;

    /// <summary>Builds the screens under <paramref name="s"/>'s <see cref="Setup.Host"/> and the area root,
    /// then lays the chrome over them: floating text, the status summary notice and the transition banner.</summary>
    public void Build(Setup s)
    {
        var world = s.World;
        var loaded = s.Area;
        var data = s.Data;
        var interaction = s.Interaction;

        TutorialWindow tutorial;

        using (Profiler.Scope("Load.Screens"))
        {
            Container = new ContainerScreen { Name = "Container" };
            // Draw order climbs with each screen built here, so a later screen draws over an
            // earlier one.
            s.Host.AddChild(FrameOrder.Place(Container, FrameOrder.Container));
            Container.Initialize(world, s.Gui, s.Ui);

            Confirm = new ConfirmDialog { Name = "Confirm" };
            s.Host.AddChild(FrameOrder.Place(Confirm, FrameOrder.Confirm));

            Party = new PartySelectionScreen { Name = "Party", AutoAccept = s.PartyAutoAccept };
            s.Host.AddChild(FrameOrder.Place(Party, FrameOrder.Party));
            Party.Initialize(world, s.Gui, s.Ui, Confirm);
            // Confirm is initialised only after Party has been handed it, so Party's setup must
            // not rely on Confirm being initialised yet.
            Confirm.Initialize(s.Gui, s.Ui);

            SoloQuery = new SoloModeQuery { Name = "SoloModeQuery" };
            s.Host.AddChild(FrameOrder.Place(SoloQuery, FrameOrder.SoloModeQuery));
            SoloQuery.Initialize(world, s.Gui, Confirm);
            SoloQuery.StealthToggleRequested = world.SendStealthToggle;

            // Child of the area node (not the UI root); ProcessModeEnum.Always keeps its own input live
            // while the tree is paused.
            tutorial = Tutorial = new TutorialWindow { Name = "Tutorial" };
            loaded.Root.AddChild(FrameOrder.Place(tutorial, FrameOrder.Tutorial));
            // Keeps the tutorial's own input live while the tree is paused; it sits under the area
            // root, so it goes when the area is torn down.
            tutorial.ProcessMode = Node.ProcessModeEnum.Always;
            tutorial.Initialize(world, s.Gui, s.Ui);
            tutorial.AutoClose = s.TutorialAutoClose;

            var datapads = Datapads = new DatapadWindow { Name = "Datapads" };
            loaded.Root.AddChild(FrameOrder.Place(datapads, FrameOrder.Datapads));
            // Always, like the tutorial, so datapads can be read while paused.
            datapads.ProcessMode = Node.ProcessModeEnum.Always;
            datapads.Initialize(world, s.Gui, s.Ui);

            // A script-opened transmission / diary letter — the in-game reader.
            var scriptMessage = ScriptMessage = new ScriptMessageWindow { Name = "ScriptMessage" };
            loaded.Root.AddChild(FrameOrder.Place(scriptMessage, FrameOrder.ScriptMessage));
            // Always, so a script can show a message while the tree is paused.
            scriptMessage.ProcessMode = Node.ProcessModeEnum.Always;
            scriptMessage.Initialize(world, s.Gui, s.Ui);

            var credits = Credits = new CreditsScreen { Name = "Credits" };
            loaded.Root.AddChild(FrameOrder.Place(credits, FrameOrder.Credits));
            credits.Initialize(world, s.Gui, s.AreaAudio);

            // Built before the shops, which hand their lines to it.
            var bark = Bark = new BarkBubble { Name = "Bark", Mixer = s.Mixer };
            s.Host.AddChild(FrameOrder.Place(bark, FrameOrder.Bark));
            bark.Initialize(world, s.Gui, s.Ui, loaded.Root);

            var store = Store = new StoreScreen { Name = "Store", Bark = bark };
            s.Host.AddChild(FrameOrder.Place(store, FrameOrder.Store));
            store.Initialize(world, s.Gui, s.Ui, Confirm);

            var upgrade = Upgrade = new UpgradeScreen { Name = "Upgrade" };
            s.Host.AddChild(FrameOrder.Place(upgrade, FrameOrder.Upgrade));
            // The loader's model and body builders are handed in so this screen can show 3D
            // previews of items.
            upgrade.Initialize(world, s.Gui, s.Ui, Confirm, loaded.Loader.BuildItemModel, loaded.Loader.CreateBody);

            var matStation = ItemStation = new ItemStationScreen { Name = "ItemStation" };
            s.Host.AddChild(FrameOrder.Place(matStation, FrameOrder.ItemStation));
            matStation.Initialize(world, s.Gui, s.Ui, Confirm, loaded.Loader.BuildItemModel, loaded.Loader.CreateBody);

            var galaxyMap = GalaxyMap = new GalaxyMapScreen { Name = "GalaxyMap", Bark = bark };
            s.Host.AddChild(FrameOrder.Place(galaxyMap, FrameOrder.GalaxyMap));
            galaxyMap.Initialize(world, s.Gui, s.Ui, data);

            var archetype = Archetype = new ArchetypeWindow { Name = "Archetype" };
            s.Host.AddChild(FrameOrder.Place(archetype, FrameOrder.Archetype));
            archetype.Initialize(world, s.Gui, s.Ui);

            var pazaak = Pazaak = new Gui.Pazaak.PazaakScreen { Name = "Pazaak" };
            s.Host.AddChild(FrameOrder.Place(pazaak, FrameOrder.Pazaak));
            pazaak.Initialize(world, s.Gui, s.Ui, Confirm, name => data.TryReadSample(name), s.Mixer);

            // The pause screen sits under the fade rect.
            var pause = Pause = new PauseScreen { Name = "Pause" };
            s.Host.AddChild(FrameOrder.Place(pause, FrameOrder.Pause));
            pause.Initialize(world, s.Gui, s.Ui);
            // A fade covers the pause screen; keep this after AddChild, once both nodes are in the
            // tree.
            pause.PlaceUnder(s.FadeRect);
        }

        using (Profiler.Scope("Load.Menu"))
        {
            var menu = Menu = new GameMenu
            {
                Name = "Menu",
                Confirm = Confirm,
                Tutorial = tutorial,
                QuitToMainMenu = s.QuitToMainMenu,
                ReportProblem = s.ReportProblem,
            };
            s.Host.AddChild(FrameOrder.Place(menu, FrameOrder.Menu));
            menu.Initialize(world, s.Gui, s.Ui, loaded.Loader.CreatePreviewCreature, loaded.Loader.BuildModel);
            if (menu.OptionsHost is { } options)
            {
                // Called only when the menu exposes an options host; otherwise the save/load
                // services are never requested.
                options.SaveLoad = s.InGameSaveLoad();
            }

            // Set only after the menu exists; the party screen was built before the menu and gets
            // this link late.
            Party.Menu = menu;
        }

        Hud HMain;

        using (Profiler.Scope("Load.Hud"))
        {
            var hud = HMain = Hud = new Hud { Name = "Hud" };
            s.Host.AddChild(FrameOrder.Place(hud, FrameOrder.Hud));

            // The interaction controller goes in as a getter over the captured local, so the HUD
            // reads it when it needs it rather than at this call.
            hud.Initialize(world, s.Gui, s.Ui, Menu, () => interaction, s.Camera);

            // Captured in a local so the lambda holds the query built above, not the property.
            var soloQuery = SoloQuery;
            // false is passed on every request from the HUD.
            hud.SoloModeRequested = () => soloQuery.Show(false);
            hud.StealthRequested = s.RequestStealth;

            // A target panel's clicks hold off world picking that frame.
            interaction.HudPanelAt = hud.TargetPanelAt;
            Node3D? AddressedVisual(GameObject obj) => loaded.Loader.ViewOf(obj)?.Visual.Visual;

            // Runs while the tree is paused, so numbers already on screen keep moving and fading
            // under the pause screen.
            var floatingText = FloatingText = new FloatingTextLayer { Name = "FloatingText", ProcessMode = Node.ProcessModeEnum.Always };
            s.Ui.AddChild(floatingText);
            // Index 1 keeps floating numbers just above the world layer and below every window
            // added to the UI canvas.
            s.Ui.MoveChild(floatingText, 1); // just over the world, under every window
            // Anchor rule: a creature uses its reticle point on its visual, anything else the look
            // point of its interactable; null when there is neither, for instance a creature with
            // no view.
            floatingText.Initialize(world, s.Gui, AddressedVisual,
                obj => obj is CreatureObject
                    ? loaded.Loader.ViewOf(obj)?.Visual.Visual is { } creatureVisual
                        ? Interactable.ReticlePoint(creatureVisual, true)
                        : null
                    : loaded.Loader.InteractableFor(obj)?.LookPoint(), s.Camera,
                () => data.Options.Game.FloatingNumbers);
            // Read on every call, so the font follows the HUD's view setting when that setting
            // changes.
            floatingText.VectorFont = () => hud.UsesPelbeniaView;
        }

        using (Profiler.Scope("Load.Panels"))
        {
            // Needs the HUD, so it is wired here rather than where the pause screen is built.
            Pause.PanelTop = HMain.PausePanelTop;
            // A closure rather than a copied value, so the pause screen follows the HUD's current
            // view each time it asks.
            Pause.Replaced = () => HMain.UsesPelbeniaView;

            // The status summary notice shows its icon through the HUD.
            var summary = StatusSummary = new StatusSummaryWindow
            {
                Name = "StatusSummary", TutorialShowing = () => tutorial.IsShowing,
                OptionOn = () => data.Options.Game.StatusSummary,
                ShowIcon = HMain.ShowNotificationIcon,
                AutoClose = s.SummaryAutoClose,
            };
            s.Host.AddChild(FrameOrder.Place(summary, FrameOrder.StatusSummary));
            summary.Initialize(world, s.Gui, s.Ui);

            // Captured so the banner can measure the bark bubble each time and keep clear of it.
            var bark = Bark;
            var transition = TransitionPanel = new AreaTransitionPanel
            {
                Name = "AreaTransition", BarkBottom = () => bark.Bottom, BarkRect = () => bark.ShownRect,
                TopRowBump = () => _freed ? 0f : HMain.PelbeniaTopRowBump,
            };
            s.Host.AddChild(FrameOrder.Place(transition, FrameOrder.AreaTransition));
            transition.Initialize(world, loaded, s.Gui, s.Ui, s.Camera, s.TransitPanelNormalView);
            // Kept under the fade rect like the pause screen, so a fade covers the banner.
            transition.PlaceUnder(s.FadeRect);
        }
    }

    private bool _freed;

    /// <summary>Frees the screens — the caller closed each one first (so an open window unwinds its
    /// cursor lock, pause, dialogue link and looping sound; a bare QueueFree would skip exactly that) —
    /// running <paramref name="afterHud"/> right after the HUD is queued for freeing.</summary>
    public void Free(System.Action afterHud)
    {
        // Set before any freeing, because the transition banner's TopRowBump closure reads the
        // HUD; once this is true that closure returns 0 instead of reaching through a HUD that is
        // already queued for freeing.
        _freed = true; // the frame-in-flight HUD-bump above stops reading through the now-empty screens

        Bark.QueueFree();
        // Released between the bark and the menu, before the menu and party screens that build
        // previews are queued.
        CharacterPreview.ReleaseAll();
        Menu.QueueFree();
        Party.QueueFree();
        Confirm.QueueFree();
        SoloQuery.QueueFree();
        Hud.QueueFree();
        // Runs while every screen but the HUD (and those freed before it) is still in the tree;
        // anything the caller needs gone only after the HUD belongs here, not after Free returns.
        afterHud();
        FloatingText.QueueFree();
        Pause.QueueFree();
        Container.QueueFree();
        Store.QueueFree();
        Upgrade.QueueFree();
        ItemStation.QueueFree();
        GalaxyMap.QueueFree();
        Archetype.QueueFree();
        Pazaak.QueueFree();
        TransitionPanel.QueueFree();
        StatusSummary.QueueFree();
    }
}
