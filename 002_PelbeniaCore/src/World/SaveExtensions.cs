/*
 * Holds a fixed catalogue of `SaveExtension` records describing save fields: the labels each one
 * uses, where they sit, the switch that governs them, the code that reads or rewrites them, what
 * loading or re-saving without that part costs, and the tests and notes that cover it. The records
 * are built once, when the type initializes, from literal text, and nothing here reads or writes a
 * save file itself. Two views are derived from that one list: `For` scans it in order to find a
 * label's entry, and `Labels` flattens it into an ordinal set with repeats removed. Both go only
 * through `All`, so adding an entry there updates each lookup without further wiring.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pelbenia.Core.World;

// Which record a save carries what label in, and what it costs when a build
// without the part that wrote it loads or re-saves the file. The feature
// boards' "Save data" sections say where their fields are; the risk column
// here is the part of that text a save that passed through this build stood in.
public record SaveExtension(string Writes, IReadOnlyList<string> Labels, string Where, string Part,
    IReadOnlyList<string> Touched, string LostWith, string Risk, IReadOnlyList<string> Tests, string CitedAt);

/// <summary>
/// A fixed catalogue of every label a save can carry beyond what the two games wrote themselves,
/// with one entry per feature that writes them. Each entry says where a label lives, what reads it,
/// and what a load or re-save costs without the writer. The same label can appear in more than one
/// entry: BrSpell, BrItemRes and BrItemTag are listed under both the scheduled item use and the
/// started item use, and BrElapsedMs under both started casts and started item uses. Several
/// entries also list labels the games' own format already uses, such as FeatList, ClassList,
/// Experience, PT_AVAIL_NPCS and UpgradeSlot0..5. Being in the catalogue therefore does not make a
/// label Pelbenia's own. All must stay above Labels in this class, because static initializers run in
/// textual order and Labels reads All while it is built.
/// </summary>
public static class SaveExtensions
{
    /// <summary>
    /// Part text for entries that no switch turns off; only the "Party NPC's id" and "Rooms' kept
    /// loops" entries use this constant. Several other entries spell the same words inline, some
    /// with extra text after them, so an exact comparison against Always matches those written
    /// plainly but misses the ones with a suffix.
    /// </summary>
    private const string Always = "always (no switch)";

    /// <summary>
    /// Linear scan of All in declaration order with case-sensitive ordinal matching, returning null
    /// for an unlisted label. A label shared by several entries resolves to the earliest:
    /// For("BrSpell") gives "Scheduled cast or item use" rather than "Started item use's progress",
    /// and For("BrElapsedMs") gives "Started cast's progress". For("brspell") returns null because
    /// the comparison is ordinal. Every label in Labels has a non-null result here, since both read
    /// the same list.
    /// </summary>
    public static SaveExtension? For(string label) =>
        All.FirstOrDefault(e => e.Labels.Contains(label, System.StringComparer.Ordinal));

    // BrArchetype is written by any creature struct whose creature has an
    // archetype (in practice a companion: availnpcN.utc, the module's current
    // creatures, a transition's party entries) and read by whoever builds it:
    // the mod holding orders, a save load's party respawn, Campaign.Capture.
    // Neither game's format had it, so the original K1 and TSL read the file
    // as their own: every label an ordinary CGff field they ignore (save-load.md
    // 12.3).
    //
    // BrArchPending is written by a slot whose companion waits for the player's
    // archetype pick (CompanionArchetypes.Choose clears it). BrRejoinLevel/BrRejoinClass
    // are the same PARTYTABLE.res entry's pending split plan: the party.respec console
    // command's restore (CompanionRejoin, research/world.md "Pelbenia: rejoining a
    // companion"), waiting for the same pick; Choose completes the split with it.
    public static IReadOnlyList<SaveExtension> All { get; } =
    [
        new SaveExtension(
            Writes: "K1 second weapon set",
            Where: "K1: a set-2 item (slots 18/19) as an ordinary ItemList entry marked with the slot: the player's in INVENTORY.res, every other creature's in its own ItemList (GIT creatures, availnpcN.utc, pc.utc; a transition's swapped-out player entry through ModuleSave.AddSecondSetEntries)",
            Part: "weapon-sets (TSL Collection's Weapon Sets; GameWorld.WeaponSetsEnabled)",
            Touched:
            [
                "ItemRules.LoadTemplateItems: the in-use ObjectId skip (save-load.md 8.4 row 91, board BT-258); never applied to a marked entry",
                "GameWorld.RestorePartyRepository: the player's marked items back into 18/19, then RestoreToParty's stack merge, then AbsorbCreatureInventory",
                "SpawnAvailableNpc respawning a companion from availnpcN.utc (k_pebn_pophawk) while the module's copy lives",
                "Campaign.Capture / ModuleSave.PartyMemberEntry at a module change",
                "OriginalSave.ImportScenario (a save folder as a --scenario)",
                "the original K1 loading a Pelbenia save (an NPC's ItemList absorbed into the party, party-inventory.md 5, 9)",
            ],
            LostWith: "Off: the marked items load as ordinary inventory and a re-save drops the mark. The original K1 reads them as inventory.",
            Risk: "Lost at a respawn from 2026-12-01 to 2026-12-02 (BT-258's skip; fixed b1984861d). The player's set 2 merged into a same-tag party stack at a load until 2026-12-02 (RestoreToParty ran before the marks were read; fixed). OriginalSave.ImportScenario ignores the mark (a debugging path: set 2 becomes inventory).",
            Labels:
            [
                "BrWeaponSet",
            ],
            Tests:
            [
                "WeaponSetTests.K1Save_WritesSet2AsInventory_AndLoadsItBack",
                "WeaponSetTests.K1Save_ACompanionRespawnedAtTheLoad_KeepsSet2",
                "WeaponSetTests.K1Save_ThePlayersSet2_WithTheSameItemInThePartyInventory_StaysInSet2",
                "WeaponSetTests.K1Transition_CarriesSet2",
            ],
            CitedAt: "research/weapon-sets.md 15, 16 \"K1 backport\"; save-load.md 12.3"),
        new SaveExtension(
            Writes: "K1 TSL AI style",
            Where: "K1: a party creature's struct (the player, the module's party creatures, availnpcN.utc), beside AIState = K1's equivalent",
            Part: "tsl-extras (TSL Collection's TSL Extras; TslPartyStyles.Active)",
            Touched:
            [
                "AreaPopulator's AIState read (the label wins only with the submod)",
                "TslPartyStyles.Update (maps a TSL style back to K1's without the submod)",
                "OriginalSave.ImportScenario (reads the label whenever present)",
                "Campaign.Capture at a module change",
                "the original K1 (reads AIState only)",
            ],
            LostWith: "Off: AIState (K1's equivalent) is read; an original re-save drops the label and the style maps forward again.",
            Risk: "Safe: every reader falls back to AIState, which always holds a valid K1 style.",
            Labels:
            [
                "BrAiStyle",
            ],
            Tests:
            [
                "K1TslStylesTests.T9_TheSaveKeepsK1sEquivalent_AndTheTslStyle",
            ],
            CitedAt: "research/ai-styles.md E4 R7; save-load.md 12.3"),
        new SaveExtension(
            Writes: "Companion archetype",
            Where: "any creature struct whose creature has an archetype (in practice a companion: availnpcN.utc, the module's creatures, a transition's party entries), after ClassList; a CExoString, the pool's id",
            Part: "companion-archetypes (the Companion Archetypes mod, TSL; CompanionArchetypes.Apply sets it)",
            Touched:
            [
                "AreaPopulator's creature read (reads the label whatever the mod's state)",
                "CreatureState.Of / ApplyTo (Campaign.Capture at a module change, the party's respawn)",
                "the original (ignores the label; the rebuilt scores, class, feats and skills are ordinary data it reads as written)",
            ],
            LostWith: "Off: the label is still read and written back, but nothing reads it (ArchetypeOrders needs the mod), so the companion levels by its class's recommendations; its rebuilt stats stay. An original re-save drops it: the same, for good.",
            Risk: "Safe: no original rule reads the label; the class the archetype may set is an ordinary class id of classes.2da.",
            Labels:
            [
                "BrArchetype",
            ],
            Tests:
            [
                "CompanionArchetypesTests.TheArchetype_SurvivesASaveAndLoad",
            ],
            CitedAt: "companion-archetypes.md \"Pelbenia implementation\"; save-load.md 12.3"),
        new SaveExtension(
            Writes: "Companion archetype choice pending",
            Where: "PARTYTABLE.res PT_AVAIL_NPCS entry of a slot whose companion waits for its archetype, after PT_NPC_SELECT; a Byte 1, written only then",
            Part: "companion-archetypes (the Companion Archetypes mod, TSL; GameWorld.MakeNpcAvailable sets it, CompanionArchetypes.Choose clears it)",
            Touched:
            [
                "CampaignFromSave's party table read (reads the label whatever the mod's state)",
                "SaveGameWriter's PT_AVAIL_NPCS (rewrites it from PartyNpc.ArchetypePending)",
                "RemoveAvailableNPC / AddAvailableNPC* (the slot's PartyNpc dropped or replaced: the mark goes with it; a new join decides again)",
                "the original's ReadPartyTable (reads PT_NPC_AVAIL and PT_NPC_SELECT by label, ignores it)",
            ],
            LostWith: "Off: the mark is kept and written back but nothing reads it (no hold, no request), so the companion levels as vanilla; turned on again, the choice is asked. An original re-save drops it: the companion is never offered (as a pre-mod save).",
            Risk: "Safe: the original reads the entry's two fields by label.",
            Labels:
            [
                "BrArchPending",
            ],
            Tests:
            [
                "CompanionArchetypesTriggerTests.APendingSlot_SurvivesASaveAndLoad",
                "CompanionArchetypesTriggerTests.ModOff_NothingIsMarkedOrHeld",
            ],
            CitedAt: "companion-archetypes.md \"Pelbenia implementation\"; save-load.md 12.5"),
        new SaveExtension(
            Writes: "Rejoined Jedi companion's split to restore",
            Where: "PARTYTABLE.res PT_AVAIL_NPCS entry of a slot whose companion, made Jedi, was reset by party.respec and waits for its archetype, after PT_NPC_SELECT (and BrArchPending); two Ints, the first class's level and the Jedi class, written only then",
            Part: "the party.respec console command (CompanionRejoin sets it with Companion Archetypes' choice pending, CompanionRejoin.CompleteSplit clears it)",
            Touched:
            [
                "CampaignFromSave's party table read (reads the labels whatever the mod's state)",
                "SaveGameWriter's PT_AVAIL_NPCS (rewrites them from PartyNpc.RejoinSplit)",
                "CompanionArchetypes.Choose (the choice completes the split)",
                "the original's ReadPartyTable (reads PT_NPC_AVAIL and PT_NPC_SELECT by label, ignores them)",
            ],
            LostWith: "Off (Companion Archetypes turned off before the choice): the plan is kept and written back but nothing completes it, so the companion stays in its one class (its Jedi class not re-added) until the mod is on again and the choice made. An original re-save drops it: the same, for good.",
            Risk: "Safe: the original reads the entry's two fields by label.",
            Labels:
            [
                "BrRejoinLevel",
                "BrRejoinClass",
            ],
            Tests:
            [
                "CompanionRejoinTests.ASplitWaitingForTheChoice_SurvivesASaveAndLoad",
            ],
            CitedAt: "research/world.md \"Pelbenia: rejoining a companion\"; save-load.md 12.5"),
        new SaveExtension(
            Writes: "Party NPC's id at the save",
            Where: "availnpcN.utc and pc.utc roots (not AVAILPUPn.utc): the NPC's object id when written",
            Part: Always,
            Touched:
            [
                "the save load's party respawn (SavedIdRemap) and ActionLists' Resolve (a live object with the id first, then the remap)",
                "Campaign.Capture (writes it at every module change; only a save's load reads it)",
                "the original (ignores it; its NPCs come back with new ids)",
            ],
            LostWith: "An original save has none: saved actions aimed at a member are dropped, as in the original.",
            Risk: "Safe in practice. Resolve prefers a live object holding the saved id over the remap; module objects keep their own unique saved ids, so none can hold a member's old id at the load (theoretical only).",
            Labels:
            [
                "BrObjectId",
            ],
            Tests:
            [
                "SavePartyActionsTests.APendingMedpacOnTrask_FindsTraskUnderHisNewId",
                "PuppetSaveTests.TheRemotesFile_KeepsItsForm_AndALoadEmptiesItsQueue",
            ],
            CitedAt: "save-load.md 11.3 \"Fixed in Pelbenia\", 12.3"),
        new SaveExtension(
            Writes: "Rooms' kept loops",
            Where: "a module .sav's GIT root (both games): the rooms whose animation loop scripts changed",
            Part: Always,
            Touched:
            [
                "the original's LoadGIT (taken to skip an unknown root label [I])",
                "Pelbenia's module store and rebuild at transitions",
            ],
            LostWith: "An original save or re-save has none: the rooms come back at their load loops, as in the original.",
            Risk: "Safe: no original rule reads the GIT root's lists by position.",
            Labels:
            [
                "BrRoomLoops",
            ],
            Tests:
            [
                "RoomLoopsSaveTests.Tsl_262tel_TheOpenedCage_IsKeptAcrossASaveAndLoad",
                "RoomLoopsSaveTests.Tsl_262tel_AnUntouchedArea_WritesNoField_AndRebuildsAtItsLoadLoops",
            ],
            CitedAt: "save-load.md 8.13, 12.3; animation.md 15"),
        new SaveExtension(
            Writes: "TSL keep stealth in dialogue",
            Where: "TSL PARTYTABLE.res root, last, only when non-zero",
            Part: "SetKeepStealthInDialog (TSL scripts)",
            Touched:
            [
                "the original's ReadPartyTable (reads by label)",
            ],
            LostWith: "An original save loads 0, a fresh launch's value (the original keeps it in process memory only).",
            Risk: "Safe.",
            Labels:
            [
                "BrKeepStealthDlg",
            ],
            Tests:
            [
                "TslSaveFormTests.KeepStealthInDialog_TravelsWithTheSave",
                "TslSaveFormTests.K1_SaveHasNoKeepStealthField",
            ],
            CitedAt: "script-functions.md 20.3 \"Pelbenia\""),
        new SaveExtension(
            Writes: "Scheduled cast or item use",
            Where: "a creature's CombatRoundData SchedActionList entry (struct 0xDAEA), types 9 and 10 (both games)",
            Part: "always (no switch); the user's decision 2026-10-11",
            Touched: new[] {
                "ActionLists.ReadScheduledEntry and the deferred entries (before the party exists)",
                "the party items' new ids at a load (the item found again by template and tag: FindUsedItem)",
                "the original's CSWSCombatRoundAction::LoadData (ignores them: a ghost cast of spell 0, nothing for an item use)",
            },
            LostWith: "An original save's cast or item use has none and is dropped (as the original loses the order).",
            Risk: "Safe: the item by id, else by template and tag among the creature's and the party's items.",
            Labels: new[] {
                // a scheduled cast (Pelbenia records)
                "BrSpell", "BrClassSlot", "BrDomainLevel", "BrMetaMagic", "BrSpontaneous",
                "BrTarget", "BrPointX", "BrPointY", "BrPointZ",
                "BrFake", "BrPath", "BrInstant", "BrFeat", "BrCasterLevel",
                // a scheduled item use
                "BrItem", "BrItemRes", "BrItemTag", "BrProperty",
            },
            Tests: new[] {
                "SaveCombatRoundTests.APendingCastAndItemUse_WriteTheOriginalsLabels_AndBrotorsOrder",
                "SaveCombatRoundTests.AnOriginalSavesPendingCastAndItemUse_AreDropped",
            },
            CitedAt: "save-load.md 9.7; feature-ideas.md \"Pending cast or item use at a save\""),
        new SaveExtension(
            Writes: "Started cast's progress",
            Where: "a CastSpell action node (0x0f) in a creature's ActionList, once the cast started (both games)",
            Part: "always (no switch); the user's decision 2026-10-11",
            Touched: new[] {
                "ActionLists' node restore (CastSpellAction)",
                "the original (ignores them and restarts the cast)",
            },
            LostWith: "An original save's cast restarts from the beginning, as in the original.",
            Risk: "Safe.",
            Labels: new[] { "BrElapsedMs", "BrPaid", "BrConjEndPend", "BrSent" },
            Tests: new[] { "SpellCastingTests.ACastSavedMidConjure_ResumesThere_AndPaysOnce" },
            CitedAt: "save-load.md 9.5 \"Fixed in Pelbenia\""),
        new SaveExtension(
            Writes: "Started item use's progress",
            Where: "an ItemCastSpell action node (0x2e) in a creature's ActionList (both games)",
            Part: "always (no switch)",
            Touched: new[] {
                "ActionLists' node restore (ItemCastAction; the item found again by template and tag after the party items' new ids)",
                "the original (ignores them)",
            },
            LostWith: "An original save's item use restarts.",
            Risk: "Safe: consumed once (tested), a gone item fails silently.",
            Labels: new[] { "BrItemRes", "BrItemTag", "BrSpell", "BrElapsedMs", "BrReleased" },
            Tests: new[] {
                "SavePartyActionsTests.AnAdrenalUsedMidAnimation_ResumesAfterALoad_AndIsConsumedOnce",
                "SavePartyActionsTests.AMedpacFromALoadedInventory_UsedMidAnimation_ResumesAfterASecondLoad",
                "SavePartyActionsTests.AStartedItemUseWhoseItemIsGone_FailsSilentlyAtItsFirstRun",
            },
            CitedAt: "save-load.md 9.5 \"Fixed in Pelbenia\""),
        new SaveExtension(
            Writes: "pelbenia.res",
            Where: "Pelbenia's own resource in SAVEGAME.sav (ResRef pelbenia, type 0, GFF 'BRO '): its root labels",
            Part: "always (no switch)",
            Touched: new[] {
                "SaveGame.PelbeniaData (ignored when its stamp no longer matches savenfo: the original re-saved the folder)",
                "CampaignFromSave (the Version-gated repairs read Version whatever the stamp)",
                "the original's re-save (repacks it as is: a stale copy)",
            },
            LostWith: "An original save has none; a stale copy is ignored (the mod record, locks, clock and K1's message views start empty).",
            Risk: "Safe: nothing of the original reads it.",
            Labels: new[] { "Version", "StampTime", "StampModule", "CampaignClock", "Mods", "NewGameMods",
                "Features", "GameFolder", "DialogLocks", "FeedbackView", "CombatView" },
            Tests: new[] {
                "SaveExtensionsTests.PelbeniaResource_HoldsOnlyRegisteredLabels",
                "SaveExtensionsTests.AStalePelbeniaResource_IsIgnored",
                "ModSaveRecordTests.ASavesModsSurviveTheFileInLoadOrder",
                "SaveLoadTests.Tsl_DialogLocksAndOrientOnClick_SurviveAPelbeniaSave",
                "SaveLoadTests.ASaveWithoutPelbeniaRes_StartsTheCampaignClockAt0",
                "TslCombatLogTests.K1Save_KeepsCombatLinesInTheFeedbackList",
                "InstallerTests.Fingerprint_HashesChangedAndAddedFilesAndRidesInSaves",
                "StaleStaticRepairTests.StaticPlaceables_LoseStatic_AndGetTheirTemplatesPlotBack"},
            CitedAt: "save-load.md 12.4, 14.4"),
        new SaveExtension(
            Writes: "Carried item's locals",
            Where: "an item entry carried in an ItemList or INVENTORY.res (the original writes SWVarTable only for floor items)",
            Part: "always (no switch)",
            Touched: new[] {
                "ItemRules.FromInstance",
                "stack merges (AddLoadedToHolder, RestoreToParty)",
                "the original (ignores it on carried items)",
            },
            LostWith: "An original save's datapads come back unread.",
            Risk: "Low risk: a merge into an existing stack keeps that stack's locals (datapads don't stack).",
            Labels: ["SWVarTable"],
            Tests: ["DatapadTests.TheReadFlagIsSavedWithTheItem"],
            CitedAt: "research/ui.md 15.11.1"),
        new SaveExtension(
            Writes: "TSL upgrade slots written whole",
            Where: "TSL item instances: all six UpgradeSlotN, -1 when empty (the original writes only the non-zero ones, losing row 0)",
            Part: "always (no switch) (a fix to the original)",
            Touched: new[] {
                "ItemRules.FromInstance (missing = -1)",
                "StaleUpgradeLevelRepair",
                "the original TSL (reads -1 as empty [I])",
            },
            LostWith: "An original save's missing slots read -1.",
            Risk: "Safe.",
            Labels: new[] { "UpgradeSlot0", "UpgradeSlot1", "UpgradeSlot2", "UpgradeSlot3", "UpgradeSlot4", "UpgradeSlot5" },
            Tests: new[] {
                "TslUpgradeTests.SaveRoundTripKeepsRubatInItsPowerSlot",
                "TslUpgradeTests.K1ItemsHaveNoTslUpgradeFields"},
            CitedAt: "feature-ideas.md \"TSL upgrade slot row 0 lost on save\"; upgrades-tsl.md 1.4"),
        new SaveExtension(
            Writes: "K1 current form",
            Where: "K1 creature structs (TSL's label, after GoodEvil); CreatureState.CurrentForm across transitions",
            Part: "forms, or tsl-collection/feats-and-powers (Forms.Kept)",
            Touched: new[] {
                "AreaPopulator's creature read",
                "Campaign.Capture",
                "OriginalSave.ImportScenario (ignores it)",
                "the original K1 (ignores it)",
            },
            LostWith: "Off: neither read nor written, so a re-save drops it (the record then lacks the part).",
            Risk: "Safe.",
            Labels: ["CurrentForm"],
            Tests: new[] {
                "K1FormsTests.Save_WritesAndReadsCurrentForm",
                "FormsPersistenceTests.RealData_TheForms_SurviveASaveAndLoad_AndTheNextModuleChange",
            },
            CitedAt: "research/forms.md; installer.md \"TSL Forms in K1\""),
        new SaveExtension(
            Writes: "K1 autobalance",
            Where: "K1 creature structs (TSL's labels), only for a creature autobalance scaled",
            Part: "tsl-collection/level-cap (K1 autobalance)",
            Touched: new[] {
                "AreaPopulator (read only under the level cap)",
                "the original K1 (ignores them)",
            },
            LostWith: "Off: not read; a re-save drops them (autobalance is off too).",
            Risk: "Safe.",
            Labels: ["MultiplierSet", "PCLevelAtSpawn"],
            Tests: new[] {
                "K1AutobalanceTests.RealData_AModuleScalesAndASaveKeepsIt",
                "K1LevelCapTests.RealData_AutobalancedCreature_ThroughAModuleSave",
            },
            CitedAt: "installer.md \"Level Cap in K1\""),
        new SaveExtension(
            Writes: "K1 TSL power's final cost",
            Where: "K1: a pending spell impact's EventData in the module .sav's EventQueue (TSL's label)",
            Part: "tsl-power-rules (TSL Collection's Feats and Powers)",
            Touched: new[] {
                "the event queue's restore (read as 0 when absent)",
            },
            LostWith: "Off: not written.",
            Risk: "Safe.",
            Labels: ["FinalForceCost"],
            Tests: new[] {
                "FeatsAndPowersSaveTests.RealData_AMindTrickedCreature_ThroughASave_WithTheSubmodOn",
            },
            CitedAt: "installer.md \"TSL Feats and Powers: the K1 port\""),
        new SaveExtension(
            Writes: "K1 feats and powers past K1's tables",
            Where: "K1 creature FeatList, LvlStatList FeatList and ClassList KnownList0 holding TSL feat ids (past 124) and power ids (past 131)",
            Part: "tsl-collection/feats-and-powers; Force Chain for Bastila; Force Crush; the Leviathan grant; forms",
            Touched: new[] {
                "AreaPopulator's FeatList and KnownList0 reads and LevelRecord.Read (no row bounds)",
                "the level-up's undo",
                "the original K1 (unknown rows)",
            },
            LostWith: "Off (a save loaded without the part): kept as saved, shown with empty names, inert.",
            Risk: "Safe: no reader filters by table rows.",
            Labels: ["FeatList", "KnownList0"],
            Tests: new[] {
                "FeatsAndPowersSaveTests.RealData_AMindTrickedCreature_ThroughASave_WithTheSubmodOn",
                "FeatsAndPowersBastilaBondTests.ForceChain_AndBattleMeditation_SurviveASaveEntry",
                "FeatsAndPowersLeviathanPowerTests.Once_AndNothingAfterAReload",
                "MissingModsLoadTests.RealData_ASaveWithEveryPart_LoadsAndPlays_WithThemOff",
            },
            CitedAt: "installer.md \"TSL Feats and Powers: the K1 port\", \"New-game-only mods and packs\""),
        new SaveExtension(
            Writes: "K1 prestige classes and a third class slot",
            Where: "K1 creature ClassList: a third entry, class 11-16 with its KnownList0; LvlStatList LvlStatClass 11-16",
            Part: "tsl-collection/prestige-classes",
            Touched: new[] {
                "ModuleSave's ClassList writer: drops a negative or repeated class (the original's reader deletes such a creature, 14.3.4); keeps one past classes.2da's rows",
                "LevelRules.AddClassSlot (K1's overwrite of the last slot when the prestige feature is off)",
                "Campaign.Capture (every live NPC rewritten at a module change)",
            },
            LostWith: "Off (loaded without the part): the slot is kept, inert (installer.md \"TSL Prestige Classes in K1\").",
            Risk: "Lost at the next save or module change with the part off until 2026-12-02 (the ClassList writer left out a class past classes.2da's rows; K1's table has none at 11-16). Fixed: the writer keeps it.",
            Labels: ["ClassList", "LvlStatClass"],
            Tests: new[] {
                "K1PrestigeClassesTests.RealData_ASaveWithThreeSlots",
                "MissingModsLoadTests.RealData_ASaveWithEveryPart_LoadsAndPlays_WithThemOff",
                "SaveExtensionsRiskTests.K1PrestigeClass_LoadedWithoutThePart_SurvivesASecondSave",
            },
            CitedAt: "installer.md \"TSL Prestige Classes in K1\""),
        new SaveExtension(
            Writes: "K1 levels past 20",
            Where: "K1 creature structs: experience and class levels past K1's cap, more than 20 LvlStatList entries",
            Part: "tsl-collection/level-cap",
            Touched: new[] {
                "AreaPopulator, CampaignFromSave, LevelRecord.Read (no clamp)",
                "LevelRules.CanLevelUp (false past K1's cap with the part off)",
            },
            LostWith: "Off: the level is kept and can't go up.",
            Risk: "Safe.",
            Labels: ["Experience", "ClassLevel", "LvlStatList"],
            Tests: new[] {
                "K1LevelCapTests.RealData_ASaveRecordsTheSubmod",
                "MissingModsLoadTests.RealData_ASaveWithEveryPart_LoadsAndPlays_WithThemOff",
            },
            CitedAt: "installer.md \"Level Cap in K1\""),
        new SaveExtension(
            Writes: "Party slots past the game's count",
            Where: "PARTYTABLE.res PT_AVAIL_NPCS longer than the game's (K1 9, TSL 12) and availnpcN.utc for those slots",
            Part: "a mod's AddAvailableNPC on slots up to PartyTable.SlotCapacity",
            Touched:
            [
                "CampaignFromSave (reads 0..SlotCapacity-1)",
                "CombatRules.PartyNpcSlots and TslUpgrades.NpcSlots (12: walk the first 12 slots only)",
                "the original (unknown with more entries than its own)",
            ],
            LostWith: "Written only when such a slot is used.",
            Risk: "Not save data loss; the party walks capped at 12 skip a mod's members in slots 12+.",
            Labels:
            [
                "PT_AVAIL_NPCS",
            ],
            Tests:
            [
                "PartySlotsTests.SavedAvailableList_IsTheGamesCount_UnlessAHigherSlotIsUsed",
                "PartySlotsTests.AddAvailableByObject_SavesTheCreature_TheSwitchBuildsItWithoutTheLiveObject",
            ],
            CitedAt: "research/world.md \"AddPartyMember and SwitchPlayerCharacter, K1 and TSL\" Pelbenia item 2; feature-ideas.md \"More NPC party slots\""),
    ];

    // Every label any extension writes: a Pelbenia save resource (pelbenia.res) holds
    // only these at its root.
    public static IReadOnlySet<string> Labels { get; } =
        All.SelectMany(e => e.Labels).ToHashSet(System.StringComparer.Ordinal);
}
