/*
 * Parses a hand-written room layout and a visibility list, and checks which rooms, door hooks and
 * links are kept.
 */
using System.Numerics;
using Pelbenia.Core.Formats.Layout;
using Xunit;

namespace Pelbenia.Core.Tests.Formats;

public class LayoutTests
{
    [Fact]
    public void ALayoutReadsRoomsAndDoorHooksSectionBySection()
    {
        var lyt = LytFile.Parse("""
            # written by hand
            beginlayout
            roomcount 3
               m01aa 0 0 0
               **** 1 1 1
               m01ab 10.5 0 -2
            trackcount 0
            obstaclecount 0
            doorhookcount 1
               m01aa door01 0 1 2 3 0.5 0 0 1
            donelayout
            """u8.ToArray());

        // The **** room is left out, so only the two named rooms remain.
        Assert.Equal([new LytRoom("m01aa", Vector3.Zero), new LytRoom("m01ab", new Vector3(10.5f, 0, -2))], lyt.Rooms);
        // A door hook line gives the room before the hook name, and its four rotation numbers are
        // read w first, so 0.5 0 0 1 becomes Quaternion(0, 0, 1, 0.5).
        Assert.Equal(new LytDoorHook("door01", "m01aa", new Vector3(1, 2, 3), new Quaternion(0, 0, 1, 0.5f)), lyt.DoorHooks.Single());
        Assert.Equal(["roomcount", "trackcount", "obstaclecount", "doorhookcount"], lyt.SectionKeywords);
    }

    [Fact]
    public void VisibilityRunsBothWaysAndCountsWhatTheFileListed()
    {
        var vis = VisFile.Parse("""
            m01aa 3
              m01ab
              nowhere
              M01AC
            m01ab 2
              m01aa
              m01ab
            m01ac 0
            """, ["m01aa", "m01ab", "m01ac"]);

        // Room names match in any case, a name outside the room list is dropped, and kept names
        // keep the spelling the file used.
        Assert.Equal(["m01ab", "M01AC"], vis.LinkedInOrder("M01AA"));
        // m01ac lists nothing itself, yet m01aa's link to it is found from m01ac's side too.
        Assert.Equal(["m01aa"], vis.LinkedWith("m01ac"));
        Assert.Empty(vis.LinkedWith("nowhere"));
        // Only the link from m01aa to M01AC has no return link, so one link is one-way.
        Assert.Equal((4, 1), (vis.ListedLinks, vis.OneWayLinks));
    }
}
