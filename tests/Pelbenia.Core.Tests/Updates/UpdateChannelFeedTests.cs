using Pelbenia.Core.Updates;
using Xunit;

namespace Pelbenia.Core.Tests.Updates;

public class UpdateChannelFeedTests {
    [Theory]
    [InlineData(UpdateChannel.Stable, "https://x.invalid/u/stable.json")]
    [InlineData(UpdateChannel.Beta, "https://x.invalid/u/rc.json")]
    [InlineData(UpdateChannel.Rc, "https://x.invalid/u/rc.json")]
    public void EachChannelReadsItsLanesFeed(UpdateChannel channel, string address) {
        Assert.Equal(address, UpdateFeed.FeedUrlFor("https://x.invalid/u", channel)!.ToString());
    }
}
