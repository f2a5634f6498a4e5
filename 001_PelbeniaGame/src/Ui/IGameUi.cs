/*
 * Declares the calls a game world makes to open or show its screens, from containers and stores to
 * conversations, barks and the end-of-game flow. Each call passes the world object or request
 * record that the screen works on. None returns a value, so an implementation decides alone how
 * and when the screen is shown.
 */
using System.Collections.Generic;
using Pelbenia.Core.Formats.Audio;
using Pelbenia.Core.World;
using Pelbenia.Core.World.Pazaak;

namespace Pelbenia.Game.Ui;

///<summary>The screens a GameWorld's UI requests open on: the original UI's or Pelbenia's
///(see <see cref="GameUiRequests"/>).</summary>
internal interface IGameUi
{
    void OpenContainer(PlaceableObject container);
    void OpenLevelUp(CreatureObject leader);
    void OpenStore(StoreObject store, CreatureObject customer);
    void OpenUpgrade(ItemObject item);
    void OpenItemStation(ItemStationRequest request);
    void OpenPartySelection(PartySelectionRequest request);
    void ShowTutorial(int row);
    void ShowDatapads(IReadOnlyList<DatapadRead> reads);
    void ShowScriptMessage(ScriptMessageRequest request);
    void OpenGalaxyMap(int planet);
    void OpenPazaak(PazaakSession session);
    void StartConversation(Conversation conversation);
    void ShowBark(GameObject speaker, string text, SoundFile? voice, bool ignoreRange);
    void ShowPartyKilled(GameWorld world);
    void EndGameOver();
    void ShowCredits(CreditsRequest request);
    void RequestArchetypeChoice(ArchetypeChoiceRequest request);
}
