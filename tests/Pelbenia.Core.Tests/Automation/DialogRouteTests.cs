/*
 * Covers DialogRoutes, which measures how many steps each dialog node is from a target node or
 * script, and DialogRouter, which is fed the nodes seen in play order, picks the shown reply
 * nearest the target and records when play leaves the route. Small helpers build nodes and links
 * where only the index, the node script and the link conditions vary. The shared dialog is laid
 * out so that condition order decides which links the route may follow.
 */
using Pelbenia.Core.Automation;
using Pelbenia.Core.Formats.Dialog;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.World;
using Xunit;

namespace Pelbenia.Core.Tests.Automation;

public class DialogRouteTests {
    /// <summary>
    /// Every script gets five zero parameters and an empty string; only the resref matters to these
    /// tests.
    /// </summary>
    private static DialogScript Script(string resRef) => new(resRef, new int[5], "");

    /// <summary>
    /// An empty condition becomes DialogScript.None, meaning the link has no condition.
    /// </summary>
    private static DialogLink Link(int index, string condition = "") =>
        new(index, condition.Length == 0 ? DialogScript.None : Script(condition), false, DialogScript.None, false, false, false);

    /// <summary>
    /// All other node fields are fixed neutral values so only the script and links shape the route.
    /// </summary>
    private static DialogNode Node(int index, string script, params DialogLink[] links) => new() {
        Index = index, Text = new LocString(), Speaker = "", Listener = "", Script = script.Length == 0 ? DialogScript.None : Script(script),
        Script2 = DialogScript.None, VoResRef = "", Sound = "", Delay = null, CameraAngle = 0, CameraId = 0, CameraAnimation = 0,
        CameraFieldOfView = null, WaitFlags = 0, Animations = [], Quest = "", QuestEntry = 0, Links = links,
    };

    // E0 offers R0 and R1 (R1 behind a condition). R0 goes on to E1 only: its first link has no
    // condition, so the route never follows the E2 link behind it. R1 goes to E2, which runs the
    // goal script, when c_gate passes, and to E1 otherwise.
    private static readonly DialogFile Dialog = new() {
        Entries = [Node(0, "", Link(0), Link(1, "c_test")), Node(1, ""), Node(2, "k_goal")],
        Replies = [Node(0, "", Link(1), Link(2)), Node(1, "", Link(2, "c_gate"), Link(1))],
        Starting = [Link(0)],
        EndConversation = "", EndConversationAbort = "", Skippable = true, ConversationType = 0, ComputerType = 0,
        CameraModel = "", AnimatedCut = false, DelayEntry = 0, DelayReply = 0, Stunts = new Dictionary<string, string>(),
    };

    [Fact]
    public void RouterPicksTheReplyNearestTheTargetAndSeesItReached() {
        // The target is given by script name with different case and still matches the entry
        // running k_goal.
        var routes = new DialogRoutes(Dialog, DialogTarget.Parse("K_Goal"));
        var router = new DialogRouter(routes);

        router.Observe(DialogNodeRef.Entry(0));
        // R1 is shown at position 1 and is one step from E2, so it is chosen with distance 1.
        var choice = router.Choose(0, [new ConversationReply(0, "no"), new ConversationReply(1, "yes")]);
        router.Observe(DialogNodeRef.Reply(1));
        // Passing through a reply on the route is not reaching the target; only E2 counts.
        Assert.False(router.Reached);
        router.Observe(DialogNodeRef.Entry(2));

        Assert.True(choice.Ok);
        Assert.Equal((1, 1), (choice.Position, choice.Distance));
        Assert.True(router.Reached);
        Assert.Equal(DialogNodeRef.Entry(2), router.ReachedAt);
        // The routes from the start hold exactly one path to the target, through R1.
        Assert.Equal(["E0", "R1", "E2"], routes.PathsFromStart().Single().Select(s => s.Node.ToString()));
    }

    [Fact]
    public void RepliesLinksStopAtTheFirstOneWithoutACondition() {
        var routes = new DialogRoutes(Dialog, DialogTarget.Parse("k_goal"));

        Assert.Equal(DialogRoutes.Unreachable, routes.Distance(DialogNodeRef.Reply(0)));
        // E0 is two steps away, E0 to R1 to E2; R0 is no way on, since its unconditioned first
        // link leads only to E1.
        Assert.Equal(2, routes.Distance(DialogNodeRef.Entry(0)));
        // The next link from E0 is the one to R1, at link index 1.
        Assert.Equal(1, routes.NextLink(DialogNodeRef.Entry(0))!.Index);
    }

    [Fact]
    public void TurnOffTheRouteIsLoggedWithItsCause() {
        // This time the target names the node E2 directly instead of a script.
        var router = new DialogRouter(new DialogRoutes(Dialog, DialogTarget.Parse("E2")));

        router.Observe(DialogNodeRef.Entry(0));
        router.Observe(DialogNodeRef.Reply(1));
        // E1 comes after R1 where the route expected E2; R1's link to E2 is behind c_gate, so the
        // detour is put down to c_gate failing.
        router.Observe(DialogNodeRef.Entry(1));
        // With no replies shown the router cannot pick, and says so with position -1.
        var stuck = router.Choose(1, []);

        Assert.False(router.Reached);
        Assert.Contains("the route expected E2", Assert.Single(router.Detours));
        Assert.Contains("c_gate failed", router.Detours[0]);
        Assert.False(stuck.Ok);
        Assert.Equal(-1, stuck.Position);
    }

    [Theory]
    [InlineData("e4", true, 4)]
    [InlineData("R0", false, 0)]
    public void TargetsNameANodeOrAScript(string text, bool entry, int index) {
        // Node targets are case-insensitive: "e4" is entry 4 and "R0" is reply 0. Text with a
        // space is neither a node nor a script and is refused.
        Assert.Equal(new DialogNodeRef(entry, index), DialogTarget.Parse(text).Node);
        Assert.Throws<FormatException>(() => DialogTarget.Parse("has space"));
    }
}
