using System;
using System.Collections.Generic;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.Game;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Ui;
using Pelbenia.Core.World;
using Godot;

namespace Pelbenia.Game.Ui;

///<summary>Routes a GameWorld's UI requests to the screen that speaks each: the
///original UI's handlers or Pelbenia's, as the interface options choose. Requests
///made while the arrival holds are queued and delivered in order.</summary>
internal sealed class GameUiRequests
{
    /// <summary>
    /// Always set. For falls back to it whenever Pelbenia is null, even for screens the registry
    /// gives to Pelbenia.
    /// </summary>
    private readonly IGameUi _original;

    public GameUiRequests(IGameUi original) => _original = original;

    ///<summary>Pelbenia's GameUi, when the run has it wired.</summary>
    public IGameUi? Pelbenia { get; set; }

    ///<summary>The IGameUi that speaks screen under the interface the options
    ///choose: Pelbenia's GameUi when the registry settles for Pelbenia and it is
    ///wired, else the original UI.</summary>
    public IGameUi For(UiScreen screen) => Pelbenia is { } pelbenia && PelbeniaUi.Uses(screen) ? pelbenia : _original;

    private GameWorld? _world;
    private GameOptions? _options;

    private bool _gameOver;

    public void Attach(GameWorld world)
    {
        // Detaching first keeps a re-attach from subscribing twice and drops requests still held
        // for the previous world.
        Detach();
        _world = world;
        // Hold requests until the arrival finishes
        Holding = true;
        world.LevelUpGuiRequested += OnLevelUp;
        world.StoreRequested += OnStore;
        world.UpgradeScreenRequested += OnUpgrade;
        world.ItemStationRequested += OnItemStation;
        // Set at attach, then kept in step by OnOptionChanged whenever the Interface option
        // changes.
        world.SkipStationTerminals = PelbeniaUi.Uses(UiScreen.ItemStation);
        Pelbenia.Core.Game.GameOptions? toggleOptions = PelbeniaUi.Options;
        // The subscribed instance is kept, so Detach unhooks that same options even if
        // PelbeniaUi.Options has been replaced since.
        if (toggleOptions is not null) { _options = toggleOptions; toggleOptions.Changed += OnOptionChanged; }
        world.PartySelectionRequested += OnPartySelection;
        world.TutorialRequested += OnTutorial;
        world.DatapadsRead += OnDatapads;
        world.MessageBox.Requested += OnScriptMessage;
        world.GalaxyMapRequested += OnGalaxyMap;
        world.PazaakRequested += OnPazaak;
        world.ConversationStarted += OnConversation;
        world.Barked += OnBark;
        world.CreditsRequested += OnCredits;
        world.Archetypes.ChoiceRequested += OnArchetypeChoice;
    }

    ///<summary>Attaches the party-wiped and game-over-ended handlers, once per
    ///attached world.</summary>
    public void AttachGameOver()
    {
        // The _gameOver flag keeps a second call from subscribing twice. Detach resets it, so each
        // new world gets these handlers once.
        if (_world is not { } world || _gameOver) return;
        _gameOver = true;
        world.PartyWiped += OnPartyWiped;
        world.GameOverEnded += OnGameOverEnded;
    }

    public void Detach()
    {
        if (_world is not { } world) return;
        world.LevelUpGuiRequested -= OnLevelUp;
        world.StoreRequested -= OnStore;
        world.UpgradeScreenRequested -= OnUpgrade;
        world.ItemStationRequested -= OnItemStation;
        if (_options is not null) _options.Changed -= OnOptionChanged;
        _options = null;
        world.PartySelectionRequested -= OnPartySelection;
        world.TutorialRequested -= OnTutorial;
        world.DatapadsRead -= OnDatapads;
        world.MessageBox.Requested -= OnScriptMessage;
        world.GalaxyMapRequested -= OnGalaxyMap;
        world.PazaakRequested -= OnPazaak;
        world.ConversationStarted -= OnConversation;
        world.Barked -= OnBark;
        world.CreditsRequested -= OnCredits;
        world.Archetypes.ChoiceRequested -= OnArchetypeChoice;
        if (_gameOver)
        {
            world.PartyWiped -= OnPartyWiped;
            world.GameOverEnded -= OnGameOverEnded;
        }
        _gameOver = false;
        // Drop queued deliveries
        _held.Clear();
        Holding = false;
        _world = null;
    }

    ///<summary>Open a container's window.</summary>
    public void OpenContainer(Pelbenia.Core.World.PlaceableObject container) =>
        For(UiScreen.Container).OpenContainer(container);

    ///<summary>Open the level-up window.</summary>
    private void OnLevelUp(CreatureObject leader) =>
        Deliver(() => For(UiScreen.LevelUp).OpenLevelUp(leader));

    /// <summary>
    /// The gate is consulted only for a held request. A store asked for while not holding opens
    /// even with DialogState set.
    /// </summary>
    private void OnStore(StoreObject store, CreatureObject customer) =>
        Deliver(() => For(UiScreen.Store).OpenStore(store, customer), DialogStateClear("store"));

    private void OnUpgrade(ItemObject item) =>
        Deliver(() => For(UiScreen.Upgrade).OpenUpgrade(item));

    private void OnItemStation(ItemStationRequest request) =>
        Deliver(() => For(UiScreen.ItemStation).OpenItemStation(request));

    private void OnOptionChanged(OptionKey key)
    {
        if (key == OptionsSchema.Interface && _world is { } world)
            world.SkipStationTerminals = PelbeniaUi.Uses(UiScreen.ItemStation);
    }

    private void OnPartySelection(PartySelectionRequest request) =>
        Deliver(() => For(UiScreen.PartySelection).OpenPartySelection(request));

    private void OnTutorial(int row) => Deliver(() => For(UiScreen.Tutorial).ShowTutorial(row));

    private void OnDatapads(IReadOnlyList<DatapadRead> reads) =>
        Deliver(() => For(UiScreen.Datapad).ShowDatapads(reads));

    private void OnScriptMessage(ScriptMessageRequest request) =>
        Deliver(() => For(UiScreen.MessageBox).ShowScriptMessage(request));

    private void OnGalaxyMap(int planet) =>
        Deliver(() => For(UiScreen.GalaxyMap).OpenGalaxyMap(planet), DialogStateClear("galaxy map"));

    private void OnPazaak(Pelbenia.Core.World.Pazaak.PazaakSession session) =>
        Deliver(() => For(UiScreen.Pazaak).OpenPazaak(session));

    private void OnConversation(Conversation conversation) =>
        Deliver(() =>
        {
            // A conversation that has ended, or that the world no longer
            // holds, is not opened
            if (conversation.Ended || _world?.Conversation != conversation) return;
            // Computer conversations route by the Computer screen, so the two kinds can go to
            // different interfaces.
            For(conversation.IsComputer ? UiScreen.ComputerPanel : UiScreen.Conversation)
                .StartConversation(conversation);
        });

    private void OnBark(GameObject speaker, string text, SoundFile? voice, bool ignoreRange) =>
        Deliver(() => For(UiScreen.Bark).ShowBark(speaker, text, voice, ignoreRange));

    ///<summary>Bring the party-killed window up.</summary>
    private void OnPartyWiped()
    {
        if (_world is { } world)
            Deliver(() => For(UiScreen.GameOver).ShowPartyKilled(world));
    }

    ///<summary>End the game-over window.</summary>
    private void OnGameOverEnded() =>
        Deliver(() => For(UiScreen.GameOver).EndGameOver());

    ///<summary>Show the end credits.</summary>
    private void OnCredits(CreditsRequest request) =>
        Deliver(() => For(UiScreen.Credits).ShowCredits(request));

    private void OnArchetypeChoice(ArchetypeChoiceRequest request) =>
        Deliver(() => For(UiScreen.ArchetypeChoice).RequestArchetypeChoice(request));

    // While the arrival holds, requests queue and DeliverHeld delivers them
    // in request order
    public bool Holding { get; private set; }
    private readonly List<(Action Open, Func<bool>? Gate)> _held = new();

    ///<summary>Open now, unless the arrival holds - then queue in request order.
    ///The gate, drawn at delivery, decides whether the request still stands.</summary>
    private void Deliver(Action open, Func<bool>? gate = null)
    {
        // When not holding, the screen opens synchronously inside the world's event.
        if (Holding) _held.Add((open, gate));
        else open();
    }

    private Func<bool> DialogStateClear(string screen) => () =>
    {
        // With no world attached the gate passes.
        if (_world is not { } w || !w.DialogState) return true;
        ConsoleLog.Print($"{screen}: a request held for the arrival refused (dialog state set)");
        return false;
    };

    ///<summary>Ends the hold and delivers the queued requests whose gates still stand.</summary>
    public void DeliverHeld()
    {
        if (!Holding) return;
        // Cleared before any open, so requests a delivered screen raises open at once instead of
        // joining this batch.
        Holding = false;
        if (_held.Count == 0) return;
        (Action Open, Func<bool>? Gate)[] held = _held.ToArray();
        // Opening from a copy lets a screen Detach or re-Attach mid-loop, which clears or refills
        // _held, without breaking the iteration.
        _held.Clear();
        ConsoleLog.Print($"arrival: {held.Length} UI request(s) a load script made, delivered");
        // Each gate runs just before its own open, so an earlier delivered screen that sets
        // DialogState refuses a later held store or galaxy map.
        foreach ((Action open, Func<bool>? gate) in held)
            if (gate is null || gate()) open();
    }
}
