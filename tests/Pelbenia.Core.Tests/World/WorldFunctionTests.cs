/*
 * Compiles small scripts against a reduced nwscript.nss and runs them in a WorldFixture to check
 * what each engine call does to the world through WorldFunctions. The calls cover party joins and
 * leaves, items, gold, journal and plot experience, doors, assigned commands, script variables,
 * conversations, movies, time of day, escort moves, perception, party and screen flags, floor
 * items and fades. Scripts run with the fixture's player as OBJECT_SELF unless an object id is
 * given. They report results by setting local booleans and numbers on that caller, which the
 * asserts then read. Talk tables, 2DA tables and templates are added to the fixture before a run
 * that uses them.
 */
using System.Numerics;
using System.Text;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.Formats.Tlk;
using Pelbenia.Core.Movies;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.World;

/// <summary>Scripts compiled against a small nwscript.nss reach the world through WorldFunctions.</summary>
public sealed class WorldFunctionTests : IDisposable
{
    /// <summary>
    /// Declares only the engine structures, constants and routines these scripts call. Default
    /// arguments such as OBJECT_SELF and FALSE let scripts leave trailing parameters out.
    /// </summary>
    private const string NwScript = """
        #define ENGINE_NUM_STRUCTURES 3
        #define ENGINE_STRUCTURE_0 effect
        #define ENGINE_STRUCTURE_1 event
        #define ENGINE_STRUCTURE_2 location
        int TRUE = 1;
        int FALSE = 0;
        void AssignCommand(object oActionSubject, action aActionToAssign);
        void ExecuteScript(string sScript, object oTarget, int nScriptVar = -1);
        int GetRunScriptVar();
        object GetObjectByTag(string sTag, int nNth = 0);
        void SetLocalBoolean(object oObject, int nIndex, int nValue);
        void SetLocalNumber(object oObject, int nIndex, int nValue);
        int GetIsPC(object oCreature);
        int AddPartyMember(int nNPC, object oCreature);
        int RemovePartyMember(int nNPC);
        object GetPartyMemberByIndex(int nIndex);
        object CreateItemOnObject(string sItemTemplate, object oTarget = OBJECT_SELF, int nStackSize = 1);
        object GetItemPossessedBy(object oCreature, string sItemTag);
        void GiveItem(object oItem, object oGiveTo);
        void AddJournalQuestEntry(string szPlotID, int nState, int bAllowOverrideHigher = FALSE);
        int GetJournalEntry(string szPlotID);
        void GiveGoldToCreature(object oCreature, int nGP);
        void GivePlotXP(string sPlotName, int nPercentage);
        void SetLocked(object oTarget, int bLocked);
        int GetLocked(object oTarget);
        void ActionOpenDoor(object oDoor);
        void ActionMoveToObject(object oMoveTo, int bRun = FALSE, float fRange = 1.0);
        void SetCommandable(int bCommandable, object oTarget = OBJECT_SELF);
        void SetTime(int nHour, int nMinute, int nSecond, int nMillisecond);
        int GetTimeHour();
        int GetTimeMinute();
        int GetTimeSecond();
        int GetTimeMillisecond();
        object GetFirstPC();
        object GetArea(object oTarget);
        vector GetRandomDestination(object oCreature, int rangeLimit);
        location Location(object oArea, vector vPosition, float fOrientation);
        void ActionMoveToLocation(location lDestination, int bRun = FALSE);
        int GetObjectSeen(object oTarget, object oSource = OBJECT_SELF);
        int GetObjectHeard(object oTarget, object oSource = OBJECT_SELF);
        void ActionStartConversation(object oObjectToConverse, string sDialogResRef = "", int bPrivateConversation = FALSE, int nConversationType = 0, int bIgnoreStartRange = FALSE, string sNameObjectToIgnore1 = "");
        void DisableMap(int nFlag = FALSE);
        void SetNPCSelectability(int nNPC, int nSelectability);
        int GetSubScreenID();
        void DoSinglePlayerAutoSave();
        location GetLocation(object oObject);
        object CreateItemOnFloor(string sTemplate, location lLocation, int bUseAppearAnimation = FALSE);
        object CreateObject(int nObjectType, string sTemplate, location lLocation, int bUseAppearAnimation = FALSE);
        void QueueMovie(string sMovie, int bSkippable = TRUE);
        void PlayMovieQueue(int bAllowSeparateSkips = TRUE);
        """;

    /// <summary>
    /// Each test gets a fresh fixture built from the declarations above, which Dispose releases.
    /// </summary>
    private readonly WorldFixture _fixture = new(NwScript);

    public void Dispose() => _fixture.Dispose();

    private CreatureObject Npc(string tag) => _fixture.World.Add(id => new CreatureObject(id, tag));

    /// <summary>An item template of base item 0, a plain item, with the given tag; the feedback
    /// lines read an empty talk table.</summary>
    private void ItemTemplate(string tag)
    {
        _fixture.AddFile("dialog.tlk", TlkFile.Write(0, []));
        // Row 0 gives label Medical, itemtype 0 and a stacking value of 10.
        _fixture.AddFile("baseitems.2da", Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel itemtype stacking\n0 Medical 0 10\n"));
        // The UTI file is named after the tag, so the template name and the item's tag are the
        // same string.
        _fixture.AddFile(tag + ".uti", new GffFile("UTI", new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, tag)).Write());
    }

    [Fact]
    public void AScriptedJoin_PutsTheNpcInTheParty_BehindTheLeader_UntilItLeaves()
    {
        var world = _fixture.World;
        // Party slot 2 is made available first; it is the slot AddPartyMember(2, ...) names.
        world.Party.Available[2] = new PartyNpc(2, "npc2");
        var npc = Npc("npc2");

        // The script runs as the player. Index 1 of the party is the joined NPC, behind the leader
        // at 0, and GetIsPC is true for OBJECT_SELF but false for the NPC.
        _fixture.Run("""
            void main()
            {
                object oNpc = GetObjectByTag("npc2");
                SetLocalBoolean(OBJECT_SELF, 0, AddPartyMember(2, oNpc));
                SetLocalBoolean(OBJECT_SELF, 1, GetPartyMemberByIndex(1) == oNpc);
                SetLocalBoolean(OBJECT_SELF, 2, GetIsPC(OBJECT_SELF));
                SetLocalBoolean(OBJECT_SELF, 3, GetIsPC(oNpc));
            }
            """);

        Assert.Contains(npc, world.PartyMembers);
        Assert.Equal([true, true, true, false], Enumerable.Range(0, 4).Select(i => _fixture.Player.LocalBooleans[i]));

        // Run under its own name, the second script removes slot 2, and the NPC leaves
        // PartyMembers.
        _fixture.Run("void main() { RemovePartyMember(2); }", name: "leave");
        Assert.DoesNotContain(npc, world.PartyMembers);
    }

    [Fact]
    public void AReward_GivesTheItemGoldAndQuestState_AndALowerStateDoesNotTakeItBack()
    {
        ItemTemplate("medpac");

        // The later entry of 10 is lower than the 20 already set and does not replace it, because
        // bAllowOverrideHigher defaults to FALSE; GetJournalEntry then reads 20.
        _fixture.Run("""
            void main()
            {
                CreateItemOnObject("medpac", OBJECT_SELF, 3);
                GiveGoldToCreature(OBJECT_SELF, 50);
                AddJournalQuestEntry("quest", 20);
                AddJournalQuestEntry("quest", 10);
                SetLocalNumber(OBJECT_SELF, 0, GetJournalEntry("quest"));
            }
            """);

        var world = _fixture.World;
        // The three medpacs arrive as a single item with StackSize 3.
        Assert.Equal(3, Assert.Single(world.RepositoryOf(_fixture.Player), i => i.Tag == "medpac").StackSize);
        Assert.Equal(50, _fixture.Player.Gold);
        Assert.Equal(20, world.Journal.StateOf("quest"));
        Assert.Equal(20, _fixture.Player.LocalNumbers[0]);
    }

    [Fact]
    public void GiveItem_MovesTheItemFoundByTag_ToTheReceiver()
    {
        ItemTemplate("datapad");
        var npc = Npc("trader");

        // GetItemPossessedBy finds the tag "datapad" from "DATAPAD", so the tag search ignores
        // case. GiveItem then moves the item to the trader and sets its Possessor.
        _fixture.Run("""
            void main()
            {
                CreateItemOnObject("datapad");
                GiveItem(GetItemPossessedBy(OBJECT_SELF, "DATAPAD"), GetObjectByTag("trader"));
            }
            """);

        var world = _fixture.World;
        Assert.DoesNotContain(world.RepositoryOf(_fixture.Player), i => i.Tag == "datapad");
        var given = Assert.Single(world.RepositoryOf(npc), i => i.Tag == "datapad");
        Assert.Equal(npc.Id, given.Possessor);
    }

    [Fact]
    public void GivePlotXP_GivesThePartyThePlotRowsXp_RoundedUp_AndAnUnknownLabelNone()
    {
        _fixture.AddFile("dialog.tlk", TlkFile.Write(0, []));
        _fixture.AddFile("plot.2da", Encoding.ASCII.GetBytes("2DA V2.0\n\nlabel xp\n0 other 10\n1 tst_plot 151\n"));

        // Half of tst_plot's 151 is 75.5, which rounds up to 76. no_plot has no row and adds
        // nothing to XpPool.
        _fixture.Run("void main() { GivePlotXP(\"tst_plot\", 50); GivePlotXP(\"no_plot\", 50); }");

        Assert.Equal(76, _fixture.World.Party.XpPool);
    }

    [Fact]
    public void AScriptedDoor_IsLockedInPlace_AndOpensThroughTheQueuedAction()
    {
        var world = _fixture.World;
        var door = world.Add(id => new DoorObject(id, "door"));

        // SetLocked takes effect during the run, while ActionOpenDoor only queues, so the door is
        // locked and still shut when the script ends.
        _fixture.Run("""
            void main()
            {
                object oDoor = GetObjectByTag("door");
                SetLocked(oDoor, TRUE);
                SetLocalBoolean(OBJECT_SELF, 0, GetLocked(oDoor));
                ActionOpenDoor(oDoor);
            }
            """);
        Assert.True(door.Locked);
        Assert.True(_fixture.Player.LocalBooleans[0]);
        Assert.False(door.IsOpen);

        // Eight 0.1-second updates let the queued open action finish.
        for (int i = 0; i < 8; i++) world.Update(0.1f);
        Assert.True(door.IsOpen);
    }

    [Fact]
    public void AnAssignedCommand_RunsAsItsTarget_NotAsTheScriptsCaller()
    {
        var npc = Npc("npc");
        var mark = Npc("mark");

        // Both commands run as the NPC: the move lands in its action queue and it becomes
        // uncommandable, while the player who ran the script is untouched.
        _fixture.Run("""
            void main()
            {
                object oNpc = GetObjectByTag("npc");
                AssignCommand(oNpc, ActionMoveToObject(GetObjectByTag("mark")));
                AssignCommand(oNpc, SetCommandable(FALSE));
            }
            """);

        Assert.NotEmpty(npc.Actions);
        Assert.Empty(_fixture.Player.Actions);
        Assert.False(npc.Commandable);
        Assert.True(_fixture.Player.Commandable);
    }

    [Fact]
    public void ExecuteScript_HandsItsScriptVariable_ToTheScriptItRuns()
    {
        // The next script's ExecuteScript names this script, which copies its script variable into
        // local 0.
        _fixture.Run("void main() { SetLocalNumber(OBJECT_SELF, 0, GetRunScriptVar()); }", name: "inner");

        // The variable 7 reaches only the executed script; the caller's own GetRunScriptVar
        // afterwards is not 7.
        _fixture.Run("void main() { ExecuteScript(\"inner\", OBJECT_SELF, 7); SetLocalNumber(OBJECT_SELF, 1, GetRunScriptVar()); }");

        Assert.Equal(7, _fixture.Player.LocalNumbers[0]);
        Assert.NotEqual(7, _fixture.Player.LocalNumbers[1]);
    }

    [Fact]
    public void ActionStartConversation_QueuesTheTalk_OnTheCaller_WithTheParticipantsItMayMiss()
    {
        var npc = Npc("npc");

        // The last argument names an object the conversation may go without. It is recorded in
        // ConversationIgnoredObjects, and the talk is queued on the caller, not on the NPC.
        _fixture.Run("void main() { ActionStartConversation(GetObjectByTag(\"npc\"), \"talk\", FALSE, 0, FALSE, \"guard\"); }");

        Assert.IsType<StartConversationAction>(Assert.Single(_fixture.Player.Actions));
        Assert.Empty(npc.Actions);
        Assert.Equal(["guard"], _fixture.World.ConversationIgnoredObjects);
    }

    [Fact]
    public void ActionStartConversation_ReleasesTheBodiesArrivingInItsScriptRun_BeforeAndAfterIt()
    {
        _fixture.AddFile("guard.utc", new GffFile("UTC ", new GffStruct(uint.MaxValue).Set("Tag", GffFieldType.String, "guard")).Write());

        // One guard is created before the conversation action and one after it, in the same run;
        // afterwards neither body is held.
        _fixture.Run("""
            void main()
            {
                object oBefore = CreateObject(1, "guard", GetLocation(OBJECT_SELF));
                ActionStartConversation(oBefore, "talk");
                CreateObject(1, "guard", GetLocation(OBJECT_SELF));
            }
            """);

        var world = _fixture.World;
        Assert.Equal([false, false], [world.BodyHeld((CreatureObject)world.FindByTag("guard", 0)!), world.BodyHeld((CreatureObject)world.FindByTag("guard", 1)!)]);
    }

    [Fact]
    public void PlayMovieQueue_WithTheEvilEnding_StopsTheDialogsAmbientTrack()
    {
        // Movie names resolve by appending .bik.
        _fixture.World.Movies = new MovieQueue(name => name + ".bik");
        _fixture.World.Conversations.DialogAmbientTrack = "mus_dialog";

        // Queuing movie "55" and playing the queue clears the dialog ambient track to an empty
        // string.
        _fixture.Run("void main() { QueueMovie(\"55\"); PlayMovieQueue(); }");

        Assert.Equal("", _fixture.World.DialogAmbientTrack);
    }

    [Fact]
    public void SetTime_IsReadBack_ByTheTimeOfDayCalls()
    {
        // The hour, minute, second and millisecond given to SetTime are read back unchanged by the
        // four getters.
        _fixture.Run("""
            void main()
            {
                SetTime(14, 3, 20, 120);
                SetLocalNumber(OBJECT_SELF, 0, GetTimeHour());
                SetLocalNumber(OBJECT_SELF, 1, GetTimeMinute());
                SetLocalNumber(OBJECT_SELF, 2, GetTimeSecond());
                SetLocalNumber(OBJECT_SELF, 3, GetTimeMillisecond());
            }
            """);

        Assert.Equal([14, 3, 20, 120], Enumerable.Range(0, 4).Select(i => (int)_fixture.Player.LocalNumbers[i]));
    }

    [Fact]
    public void AHeartbeatsMoveToARandomSpotAroundTheLeader_IsAnEscortMove_AndNoOtherMoveIs()
    {
        var npc = Npc("escort");
        const string Walk = """
            void main()
            {
                ActionMoveToLocation(Location(GetArea(OBJECT_SELF), GetRandomDestination(GetFirstPC(), 0), 0.0));
            }
            """;
        // Trace turns on the log lines the asserts search for.
        _fixture.World.Trace = true;

        // Run as the NPC with no event, the same random move is not logged as an escort order.
        _fixture.Run(Walk, npc.Id, "walk");
        Assert.DoesNotContain(_fixture.Log, line => line.Contains("escort order"));

        // With the heartbeat user-defined event in the context, the move is logged as an escort
        // order and leaves two actions on the NPC.
        _fixture.World.RunScript("walk", npc.Id, new EventContext { UserDefinedEventNumber = EscortFollowing.HeartbeatEvent });
        Assert.Contains(_fixture.Log, line => line.Contains("escort order"));
        Assert.Equal(2, npc.Actions.Count);
    }

    [Fact]
    public void GetObjectSeenAndHeard_ReadThePerceiversPerceptionList_TheCallerByDefault()
    {
        var npc = Npc("npc");
        npc.Perception[_fixture.Player.Id] = new PerceptionState(true, false);
        // The NPC sees the player but does not hear it; the player hears the NPC but does not see
        // it.
        _fixture.Player.Perception[npc.Id] = new PerceptionState(false, true);

        // With the NPC as source, the player is seen and not heard. With the default source, which
        // is the player, the NPC is heard and not seen, giving true, false, false, true.
        _fixture.Run("""
            void main()
            {
                object oNpc = GetObjectByTag("npc");
                SetLocalBoolean(OBJECT_SELF, 0, GetObjectSeen(OBJECT_SELF, oNpc));
                SetLocalBoolean(OBJECT_SELF, 1, GetObjectHeard(OBJECT_SELF, oNpc));
                SetLocalBoolean(OBJECT_SELF, 2, GetObjectSeen(oNpc));
                SetLocalBoolean(OBJECT_SELF, 3, GetObjectHeard(oNpc));
            }
            """);

        Assert.Equal([true, false, false, true], Enumerable.Range(0, 4).Select(i => _fixture.Player.LocalBooleans[i]));
    }

    [Fact]
    public void PartyAndScreenCalls_SetThePartyTable_ReadTheOpenScreen_AndAskForTheAutosave()
    {
        var world = _fixture.World;
        world.Party.Available[2] = new PartyNpc(2, "npc2");
        // Opening menu 5 sets the value GetSubScreenID reports.
        world.MenuOpened(5);

        _fixture.Run("""
            void main()
            {
                DisableMap(TRUE);
                SetNPCSelectability(2, FALSE);
                SetLocalNumber(OBJECT_SELF, 0, GetSubScreenID());
                DoSinglePlayerAutoSave();
            }
            """);

        // DisableMap(TRUE) stores 1 and SetNPCSelectability clears slot 2's Selectable flag.
        // DoSinglePlayerAutoSave only sets ScriptPending for a later frame to act on.
        Assert.Equal((1, false, 5, true),
            (world.Party.DisableMap, world.Party.Available[2].Selectable, _fixture.Player.LocalNumbers[0], world.Autosave.ScriptPending));
    }

    [Fact]
    public void CreateItemOnFloor_LaysTheItemOnTheAreasFloor_AtTheLocation()
    {
        ItemTemplate("medpac");
        var world = _fixture.World;
        // An area is set so that the floor item has an AreaId to compare against.
        world.SetArea(id => new GameObject(id, ObjectKind.Area, "area"));
        Npc("spot").Position = new Vector3(3f, 4f, 0f);

        // The location comes from the spot creature at (3, 4, 0).
        _fixture.Run("void main() { CreateItemOnFloor(\"medpac\", GetLocation(GetObjectByTag(\"spot\"))); }");

        var item = Assert.IsType<ItemObject>(world.FindByTag("medpac"));
        Assert.Equal((true, new Vector3(3f, 4f, 0f), world.Area!.Id), (item.OnFloor, item.Position, item.AreaId));
    }

    [Fact]
    public void ClearingTheDialogState_ReleasesTheHeldFade_AsAFadeIn()
    {
        var world = _fixture.World;
        var fades = new List<bool>();
        // Records only whether each Fade event is a fade out.
        world.Fade += (fadeOut, _, _, _) => fades.Add(fadeOut);
        world.HoldFadeIn();

        // With a fade-in held, leaving the dialog state raises exactly one Fade, and it is a
        // fade-in.
        world.SetDialogState(false);

        Assert.Equal([false], fades);
    }
}
